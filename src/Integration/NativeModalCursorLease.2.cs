/*
 * Frees the mouse cursor while one of the game's modal UIs is open and hands back the lock state
 * to restore once it closes. The caller reports the game's own cursor captures and releases
 * through ObserveNativeCapture, then calls Reconcile with the current scene and flags. While a
 * modal is open, Reconcile unlocks and shows the cursor; when the modal ends, it returns true
 * once, with the restore state. Ownership and any pending release are tied to a scene object and
 * dropped when that object changes.
 */
using UnityEngine;

namespace MimesisPowerUps.Integration {
internal sealed class NativeModalCursorLease {
    object scene;
    bool owned;
    CursorLockMode restoreMode;
    bool restoreVisible;
    object pendingScene;
    bool pendingRelease;
    CursorLockMode beforeRelease;
    bool visibleBeforeRelease;

    /// <summary>
    /// A capture while owned in the same scene makes Locked and hidden the restore target. A
    /// release seen while not owned is remembered as the state to restore if a modal opens next in
    /// the same scene.
    /// </summary>
    internal void ObserveNativeCapture(bool captured, object currentScene, CursorLockMode before, bool shown) {
        if (captured) {
            pendingRelease = false;
            if (owned && scene == currentScene) {
                restoreMode = CursorLockMode.Locked;
                restoreVisible = false;
            }
        } else if (!owned && before != CursorLockMode.None) {
            pendingRelease = true;
            pendingScene = currentScene;
            beforeRelease = before;
            visibleBeforeRelease = shown;
        }
    }

    /// <summary>
    /// Returns true only on the call where an owned modal ends; on every other call, mode and shown
    /// stay at None and false.
    /// </summary>
    internal bool Reconcile(object currentScene, bool ready, bool focused, bool modal,
        out CursorLockMode mode, out bool shown) {
        mode = CursorLockMode.None;
        shown = false;
        if (currentScene == null) { Abandon(); return false; }
        if (owned && scene != currentScene) Abandon();
        if (pendingRelease && pendingScene != currentScene) {
            pendingRelease = false;
            pendingScene = null;
        }
        // Not ready or unfocused keeps any ownership but discards an unowned pending release.
        if (!ready || !focused) {
            if (!owned) {
                pendingRelease = false;
                pendingScene = null;
            }
            return false;
        }
        if (modal) {
            if (!owned) {
                owned = true;
                scene = currentScene;
                if (pendingRelease && pendingScene == currentScene) {
                    restoreMode = beforeRelease;
                    restoreVisible = visibleBeforeRelease;
                } else {
                    // With no remembered release, an unlocked cursor is taken as having been
                    // locked: a Locked cursor restores to Locked and hidden, while a Confined
                    // visible cursor restores to Confined and visible.
                    restoreMode = Cursor.lockState == CursorLockMode.None
                        ? CursorLockMode.Locked : Cursor.lockState;
                    restoreVisible = restoreMode != CursorLockMode.Locked && Cursor.visible;
                }
                pendingRelease = false;
            }
            Apply(CursorLockMode.None, true);
            return false;
        }
        if (!owned) return false;
        // If the game has already relocked the cursor, Locked is kept; otherwise the recorded mode
        // is returned, shown only when it is not Locked.
        mode = Cursor.lockState == CursorLockMode.Locked ? CursorLockMode.Locked : restoreMode;
        shown = mode != CursorLockMode.Locked && restoreVisible;
        Abandon();
        return true;
    }

    void Abandon() { owned = false; scene = null; pendingRelease = false; pendingScene = null; }

    internal static void Apply(CursorLockMode mode, bool shown) {
        if (Cursor.lockState != mode) Cursor.lockState = mode;
        if (Cursor.visible != shown) Cursor.visible = shown;
    }

    /// <summary>
    /// Returns false when the UI manager cannot be read or any read throws. Otherwise, modal
    /// reflects the game menu, key rebinding, an active escape-stack panel, the gamepad emote UI
    /// with its cursor-unlocked flag, or an open feedback UI.
    /// </summary>
    internal static bool TryReadNativeModal(out bool modal) {
        modal = false;
        try {
            var ui = Hub.s == null ? null : GameAdapter.Read(Hub.s, "<uiman>k__BackingField") as UIManager;
            if (ui == null) return false;
            modal = ui.isGameMenuOpen || ui.isChangingKeyBind;
            if (!modal && ui.ui_escapeStack != null) {
                foreach (UIPrefabScript panel in ui.ui_escapeStack) {
                    if (IsActive(panel)) { modal = true; break; }
                }
            }
            var emote = GameAdapter.Read(ui, "gamepadEmoteUI") as UIPrefabScript;
            var unlocked = GameAdapter.Read(emote, "_didUnlockCursor");
            if (!modal && IsActive(emote) && unlocked is bool && (bool)unlocked) modal = true;
            object feedback = GameAdapter.Read(GameAdapter.Read(GameAdapter.Read(Hub.s, "feedbackMan"), "feedbackUI"), "IsOpen");
            if (feedback is bool && (bool)feedback) modal = true;
            return true;
        } catch { modal = false; return false; }
    }

    static bool IsActive(UIPrefabScript panel) {
        return panel != null && panel.gameObject != null && panel.gameObject.activeInHierarchy;
    }
}
}
