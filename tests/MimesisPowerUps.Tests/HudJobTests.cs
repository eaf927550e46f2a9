using System.Linq;
using Mimic.Actors;
using Mimic.InputSystem;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MimesisPowerUps.Tests {
    /// <summary>
    /// Issue 11: the mod's HUD fits into the game's own HUD and input. Each test starts the mod as
    /// the runner does and reads the stand-in game's HUD objects, input manager and cursor.
    /// </summary>
    public class HudJobTests : System.IDisposable {
        readonly ITestOutputHelper output;
        public HudJobTests(ITestOutputHelper output) { this.output = output; }

        // The cursor is process-wide: the next test starts with Unity's default, free and shown.
        public void Dispose() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

        static RectTransform Bar(Started s) { return (RectTransform)s.Host.Scene.inventoryui.transform; }
        static Transform Gauge(Started s) { return s.Host.Scene.ingameui.UE_StaminaGauge; }

        /// <summary>The inventory slots' screen rect, top-down rows like the GUI: (xMin, yMin, xMax, yMax).</summary>
        static Rect SlotsOnScreen(Started s) {
            var corners = new Vector3[4];
            float xMin = float.MaxValue, xMax = float.MinValue, yMin = float.MaxValue, yMax = float.MinValue;
            foreach (Transform slot in Bar(s)) {
                ((RectTransform)slot).GetWorldCorners(corners);
                foreach (var c in corners) {
                    xMin = Mathf.Min(xMin, c.x); xMax = Mathf.Max(xMax, c.x);
                    yMin = Mathf.Min(yMin, Screen.height - c.y); yMax = Mathf.Max(yMax, Screen.height - c.y);
                }
            }
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        static StandIn.GuiEntry Label(Started s, string text) { return s.Host.Drawn().LastOrDefault(e => e.Kind == "Label" && e.Text == text); }

        // Job 1: the XP HUD sits on the game's bar, the bar is centred and the game's stamina gauge
        // hidden while it shows; both are given back when it goes (the local player dies).
        [Fact]
        public void TheXpHudSitsOnTheCentredInventoryBarAndReplacesTheStaminaGaugeUntilItGoes() {
            using (var s = new Started()) {
                var before = Bar(s).anchoredPosition;
                var beforeSlots = SlotsOnScreen(s);
                s.Host.Step();
                var slots = SlotsOnScreen(s);
                var xp = Label(s, "0/10 XP");
                var level = Label(s, "NIVEAU");
                output.WriteLine("bar " + before + " -> " + Bar(s).anchoredPosition + ", slots " + beforeSlots + " -> " + slots + ", XP " + xp?.ScreenRect + ", NIVEAU " + level?.ScreenRect);
                Assert.NotEqual(Screen.width * 0.5f, beforeSlots.center.x, 1);
                Assert.Equal(Screen.width * 0.5f, slots.center.x, 1);
                Assert.Equal(before.y, Bar(s).anchoredPosition.y);
                Assert.NotNull(xp);
                Assert.InRange(slots.yMin - xp.ScreenRect.yMax, 0f, 40f);
                Assert.NotNull(level);
                Assert.True(level.ScreenRect.yMin >= slots.yMax);
                Assert.NotNull(Label(s, "STAM"));
                var group = Gauge(s).GetComponent<CanvasGroup>();
                Assert.True(group.enabled);
                Assert.Equal(0f, group.alpha);
                Assert.True(Gauge(s).gameObject.activeInHierarchy);

                s.Host.Avatar.dead = true;
                s.Host.Step();
                Assert.Null(Label(s, "0/10 XP"));
                Assert.Equal(before, Bar(s).anchoredPosition);
                Assert.Equal(1f, Gauge(s).GetComponent<CanvasGroup>().alpha);

                s.Host.Avatar.dead = false;
                s.Host.Step();
                Assert.Equal(Screen.width * 0.5f, SlotsOnScreen(s).center.x, 1);
                Assert.Equal(0f, Gauge(s).GetComponent<CanvasGroup>().alpha);
            }
        }

        // Job 2: while the team window is open, the own avatar can't move or jump, the game's
        // input manager reads every press as released and the cursor is free; all given back after.
        [Fact]
        public void TheTeamWindowCapturesTheGamesInputAndGivesItBackWhenItCloses() {
            using (var s = new Started()) {
                var input = new InputManager();
                input.SetCapturing(true);
                input.SetButton("Jump", true);
                input.SetAnalog(new Vector2(3f, 1f), new Vector2(0f, 1f), Vector2.zero);
                var other = new GameObject("Other").AddComponent<ProtoActor>();
                s.Host.Step();
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(s.Host.Avatar.IsMoveInputBlocked());

                s.Host.Press(KeyCode.Tab);
                Assert.True(s.Shows("ÉQUIPE"));
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                Assert.True(s.Host.Avatar.IsMoveInputBlocked());
                Assert.True(s.Host.Avatar.IsJumpInputBlocked());
                Assert.False(s.Host.Avatar.JumpByInput());
                Assert.False(other.IsMoveInputBlocked());
                Assert.False(input.isPressed("Jump"));
                Assert.False(input.wasPressedThisFrame("Jump"));
                Assert.False(input.IsCapturing());
                Assert.Equal(Vector2.zero, input.mouseMovement);
                Assert.Equal(Vector2.zero, input.gamepadLeftStick);

                s.Host.Press(KeyCode.Tab);
                Assert.False(s.Shows("ÉQUIPE"));
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
                Assert.False(s.Host.Avatar.IsMoveInputBlocked());
                Assert.True(input.isPressed("Jump"));
                Assert.True(input.IsCapturing());
                Assert.Equal(new Vector2(3f, 1f), input.mouseMovement);
            }
        }

        // While the mod's window holds the cursor, the game's own lock requests don't take it, but
        // closing the window hands the cursor over in the state the game last asked for.
        [Fact]
        public void AGameLockAskedForWhileTheWindowIsOpenWaitsUntilItCloses() {
            using (var s = new Started()) {
                var input = new InputManager();
                input.SetCapturing(false);
                s.Host.Press(KeyCode.Tab);
                input.SetCapturing(true);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
                s.Host.Step();
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                s.Host.Press(KeyCode.Tab);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
            }
        }

        // Job 3: a panel of the game's own on its escape stack frees the cursor while open; closing
        // it gives the game back its locked, hidden cursor.
        [Fact]
        public void AGameMenuOpenFreesTheCursorAndClosingItLocksItAgain() {
            using (var s = new Started()) {
                new InputManager().SetCapturing(true);
                s.Host.Step();
                var panel = new GameObject("Settings").AddComponent<UIPrefabScript>();
                Hub.s.uiman.ui_escapeStack.Add(panel);
                s.Host.Step();
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                panel.gameObject.SetActive(false);
                s.Host.Step();
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
            }
        }

        // The in-game menu keeps the cursor free even when the game re-captures it under the menu,
        // and its close leaves the cursor locked.
        [Fact]
        public void TheInGameMenuKeepsTheCursorFreeThroughAGameRecapture() {
            using (var s = new Started()) {
                var input = new InputManager();
                input.SetCapturing(true);
                s.Host.Step();
                Hub.s.uiman.OpenInGameMenu();
                input.SetCapturing(true);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                s.Host.Step();
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Hub.s.uiman.CloseInGameMenu();
                s.Host.Step();
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
            }
        }

        // On quit the mod puts the bar back and removes the canvas group it added; a group the
        // gauge already had keeps its own values.
        [Fact]
        public void QuittingGivesTheGameItsBarAndGaugeBack() {
            using (var s = new Started()) {
                var before = Bar(s).anchoredPosition;
                s.Host.Step();
                Assert.NotNull(Gauge(s).GetComponent<CanvasGroup>());
                s.Host.Quit();
                Assert.Equal(before, Bar(s).anchoredPosition);
                Assert.Null(Gauge(s).GetComponent<CanvasGroup>());
            }
            using (var s = new Started()) {
                var own = Gauge(s).gameObject.AddComponent<CanvasGroup>();
                own.alpha = 0.8f; own.enabled = false;
                s.Host.Step();
                Assert.Equal(0f, own.alpha);
                Assert.True(own.enabled);
                s.Host.Quit();
                Assert.True(own);
                Assert.Equal(0.8f, own.alpha);
                Assert.False(own.enabled);
            }
        }
    }
}
