/*
 * Core of the mod's in-game interface, drawn with Unity's immediate-mode GUI. Update polls the
 * host for UiState and the Prop Hunt and monster views, handles hotkeys for the roster, shop,
 * cheat panel and reward choice, and tracks each sent choice until it is acknowledged or 8 seconds
 * pass. Draw repeats the state checks and scales a 1600×900 design space to the screen. It then
 * draws overlays, the XP and stamina bars or the spectator list, and at most one window.
 * SyncInputCapture keeps the host's input capture in step after state changes, and Close and
 * Dispose release capture, HUD overrides and generated textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    /// <summary>
    /// The ingame Mimesis interface: the round TAB roster, shop menu, XP shelf and power-up picker.
    /// </summary>
    public sealed partial class ModUi
    {
        /// <summary>
        /// Host the UI reads state from and sends actions to; never null, because the constructor
        /// throws otherwise.
        /// </summary>
        private readonly IUiHost _host;
        /// <summary>
        /// _captured is the capture state last sent to the host, so SetInputCaptured is called only
        /// when it changes.
        /// </summary>
        private bool _rosterOpen, _shopOpen, _cheatsOpen, _captured;
        private UiState _state = new UiState();
        /// <summary>
        /// A reward choice in flight: the choice id, a random request id used to match the host's
        /// acknowledgement, and the start time used for the 8-second timeout.
        /// </summary>
        private string _selectedPlayerId = "", _pendingChoiceId = "", _pendingRequestId = "";
        private float _pendingStarted;
        private string _choiceNotice = "";
        /// <summary>
        /// Time.unscaledTime until which _choiceNotice replaces the choice status line, set 6
        /// seconds ahead by ShowChoiceNotice.
        /// </summary>
        private float _choiceNoticeUntil;
        private bool _choiceMinimized;
        /// <summary>
        /// Card highlighted for keyboard use: 0 is the left card and 1 the right.
        /// </summary>
        private int _keyboardChoice;
        private float _revealStarted;
        /// <summary>
        /// Choice id whose reveal animation has started; a different id restarts the animation.
        /// </summary>
        private string _revealedChoiceId = "";
        /// <summary>
        /// Booster textures built on demand, one per rarity from 0 to 5.
        /// </summary>
        private readonly Texture2D[] _boosters = new Texture2D[6];
        /// <summary>
        /// XP bar fill currently shown, which glides toward the real fraction. _xpPlayerId detects
        /// a change of local player, which makes the fill jump instead.
        /// </summary>
        private float _xpDisplay;
        private string _xpPlayerId = "";
        private Texture2D _halo;
        private Vector2 _rosterScroll, _shopScroll;
        private float _spectatorScroll;
        private GUIStyle _label, _muted, _small, _title, _heading, _center, _value, _wrap, _invisible;
        /// <summary>
        /// Virtual screen size after scaling, set at the start of each Draw.
        /// </summary>
        private float _width, _height;
        private const float ReferenceWidth = 1600f;

        public KeyCode ToggleKey = KeyCode.Tab;
        public KeyCode ShopKey = KeyCode.F6;
        public float XpOffsetX;
        /// <summary>
        /// Player-adjustable offsets and scale. UiScale multiplies the screen-fit factor in Draw
        /// before it is clamped to 0.5–2.5.
        /// </summary>
        public float XpOffsetY = UiLayout.DefaultXpOffsetY;
        public float UiScale = 1f;

        private static readonly Color Backdrop = new Color(0.035f, 0.055f, 0.07f, 0.98f);
        private static readonly Color Panel = new Color(0.065f, 0.09f, 0.105f, 0.98f);
        private static readonly Color Row = new Color(0.095f, 0.125f, 0.14f, 0.98f);
        private static readonly Color Accent = new Color(1f, 0.83f, 0.19f, 1f);
        private static readonly Color Muted = new Color(0.65f, 0.7f, 0.72f, 1f);
        private static readonly Color Good = new Color(0.48f, 0.9f, 0.61f, 1f);
        private static readonly Color Bad = new Color(1f, 0.48f, 0.44f, 1f);
        /// <summary>
        /// XP amounts of the shop's potions in display order; each one is looked up in the host's
        /// potion list by its XP.
        /// </summary>
        private static readonly int[] PotionXp = { 1, 5, 10, 20, 40, 75, 100 };

        // Host/test Prop Hunt setup, carried between update and GUI passes.
        private bool _survivalDraftReady, _survivalMapsLoaded, _survivalDraftTest;
        /// <summary>
        /// Scroll positions for the setup form, the map list, the role list and the test tools.
        /// </summary>
        private Vector2 _survivalSetupScroll, _survivalMapScroll, _survivalPlayerScroll, _survivalTestToolsScroll;
        private bool _survivalRosterStats;
        private Texture2D _survivalPlanTexture;
        private int _survivalPlanWidth, _survivalPlanHeight;
        /// <summary>
        /// One cached arrow for each of the 16 headings, built on demand.
        /// </summary>
        private readonly Texture2D[] _survivalFacingTextures = new Texture2D[16];

        public ModUi(IUiHost host)
        {
            // Every other member uses _host without a null check because of this guard.
            if (host == null) throw new ArgumentNullException("host");
            _host = host;
        }

        /// <summary>
        /// Whether the host currently allows the mod UI. A host without IUiVisibilityHost always
        /// allows it, and one whose property throws is treated as not allowing it.
        /// </summary>
        private bool CanRender
        {
            get
            {
                IUiVisibilityHost visibility = _host as IUiVisibilityHost;
                try { return visibility == null || visibility.CanRenderModUi; }
                catch { return false; }
            }
        }

        public bool Visible
        {
            // Visible when the cheat panel is open and allowed, when a Prop Hunt button needs the
            // mouse, or, with no monster controlled, when the roster, the shop or an unminimized
            // reward choice is up.
            get { return CanRender && ((_cheatsOpen && CanUseCheats) || SurvivalNeedsInput || (!MonsterHudOnly && (_rosterOpen || _shopOpen || (HasChoice && !_choiceMinimized)))); }
        }

        /// <summary>
        /// Whether the interface owns the mouse and keyboard.
        /// </summary>
        public bool WantsInput { get { return Visible && _state.IsConnected; } }
        /// <summary>
        /// A reward choice is shown only when rendering is allowed, no monster is controlled, no
        /// overlay stage is active, the host lets the player choose, and the choice has at least
        /// one option.
        /// </summary>
        private bool HasChoice
        {
            get
            {
                return CanRender
                    && !MonsterHudOnly
                    && !SurvivalBlocksPlayerHud
                    && _state.CanChooseRewards
                    && _state.CurrentChoice != null
                    && _state.CurrentChoice.Options != null
                    && _state.CurrentChoice.Options.Count > 0;
            }
        }

        /// <summary>
        /// Per-frame state pass that reads host state first. On disconnection or blocked rendering
        /// it resets windows, HUD overrides and choice state. Otherwise it tracks monster control,
        /// closes windows the current mode forbids, settles the pending choice and starts a new
        /// reveal. At most one hotkey branch runs per frame, in the order cheat toggle, roster,
        /// shop, Escape, then choice keys.
        /// </summary>
        public void Update()
        {
            // A null state from the host becomes an empty UiState, so the rest of the pass never
            // handles null.
            _state = _host.GetState() ?? new UiState();
            ReadSurvivalState();
            if (!_state.IsConnected || !CanRender)
            {
                SetStaminaReplaced(false);
                SetInventoryCentered(false);
                _rosterOpen = false;
                _shopOpen = false;
                _cheatsOpen = false;
                ResetPendingChoice();
                _revealedChoiceId = "";
                _choiceMinimized = false;
            }
            else
            {
                if (!CanUseCheats) _cheatsOpen = false;
                ObserveMonsterControlTransition();
                if (MonsterHudOnly)
                {
                    _rosterOpen = false;
                    _shopOpen = false;
                }
                PlayerRow actualLocal = FindPlayer(_state.LocalPlayerId);
                // Inventory centering is requested only while the local player is present, alive,
                // and using the normal HUD.
                SetInventoryCentered(!MonsterHudOnly && !SurvivalBlocksPlayerHud && actualLocal != null && !IsLocalDead(actualLocal));

                if (!_state.IsInShop) _shopOpen = false;
                if (!HasChoice)
                {
                    ResetPendingChoice();
                    _revealedChoiceId = "";
                    _choiceMinimized = false;
                }
                else
                {
                    // The host has moved on to another choice, so the pending request no longer
                    // applies.
                    if (!string.IsNullOrEmpty(_pendingChoiceId) && _state.CurrentChoice.Id != _pendingChoiceId)
                        ResetPendingChoice();
                    ChoiceAckView ack = _state.ChoiceAck;
                    // An acknowledgement counts only when both the request id and the choice id
                    // match, so an ack for an older attempt cannot clear a newer one. A rejection
                    // shows the host's message, or a default when it is empty.
                    if (!string.IsNullOrEmpty(_pendingRequestId) && ack != null && ack.RequestId == _pendingRequestId && ack.ChoiceId == _pendingChoiceId)
                    {
                        ResetPendingChoice();
                        if (!ack.Accepted) ShowChoiceNotice(string.IsNullOrEmpty(ack.Message) ? "Choix refusé par l'hôte. Réessaie ton choix." : ack.Message);
                    }
                    else if (!string.IsNullOrEmpty(_pendingRequestId) && Time.unscaledTime - _pendingStarted >= 8f)
                    {
                        ResetPendingChoice();
                        ShowChoiceNotice("Pas de réponse de l'hôte. Réessaie ton choix.");
                    }
                }
                // A new choice clears notices, starts the reveal timer, restores the window if it
                // was minimized, resets keyboard focus to the left card, and closes the roster and
                // shop so the cards are visible.
                if (HasChoice && _state.CurrentChoice.Id != _revealedChoiceId)
                {
                    _revealedChoiceId = _state.CurrentChoice.Id;
                    _choiceNotice = "";
                    _choiceNoticeUntil = 0f;
                    _revealStarted = Time.unscaledTime;
                    _choiceMinimized = false;
                    _keyboardChoice = 0;
                    _rosterOpen = false;
                    _shopOpen = false;
                }
                // Backquote toggles the cheat panel while cheats are allowed, except during the
                // Loading, PreparingHunters and Finished stages. Opening refreshes the item
                // catalog and validates the target player.
                if (GameAdapter.UiKeyDown(KeyCode.BackQuote) && CanUseCheats && _survivalView.Stage != SurvivalStage.Loading && _survivalView.Stage != SurvivalStage.PreparingHunters && _survivalView.Stage != SurvivalStage.Finished)
                {
                    _cheatsOpen = !_cheatsOpen;
                    _rosterOpen = false;
                    _shopOpen = false;
                    if (_cheatsOpen)
                    {
                        _cheatLocalNotice = "";
                        RefreshCheatItems();
                        EnsureCheatPlayer();
                    }
                }
                else if (!MonsterHudOnly && !SurvivalBlocksPlayerHud && GameAdapter.UiKeyDown(ToggleKey))
                {
                    _rosterOpen = !_rosterOpen;
                    _shopOpen = false;
                    _cheatsOpen = false;
                    _survivalRosterStats = false;
                    // The first roster opening selects the local player, so the stats panel is not
                    // empty.
                    if (_rosterOpen && string.IsNullOrEmpty(_selectedPlayerId)) _selectedPlayerId = _state.LocalPlayerId;
                }
                else if (!MonsterHudOnly && !SurvivalBlocksPlayerHud && GameAdapter.UiKeyDown(ShopKey) && _state.IsInShop)
                {
                    _shopOpen = !_shopOpen;
                    _rosterOpen = false;
                    _cheatsOpen = false;
                }
                else if (GameAdapter.UiKeyDown(KeyCode.Escape))
                {
                    // Escape closes any open window first; only when none is open does it minimize
                    // or restore the reward choice.
                    if (_rosterOpen || _shopOpen || _cheatsOpen) { _rosterOpen = false; _shopOpen = false; _cheatsOpen = false; }
                    else if (HasChoice) _choiceMinimized = !_choiceMinimized;
                }
                else if (HasChoice && !_rosterOpen && !_shopOpen && !_cheatsOpen)
                {
                    if (GameAdapter.UiKeyDown(KeyCode.F7)) _choiceMinimized = false;
                    if (!_choiceMinimized)
                    {
                        if (GameAdapter.UiKeyDown(KeyCode.LeftArrow)) _keyboardChoice = 0;
                        if (GameAdapter.UiKeyDown(KeyCode.RightArrow)) _keyboardChoice = 1;
                        // 1 and 2 pick a card at once, and Enter picks the card chosen with the
                        // arrows. SelectChoice still applies its own guards, including the reveal
                        // delay.
                        if (GameAdapter.UiKeyDown(KeyCode.Alpha1) || GameAdapter.UiKeyDown(KeyCode.Keypad1)) SelectChoice(0);
                        else if (GameAdapter.UiKeyDown(KeyCode.Alpha2) || GameAdapter.UiKeyDown(KeyCode.Keypad2)) SelectChoice(1);
                        else if (GameAdapter.UiKeyDown(KeyCode.Return) || GameAdapter.UiKeyDown(KeyCode.KeypadEnter)) SelectChoice(_keyboardChoice);
                    }
                }
            }
            SyncMonsterPreview();
            SyncInputCapture();
        }

        /// <summary>
        /// Calls the host only when WantsInput differs from the last value sent, so it can be
        /// called freely after any state change.
        /// </summary>
        private void SyncInputCapture()
        {
            bool wants = WantsInput;
            if (wants != _captured) { _captured = wants; _host.SetInputCaptured(wants); }
        }

        /// <summary>
        /// Closes every window, releases the monster preview and both HUD overrides, and releases
        /// input if it was captured. Choice state is left as it is.
        /// </summary>
        public void Close()
        {
            _rosterOpen = false;
            _shopOpen = false;
            _cheatsOpen = false;
            ClearMonsterPreview();
            SetStaminaReplaced(false);
            SetInventoryCentered(false);
            if (_captured) { _captured = false; _host.SetInputCaptured(false); }
        }

        /// <summary>
        /// Clears the choice in flight; after this the cards accept a new click.
        /// </summary>
        public void ResetPendingChoice()
        {
            _pendingChoiceId = "";
            _pendingRequestId = "";
            _pendingStarted = 0f;
        }

        private void ShowChoiceNotice(string text)
        {
            _choiceNotice = text;
            _choiceNoticeUntil = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// Per-GUI-event draw. On disconnection or blocked rendering it closes everything and
        /// clears _revealedChoiceId, so a choice still pending replays its reveal later. Otherwise
        /// it repeats the state syncs Update does, since OnGUI can run several times per frame. It
        /// then draws in order: the Prop Hunt overlay, which hides everything else; the monster
        /// HUD; the alive or spectator HUD; the reminder; and one window, with cheats taking
        /// priority over roster, shop and choice.
        /// </summary>
        public void Draw()
        {
            if (!_state.IsConnected || !CanRender)
            {
                Close();
                _state = new UiState();
                _revealedChoiceId = "";
                return;
            }
            if (_cheatsOpen && !CanUseCheats) { _cheatsOpen = false; SyncInputCapture(); }
            ObserveMonsterControlTransition();
            ReadSurvivalState();
            SyncMonsterPreview();
            ConsumeCheatShortcutEvent();
            EnsureStyles();
            // GUI matrix, color and enabled are global. They are restored in the finally block, so
            // GUI drawn after this is not affected. The depth is this script's own and stays set
            // when OnGUI returns.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            bool oldEnabled = GUI.enabled;
            // Set by DrawXp when this pass drew the mod's stamina rail, and reported to the host
            // in the finally block.
            bool stamina = false;
            try
            {
                // Keep one design resolution across screen sizes and user play-area scaling.
                // Everything below is specified in this virtual space instead of native pixels.
                float factor = Mathf.Clamp(Mathf.Min(Screen.width / ReferenceWidth, Screen.height / 900f) * UiScale, 0.5f, 2.5f);
                _width = Screen.width / factor;
                _height = Screen.height / factor;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(factor, factor, 1f));
                GUI.color = Color.white;
                GUI.depth = -1000;
                PlayerRow localPlayer = FindPlayer(_state.LocalPlayerId);
                bool spectating = localPlayer != null && IsLocalDead(localPlayer);

                // The overlay returns before DrawXp runs, so stamina stays false and the host is
                // told at repaint that stamina is not replaced.
                if (DrawSurvivalOverlay())
                {
                    SetInventoryCentered(false);
                    return;
                }
                // While a monster is controlled, only its health, the round HUD and, if open, the
                // cheat panel are drawn.
                if (MonsterHudOnly)
                {
                    SetInventoryCentered(false);
                    DrawMonsterHealth();
                    DrawSurvivalHud();
                    if (_cheatsOpen) { Fill(new Rect(0f, 0f, _width, _height), new Color(0f, 0f, 0f, 0.54f)); DrawCheats(); }
                    return;
                }
                // Keep the inventory centered only while the local player is alive.
                SetInventoryCentered(localPlayer != null && !spectating);

                if (spectating)
                {
                    DrawSpectatorRoster();
                }
                else if (localPlayer != null)
                {
                    stamina = DrawXp();
                }
                DrawSurvivalHud();

                // A minimized choice shows a small reminder button, but only while no window
                // covers the screen.
                if (HasChoice && _choiceMinimized && !_rosterOpen && !_shopOpen && !_cheatsOpen) DrawRewardReminder();
                if (!Visible)
                {
                    DrawTrainDepartureNotice();
                    return;
                }
                // The screen is dimmed more when a window is open than when only the choice cards
                // show.
                Fill(new Rect(0f, 0f, _width, _height), new Color(0f, 0f, 0f, (_rosterOpen || _shopOpen || _cheatsOpen) ? 0.54f : 0.24f));
                if (_cheatsOpen) DrawCheats();
                else if (_rosterOpen) DrawRoster();
                else if (_shopOpen) DrawShop();
                else if (HasChoice) DrawChoices();
                DrawTrainDepartureNotice();
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.enabled = oldEnabled;
                // Stamina replacement is reported once per frame, on the Repaint event, using what
                // DrawXp decided during that pass.
                if (Event.current.type == EventType.Repaint) SetStaminaReplaced(stamina);
            }
        }

        /// <summary>
        /// Tells the host whether the mod draws stamina. If switching it on throws, a second call
        /// tries to switch it back off, and a failure of that call is ignored.
        /// </summary>
        private void SetStaminaReplaced(bool replaced)
        {
            IPlayerHudHost host = _host as IPlayerHudHost;
            if (host == null) return;
            try { host.SetStaminaReplaced(replaced); }
            catch { if (replaced) try { host.SetStaminaReplaced(false); } catch { } }
        }

        /// <summary>
        /// Same pattern for inventory centering: an enable that throws is followed by an attempt to
        /// disable.
        /// </summary>
        private void SetInventoryCentered(bool centered)
        {
            IInventoryAlignmentHost host = _host as IInventoryAlignmentHost;
            if (host == null) return;
            try { host.SetInventoryCentered(centered); }
            catch { if (centered) try { host.SetInventoryCentered(false); } catch { } }
        }

        /// <summary>
        /// Prefers the host's own death check when it exists and succeeds; otherwise falls back to
        /// the roster's Alive flag. A null player counts as not dead.
        /// </summary>
        private bool IsLocalDead(PlayerRow local)
        {
            if (local == null) return false;
            ILocalLifeHost host = _host as ILocalLifeHost;
            if (host != null)
            {
                try { bool death; if (host.TryGetLocalDeath(out death)) return death; }
                catch { }
            }
            return !local.Alive;
        }

        /// <summary>
        /// Banner shown while the train's departure waits on players choosing cells, and only to
        /// clients allowed to choose. Up to three names are shown, each on one line and cut to 23
        /// characters plus an ellipsis. The rest are summarized, so 5 waiting players show "+ 2
        /// joueurs".
        /// </summary>
        private void DrawTrainDepartureNotice()
        {
            if (!_state.TrainDepartureBlocked || !_state.CanChooseRewards) return;
            List<string> players = _state.PlayersAwaitingCells;
            int count = players == null ? 0 : players.Count;
            List<string> names = new List<string>();
            for (int index = 0; index < Math.Min(3, count); index++)
            {
                string name = Safe(players[index], "Joueur").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
                if (name.Length > 24)
                {
                    int end = 23;
                    // Avoids splitting a surrogate pair: if the last kept character is a high
                    // surrogate, the cut moves one character earlier.
                    if (char.IsHighSurrogate(name[end - 1])) end -= 1;
                    name = name.Substring(0, end) + "…";
                }
                names.Add(name);
            }
            string message = "Départ en attente : " + (names.Count == 0 ? "choix des cellules de stats" : string.Join(", ", names.ToArray()));
            if (count > 3) message += "  ·  + " + Number(count - 3) + " joueur" + (count == 4 ? "" : "s");
            float width = Mathf.Min(1000f, _width - 40f);
            GUIStyle style = Style(14, Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            style.clipping = TextClipping.Clip;
            ShadowLabel(new Rect((_width - width) * 0.5f, 12f, width, 24f), message, style);
        }

        /// <summary>
        /// Builds the shared styles once, with _label acting as the built flag. It is called from
        /// Draw because GUI.skin is only usable inside OnGUI.
        /// </summary>
        private void EnsureStyles()
        {
            if (_label != null) return;
            _label = Style(17, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft);
            _muted = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
            _small = Style(13, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
            _title = Style(26, Accent, FontStyle.Bold, TextAnchor.MiddleLeft);
            _heading = Style(19, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft);
            _center = Style(17, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            _value = Style(21, Accent, FontStyle.Bold, TextAnchor.MiddleRight);
            _wrap = Style(18, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft); _wrap.wordWrap = true;
            // Button style with no background or border, used to catch clicks over areas painted
            // with Fill.
            _invisible = new GUIStyle(GUI.skin.button);
            _invisible.normal.background = null; _invisible.hover.background = null; _invisible.active.background = null; _invisible.focused.background = null;
            _invisible.border = new RectOffset(0, 0, 0, 0);
        }

        private static GUIStyle Style(int size, Color color, FontStyle weight, TextAnchor alignment)
        {
            // Returns a new label style on each call, with zero padding and rich text off, so
            // player names show markup literally.
            return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, alignment = alignment, normal = { textColor = color }, padding = new RectOffset(0,0,0,0), richText = false };
        }

        /// <summary>
        /// Draws the XP bar, the level and an optional stamina rail at positions from
        /// UiLayout.PlayerHud. That layout takes desktop sizes, the virtual-to-desktop ratio and
        /// the game's inventory bounds when the host provides them. Returns true when the stamina
        /// rail was drawn.
        /// </summary>
        private bool DrawXp()
        {
            PlayerRow local = FindPlayer(_state.LocalPlayerId);
            if (local == null) return false;
            // Screen.height/_height is the uniform GUI factor after reference-size/user scaling.
            float desktopPerVirtual = Screen.height / _height;
            Rect inventoryBounds = new Rect();
            IUiLayoutHost layout = _host as IUiLayoutHost;
            bool hasInventoryBounds = layout != null && layout.TryGetInventoryBounds(out inventoryBounds);
            if (!hasInventoryBounds) inventoryBounds = new Rect();
            PlayerHudRects hud = UiLayout.PlayerHud(
                Screen.width,
                Screen.height,
                desktopPerVirtual,
                hasInventoryBounds,
                inventoryBounds,
                XpOffsetX,
                XpOffsetY);
            Color staminaColor = new Color(1f, 0.46f, 0.12f, 1f);
            bool stamina = false;
            IPlayerHudHost playerHud = _host as IPlayerHudHost;
            float current = 0f, max = 0f;
            bool hasStamina = false;
            if (playerHud != null && hud.ShowStamina)
            {
                try { hasStamina = playerHud.TryGetStamina(out current, out max); } catch { }
            }
            // Stamina is drawn only for finite values with a positive max. The fill is current/max
            // clamped to 0..1, so 30 of 120 fills a quarter.
            if (hasStamina && !float.IsNaN(current) && !float.IsInfinity(current) && !float.IsNaN(max) && !float.IsInfinity(max) && max > 0f)
            {
                ShadowLabel(hud.StaminaLabel, "STAM", Style(10, staminaColor, FontStyle.Bold, TextAnchor.MiddleCenter));
                Rect trackRect = hud.StaminaRail;
                Fill(new Rect(trackRect.x - 1f, trackRect.y - 1f, trackRect.width + 2f, trackRect.height + 2f), new Color(0f, 0f, 0f, 0.7f));
                Fill(trackRect, new Color(.2f,.1f,.035f,.82f));
                Fill(new Rect(trackRect.x, trackRect.y, trackRect.width * Mathf.Clamp01(current / max), trackRect.height), staminaColor);
                stamina = true;
            }

            string label = local.XpToNextLevel <= 0 ? "XP MAX." : Number(local.XpInLevel) + "/" + Number(local.XpToNextLevel) + " XP";
            ShadowLabel(hud.XpValue, label, Style(14, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter));
            Rect xpTrackRect = hud.XpRail;
            Fill(new Rect(xpTrackRect.x - 1f, xpTrackRect.y - 1f, xpTrackRect.width + 2f, xpTrackRect.height + 2f), new Color(0f, 0f, 0f, 0.66f));
            Fill(xpTrackRect, new Color(.15f,.15f,.08f,.9f));
            // Fraction of the current level, so 250 of 1000 gives 0.25. An XpToNextLevel of 0 or
            // below means max level and shows a full bar.
            float target = local.XpToNextLevel > 0 ? Mathf.Clamp01((float)((double)local.XpInLevel / local.XpToNextLevel)) : 1f;
            // A different player or a lower target, such as after a level-up, makes the fill jump
            // at once; only increases glide.
            if (_xpPlayerId != local.Id || target < _xpDisplay) { _xpPlayerId = local.Id; _xpDisplay = target; }
            // XP arrives in bursts. A short glide makes it read as steadily filling without hiding the actual number.
            if (Event.current.type == EventType.Repaint) _xpDisplay = Mathf.MoveTowards(_xpDisplay, target, Time.unscaledDeltaTime * 0.9f);
            // The glide runs only on Repaint at 0.9 of the bar per second, so a jump from 0.2 to
            // 0.65 fills in half a second.
            Fill(new Rect(xpTrackRect.x, xpTrackRect.y, xpTrackRect.width * _xpDisplay, xpTrackRect.height), Accent);
            // A 2-pixel light stroke marks the leading edge of the fill.
            if (_xpDisplay > 0f) Fill(new Rect(xpTrackRect.x + xpTrackRect.width * _xpDisplay - 2f, xpTrackRect.y - 1f, 2f, 6f), new Color(1f,.97f,.65f,1f));

            if (hud.ShowLevel)
            {
                if (!hud.CompactLevel)
                {
                    ShadowLabel(hud.LevelLabel, "NIVEAU", Style(hud.LevelLabel.height >= 11f ? 9 : 8, new Color(.9f,.9f,.82f,1f), FontStyle.Bold, TextAnchor.MiddleCenter));
                }
                // Compact layouts put "NIVEAU" before the number instead of using a separate
                // label. Otherwise the number's font follows its rect height, with a minimum of
                // 11.
                ShadowLabel(hud.LevelValue, (hud.CompactLevel ? "NIVEAU " : "") + Number(local.Level), Style(hud.CompactLevel ? 11 : (int)Mathf.Max(11f, hud.LevelValue.height - 3f), Accent, FontStyle.Bold, TextAnchor.MiddleCenter));
            }

            return stamina;
        }

        /// <summary>
        /// Spectator list shown while the local player is dead, laid out by
        /// UiLayout.SpectatorRoster. The wheel scrolls one row per delta unit inside the list,
        /// clamped to the content, and only visible rows are drawn inside a clipping group. A green
        /// dot marks living players other than oneself.
        /// </summary>
        private void DrawSpectatorRoster()
        {
            int count = PlayerCount();
            SpectatorRosterRects roster = UiLayout.SpectatorRoster(_width, _height, count);
            if (!roster.Visible) return;
            Rect panel = roster.Panel;
            Fill(panel, new Color(0.025f,0.04f,0.045f,0.8f));
            Fill(new Rect(panel.x,panel.y,2f,panel.height), new Color(1f,.83f,.19f,.72f));
            GUI.Label(roster.Header, "ÉQUIPE  ·  " + Number(count), Style(14,Color.white,FontStyle.Bold,TextAnchor.MiddleLeft));
            float maximum = Mathf.Max(0f, roster.ContentHeight - roster.View.height);
            // Using the event keeps the wheel from also reaching other controls.
            if (maximum > 0f && Event.current.type == EventType.ScrollWheel && roster.View.Contains(Event.current.mousePosition)) { _spectatorScroll += Event.current.delta.y * roster.RowHeight; Event.current.Use(); }
            _spectatorScroll = Mathf.Clamp(_spectatorScroll, 0f, maximum);
            GUIStyle rowStyle = Style(roster.FontSize,Color.white,FontStyle.Normal,TextAnchor.MiddleLeft);
            rowStyle.clipping = TextClipping.Clip;
            // One group owns the scissor until it is closed, so an exception cannot clip the whole HUD.
            GUI.BeginGroup(roster.View);
            try
            {
                int first = Math.Max(0, (int)(_spectatorScroll / roster.RowHeight));
                int last = Math.Min(count, first + (int)(roster.View.height / roster.RowHeight) + 2);
                for (int i = first; i < last; i++)
                {
                    PlayerRow player = _state.Players[i]; if (player == null) continue;
                    float y = i * roster.RowHeight - _spectatorScroll;
                    bool watchable = player.Id != _state.LocalPlayerId && player.Alive;
                    Fill(new Rect(1f,y+(roster.RowHeight-5f)/2f,5f,5f), watchable ? Good : Bad);
                    rowStyle.normal.textColor = player.Id == _state.LocalPlayerId ? Accent : (watchable ? Color.white : Muted);
                    GUI.Label(new Rect(16f,y,roster.View.width-16f,roster.RowHeight), Safe(player.Name,"Joueur"), rowStyle);
                }
            }
            finally { GUI.EndGroup(); }
            if (maximum > 0f)
            {
                // Thumb height is proportional to the visible fraction, with a minimum of 20: a
                // 200-high view of 800 content gives 50.
                float barHeight = Mathf.Max(20f,roster.View.height*roster.View.height/roster.ContentHeight);
                float barY = roster.View.y+(roster.View.height-barHeight)*_spectatorScroll/maximum;
                Fill(new Rect(panel.xMax-5f,roster.View.y,2f,roster.View.height),new Color(.3f,.33f,.32f,.6f));
                Fill(new Rect(panel.xMax-5f,barY,2f,barHeight),new Color(.86f,.82f,.5f,.9f));
            }
        }

        private void DrawRoster()
        {
            // While a round is being played, the Prop Hunt roster with its map replaces this
            // window.
            if (SurvivalMapOnTab) { DrawSurvivalRoster(); return; }
            Rect window = Centered(1000f, Mathf.Min(650f, _height - 50f));
            DrawWindow(window, "ÉQUIPE", "Clique sur le graphique à côté d'un pseudo pour afficher ses statistiques.");
            if (Button(new Rect(window.xMax - 108f, window.y + 17f, 86f, 32f), "Fermer")) _rosterOpen = false;
            float y = window.y + 100f, width = 440f;
            Rect list = new Rect(window.x + 24f, y, width, window.height - 155f); Fill(list, Panel);
            GUI.Label(new Rect(list.x + 14f, list.y + 7f, list.width - 28f, 30f), PlayerCount().ToString() + " joueur" + (PlayerCount() == 1 ? "" : "s"), _heading);
            Rect view = new Rect(list.x + 8f, list.y + 47f, list.width - 16f, list.height - 57f);
            float contentWidth = view.width - 20f;
            _rosterScroll = GUI.BeginScrollView(view, _rosterScroll, new Rect(0f, 0f, contentWidth, Mathf.Max(view.height, PlayerCount() * 52f)));
            // Same virtualization as the other lists: 52-pixel rows, starting one above the first
            // visible row and ending a few past the last.
            int first = Math.Max(0, (int)(_rosterScroll.y / 52f) - 1), last = Math.Min(PlayerCount(), first + (int)(view.height / 52f) + 3);
            for (int i = first; i < last; i++)
            {
                PlayerRow player = _state.Players[i]; if (player == null) continue;
                Rect row = new Rect(0f, i * 52f, contentWidth, 46f); Fill(row, player.Id == _selectedPlayerId ? new Color(.2f,.2f,.11f,1f):Row);
                Fill(new Rect(8f, row.y+18f,7f,7f), player.Alive ? Good : Bad);
                GUI.Label(new Rect(25f,row.y+3f,row.width-105f,24f), Safe(player.Name,"Joueur"), _label);
                GUI.Label(new Rect(25f,row.y+25f,row.width-105f,17f), "Niv. " + Number(player.Level) + (player.Id == _state.LocalPlayerId ? " · Vous" : "") + (player.Alive ? "" : " · Mort"), _small);
                Rect button = new Rect(row.width-48f,row.y+7f,34f,32f);
                if (Button(button, "", player.Id == _selectedPlayerId, true)) _selectedPlayerId = player.Id;
                DrawChart(button, player.Id == _selectedPlayerId ? Backdrop : Accent);
            }
            GUI.EndScrollView();
            Rect panel = new Rect(list.xMax + 20f, y, window.xMax - list.xMax - 44f, list.height); Fill(panel, Panel);
            PlayerRow selected = FindPlayer(_selectedPlayerId);
            if (selected == null) GUI.Label(new Rect(panel.x+20f,panel.y+20f,panel.width-40f,90f), "Sélectionne le graphique d'un joueur.", _wrap);
            else DrawStats(panel, selected);
            DrawStatus(window);
        }

        /// <summary>
        /// Stats panel: one row per host-supplied stat, with row height fitted to the panel and
        /// capped at 48, then six chips counting the picked cells by rarity. Missing rarity counts
        /// show 0.
        /// </summary>
        private void DrawStats(Rect panel, PlayerRow player)
        {
            GUI.Label(new Rect(panel.x+20f,panel.y+14f,panel.width-40f,34f), Safe(player.Name,"Joueur"), _heading);
            GUI.Label(new Rect(panel.x+20f,panel.y+48f,panel.width-40f,24f), "Niveau " + Number(player.Level) + " · Bonus et malus appliqués", _muted);
            if (player.Stats == null || player.Stats.Count == 0) { GUI.Label(new Rect(panel.x+20f,panel.y+96f,panel.width-40f,60f), "Statistiques en cours de synchronisation…", _wrap); return; }
            // A 500-high panel with 6 stats gives min(48, 280 / 6) ≈ 46.7 per row.
            float rowHeight = Mathf.Min(48f, (panel.height - 220f) / Math.Max(1, player.Stats.Count));
            for (int i=0;i<player.Stats.Count;i++)
            {
                StatRow stat=player.Stats[i]; if(stat==null) continue;
                float y=panel.y+88f+i*rowHeight;
                Fill(new Rect(panel.x+16f,y,panel.width-32f,rowHeight-3f),Row);
                GUI.Label(new Rect(panel.x+28f,y,panel.width-165f,rowHeight-3f),stat.Name??"",_label);
                GUI.Label(new Rect(panel.xMax-150f,y,120f,rowHeight-3f),stat.Value??"—",_value);
            }
            string[] names={"Commune","Peu commune","Rare","Épique","Légendaire","Mythique"};
            float legendY=panel.y+96f+rowHeight*player.Stats.Count;
            GUI.Label(new Rect(panel.x+20f,legendY,panel.width-40f,24f),"Cellules choisies",_muted);
            float chipWidth=(panel.width-44f)/3f;
            for(int i=0;i<6;i++)
            {
                int column=i%3,row=i/3; Rect chip=new Rect(panel.x+16f+column*(chipWidth+6f),legendY+27f+row*38f,chipWidth,33f); Fill(chip,Row);
                GUI.Label(new Rect(chip.x+8f,chip.y,chip.width-16f,chip.height),names[i]+"  "+Number(player.RarityCounts!=null&&player.RarityCounts.Length>i?player.RarityCounts[i]:0),Style(14,RarityColor(i),FontStyle.Bold,TextAnchor.MiddleLeft));
            }
        }

        /// <summary>
        /// Shop window: one row per PotionXp entry with its price, owned count, and buy and drink
        /// buttons. A potion missing from host state gets a placeholder with only Xp and Price set,
        /// at 10 per XP.
        /// </summary>
        private void DrawShop()
        {
            Rect window = Centered(850f, Mathf.Min(660f, _height - 50f));
            DrawWindow(window, "POTIONS D'XP", "Les cellules de stats se choisissent au retour de l'équipe dans le train en marche.");
            if (Button(new Rect(window.xMax - 108f, window.y + 17f, 86f, 32f), "Fermer")) _shopOpen = false;
            GUI.Label(new Rect(window.x+25f,window.y+94f,window.width-50f,32f),"Solde : "+Number(_state.Money),_heading);
            Rect view = new Rect(window.x+24f,window.y+140f,window.width-48f,window.height-195f);
            _shopScroll = GUI.BeginScrollView(view,_shopScroll,new Rect(0f,0f,view.width-22f,Mathf.Max(view.height,PotionXp.Length*58f)));
            for(int i=0;i<PotionXp.Length;i++)
            {
                PotionView potion=FindPotion(PotionXp[i]); float y=i*58f;
                Rect row=new Rect(0f,y,view.width-22f,51f); Fill(row,Row);
                DrawFlask(new Rect(14f,y+10f,21f,30f),Accent);
                GUI.Label(new Rect(50f,y+3f,135f,45f),"+"+Number(potion.Xp)+" XP",_heading);
                GUI.Label(new Rect(195f,y+3f,145f,45f),Number(potion.Price),_label);
                // Buying also requires enough money on this side: 400 money cannot buy a potion
                // priced 500.
                bool canBuy=potion.CanBuy && !(_state.Money < potion.Price);
                if(Button(new Rect(row.width-282f,y+8f,118f,35f),"Acheter",enabled:canBuy)) _host.BuyPotion(potion.Xp);
                if(Button(new Rect(row.width-150f,y+8f,137f,35f),"Boire ("+Number(potion.Count)+")",highlight:true,enabled:potion.CanDrink&&potion.Count>0)) _host.DrinkPotion(potion.Xp);
            }
            GUI.EndScrollView(); DrawStatus(window);
        }

        /// <summary>
        /// Reward cards slide up with an ease-out once the choice appears; each takes 0.72 s, and
        /// the second starts 0.14 s after the first. The title differs for shame, gift and level-up
        /// choices. The status line shows a recent notice first, then the host status, then a
        /// waiting text or the key help.
        /// </summary>
        private void DrawChoices()
        {
            RewardChoiceView choice=_state.CurrentChoice;
            float elapsed=Mathf.Max(0f,Time.unscaledTime-_revealStarted);
            float top=Mathf.Max(70f,(_height-600f)*.43f);
            float groupWidth=Mathf.Min(730f,_width-90f);
            float cardWidth=(groupWidth-70f)*.5f;
            float left=(_width-groupWidth)*.5f;
            GUIStyle title=Style(26,choice.IsShame?Bad:Accent,FontStyle.Bold,TextAnchor.MiddleCenter);
            ShadowLabel(new Rect(left-50f,top,groupWidth+100f,40f),choice.IsShame?"CELLULE DE STATS DE LA HONTE":choice.IsGift?"CELLULE OFFERTE":"NIVEAU GAGNÉ",title);
            ShadowLabel(new Rect(left-50f,top+43f,groupWidth+100f,25f),choice.IsShame?"Bonus ÷ 2  ·  Malus × 2  ·  Un seul choix":choice.IsGift?"Deux propositions offertes par l'hôte. Un seul choix.":"Deux cellules de stats. Un seul choix.",Style(16,Color.white,FontStyle.Normal,TextAnchor.MiddleCenter));
            int optionCount=Math.Min(2,choice.Options.Count);
            for(int index=0;index<optionCount;index++)
            {
                float reveal=Mathf.Clamp01((elapsed-index*.14f)/.72f);
                // Cubic ease-out: at reveal 0.5 a card has risen 87.5%, leaving 12.5% of its start
                // offset.
                float rise=1f-Mathf.Pow(1f-reveal,3f);
                float hidden=(1f-rise)*Mathf.Min(300f,_height*.34f);
                Rect hit=new Rect(left+index*(cardWidth+70f),top+102f+hidden,cardWidth,405f);
                DrawBoosterOption(hit,choice,choice.Options[index],index,reveal,elapsed);
            }
            string status=Time.unscaledTime<_choiceNoticeUntil?_choiceNotice:(!string.IsNullOrEmpty(_state.Status)?_state.Status:(_pendingChoiceId==choice.Id?"Validation de la cellule…":"CLIC pour choisir   ·   1 / 2 au clavier   ·   TAB : équipe   ·   ÉCHAP : plus tard"));
            ShadowLabel(new Rect((_width-1000f)*.5f,top+545f,1000f,25f),status,Style(13,Color.white,FontStyle.Normal,TextAnchor.MiddleCenter));
        }

        /// <summary>
        /// Draws one booster card and its click area. Clicks count only when another choice is not
        /// pending, at least two options exist and the card is 80% revealed. Hover or keyboard
        /// focus brightens the halo and text. GUI.color carries the fade-in and is restored in
        /// finally.
        /// </summary>
        private void DrawBoosterOption(Rect hit,RewardChoiceView choice,RewardOptionView option,int index,float progress,float elapsed)
        {
            if(option==null)return;
            bool enabled=_pendingChoiceId!=choice.Id&&choice.Options.Count>=2&&progress>=.8f;
            bool hover=enabled&&hit.Contains(Event.current.mousePosition);
            bool active=hover||_keyboardChoice==index;
            Color rarity=RarityColor(option.RarityIndex);
            Color oldColor=GUI.color;
            try
            {
                // The fade reaches full opacity halfway through the reveal.
                GUI.color=new Color(oldColor.r,oldColor.g,oldColor.b,oldColor.a*Mathf.Clamp01(progress*2f));
                float breathe=Mathf.Sin(elapsed*1.9f+index*1.4f)*4f;
                float centre=hit.center.x;
                float booster=hit.y+110f+breathe-(hover?7:0);
                DrawHalo(new Rect(centre-145f,booster-135f,290f,310f),WithAlpha(rarity,active?.42f:.24f));
                // Small background motes give the reveal life without obscuring the wrapper text.
                for(int particle=0;particle<13;particle++)
                {
                    float fall=Mathf.Repeat(elapsed*(.22f+(particle%3)*.07f)+particle*.173f,1f);
                    float x=centre+Mathf.Sin(particle*7.1f+index)*(38+particle*3);
                    float y=booster+120f-fall*250f;
                    float wave=Mathf.Sin(fall*Mathf.PI)*.65f;
                    Fill(new Rect(x,y,particle%4==0?2:1,particle%4==0?12:4),WithAlpha(rarity,wave));
                }
                GUI.DrawTexture(new Rect(centre-65f,booster-110f,130f,220f),BoosterTexture(option.RarityIndex));
                DrawHalo(new Rect(centre-35f,booster+92f,70f,19f),WithAlpha(rarity,.65f));
                ShadowLabel(new Rect(hit.x,hit.y+226f,hit.width,28f),Safe(option.RarityText,"Commune").ToUpperInvariant(),Style(17,rarity,FontStyle.Bold,TextAnchor.MiddleCenter));

                Rect detail=new Rect(hit.x+4f,hit.y+263f,hit.width-8f,119f);
                Fill(detail,new Color(.025f,.04f,.045f,hover?.9f:.76f));
                Fill(new Rect(detail.x,detail.y,detail.width,2f),WithAlpha(rarity,active?1f:.45f));
                // A fixed, ungrouped row per stat avoids boundary clipping for long names or values.
                ShadowLabel(new Rect(detail.x+10f,detail.y+10f,detail.width-20f,32f),Safe(option.BonusName,"Bonus")+"  "+Safe(option.BonusValue,option.BonusText),Style(21,option.BonusSuppressed?Muted:Good,FontStyle.Bold,TextAnchor.MiddleCenter));
                if(option.MalusSuppressed)ShadowLabel(new Rect(detail.x+10f,detail.y+50f,detail.width-20f,29f),"Aucun malus",Style(19,rarity,FontStyle.Bold,TextAnchor.MiddleCenter));
                else
                {
                    ShadowLabel(new Rect(detail.x+10f,detail.y+49f,detail.width-20f,29f),Safe(option.MalusName,"Malus")+"  "+Safe(option.MalusValue,option.MalusText),Style(19,Bad,FontStyle.Bold,TextAnchor.MiddleCenter));
                    GUI.Label(new Rect(detail.x+10f,detail.y+84f,detail.width-20f,22f),option.MalusTitle??"",Style(13,Muted,FontStyle.Normal,TextAnchor.MiddleCenter));
                }
                ShadowLabel(new Rect(hit.x,hit.y+393f,hit.width,25f),(_pendingChoiceId==choice.Id?"…":"[ "+(index+1)+" ]  "+(hover?"CHOISIR CETTE CELLULE":"CHOISIR")),Style(13,active?rarity:Color.white,FontStyle.Bold,TextAnchor.MiddleCenter));
                // GUI.enabled is narrowed only around the invisible button and then restored, so a
                // disabled card ignores clicks without disabling later controls.
                bool oldEnabled=GUI.enabled; GUI.enabled=oldEnabled&&enabled; bool clicked=GUI.Button(hit,"",_invisible); GUI.enabled=oldEnabled; if(clicked)SelectChoice(index);
            }
            finally{GUI.color=oldColor;}
        }

        /// <summary>
        /// Sends a choice. It is ignored unless a choice with at least two options is shown, the
        /// index is 0 or 1, nothing is pending for that choice, and 0.85 s have passed since its
        /// reveal. A fresh request id lets Update match the acknowledgement. Hosts with
        /// IChoiceRequestHost receive the id, and others get ChoosePowerUp without it. If sending
        /// throws, the pending state is cleared, a notice is shown and the exception is rethrown.
        /// </summary>
        private void SelectChoice(int index)
        {
            if(!HasChoice||_state.CurrentChoice.Options.Count<2||index<0||index>1||_pendingChoiceId==_state.CurrentChoice.Id||Time.unscaledTime-_revealStarted<0.85f)return;
            _pendingChoiceId=_state.CurrentChoice.Id;
            _pendingRequestId=Guid.NewGuid().ToString("N");
            _pendingStarted=Time.unscaledTime;
            _choiceNotice="";
            _choiceNoticeUntil=0f;
            try
            {
                IChoiceRequestHost requestHost=_host as IChoiceRequestHost;
                if(requestHost!=null)requestHost.SubmitPowerUpChoice(_pendingRequestId,_pendingChoiceId,index);
                else _host.ChoosePowerUp(_pendingChoiceId,index);
            }
            catch{ResetPendingChoice();ShowChoiceNotice("Impossible d'envoyer le choix. Réessaie ton choix.");throw;}
        }

        private void DrawRewardReminder()
        {
            // Shown while the choice is minimized; clicking it has the same effect as F7.
            Rect remind=new Rect((_width-340f)*.5f,42f,340f,36f);
            if(Button(remind,"F7  ·  Choisir ma cellule de stats",highlight:true))_choiceMinimized=false;
        }

        private static Color WithAlpha(Color value,float alpha)
        {
            value.a=alpha;
            return value;
        }

        /// <summary>
        /// Draws a dark copy offset by (1, 2), then the text itself. The style's color is put back
        /// afterwards, so shared styles keep their color.
        /// </summary>
        private void ShadowLabel(Rect rect,string text,GUIStyle style)
        {
            Color oldColor=style.normal.textColor;
            style.normal.textColor=new Color(0f,0f,0f,.8f);
            GUI.Label(new Rect(rect.x+1f,rect.y+2f,rect.width,rect.height),text,style);
            style.normal.textColor=oldColor;
            GUI.Label(rect,text,style);
        }

        /// <summary>
        /// Soft radial dot built once: alpha is (1 - distance)² from the center, so halfway out
        /// gives 0.25. It is tinted by multiplying GUI.color.
        /// </summary>
        private void DrawHalo(Rect rect,Color tint)
        {
            if(_halo==null)
            {
                _halo=new Texture2D(64,64,TextureFormat.RGBA32,false);
                _halo.hideFlags=HideFlags.HideAndDontSave;
                _halo.wrapMode=TextureWrapMode.Clamp;
                _halo.filterMode=FilterMode.Bilinear;
                Color[] pixels=new Color[64*64];
                for(int y=0;y<64;y++)
                    for(int x=0;x<64;x++)
                    {
                        float distance=Mathf.Sqrt(Mathf.Pow((x-31.5f)/31.5f,2f)+Mathf.Pow((y-31.5f)/31.5f,2f));
                        float alpha=Mathf.Pow(Mathf.Clamp01(1f-distance),2f);
                        pixels[y*64+x]=new Color(1f,1f,1f,alpha);
                    }
                _halo.SetPixels(pixels);
                _halo.Apply(false,true);
            }
            Color oldColor=GUI.color;
            GUI.color=oldColor*tint;
            GUI.DrawTexture(rect,_halo);
            GUI.color=oldColor;
        }

        /// <summary>
        /// Builds and caches the booster texture for a rarity, clamping out-of-range indices to
        /// 0–5. The shape is a rounded rectangle with a soft edge, striped ends with rarity-colored
        /// bands, and a rarity-tinted middle with ribbons, chevrons and two light streaks. Rows are
        /// flipped on write, so y = 0 is the top.
        /// </summary>
        private Texture2D BoosterTexture(int rarityIndex)
        {
            int rarity=Mathf.Clamp(rarityIndex,0,5);
            if(_boosters[rarity]!=null)return _boosters[rarity];
            // Durable 160x300 booster; no role-specific imagery, only its supplied rarity color.
            Texture2D texture=new Texture2D(160,300,TextureFormat.RGBA32,false){ hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
            Color[] pixels=new Color[160*300];
            Color accent=RarityColor(rarity);
            for(int y=0;y<300;y++)
                for(int x=0;x<160;x++)
                {
                    float halfWidth=Mathf.Abs(x-79.5f),halfHeight=Mathf.Abs(y-149.5f);
                    float dx=Mathf.Max(halfWidth-27f,0f),dy=Mathf.Max(halfHeight-100f,0f);
                    // Distance to a rounded box with an inner half-size of 27×100 and a radius of
                    // 23, so the outline is 100 wide and 246 tall. Alpha 0.5 minus the distance
                    // gives about one pixel of antialiasing.
                    float distance=Mathf.Sqrt(dx*dx+dy*dy)-23f;float alpha=Mathf.Clamp01(.5f-distance);
                    if(alpha<=0f)continue;
                    // Horizontal shading: brightest at the center column, falling to 0.25 at 51
                    // pixels out, since 2601 is 51².
                    float shade=.25f+.75f*Mathf.Sqrt(Mathf.Clamp01(1f-halfWidth*halfWidth/2601f));
                    Color paper=new Color(.09f,.13f,.15f,1f)*shade;
                    if(y<64||y>235)
                    {
                        float stripe=y%9<3?.13f:.26f;paper=new Color(.24f+stripe,.29f+stripe,.3f+stripe,1f)*shade;
                        if(y<36||y>264)paper*=.65f;
                        if((y>=54&&y<=59)||(y>=239&&y<=244))paper=accent*(.5f+shade*.4f);
                    }
                    else
                    {
                        // Pulls of large and fine ribbons create folds without depending on any deck artwork.
                        float ribbon=.7f+.17f*Mathf.Sin(y*.12f)+.08f*Mathf.Sin(y*.39f+x*.09f);
                        paper=Color.Lerp(paper,accent*(ribbon*shade),.75f);
                        if(halfWidth>37f)paper=new Color(.1f,.18f,.19f,1f)*shade;
                        if(halfWidth<27f&&(y==88||y==210))paper=accent*.9f;
                        for(int chevron=0;chevron<3;chevron++)if(halfWidth<15f&&Mathf.Abs(y-(116+chevron*28)-halfWidth*.7f)<2.6f)paper=Color.Lerp(accent,Color.white,.75f);
                        if(x>42&&x<48)paper=Color.Lerp(paper,Color.white,.45f);if(x>51&&x<54)paper=Color.Lerp(paper,Color.white,.18f);
                    }
                    paper.a=alpha;pixels[(299-y)*160+x]=paper;
                }
            texture.SetPixels(pixels);texture.Apply(false,true);_boosters[rarity]=texture;return texture;
        }

        /// <summary>
        /// Closes windows and releases capture, then destroys the generated textures; they use
        /// HideAndDontSave, so they are not freed on their own.
        /// </summary>
        public void Dispose()
        {
            Close();
            ClearSurvivalMapTextures();
            if(_halo!=null)UnityEngine.Object.Destroy(_halo);
            for(int i=0;i<_boosters.Length;i++)
                if(_boosters[i]!=null)UnityEngine.Object.Destroy(_boosters[i]);
        }

        /// <summary>
        /// Window frame: backdrop, a 4-pixel accent strip, then the title and subtitle at fixed
        /// offsets. Callers start their content about 100 below the top.
        /// </summary>
        private void DrawWindow(Rect rect, string title, string subtitle)
        {
            Fill(rect, Backdrop);
            Fill(new Rect(rect.x,rect.y,rect.width,4f), Accent);
            GUI.Label(new Rect(rect.x+25f,rect.y+18f,rect.width-160f,38f),title,_title);
            GUI.Label(new Rect(rect.x+25f,rect.y+62f,rect.width-50f,34f),subtitle,_muted);
        }

        /// <summary>
        /// Footer line: host status first, otherwise a hint that depends on whether a choice is
        /// shown and pending.
        /// </summary>
        private void DrawStatus(Rect window)
        {
            string text = _state.Status;
            if (string.IsNullOrEmpty(text)) text = HasChoice ? (_pendingChoiceId == _state.CurrentChoice.Id ? "Validation du choix…" : "Clique sur une carte pour la choisir.") : "TAB ou Échap pour fermer";
            GUI.Label(new Rect(window.x+25f,window.yMax-40f,window.width-50f,27f),text,_small);
        }

        /// <summary>
        /// Flat button: fill color from highlight, hover and enabled, then an invisible GUI button
        /// for the click, then the centered label. GUI.enabled is combined with the caller's value
        /// and restored, so a button inside a disabled area stays disabled.
        /// </summary>
        private bool Button(Rect rect,string text,bool highlight=false,bool enabled=true)
        {
            bool oldEnabled=GUI.enabled;
            GUI.enabled = oldEnabled && enabled;
            bool hover = rect.Contains(Event.current.mousePosition);
            Color color=highlight?Accent:new Color(.17f,.21f,.23f,1f);
            if(!enabled)color=new Color(.14f,.17f,.18f,1f);
            else if(hover)
            {
                // Explicit hover colors.
                color = highlight ? new Color(1f,.92f,.45f,1f) : new Color(.27f,.31f,.32f,1f);
            }
            Fill(rect,color);
            bool clicked=GUI.Button(rect,"",_invisible);
            GUIStyle style=new GUIStyle(_center);style.normal.textColor=!enabled?Muted:highlight?Backdrop:Color.white;
            GUI.Label(rect,text,style);
            GUI.enabled=oldEnabled;return clicked;
        }

        /// <summary>
        /// Linear lookup by id; returns null for a null list, an empty id or no match.
        /// </summary>
        private PlayerRow FindPlayer(string id)
        {
            if (_state.Players == null || string.IsNullOrEmpty(id)) return null;
            for (int i=0;i<_state.Players.Count;i++){PlayerRow p=_state.Players[i];if(p!=null&&p.Id==id)return p;}
            return null;
        }
        private int PlayerCount(){return _state.Players==null?0:_state.Players.Count;}
        /// <summary>
        /// Falls back to a placeholder priced at 10 per XP when the host has no entry for that
        /// amount.
        /// </summary>
        private PotionView FindPotion(int xp)
        {
            if(_state.Potions!=null)for(int i=0;i<_state.Potions.Count;i++)if(_state.Potions[i]!=null&&_state.Potions[i].Xp==xp)return _state.Potions[i];
            return new PotionView{Xp=xp,Price=xp*10};
        }
        /// <summary>
        /// Centers a rect of the requested size, shrunk so at least 15 is left on each side of the
        /// virtual screen.
        /// </summary>
        private Rect Centered(float width,float height){width=Mathf.Min(width,_width-30f);height=Mathf.Min(height,_height-30f);return new Rect((_width-width)/2f,(_height-height)/2f,width,height);}
        /// <summary>
        /// Invariant formatting gives plain digits, with no group separators whatever the system
        /// culture.
        /// </summary>
        private static string Number(long value){return value.ToString(CultureInfo.InvariantCulture);}
        /// <summary>
        /// Null and empty both fall back; a whitespace-only value is kept as it is.
        /// </summary>
        private static string Safe(string value,string fallback){return string.IsNullOrEmpty(value)?fallback:value;}
        /// <summary>
        /// Solid rectangle tinted by multiplying the current GUI.color, so fades applied through
        /// GUI.color also affect fills.
        /// </summary>
        private static void Fill(Rect rect,Color color){Color old=GUI.color;GUI.color=old*color;GUI.DrawTexture(rect,Texture2D.whiteTexture);GUI.color=old;}
        /// <summary>
        /// Index 0 and any unknown index use the neutral color.
        /// </summary>
        private static Color RarityColor(int index)
        {
            switch(index){case 1:return new Color(.44f,.88f,.57f,1f);case 2:return new Color(.35f,.66f,1f,1f);case 3:return new Color(.77f,.48f,1f,1f);case 4:return new Color(1f,.74f,.2f,1f);case 5:return new Color(1f,.2f,.25f,1f);default:return new Color(.86f,.88f,.89f,1f);}
        }
        /// <summary>
        /// Three-bar chart icon with heights 7, 12 and 17, bottom-aligned 24 below the top of the
        /// rect.
        /// </summary>
        private static void DrawChart(Rect rect,Color color)
        {
            for(int i=0;i<3;i++){float h=7+i*5;Fill(new Rect(rect.x+7+i*7,rect.y+24-h,4,h),color);}
        }
        /// <summary>
        /// Draws a line as a thin rect: the GUI matrix is rotated around from toward to, a rect of
        /// the line's length is filled, and the matrix is restored.
        /// </summary>
        private static void DrawLine(Vector2 from,Vector2 to,Color color,float thickness)
        {
            Matrix4x4 old=GUI.matrix;
            try
            {
                GUIUtility.RotateAroundPivot(Mathf.Atan2(to.y-from.y,to.x-from.x)*Mathf.Rad2Deg,from);
                Fill(new Rect(from.x,from.y-thickness/2f,Vector2.Distance(from,to),thickness),color);
            }
            finally{GUI.matrix=old;}
        }
        /// <summary>
        /// Double-headed arrow: a line with two short strokes at each end.
        /// </summary>
        private static void DrawChoiceArrow(Vector2 from,Vector2 to,Color color)
        {
            DrawLine(from,to,color,2);DrawLine(from,new Vector2(from.x+6,from.y-5),color,2);DrawLine(from,new Vector2(from.x+6,from.y+5),color,2);DrawLine(to,new Vector2(to.x-6,to.y-5),color,2);DrawLine(to,new Vector2(to.x-6,to.y+5),color,2);
        }
        /// <summary>
        /// Potion flask icon made of four rects: neck, shoulders, body and a translucent highlight.
        /// </summary>
        private static void DrawFlask(Rect rect,Color color)
        {
            Fill(new Rect(rect.x+7,rect.y,8,7),color);Fill(new Rect(rect.x+5,rect.y+7,12,5),color);Fill(new Rect(rect.x,rect.y+12,22,18),color);Fill(new Rect(rect.x+4,rect.y+15,3,10),new Color(1,1,1,.4f));
        }
    }
}
