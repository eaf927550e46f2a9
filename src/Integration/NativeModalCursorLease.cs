/*
 * Tracks whether the cursor has been taken from the game while a native modal UI is open, and what
 * lock state and visibility to hand back when the modal closes. ObserveNativeCapture records the
 * game's own capture and release calls. Reconcile takes ownership when a modal appears and reports
 * the mode to restore once it closes, and TryReadNativeModal decides whether a modal is open.
 * Ownership is tied to a scene object, so a null or changed scene drops both ownership and any
 * pending release.
 */
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    /// <summary>GameAdapter.Update checks modal readiness and focused cursor ownership every frame.</summary>
    internal sealed class NativeModalCursorLease
    {
        private object scene;
        private bool owned;
        private CursorLockMode restoreMode;
        private bool restoreVisible;
        private object pendingScene;
        private bool pendingRelease;
        private CursorLockMode beforeRelease;
        private bool visibleBeforeRelease;

        /// <summary>Runs just before the game's InputManager.SetCapturing executes and decides who, if anyone, owns the cursor.
        /// A native capture after an external release becomes authoritative and is never pulse-restored here.</summary>
        internal void ObserveNativeCapture(bool captured, object currentScene, CursorLockMode before, bool shown)
        {
            if (captured)
            {
                pendingRelease = false;
                // A native capture in the owned scene wins, so closing the modal restores a
                // locked, hidden cursor.
                if (owned && scene == currentScene)
                {
                    restoreMode = CursorLockMode.Locked;
                    restoreVisible = false;
                }
            }
            else if (!owned && before != CursorLockMode.None)
            {
                // The game released a locked or confined cursor itself. The mode and visibility
                // from before that release are kept, so a modal opening next in this scene
                // restores them rather than the released None.
                pendingRelease = true;
                pendingScene = currentScene;
                beforeRelease = before;
                visibleBeforeRelease = shown;
            }
        }

        internal bool Reconcile(object currentScene, bool ready, bool focused, bool modal,
            out CursorLockMode mode, out bool shown)
        {
            mode = CursorLockMode.None;
            shown = false;
            if (currentScene == null) { Abandon(); return false; }
            if (owned && scene != currentScene) Abandon();
            if (pendingRelease && pendingScene != currentScene) { pendingRelease = false; pendingScene = null; }
            // An unready or unfocused frame keeps an existing lease but discards a pending release
            // that no lease has claimed.
            if (!ready || !focused)
            {
                if (!owned) { pendingRelease = false; pendingScene = null; }
                return false;
            }
            if (modal)
            {
                if (!owned)
                {
                    owned = true;
                    scene = currentScene;
                    if (pendingRelease && pendingScene == currentScene)
                    {
                        restoreMode = beforeRelease;
                        restoreVisible = visibleBeforeRelease;
                    }
                    else
                    {
                        // Without a remembered release, an unlocked cursor is restored as Locked.
                        // Visibility is kept only for a mode other than Locked, so a confined,
                        // visible cursor stays visible.
                        restoreMode = Cursor.lockState == CursorLockMode.None ? CursorLockMode.Locked : Cursor.lockState;
                        restoreVisible = restoreMode != CursorLockMode.Locked && Cursor.visible;
                    }
                    pendingRelease = false;
                }
                Apply(CursorLockMode.None, true);
                return false;
            }
            if (!owned) return false;
            // A cursor that became locked while the modal was open stays locked. The lease is then
            // dropped, and true tells the caller to apply mode and shown.
            mode = Cursor.lockState == CursorLockMode.Locked ? CursorLockMode.Locked : restoreMode;
            shown = mode != CursorLockMode.Locked && restoreVisible;
            Abandon();
            return true;
        }

        private void Abandon()
        {
            owned = false;
            scene = null;
            pendingRelease = false;
            pendingScene = null;
        }

        internal static void Apply(CursorLockMode mode, bool shown)
        {
            // Writes only on change, so per-frame calls do not reassign the cursor.
            if (Cursor.lockState != mode) Cursor.lockState = mode;
            if (Cursor.visible != shown) Cursor.visible = shown;
        }

        internal static bool TryReadNativeModal(out bool modal)
        {
            modal = false;
            try
            {
                // Failing to find the UI manager, or any exception while reading, returns false,
                // which lets the caller tell an unknown state from no modal.
                var ui = Hub.s == null ? null : GameAdapter.Read(Hub.s, "<uiman>k__BackingField") as UIManager;
                if (ui == null) return false;
                modal = ui.isGameMenuOpen || ui.isChangingKeyBind;
                if (!modal && ui.ui_escapeStack != null)
                {
                    foreach (UIPrefabScript panel in ui.ui_escapeStack)
                    {
                        if (IsActive(panel)) { modal = true; break; }
                    }
                }
                var emote = GameAdapter.Read(ui, "gamepadEmoteUI") as UIPrefabScript;
                var unlockedCursor = GameAdapter.Read(emote, "_didUnlockCursor");
                // The gamepad emote panel counts as modal only while it is active and reports that
                // it unlocked the cursor itself.
                if (!modal && IsActive(emote) && unlockedCursor is bool && (bool)unlockedCursor) modal = true;
                var feedbackOpen = GameAdapter.Read(GameAdapter.Read(GameAdapter.Read(Hub.s, "feedbackMan"), "feedbackUI"), "IsOpen");
                // An open feedback UI makes the state modal regardless of the earlier checks.
                if (feedbackOpen is bool && (bool)feedbackOpen) modal = true;
                return true;
            }
            catch
            {
                modal = false;
                return false;
            }
        }

        private static bool IsActive(UIPrefabScript panel)
        {
            return panel != null && panel.gameObject != null && panel.gameObject.activeInHierarchy;
        }
    }
}
