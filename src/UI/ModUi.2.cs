/*
 * Draws an IMGUI overlay for a game mod and turns key presses into panel, reward-choice, cheat,
 * monster-control and survival actions. Each frame the host's UiState snapshot is pulled in
 * Update, which closes panels that no longer apply, matches reward acknowledgements or times them
 * out, and handles keys. Draw then renders from the same fields under a scaled GUI matrix.
 * Optional host features are found by casting the single host reference to extra interfaces, and
 * most calls into them are wrapped so that a throwing host yields a notice or a default view.
 * Input capture is pushed to the host only when WantsInput changes, and Dispose destroys the
 * textures generated here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    /// <summary>
    /// Keeps all panel flags, drafts and animation values across frames, so one instance is meant
    /// to live as long as the overlay. Roster, shop and cheats are opened one at a time: each
    /// toggle clears the other two flags.
    /// </summary>
    public sealed class ModUi
    {
        /// <summary>
        /// Checked for null in the constructor. Every optional capability (cheats, survival,
        /// monsters, HUD, layout) is found by casting this same reference with "as" at the point of
        /// use.
        /// </summary>
        private readonly IUiHost _host;
        private bool _rosterOpen;
        private bool _shopOpen;
        private bool _cheatsOpen;
        /// <summary>
        /// Last value sent to the host's SetInputCaptured. SyncInputCapture compares against it, so
        /// the host is called only when the wanted state flips.
        /// </summary>
        private bool _captured;
        /// <summary>
        /// 0 items, 1 players, 2 commands, 3 monsters, 4 survival. DrawCheats falls back to 0 when
        /// the host lacks the interface that tab needs.
        /// </summary>
        private int _cheatTab;
        private string _cheatSearch = "";
        /// <summary>
        /// Search term the filtered list was last built from. Null forces FilterCheatItems to
        /// rebuild even if the search box text is unchanged, which is how RefreshCheatItems
        /// invalidates it.
        /// </summary>
        private string _cheatFilteredSearch;
        private string _cheatPlayerId = "";
        /// <summary>
        /// Set when the selected target vanished from the player list. While set, EnsureCheatPlayer
        /// does not silently fall back to the local player; a manual pick in the list clears it.
        /// </summary>
        private bool _cheatPlayerLost;
        private int _cheatItemId;
        private int _cheatStatIndex;
        /// <summary>
        /// Text-field contents kept as raw strings and parsed only on submit, so invalid typing is
        /// shown back to the user instead of being lost.
        /// </summary>
        private string _cheatXp = "10";
        private string _cheatStatValue = "100";
        /// <summary>
        /// Index into CheatRarityNames, sent as RarityIndex with a GiveCell request.
        /// </summary>
        private int _cheatRarityIndex;
        private string _cheatLocalNotice = "";
        private Vector2 _cheatItemScroll;
        private Vector2 _cheatPlayerScroll;
        private Vector2 _cheatToolsScroll;
        private string _cheatCommand = "";
        /// <summary>
        /// Deduplicated, name-sorted copy of the host catalogue. _cheatFilteredItems holds
        /// references to a subset of these entries for the current search term.
        /// </summary>
        private readonly List<CheatItemView> _cheatItems = new List<CheatItemView>();
        private readonly List<CheatItemView> _cheatFilteredItems = new List<CheatItemView>();
        private readonly List<CheatMonsterView> _cheatMonsters = new List<CheatMonsterView>();
        private int _cheatMonsterId;
        /// <summary>
        /// False makes DrawCheatMonsters load the catalogue lazily. RefreshCheatItems also clears
        /// it, so reopening the cheats panel reloads monsters on first visit to that tab.
        /// </summary>
        private bool _cheatMonstersLoaded;
        /// <summary>
        /// Latched while the host reports IsStarting, so the cheats panel can close itself once
        /// control actually becomes active, even if that happens a few frames later.
        /// </summary>
        private bool _monsterAwaitingStart;
        /// <summary>
        /// Previous Active value, used by ObserveMonsterControlTransition to detect the frame where
        /// control switches on.
        /// </summary>
        private bool _monsterWasActive;
        private Vector2 _cheatMonsterScroll;
        private Vector2 _cheatMonsterToolsScroll;
        /// <summary>
        /// What has been requested from the preview host, so SyncMonsterPreview only calls
        /// SelectMonsterPreview again when the wanted monster differs or no preview is open.
        /// </summary>
        private bool _monsterPreviewOpen;
        private int _monsterPreviewSelection;
        private string _cheatMonsterSearch = "";
        /// <summary>
        /// Refreshed from the host in every Update and Draw through
        /// ObserveMonsterControlTransition. Its Active flag drives MonsterHudOnly.
        /// </summary>
        private MonsterControlView _monsterView = new MonsterControlView();
        /// <summary>
        /// Unscaled time when the pending reward request was sent. Update gives up after 8 seconds
        /// without a matching acknowledgement.
        /// </summary>
        private float _pendingStarted;
        /// <summary>
        /// Unscaled time after which _choiceNotice stops being shown as the hint; ShowChoiceNotice
        /// sets it 6 seconds ahead.
        /// </summary>
        private float _choiceNoticeUntil;
        private bool _choiceMinimized;
        /// <summary>
        /// Card focused by the arrow keys (0 left, 1 right) and picked by Enter. It resets to 0
        /// whenever a new choice is revealed.
        /// </summary>
        private int _keyboardChoice;
        /// <summary>
        /// Unscaled time the current choice id was first seen. It drives the card drop-in animation
        /// and the 0.85 second lock before a pick is accepted.
        /// </summary>
        private float _revealStarted;
        /// <summary>
        /// Animated fill fraction of the XP bar, 0..1, eased toward the real progress in DrawXp.
        /// </summary>
        private float _xpDisplay;
        /// <summary>
        /// One generated texture per rarity index 0..4, built on first use by BoosterTexture and
        /// destroyed in Dispose.
        /// </summary>
        private readonly Texture2D[] _boosters = new Texture2D[5];
        private Texture2D _halo;
        private Vector2 _rosterScroll;
        private Vector2 _shopScroll;
        /// <summary>
        /// Pixel offset of the spectator list, clamped each draw to the current content height.
        /// </summary>
        private float _spectatorScroll;
        /// <summary>
        /// Never null: Update substitutes an empty UiState when the host returns null, and Draw
        /// resets it on disconnect.
        /// </summary>
        private UiState _state = new UiState();
        private string _selectedPlayerId = "";
        /// <summary>
        /// Choice id and request id of the submission awaiting an acknowledgement. Both are empty
        /// when nothing is pending.
        /// </summary>
        private string _pendingChoiceId = "";
        private string _pendingRequestId = "";
        private string _choiceNotice = "";
        /// <summary>
        /// Id of the choice whose reveal animation has started. A different current id triggers a
        /// fresh reveal in Update.
        /// </summary>
        private string _revealedChoiceId = "";
        /// <summary>
        /// Player the animated XP bar belongs to; switching players snaps the bar instead of
        /// animating across.
        /// </summary>
        private string _xpPlayerId = "";
        /// <summary>
        /// Built lazily by EnsureStyles on the first Draw, because they copy GUI.skin, which Unity
        /// only allows inside OnGUI. A null _label means they are not built yet.
        /// </summary>
        private GUIStyle _label;
        private GUIStyle _muted;
        private GUIStyle _small;
        private GUIStyle _title;
        private GUIStyle _heading;
        private GUIStyle _center;
        private GUIStyle _value;
        private GUIStyle _wrap;
        /// <summary>
        /// A button style with every background removed, used to get click handling over areas that
        /// are painted separately.
        /// </summary>
        private GUIStyle _invisible;
        /// <summary>
        /// Size of the virtual canvas in scaled units, recomputed every Draw. All layout code
        /// positions against these rather than Screen.
        /// </summary>
        private float _width;
        private float _height;
        public KeyCode ToggleKey = KeyCode.Tab;
        public KeyCode ShopKey = KeyCode.F6;
        /// <summary>
        /// Passed to UiLayout.PlayerHud to shift the XP and stamina block from its default place.
        /// </summary>
        public float XpOffsetY = 200f;
        public float XpOffsetX = 0f;
        /// <summary>
        /// Multiplied into the resolution-based scale before the 0.5–2.5 clamp, so it cannot push
        /// the scale out of that range.
        /// </summary>
        public float UiScale = 1f;
        /// <summary>
        /// Paired with the 900 reference height in Draw: at 1600×900 with UiScale 1 the scale is
        /// exactly 1.
        /// </summary>
        private const float ReferenceWidth = 1600f;

        /// <summary>
        /// Latest survival snapshot from the host, replaced by ReadSurvivalState; an empty view
        /// means the Inactive stage.
        /// </summary>
        private SurvivalView _survivalView = new SurvivalView();
        private readonly List<SurvivalMapView> _survivalMaps = new List<SurvivalMapView>();
        /// <summary>
        /// Player ids marked as hunters in the manual setup draft, compared ordinally.
        /// </summary>
        private readonly HashSet<string> _survivalDraftHunters = new HashSet<string>(StringComparer.Ordinal);
        private string _survivalDraftMap = "";
        private string _survivalNotice = "";
        private string _survivalRound = "";
        /// <summary>
        /// Draft flags for the survival setup form. While _survivalDraftReady is false,
        /// EnsureSurvivalDraft reseeds the whole draft from the host view.
        /// </summary>
        private bool _survivalDraftRandom = true;
        private bool _survivalDraftReady;
        private bool _survivalMapsLoaded;
        private bool _survivalDraftTest;
        /// <summary>
        /// Parallel arrays indexed by _cheatStatIndex. Index 5 is the only one validated as a whole
        /// number; SubmitCheatStat enforces the matching minimum and maximum.
        /// </summary>
        private static readonly string[] CheatStatNames = new string[] { "Vie", "Force", "Endurance", "Radiation maximale", "Vitesse", "Capacité d'objets" };
        private static readonly double[] CheatStatMinimums = new double[] { 50, 50, 50, 50, 50, 2 };
        private static readonly double[] CheatStatMaximums = new double[] { 200, 150, 200, 150, 150, 5 };
        /// <summary>
        /// Position here is the RarityIndex sent for a given cell and also matches the RarityColor
        /// cases.
        /// </summary>
        private static readonly string[] CheatRarityNames = new string[] { "Commune", "Peu commune", "Rare", "Epic", "Légendaire" };
        private Vector2 _survivalSetupScroll;
        private Vector2 _survivalMapScroll;
        private Vector2 _survivalPlayerScroll;
        private Vector2 _survivalTestToolsScroll;
        /// <summary>
        /// Overlay palette shared by windows, rows and state colours.
        /// </summary>
        private static readonly Color Backdrop = new Color(0.035f, 0.055f, 0.070f, 0.98f);
        private static readonly Color Panel = new Color(0.065f, 0.090f, 0.105f, 0.98f);
        private static readonly Color Row = new Color(0.095f, 0.125f, 0.140f, 0.98f);
        private static readonly Color Accent = new Color(1.0f, 0.83f, 0.19f, 1f);
        private static readonly Color Muted = new Color(0.65f, 0.70f, 0.72f, 1f);
        private static readonly Color Good = new Color(0.48f, 0.90f, 0.61f, 1f);
        private static readonly Color Bad = new Color(1.0f, 0.48f, 0.44f, 1f);
        /// <summary>
        /// The seven shop rows, in display order. Each is looked up in the host's potion list by XP
        /// amount.
        /// </summary>
        private static readonly int[] PotionXp = new int[] { 1, 5, 10, 20, 40, 75, 100 };

        public ModUi(IUiHost host)
        {
            // Everything else calls _host without null checks, so it is rejected here.
            if (host == null) throw new ArgumentNullException("host");
            _host = host;
        }

        /// <summary>
        /// Hosts without IUiVisibilityHost are treated as always renderable. A throwing host hides
        /// the overlay for that call instead of propagating.
        /// </summary>
        private bool CanRender
        {
            get
            {
                IUiVisibilityHost host = _host as IUiVisibilityHost;
                try { return host == null || host.CanRenderModUi; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Order matters: an open cheats panel wins even in monster mode, then survival stages that
        /// need a button, then the normal panels, which monster mode suppresses. A minimized reward
        /// choice alone does not make the overlay visible.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (!CanRender) return false;
                if (_cheatsOpen && CanUseCheats) return true;
                if (SurvivalNeedsInput) return true;
                return !MonsterHudOnly && (_rosterOpen || _shopOpen || (HasChoice && !_choiceMinimized));
            }
        }

        /// <summary>
        /// Requires a connection on top of Visible, so a disconnected overlay never asks the host
        /// to capture input.
        /// </summary>
        public bool WantsInput
        {
            get { return Visible && _state.IsConnected; }
        }

        /// <summary>
        /// One option is enough to count as a choice for visibility, but SelectChoice and the card
        /// buttons need at least two before a pick is possible.
        /// </summary>
        private bool HasChoice
        {
            get
            {
                return CanRender && !MonsterHudOnly && !SurvivalBlocksPlayerHud && _state.CanChooseRewards && _state.CurrentChoice != null &&
                    _state.CurrentChoice.Options != null && _state.CurrentChoice.Options.Count > 0;
            }
        }

        /// <summary>
        /// Requires the host to implement IHostCheatHost and report permission. Any exception reads
        /// as no permission.
        /// </summary>
        private bool CanUseCheats
        {
            get
            {
                IHostCheatHost host = _host as IHostCheatHost;
                try { return host != null && host.CanUseCheats; }
                catch { return false; }
            }
        }

        public void Update()
        {
            // Reads survival state right after the snapshot, because SurvivalBlocksPlayerHud and
            // SurvivalNeedsInput are used below and in Visible.
            _state = _host.GetState() ?? new UiState();
            ReadSurvivalState();
            // When disconnected or hidden, everything transient is dropped so a reconnect starts
            // with closed panels and no pending reward.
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
                // Permission can be lost while the panel is open; the next Draw would otherwise
                // still draw it.
                if (!CanUseCheats) _cheatsOpen = false;
                // Runs before MonsterHudOnly is read below, so a monster that became active this
                // frame already hides the player panels.
                ObserveMonsterControlTransition();
                if (MonsterHudOnly) { _rosterOpen = false; _shopOpen = false; }
                PlayerRow local = FindPlayer(_state.LocalPlayerId);
                // The host's inventory is centred only while the normal player HUD is showing and
                // the local player is alive.
                SetInventoryCentered(!MonsterHudOnly && !SurvivalBlocksPlayerHud && local != null && !IsLocalDead(local));
                // Leaving the shop closes the shop panel even if it was open.
                if (!_state.IsInShop) _shopOpen = false;
                if (!HasChoice)
                {
                    ResetPendingChoice();
                    _revealedChoiceId = "";
                    _choiceMinimized = false;
                }
                else
                {
                    // The host replaced the choice while a pick was in flight; the old request can
                    // no longer apply, so the pending state is dropped.
                    if (!string.IsNullOrEmpty(_pendingChoiceId) && _state.CurrentChoice.Id != _pendingChoiceId) ResetPendingChoice();
                    ChoiceAckView ack = _state.ChoiceAck;
                    // An acknowledgement counts only if both its request id and choice id match,
                    // so a late answer to an earlier request is ignored.
                    if (!string.IsNullOrEmpty(_pendingRequestId) && ack != null && ack.RequestId == _pendingRequestId && ack.ChoiceId == _pendingChoiceId)
                    {
                        ResetPendingChoice();
                        // A refusal shows the host's message, or a default when the message is
                        // empty.
                        if (!ack.Accepted) ShowChoiceNotice(string.IsNullOrEmpty(ack.Message) ? "Choix refusé par l'hôte. Réessaie ton choix." : ack.Message);
                    }
                    else if (!string.IsNullOrEmpty(_pendingRequestId) && Time.unscaledTime - _pendingStarted >= 8f)
                    {
                        ResetPendingChoice();
                        ShowChoiceNotice("Pas de réponse de l'hôte. Réessaie ton choix.");
                    }
                }
                // A new choice id restarts the reveal: clears notices, restarts the animation,
                // unminimizes and closes roster and shop so the cards are seen.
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
                // The else-if chain handles only one key action per frame, with the cheats key
                // checked first. Cheats cannot be opened during loading, hunter preparation or the
                // finished screen.
                if (GameAdapter.UiKeyDown(KeyCode.BackQuote) && CanUseCheats && _survivalView.Stage != SurvivalStage.Loading && _survivalView.Stage != SurvivalStage.PreparingHunters && _survivalView.Stage != SurvivalStage.Finished)
                {
                    _cheatsOpen = !_cheatsOpen;
                    _rosterOpen = false;
                    _shopOpen = false;
                    if (_cheatsOpen)
                    {
                        _cheatLocalNotice = "";
                        // Reloads the catalogue and picks a target each time the panel opens, so
                        // the item list reflects the current host state.
                        RefreshCheatItems();
                        EnsureCheatPlayer();
                    }
                }
                else if (!MonsterHudOnly && !SurvivalBlocksPlayerHud && GameAdapter.UiKeyDown(ToggleKey))
                {
                    _rosterOpen = !_rosterOpen;
                    _shopOpen = false;
                    _cheatsOpen = false;
                    // Opening the roster with nothing selected shows the local player's stats by
                    // default.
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
                    // Escape closes any open panel first; only when none is open does it hide or
                    // restore the reward cards.
                    if (_rosterOpen || _shopOpen || _cheatsOpen) { _rosterOpen = false; _shopOpen = false; _cheatsOpen = false; }
                    else if (HasChoice) _choiceMinimized = !_choiceMinimized;
                }
                else if (HasChoice && !_rosterOpen && !_shopOpen && !_cheatsOpen)
                {
                    // F7 brings the cards back, matching the label on the reminder button drawn
                    // while they are minimized.
                    if (GameAdapter.UiKeyDown(KeyCode.F7)) _choiceMinimized = false;
                    if (!_choiceMinimized)
                    {
                        // Arrows only move focus; selection happens on a number key or Enter.
                        if (GameAdapter.UiKeyDown(KeyCode.LeftArrow)) _keyboardChoice = 0;
                        if (GameAdapter.UiKeyDown(KeyCode.RightArrow)) _keyboardChoice = 1;
                        // SelectChoice repeats every eligibility check, so a key press during the
                        // reveal lock or while pending is ignored there.
                        if (GameAdapter.UiKeyDown(KeyCode.Alpha1) || GameAdapter.UiKeyDown(KeyCode.Keypad1)) SelectChoice(0);
                        else if (GameAdapter.UiKeyDown(KeyCode.Alpha2) || GameAdapter.UiKeyDown(KeyCode.Keypad2)) SelectChoice(1);
                        else if (GameAdapter.UiKeyDown(KeyCode.Return) || GameAdapter.UiKeyDown(KeyCode.KeypadEnter)) SelectChoice(_keyboardChoice);
                    }
                }
            }
            // Runs on both branches so a disconnect also clears any open monster preview and
            // releases input capture.
            SyncMonsterPreview();
            SyncInputCapture();
        }

        /// <summary>
        /// Reads WantsInput rather than a flag, so any change to panel flags is picked up on the
        /// next call.
        /// </summary>
        private void SyncInputCapture()
        {
            bool wants = WantsInput;
            if (wants == _captured) return;
            _captured = wants;
            _host.SetInputCaptured(wants);
        }

        /// <summary>
        /// Releases everything the overlay pushed onto the host: preview, stamina and inventory
        /// overrides, and input capture. Reward and survival state are kept.
        /// </summary>
        public void Close()
        {
            _rosterOpen = false;
            _shopOpen = false;
            _cheatsOpen = false;
            ClearMonsterPreview();
            SetStaminaReplaced(false);
            SetInventoryCentered(false);
            if (_captured)
            {
                _captured = false;
                _host.SetInputCaptured(false);
            }
        }

        /// <summary>
        /// Clears only the pending submission; the revealed choice and its notices are left alone.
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
            // The notice replaces the choice hint for 6 seconds of unscaled time.
            _choiceNoticeUntil = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// Renders one IMGUI pass. It relies on Event.current, so it has to run from OnGUI, where
        /// Unity may call it several times per frame.
        /// </summary>
        public void Draw()
        {
            // A disconnect seen here undoes every host override and forgets the snapshot, so
            // nothing is drawn from stale data.
            if (!_state.IsConnected || !CanRender)
            {
                Close();
                _state = new UiState();
                _revealedChoiceId = "";
                return;
            }
            // Closing cheats here also updates capture at once, since the panel was the reason
            // input was held.
            if (_cheatsOpen && !CanUseCheats) { _cheatsOpen = false; SyncInputCapture(); }
            // Host data is read again because Draw can run between Update calls; the shortcut
            // event is eaten before any text field can receive it.
            ObserveMonsterControlTransition();
            ReadSurvivalState();
            SyncMonsterPreview();
            ConsumeCheatShortcutEvent();
            EnsureStyles();
            // The GUI matrix, colour and enabled flag are saved here and restored in the finally
            // block. This includes the early returns below, so other OnGUI code never sees this
            // overlay's scaling. The depth is this script's own and stays set when OnGUI returns.
            Matrix4x4 matrix = GUI.matrix;
            Color color = GUI.color;
            bool enabled = GUI.enabled;
            bool staminaReplaced = false;
            try
            {
                // The smaller of the two axis ratios keeps the whole 1600×900 canvas on screen. At
                // 1920×1080 both ratios are 1.2, so _width becomes 1600 and _height 900; the clamp
                // caps very small or very large screens.
                float scale = Mathf.Clamp(Mathf.Min(Screen.width / ReferenceWidth, Screen.height / 900f) * UiScale, 0.5f, 2.5f);
                _width = Screen.width / scale;
                _height = Screen.height / scale;
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
                GUI.color = Color.white;
                // A lower depth is drawn above other GUI scripts, keeping the overlay on top.
                GUI.depth = -1000;
                PlayerRow local = FindPlayer(_state.LocalPlayerId);
                bool dead = local != null && IsLocalDead(local);
                // The survival loading, preparation and result screens replace every other
                // element, including the player HUD.
                if (DrawSurvivalOverlay())
                {
                    SetInventoryCentered(false);
                    return;
                }
                // While a monster is controlled, only its health, the survival HUD and, if opened,
                // the cheats panel are drawn.
                if (MonsterHudOnly)
                {
                    SetInventoryCentered(false);
                    DrawMonsterHealth();
                    DrawSurvivalHud();
                    if (_cheatsOpen)
                    {
                        Fill(new Rect(0, 0, _width, _height), new Color(0f, 0f, 0f, 0.54f));
                        DrawCheats();
                    }
                    return;
                }
                SetInventoryCentered(local != null && !dead);
                // Dead players get the spectator list instead of the XP bar; staminaReplaced
                // records whether a stamina bar was drawn.
                if (dead) DrawSpectatorRoster();
                else if (local != null) staminaReplaced = DrawXp();
                DrawSurvivalHud();
                // The reminder stays on screen while the cards are minimized and no panel covers
                // it.
                if (HasChoice && _choiceMinimized && !_rosterOpen && !_shopOpen && !_cheatsOpen) DrawRewardReminder();
                // With nothing interactive open, only the train notice is added over the HUD.
                if (!Visible)
                {
                    DrawTrainDepartureNotice();
                    return;
                }
                // Panels get a darker backdrop than the reward cards, which stay partly visible
                // over the game.
                Fill(new Rect(0, 0, _width, _height), new Color(0f, 0f, 0f, _rosterOpen || _shopOpen || _cheatsOpen ? 0.54f : 0.24f));
                // Only one body is drawn, in this priority order, even if several flags were
                // somehow set.
                if (_cheatsOpen) DrawCheats();
                else if (_rosterOpen) DrawRoster();
                else if (_shopOpen) DrawShop();
                else if (HasChoice) DrawChoices();
                DrawTrainDepartureNotice();
            }
            finally
            {
                GUI.matrix = matrix;
                GUI.color = color;
                GUI.enabled = enabled;
                // Applied only on Repaint so Layout and input events do not flip the host's
                // stamina bar several times per frame. Early returns leave false, which restores
                // the host bar.
                if (Event.current.type == EventType.Repaint) SetStaminaReplaced(staminaReplaced);
            }
        }

        /// <summary>
        /// A host without IPlayerHudHost is skipped. If enabling the replacement throws, a second
        /// call asks for the non-replaced state, with its own failure ignored.
        /// </summary>
        private void SetStaminaReplaced(bool replaced)
        {
            IPlayerHudHost host = _host as IPlayerHudHost;
            if (host == null) return;
            try { host.SetStaminaReplaced(replaced); }
            catch
            {
                if (replaced)
                {
                    try { host.SetStaminaReplaced(false); } catch { }
                }
            }
        }

        /// <summary>
        /// Same pattern as SetStaminaReplaced: when enabling fails, the host is asked to return to
        /// the uncentred layout.
        /// </summary>
        private void SetInventoryCentered(bool centered)
        {
            IInventoryAlignmentHost host = _host as IInventoryAlignmentHost;
            if (host == null) return;
            try { host.SetInventoryCentered(centered); }
            catch
            {
                if (centered)
                {
                    try { host.SetInventoryCentered(false); } catch { }
                }
            }
        }

        /// <summary>
        /// Prefers the host's own death flag; falls back to the row's Alive value when the host
        /// lacks the interface, returns false from TryGetLocalDeath, or throws.
        /// </summary>
        private bool IsLocalDead(PlayerRow local)
        {
            if (local == null) return false;
            ILocalLifeHost host = _host as ILocalLifeHost;
            if (host != null)
            {
                try
                {
                    bool dead;
                    if (host.TryGetLocalDeath(out dead)) return dead;
                }
                catch { }
            }
            return !local.Alive;
        }

        /// <summary>
        /// Shown only while departure is blocked and rewards can be chosen; lists at most three
        /// waiting names.
        /// </summary>
        private void DrawTrainDepartureNotice()
        {
            if (!_state.TrainDepartureBlocked || !_state.CanChooseRewards) return;
            List<string> waiting = _state.PlayersAwaitingCells;
            int count = waiting == null ? 0 : waiting.Count;
            List<string> names = new List<string>();
            for (int i = 0; i < Math.Min(3, count); i++)
            {
                // Line breaks and tabs are flattened so a name cannot break the single-line
                // notice.
                string name = Safe(waiting[i], "Joueur").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
                if (name.Length > 24)
                {
                    // Names longer than 24 are cut to 23 characters plus an ellipsis. If the 23rd
                    // character opens a surrogate pair the cut moves back one, so a pair is never
                    // split.
                    int cut = 23;
                    if (char.IsHighSurrogate(name[cut - 1])) cut--;
                    name = name.Substring(0, cut) + "…";
                }
                names.Add(name);
            }
            string text = "Départ en attente : " + (names.Count == 0 ? "choix des cellules de stats" : string.Join(", ", names.ToArray()));
            // Names beyond the first three become a count, e.g. 5 waiting gives "+ 2 joueurs", and
            // exactly 4 gives the singular.
            if (count > 3) text += "  ·  + " + Number(count - 3) + " joueur" + (count == 4 ? "" : "s");
            // Capped at 1000 units and kept 20 units from each canvas edge.
            float width = Mathf.Min(1000f, _width - 40f);
            GUIStyle style = Style(14, Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            style.clipping = TextClipping.Clip;
            ShadowLabel(new Rect((_width - width) * 0.5f, 12f, width, 24f), text, style);
        }

        private void EnsureStyles()
        {
            // _label doubles as the built flag; all styles are created together, so checking one
            // is enough.
            if (_label != null) return;
            _label = Style(17, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft);
            _muted = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
            _small = Style(13, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
            _title = Style(26, Accent, FontStyle.Bold, TextAnchor.MiddleLeft);
            _heading = Style(19, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft);
            _center = Style(17, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            _value = Style(21, Accent, FontStyle.Bold, TextAnchor.MiddleRight);
            _wrap = Style(18, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft);
            _wrap.wordWrap = true;
            _invisible = new GUIStyle(GUI.skin.button);
            _invisible.normal.background = null;
            _invisible.hover.background = null;
            _invisible.active.background = null;
            _invisible.focused.background = null;
            _invisible.border = new RectOffset(0, 0, 0, 0);
        }

        private static GUIStyle Style(int size, Color color, FontStyle weight, TextAnchor alignment)
        {
            // Every call allocates a new style. Rich text is off so names or host text containing
            // tags are shown literally.
            GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, alignment = alignment, padding = new RectOffset(0, 0, 0, 0), richText = false };
            style.normal.textColor = color;
            return style;
        }

        /// <summary>
        /// Draws the stamina rail, XP bar and level for the local player, returning true only if a
        /// stamina bar was actually drawn.
        /// </summary>
        private bool DrawXp()
        {
            PlayerRow local = FindPlayer(_state.LocalPlayerId);
            if (local == null) return false;
            // Recovers the scale Draw applied, since _height is Screen.height divided by it.
            float scale = Screen.height / _height;
            Rect inventory = default(Rect);
            IUiLayoutHost layoutHost = _host as IUiLayoutHost;
            bool hasInventory = layoutHost != null && layoutHost.TryGetInventoryBounds(out inventory);
            // TryGetInventoryBounds may have written to the out value before failing, so it is
            // reset.
            if (!hasInventory) inventory = default(Rect);
            PlayerHudRects hud = UiLayout.PlayerHud(Screen.width, Screen.height, scale, hasInventory, inventory, XpOffsetX, XpOffsetY);
            Color staminaColor = new Color(1f, 0.46f, 0.12f, 1f);
            bool staminaDrawn = false;
            IPlayerHudHost hudHost = _host as IPlayerHudHost;
            float stamina = 0f;
            float maxStamina = 0f;
            bool hasStamina = false;
            // Stamina is queried only when the layout reserves room for it; an exception counts as
            // no stamina.
            if (hudHost != null && hud.ShowStamina)
            {
                try { hasStamina = hudHost.TryGetStamina(out stamina, out maxStamina); }
                catch { }
            }
            // NaN, infinite or non-positive maximums skip the bar rather than drawing garbage
            // widths.
            if (hasStamina && Finite(stamina) && Finite(maxStamina) && maxStamina > 0f)
            {
                ShadowLabel(hud.StaminaLabel, "STAM", Style(10, staminaColor, FontStyle.Bold, TextAnchor.MiddleCenter));
                Rect rail = hud.StaminaRail;
                Fill(new Rect(rail.x - 1f, rail.y - 1f, rail.width + 2f, rail.height + 2f), new Color(0f, 0f, 0f, 0.7f));
                Fill(rail, new Color(0.2f, 0.1f, 0.035f, 0.82f));
                // The fill is the clamped ratio of the rail width, e.g. 30 of 120 stamina fills a
                // quarter.
                Fill(new Rect(rail.x, rail.y, rail.width * Mathf.Clamp01(stamina / maxStamina), rail.height), staminaColor);
                staminaDrawn = true;
            }
            // A non-positive XP requirement is treated as the top level.
            string xpText = local.XpToNextLevel <= 0 ? "XP MAX." : Number(local.XpInLevel) + "/" + Number(local.XpToNextLevel) + " XP";
            ShadowLabel(hud.XpValue, xpText, Style(14, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter));
            Rect xpRail = hud.XpRail;
            Fill(new Rect(xpRail.x - 1f, xpRail.y - 1f, xpRail.width + 2f, xpRail.height + 2f), new Color(0f, 0f, 0f, 0.66f));
            Fill(xpRail, new Color(0.15f, 0.15f, 0.08f, 0.9f));
            // Computed in double so integer division cannot zero it: 250 of 1000 gives 0.25; max
            // level shows a full bar.
            float progress = local.XpToNextLevel > 0 ? Mathf.Clamp01((float)((double)local.XpInLevel / local.XpToNextLevel)) : 1f;
            // A new player or a drop in progress, such as after a level-up, snaps the bar; only
            // increases are animated.
            if (_xpPlayerId != local.Id || progress < _xpDisplay)
            {
                _xpPlayerId = local.Id;
                _xpDisplay = progress;
            }
            // Advances only on Repaint so extra GUI events in a frame do not speed it up; 0.9 per
            // second means 0 to 0.45 takes half a second.
            if (Event.current.type == EventType.Repaint) _xpDisplay = Mathf.MoveTowards(_xpDisplay, progress, Time.unscaledDeltaTime * 0.9f);
            Fill(new Rect(xpRail.x, xpRail.y, xpRail.width * _xpDisplay, xpRail.height), Accent);
            // A bright tick marks the leading edge of the fill once anything is filled.
            if (_xpDisplay > 0f) Fill(new Rect(xpRail.x + xpRail.width * _xpDisplay - 2f, xpRail.y - 1f, 2f, 6f), new Color(1f, 0.97f, 0.65f, 1f));
            if (hud.ShowLevel)
            {
                // Compact layouts put the word and number in one label; otherwise the caption
                // shrinks to 8 when the label is under 11 units tall.
                if (!hud.CompactLevel)
                    ShadowLabel(hud.LevelLabel, "NIVEAU", Style(hud.LevelLabel.height >= 11f ? 9 : 8, new Color(0.9f, 0.9f, 0.82f, 1f), FontStyle.Bold, TextAnchor.MiddleCenter));
                ShadowLabel(hud.LevelValue, (hud.CompactLevel ? "NIVEAU " : "") + Number(local.Level), Style(hud.CompactLevel ? 11 : (int)Mathf.Max(11f, hud.LevelValue.height - 3f), Accent, FontStyle.Bold, TextAnchor.MiddleCenter));
            }
            return staminaDrawn;
        }

        /// <summary>
        /// A hand-made scroll list for spectators, drawing only rows near the visible window.
        /// </summary>
        private void DrawSpectatorRoster()
        {
            int count = PlayerCount();
            SpectatorRosterRects layout = UiLayout.SpectatorRoster(_width, _height, count);
            if (!layout.Visible) return;
            Rect panel = layout.Panel;
            Fill(panel, new Color(0.025f, 0.04f, 0.045f, 0.8f));
            Fill(new Rect(panel.x, panel.y, 2f, panel.height), new Color(1f, 0.83f, 0.19f, 0.72f));
            GUI.Label(layout.Header, "ÉQUIPE  ·  " + Number(count), Style(14, Color.white, FontStyle.Bold, TextAnchor.MiddleLeft));
            float maxScroll = Mathf.Max(0f, layout.ContentHeight - layout.View.height);
            // The wheel is handled only over the list and only when it can scroll, and the event
            // is used so nothing else under it scrolls too.
            if (maxScroll > 0f && Event.current.type == EventType.ScrollWheel && layout.View.Contains(Event.current.mousePosition))
            {
                // Wheel delta is scaled by row height, so one unit of delta moves one row.
                _spectatorScroll += Event.current.delta.y * layout.RowHeight;
                Event.current.Use();
            }
            // Clamped every draw so the offset stays valid when players leave and the list
            // shrinks.
            _spectatorScroll = Mathf.Clamp(_spectatorScroll, 0f, maxScroll);
            GUIStyle nameStyle = Style(layout.FontSize, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft);
            nameStyle.clipping = TextClipping.Clip;
            GUI.BeginGroup(layout.View);
            try
            {
                // First and last rows to draw: with 20-unit rows, offset 45 and a 100-unit view,
                // rows 2 to 8 are drawn, capped by the count.
                int first = Math.Max(0, (int)(_spectatorScroll / layout.RowHeight));
                int last = Math.Min(count, first + (int)(layout.View.height / layout.RowHeight) + 2);
                for (int i = first; i < last; i++)
                {
                    PlayerRow player = _state.Players[i];
                    if (player == null) continue;
                    float y = i * layout.RowHeight - _spectatorScroll;
                    // Only living players other than the local one get the green marker.
                    bool watchable = player.Id != _state.LocalPlayerId && player.Alive;
                    Fill(new Rect(1f, y + (layout.RowHeight - 5f) * 0.5f, 5f, 5f), watchable ? Good : Bad);
                    nameStyle.normal.textColor = player.Id == _state.LocalPlayerId ? Accent : watchable ? Color.white : Muted;
                    GUI.Label(new Rect(16f, y, layout.View.width - 16f, layout.RowHeight), Safe(player.Name, "Joueur"), nameStyle);
                }
            }
            finally { GUI.EndGroup(); }
            if (maxScroll > 0f)
            {
                // Thumb length is proportional to the visible share with a 20-unit minimum; its
                // position follows the scroll fraction.
                float thumb = Mathf.Max(20f, layout.View.height * layout.View.height / layout.ContentHeight);
                float thumbY = layout.View.y + (layout.View.height - thumb) * _spectatorScroll / maxScroll;
                Fill(new Rect(panel.xMax - 5f, layout.View.y, 2f, layout.View.height), new Color(0.3f, 0.33f, 0.32f, 0.6f));
                Fill(new Rect(panel.xMax - 5f, thumbY, 2f, thumb), new Color(0.86f, 0.82f, 0.5f, 0.9f));
            }
        }

        private void DrawRoster()
        {
            // Windows are built against the virtual canvas, and Centered shrinks them on small
            // screens.
            Rect window = Centered(1000f, Mathf.Min(650f, _height - 50f));
            DrawWindow(window, "ÉQUIPE", "Clique sur le graphique à côté d'un pseudo pour afficher ses statistiques.");
            if (Button(new Rect(window.xMax - 108f, window.y + 17f, 86f, 32f), "Fermer")) _rosterOpen = false;
            float top = window.y + 100f;
            Rect listPanel = new Rect(window.x + 24f, top, 440f, window.height - 155f);
            Fill(listPanel, Panel);
            // Uses the singular label for exactly one player.
            GUI.Label(new Rect(listPanel.x + 14f, listPanel.y + 7f, listPanel.width - 28f, 30f), PlayerCount().ToString() + " joueur" + (PlayerCount() == 1 ? "" : "s"), _heading);
            Rect list = new Rect(listPanel.x + 8f, listPanel.y + 47f, listPanel.width - 16f, listPanel.height - 57f);
            int count = PlayerCount();
            float width = list.width - 20f;
            // Content is one 52-unit slot per player, at least as tall as the view so an empty
            // list still lays out.
            _rosterScroll = GUI.BeginScrollView(list, _rosterScroll, new Rect(0, 0, width, Mathf.Max(list.height, count * 52)));
            // Draws one slot above and a few below the visible range, so partly visible rows are
            // not skipped.
            int first = Math.Max(0, (int)(_rosterScroll.y / 52f) - 1);
            int last = Math.Min(count, first + (int)(list.height / 52f) + 3);
            for (int i = first; i < last; i++)
            {
                PlayerRow player = _state.Players[i];
                if (player == null) continue;
                Rect row = new Rect(0f, i * 52, width, 46f);
                Fill(row, player.Id == _selectedPlayerId ? new Color(0.2f, 0.2f, 0.11f, 1f) : Row);
                Fill(new Rect(8f, row.y + 18f, 7f, 7f), player.Alive ? Good : Bad);
                GUI.Label(new Rect(25f, row.y + 3f, row.width - 105f, 24f), Safe(player.Name, "Joueur"), _label);
                GUI.Label(new Rect(25f, row.y + 25f, row.width - 105f, 17f), "Niv. " + Number(player.Level) + (player.Id == _state.LocalPlayerId ? " · Vous" : "") + (player.Alive ? "" : " · Mort"), _small);
                Rect chart = new Rect(row.width - 48f, row.y + 7f, 34f, 32f);
                // The chart button is drawn before its icon so the bars appear on top of the
                // button fill.
                if (Button(chart, "", player.Id == _selectedPlayerId)) _selectedPlayerId = player.Id;
                DrawChart(chart, player.Id == _selectedPlayerId ? Backdrop : Accent);
            }
            GUI.EndScrollView();
            Rect statsPanel = new Rect(listPanel.xMax + 20f, top, window.xMax - listPanel.xMax - 44f, listPanel.height);
            Fill(statsPanel, Panel);
            // The selected id may belong to a player who left; the prompt is shown instead.
            PlayerRow selected = FindPlayer(_selectedPlayerId);
            if (selected == null) GUI.Label(new Rect(statsPanel.x + 20f, statsPanel.y + 20f, statsPanel.width - 40f, 90f), "Sélectionne le graphique d'un joueur.", _wrap);
            else DrawStats(statsPanel, selected);
            DrawStatus(window);
        }

        /// <summary>
        /// Draws the selected player's stat rows in one panel, or a syncing message when the list
        /// is missing or empty.
        /// </summary>
        private void DrawStats(Rect panel, PlayerRow player)
        {
            GUI.Label(new Rect(panel.x + 20f, panel.y + 14f, panel.width - 40f, 34f), Safe(player.Name, "Joueur"), _heading);
            GUI.Label(new Rect(panel.x + 20f, panel.y + 48f, panel.width - 40f, 24f), "Niveau " + Number(player.Level) + " · Bonus et malus appliqués", _muted);
            if (player.Stats == null || player.Stats.Count == 0)
            {
                GUI.Label(new Rect(panel.x + 20f, panel.y + 96f, panel.width - 40f, 60f), "Statistiques en cours de synchronisation…", _wrap);
                return;
            }
            // Rows shrink to fit the panel but never exceed 48: a 495-unit panel with 6 stats
            // gives 66.8, capped at 48.
            float rowHeight = Mathf.Min(48f, (panel.height - 94f) / Math.Max(1, player.Stats.Count));
            for (int i = 0; i < player.Stats.Count; i++)
            {
                StatRow stat = player.Stats[i];
                if (stat == null) continue;
                float y = panel.y + 88f + i * rowHeight;
                Fill(new Rect(panel.x + 16f, y, panel.width - 32f, rowHeight - 3f), Row);
                GUI.Label(new Rect(panel.x + 28f, y, panel.width - 165f, rowHeight - 3f), stat.Name ?? "", _label);
                GUI.Label(new Rect(panel.xMax - 150f, y, 120f, rowHeight - 3f), stat.Value ?? "—", _value);
            }
        }

        private void DrawShop()
        {
            Rect window = Centered(850f, Mathf.Min(660f, _height - 50f));
            DrawWindow(window, "POTIONS D'XP", "Les cellules de stats se choisissent au retour de l'équipe dans le train en marche.");
            if (Button(new Rect(window.xMax - 108f, window.y + 17f, 86f, 32f), "Fermer")) _shopOpen = false;
            GUI.Label(new Rect(window.x + 25f, window.y + 94f, window.width - 50f, 32f), "Solde : " + Number(_state.Money), _heading);
            Rect list = new Rect(window.x + 24f, window.y + 140f, window.width - 48f, window.height - 195f);
            // Content height covers all seven potion rows at 58 units each.
            _shopScroll = GUI.BeginScrollView(list, _shopScroll, new Rect(0, 0, list.width - 22f, Mathf.Max(list.height, PotionXp.Length * 58)));
            for (int i = 0; i < PotionXp.Length; i++)
            {
                // Missing host entries become a default row, so all seven XP tiers are always
                // listed.
                PotionView potion = FindPotion(PotionXp[i]);
                float y = i * 58;
                Rect row = new Rect(0f, y, list.width - 22f, 51f);
                Fill(row, Row);
                DrawFlask(new Rect(14f, y + 10f, 21f, 30f), Accent);
                GUI.Label(new Rect(50f, y + 3f, 135f, 45f), "+" + Number(potion.Xp) + " XP", _heading);
                GUI.Label(new Rect(195f, y + 3f, 145f, 45f), Number(potion.Price), _label);
                // Buying needs both the host's permission flag and enough money in the current
                // snapshot.
                bool canBuy = potion.CanBuy && _state.Money >= potion.Price;
                // Buy and drink go straight to the host with no pending state; the result shows up
                // in the next snapshot.
                if (Button(new Rect(row.width - 282f, y + 8f, 118f, 35f), "Acheter", false, canBuy)) _host.BuyPotion(potion.Xp);
                if (Button(new Rect(row.width - 150f, y + 8f, 137f, 35f), "Boire (" + Number(potion.Count) + ")", true, potion.CanDrink && potion.Count > 0)) _host.DrinkPotion(potion.Xp);
            }
            GUI.EndScrollView();
            DrawStatus(window);
        }

        /// <summary>
        /// Lays out the title and up to two animated cards, then one hint line whose text depends
        /// on notices, host status and pending state.
        /// </summary>
        private void DrawChoices()
        {
            RewardChoiceView choice = _state.CurrentChoice;
            float elapsed = Mathf.Max(0f, Time.unscaledTime - _revealStarted);
            // Centres a block about 600 units tall slightly above middle, never closer than 70 to
            // the top.
            float top = Mathf.Max(70f, (_height - 600f) * 0.43f);
            float width = Mathf.Min(730f, _width - 90f);
            // Two equal cards with a 70-unit gap: at width 730 each card is 330 wide.
            float cardWidth = (width - 70f) * 0.5f;
            float left = (_width - width) * 0.5f;
            GUIStyle title = Style(26, choice.IsShame ? Bad : Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            ShadowLabel(new Rect(left - 50f, top, width + 100f, 40f), choice.IsShame ? "CELLULE DE STATS DE LA HONTE" : choice.IsGift ? "CELLULE OFFERTE" : "NIVEAU GAGNÉ", title);
            ShadowLabel(new Rect(left - 50f, top + 43f, width + 100f, 25f),
                choice.IsShame ? "Bonus ÷ 2  ·  Malus × 2  ·  Un seul choix" : choice.IsGift ? "Deux propositions offertes par l'hôte. Un seul choix." : "Deux cellules de stats. Un seul choix.",
                Style(16, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter));
            // Only the first two options are shown even if the host sends more.
            int count = Math.Min(2, choice.Options.Count);
            for (int i = 0; i < count; i++)
            {
                // Card i starts 0.14 seconds after the previous one and lands over 0.72 seconds
                // with a cubic ease-out. At 0.36 s card 0 has progress 0.5, eased 0.875, so an
                // eighth of the drop remains.
                float progress = Mathf.Clamp01((elapsed - i * 0.14f) / 0.72f);
                float eased = 1f - Mathf.Pow(1f - progress, 3f);
                float drop = (1f - eased) * Mathf.Min(300f, _height * 0.34f);
                Rect hit = new Rect(left + i * (cardWidth + 70f), top + 102f + drop, cardWidth, 405f);
                DrawBoosterOption(hit, choice, choice.Options[i], i, progress, elapsed);
            }
            // Hint priority: a fresh notice, then host status, then a waiting message while this
            // choice is pending, then the key help.
            string hint = Time.unscaledTime < _choiceNoticeUntil ? _choiceNotice :
                !string.IsNullOrEmpty(_state.Status) ? _state.Status :
                _pendingChoiceId == choice.Id ? "Validation de la cellule…" :
                "CLIC pour choisir   ·   1 / 2 au clavier   ·   TAB : équipe   ·   ÉCHAP : plus tard";
            ShadowLabel(new Rect((_width - 1000f) * 0.5f, top + 545f, 1000f, 25f), hint, Style(13, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter));
        }

        private void DrawBoosterOption(Rect hit, RewardChoiceView choice, RewardOptionView option, int index, float progress, float elapsed)
        {
            if (option == null) return;
            // A card becomes clickable once it is 80% into its landing, while nothing is pending
            // for this choice, and only when two options exist.
            bool active = _pendingChoiceId != choice.Id && choice.Options.Count >= 2 && progress >= 0.8f;
            bool hover = active && hit.Contains(Event.current.mousePosition);
            // Keyboard focus highlights a card even when the mouse is elsewhere.
            bool focused = hover || _keyboardChoice == index;
            Color rarity = RarityColor(option.RarityIndex);
            Color previous = GUI.color;
            try
            {
                // The card fades in twice as fast as it drops, reaching full opacity halfway
                // through the landing.
                GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * Mathf.Clamp01(progress * 2f));
                // Each card bobs on its own phase offset so the two do not move in step.
                float bob = Mathf.Sin(elapsed * 1.9f + index * 1.4f) * 4f;
                float centerX = hit.center.x;
                float centerY = hit.y + 110f + bob - (hover ? 7 : 0);
                DrawHalo(new Rect(centerX - 145f, centerY - 135f, 290f, 310f), WithAlpha(rarity, focused ? 0.42f : 0.24f));
                // Thirteen sparks rise through the card area; each loops over its own period and
                // fades in and out with a sine of its phase.
                for (int i = 0; i < 13; i++)
                {
                    float phase = Mathf.Repeat(elapsed * (0.22f + i % 3 * 0.07f) + i * 0.173f, 1f);
                    float x = centerX + Mathf.Sin(i * 7.1f + index) * (38 + i * 3);
                    float y = centerY + 120f - phase * 250f;
                    float alpha = Mathf.Sin(phase * Mathf.PI) * 0.65f;
                    Fill(new Rect(x, y, i % 4 == 0 ? 2 : 1, i % 4 == 0 ? 12 : 4), WithAlpha(rarity, alpha));
                }
                GUI.DrawTexture(new Rect(centerX - 65f, centerY - 110f, 130f, 220f), BoosterTexture(option.RarityIndex));
                DrawHalo(new Rect(centerX - 35f, centerY + 92f, 70f, 19f), WithAlpha(rarity, 0.65f));
                ShadowLabel(new Rect(hit.x, hit.y + 226f, hit.width, 28f), Safe(option.RarityText, "Commune").ToUpperInvariant(), Style(17, rarity, FontStyle.Bold, TextAnchor.MiddleCenter));
                Rect card = new Rect(hit.x + 4f, hit.y + 263f, hit.width - 8f, 119f);
                Fill(card, new Color(0.025f, 0.04f, 0.045f, hover ? 0.9f : 0.76f));
                Fill(new Rect(card.x, card.y, card.width, 2f), WithAlpha(rarity, focused ? 1f : 0.45f));
                // A suppressed bonus is shown in the muted colour instead of green.
                ShadowLabel(new Rect(card.x + 10f, card.y + 10f, card.width - 20f, 32f), Safe(option.BonusName, "Bonus") + "  " + Safe(option.BonusValue, option.BonusText), Style(21, option.BonusSuppressed ? Muted : Good, FontStyle.Bold, TextAnchor.MiddleCenter));
                ShadowLabel(new Rect(card.x + 10f, card.y + 49f, card.width - 20f, 29f), Safe(option.MalusName, "Malus") + "  " + Safe(option.MalusValue, option.MalusText), Style(19, Bad, FontStyle.Bold, TextAnchor.MiddleCenter));
                GUI.Label(new Rect(card.x + 10f, card.y + 84f, card.width - 20f, 22f), option.MalusTitle ?? "", Style(13, Muted, FontStyle.Normal, TextAnchor.MiddleCenter));
                ShadowLabel(new Rect(hit.x, hit.y + 393f, hit.width, 25f), _pendingChoiceId == choice.Id ? "…" : "[ " + (index + 1).ToString() + " ]  " + (hover ? "CHOISIR CETTE CELLULE" : "CHOISIR"), Style(13, focused ? rarity : Color.white, FontStyle.Bold, TextAnchor.MiddleCenter));
                // Disabling the invisible button through GUI.enabled blocks clicks during the
                // landing or while pending, then restores the caller's state.
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && active;
                bool clicked = GUI.Button(hit, "", _invisible);
                GUI.enabled = wasEnabled;
                if (clicked) SelectChoice(index);
            }
            finally { GUI.color = previous; }
        }

        /// <summary>
        /// Rejects the pick when there is no choice, fewer than two options, an out-of-range index,
        /// a pick already pending for this choice, or less than 0.85 seconds since reveal.
        /// </summary>
        private void SelectChoice(int index)
        {
            if (!HasChoice || _state.CurrentChoice.Options.Count < 2 || index < 0 || index >= 2 || _pendingChoiceId == _state.CurrentChoice.Id || Time.unscaledTime - _revealStarted < 0.85f) return;
            // Pending state is recorded before the host call so a second click or key press in the
            // same frame is rejected by the guard above.
            _pendingChoiceId = _state.CurrentChoice.Id;
            // Each submission gets a new 32-character id that the acknowledgement must echo back.
            _pendingRequestId = Guid.NewGuid().ToString("N");
            _pendingStarted = Time.unscaledTime;
            _choiceNotice = "";
            _choiceNoticeUntil = 0f;
            try
            {
                // Hosts with IChoiceRequestHost receive the request id; the fallback call does not
                // pass it.
                IChoiceRequestHost requests = _host as IChoiceRequestHost;
                if (requests != null) requests.SubmitPowerUpChoice(_pendingRequestId, _pendingChoiceId, index);
                else _host.ChoosePowerUp(_pendingChoiceId, index);
            }
            catch
            {
                // A failed send clears the pending state and shows a retry notice, then rethrows
                // so the caller also sees the failure.
                ResetPendingChoice();
                ShowChoiceNotice("Impossible d'envoyer le choix. Réessaie ton choix.");
                throw;
            }
        }

        private void DrawRewardReminder()
        {
            Rect button = new Rect((_width - 340f) * 0.5f, 42f, 340f, 36f);
            if (Button(button, "F7  ·  Choisir ma cellule de stats", true)) _choiceMinimized = false;
        }

        private static Color WithAlpha(Color value, float alpha)
        {
            value.a = alpha;
            return value;
        }

        /// <summary>
        /// Draws the text once in translucent black, offset by one unit right and two down, then in
        /// its own colour; the style's colour is restored before the second draw.
        /// </summary>
        private void ShadowLabel(Rect rect, string text, GUIStyle style)
        {
            Color color = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 2f, rect.width, rect.height), text, style);
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// Draws a soft radial glow tinted by the colour, multiplied by the current GUI.color so
        /// card fades apply to it too.
        /// </summary>
        private void DrawHalo(Rect rect, Color tint)
        {
            if (_halo == null)
            {
                _halo = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                _halo.hideFlags = HideFlags.HideAndDontSave;
                _halo.wrapMode = TextureWrapMode.Clamp;
                _halo.filterMode = FilterMode.Bilinear;
                Color[] pixels = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Distance is normalised so the edge midpoints sit at 1; alpha is the
                        // squared falloff, e.g. 1 at the centre and 0.25 halfway out.
                        float distance = Mathf.Sqrt(Mathf.Pow((x - 31.5f) / 31.5f, 2f) + Mathf.Pow((y - 31.5f) / 31.5f, 2f));
                        pixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - distance), 2f));
                    }
                }
                _halo.SetPixels(pixels);
                // Uploaded without mipmaps and marked non-readable, so the CPU copy of the pixels
                // is released.
                _halo.Apply(false, true);
            }
            Color previous = GUI.color;
            GUI.color = previous * tint;
            GUI.DrawTexture(rect, _halo);
            GUI.color = previous;
        }

        /// <summary>
        /// Procedurally paints a 160×300 pack image in the rarity colour and caches it.
        /// Out-of-range indices are clamped to 0..4 first.
        /// </summary>
        private Texture2D BoosterTexture(int rarityIndex)
        {
            int index = Mathf.Clamp(rarityIndex, 0, 4);
            if (_boosters[index] != null) return _boosters[index];
            Texture2D texture = new Texture2D(160, 300, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[160 * 300];
            Color rarity = RarityColor(index);
            for (int y = 0; y < 300; y++)
            {
                for (int x = 0; x < 160; x++)
                {
                    float dx = Mathf.Abs(x - 79.5f);
                    float dy = Mathf.Abs(y - 149.5f);
                    float outsideX = Mathf.Max(dx - 27f, 0f);
                    float outsideY = Mathf.Max(dy - 100f, 0f);
                    // Signed distance to a rounded rectangle with a 27×100 inner half-size and a
                    // 23-pixel corner radius; negative values are inside.
                    float distance = Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY) - 23f;
                    // Gives a one-pixel anti-aliased edge; pixels outside are skipped and stay at
                    // the array's default transparent colour.
                    float coverage = Mathf.Clamp01(0.5f - distance);
                    if (coverage <= 0f) continue;
                    // Horizontal shading like a cylinder: 1 at the centre column falling to 0.25
                    // at 51 pixels out, since 2601 is 51 squared.
                    float shade = 0.25f + 0.75f * Mathf.Sqrt(Mathf.Clamp01(1f - dx * dx / 2601f));
                    Color color = new Color(0.09f, 0.13f, 0.15f, 1f) * shade;
                    // The top and bottom bands get ridged stripes every 9 rows, darker outer ends
                    // and one rarity-coloured strip each.
                    if (y < 64 || y > 235)
                    {
                        float ridge = y % 9 < 3 ? 0.13f : 0.26f;
                        color = new Color(0.24f + ridge, 0.29f + ridge, 0.3f + ridge, 1f) * shade;
                        if (y < 36 || y > 264) color *= 0.65f;
                        if ((y >= 54 && y <= 59) || (y >= 239 && y <= 244)) color = rarity * (0.5f + shade * 0.4f);
                    }
                    else
                    {
                        // The body blends a two-frequency wave into the rarity colour, then
                        // overrides the side edges, two divider lines and three slanted strokes.
                        float wave = 0.7f + 0.17f * Mathf.Sin(y * 0.12f) + 0.08f * Mathf.Sin(y * 0.39f + x * 0.09f);
                        color = Color.Lerp(color, rarity * (wave * shade), 0.75f);
                        if (dx > 37f) color = new Color(0.1f, 0.18f, 0.19f, 1f) * shade;
                        if (dx < 27f && (y == 88 || y == 210)) color = rarity * 0.9f;
                        for (int line = 0; line < 3; line++)
                            if (dx < 15f && Mathf.Abs(y - (116 + line * 28) - dx * 0.7f) < 2.6f) color = Color.Lerp(rarity, Color.white, 0.75f);
                        // Two thin vertical highlight stripes on the left give a glossy look.
                        if (x > 42 && x < 48) color = Color.Lerp(color, Color.white, 0.45f);
                        if (x > 51 && x < 54) color = Color.Lerp(color, Color.white, 0.18f);
                    }
                    color.a = coverage;
                    // Rows are written flipped because SetPixels starts from the bottom row, so
                    // y=0 here ends up at the top of the image.
                    pixels[(299 - y) * 160 + x] = color;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            _boosters[index] = texture;
            return texture;
        }

        /// <summary>
        /// Releases host overrides via Close, then destroys every generated texture. The cached
        /// references are not cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            Close();
            if (_halo != null) UnityEngine.Object.Destroy(_halo);
            for (int i = 0; i < _boosters.Length; i++)
                if (_boosters[i] != null) UnityEngine.Object.Destroy(_boosters[i]);
        }

        private void DrawWindow(Rect rect, string title, string subtitle)
        {
            Fill(rect, Backdrop);
            Fill(new Rect(rect.x, rect.y, rect.width, 4f), Accent);
            GUI.Label(new Rect(rect.x + 25f, rect.y + 18f, rect.width - 160f, 38f), title, _title);
            GUI.Label(new Rect(rect.x + 25f, rect.y + 62f, rect.width - 50f, 34f), subtitle, _muted);
        }

        /// <summary>
        /// Host status wins; otherwise the text depends on whether a reward choice is open and
        /// pending.
        /// </summary>
        private void DrawStatus(Rect window)
        {
            string text = _state.Status;
            if (string.IsNullOrEmpty(text))
                text = HasChoice ? (_pendingChoiceId == _state.CurrentChoice.Id ? "Validation du choix…" : "Clique sur une carte pour la choisir.") : "TAB ou Échap pour fermer";
            GUI.Label(new Rect(window.x + 25f, window.yMax - 40f, window.width - 50f, 27f), text, _small);
        }

        /// <summary>
        /// Paints its own background and label over an invisible button, so the disabled, hover and
        /// highlight looks are all controlled here.
        /// </summary>
        private bool Button(Rect rect, string text, bool highlight = false, bool enabled = true)
        {
            bool previous = GUI.enabled;
            GUI.enabled = previous && enabled;
            // Hover is computed even when disabled, but the disabled colour is applied first and
            // wins.
            bool hover = rect.Contains(Event.current.mousePosition);
            Color color = highlight ? Accent : new Color(0.17f, 0.21f, 0.23f, 1f);
            if (!enabled) color = new Color(0.14f, 0.17f, 0.18f, 1f);
            else if (hover) color = highlight ? new Color(1f, 0.92f, 0.45f, 1f) : new Color(0.27f, 0.31f, 0.32f, 1f);
            Fill(rect, color);
            bool clicked = GUI.Button(rect, "", _invisible);
            // A copy of _center is made per call so changing its text colour cannot leak into
            // other labels.
            GUIStyle style = new GUIStyle(_center);
            style.normal.textColor = !enabled ? Muted : highlight ? Backdrop : Color.white;
            GUI.Label(rect, text, style);
            GUI.enabled = previous;
            return clicked;
        }

        /// <summary>
        /// Linear search; null or empty ids and null rows never match.
        /// </summary>
        private PlayerRow FindPlayer(string id)
        {
            if (_state.Players == null || string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < _state.Players.Count; i++)
            {
                PlayerRow player = _state.Players[i];
                if (player != null && player.Id == id) return player;
            }
            return null;
        }

        private int PlayerCount()
        {
            return _state.Players != null ? _state.Players.Count : 0;
        }

        private PotionView FindPotion(int xp)
        {
            if (_state.Potions != null)
            {
                for (int i = 0; i < _state.Potions.Count; i++)
                    if (_state.Potions[i] != null && _state.Potions[i].Xp == xp) return _state.Potions[i];
            }
            // The fallback only sets Xp and a price of ten times the XP, e.g. 20 XP costs 200.
            return new PotionView { Xp = xp, Price = xp * 10 };
        }

        /// <summary>
        /// Clamps the requested size to leave at least 15 units of margin on each side before
        /// centring.
        /// </summary>
        private Rect Centered(float width, float height)
        {
            width = Mathf.Min(width, _width - 30f);
            height = Mathf.Min(height, _height - 30f);
            return new Rect((_width - width) / 2f, (_height - height) / 2f, width, height);
        }

        /// <summary>
        /// Invariant formatting gives plain digits without locale separators; int arguments widen
        /// to long.
        /// </summary>
        private static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Tints the built-in white texture, multiplied by the current GUI.color so fades and alpha
        /// apply.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = previous * color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Index 0 and any unknown index share the default grey.
        /// </summary>
        private static Color RarityColor(int index)
        {
            switch (index)
            {
                case 1: return new Color(0.44f, 0.88f, 0.57f, 1f);
                case 2: return new Color(0.35f, 0.66f, 1f, 1f);
                case 3: return new Color(0.77f, 0.48f, 1f, 1f);
                case 4: return new Color(1f, 0.74f, 0.2f, 1f);
                default: return new Color(0.86f, 0.88f, 0.89f, 1f);
            }
        }

        /// <summary>
        /// Three bars of heights 7, 12 and 17, bottom-aligned 24 units below the rect top.
        /// </summary>
        private static void DrawChart(Rect rect, Color color)
        {
            for (int i = 0; i < 3; i++)
            {
                float height = 7 + i * 5;
                Fill(new Rect(rect.x + 7f + i * 7, rect.y + 24f - height, 4f, height), color);
            }
        }

        /// <summary>
        /// Rotates the GUI matrix around the start point by the segment angle and draws a
        /// horizontal bar of the segment's length. The rotation composes with the current scaled
        /// matrix, which is restored afterwards.
        /// </summary>
        private static void DrawLine(Vector2 from, Vector2 to, Color color, float thickness)
        {
            Matrix4x4 matrix = GUI.matrix;
            try
            {
                GUIUtility.RotateAroundPivot(Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg, from);
                Fill(new Rect(from.x, from.y - thickness / 2f, Vector2.Distance(from, to), thickness), color);
            }
            finally { GUI.matrix = matrix; }
        }

        private static void DrawFlask(Rect rect, Color color)
        {
            Fill(new Rect(rect.x + 7f, rect.y, 8f, 7f), color);
            Fill(new Rect(rect.x + 5f, rect.y + 7f, 12f, 5f), color);
            Fill(new Rect(rect.x, rect.y + 12f, 22f, 18f), color);
            Fill(new Rect(rect.x + 4f, rect.y + 15f, 3f, 10f), new Color(1f, 1f, 1f, 0.4f));
        }

        private void ConsumeCheatShortcutEvent()
        {
            Event current = Event.current;
            if (current == null || current.type != EventType.KeyDown) return;

            // ² is KeyCode.BackQuote on common ISO AZERTY keyboards.
            if ((current.keyCode == KeyCode.BackQuote || current.character == '\u00b2') && CanUseCheats)
                current.Use();
        }

        /// <summary>
        /// Clears the cached lists and filter first so a failed or denied refresh leaves an empty
        /// catalogue, not a stale one.
        /// </summary>
        private void RefreshCheatItems()
        {
            _cheatMonstersLoaded = false;
            _cheatItems.Clear();
            _cheatFilteredItems.Clear();
            _cheatFilteredSearch = null;
            _cheatItemScroll = Vector2.zero;
            IHostCheatHost host = _host as IHostCheatHost;
            if (!CanUseCheats || host == null) return;
            try
            {
                List<CheatItemView> source = host.GetCheatItems();
                HashSet<int> ids = new HashSet<int>();
                if (source != null)
                {
                    foreach (CheatItemView s in source)
                    {
                        // Skips null entries, ids of zero or less, and repeated ids, where the
                        // first occurrence wins.
                        if (s == null || s.Id <= 0 || !ids.Add(s.Id)) continue;
                        _cheatItems.Add(new CheatItemView { Id = s.Id, Name = Safe(s.Name, "Objet") });
                    }
                }
                // Sorted by name ignoring case under the current culture, with the id breaking
                // ties so the order is stable.
                _cheatItems.Sort(delegate (CheatItemView a, CheatItemView b)
                {
                    int c = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                    return c == 0 ? a.Id.CompareTo(b.Id) : c;
                });
                // A selection that disappeared from the catalogue is dropped, which disables the
                // spawn button.
                if (FindCheatItem(_cheatItemId) == null) _cheatItemId = 0;
            }
            catch { _cheatLocalNotice = "Catalogue indisponible. Réessaie avec Actualiser."; }
        }

        private CheatItemView FindCheatItem(int id)
        {
            foreach (CheatItemView item in _cheatItems) if (item.Id == id) return item;
            return null;
        }

        /// <summary>
        /// Rebuilds only when the trimmed term changes, and resets the scroll when it does. A term
        /// matches the name, ignoring case, or any part of the id, e.g. "51" matches item 5120.
        /// </summary>
        private void FilterCheatItems()
        {
            string term = (_cheatSearch ?? "").Trim();
            if (_cheatFilteredSearch == term) return;
            _cheatFilteredSearch = term;
            _cheatFilteredItems.Clear();
            _cheatItemScroll = Vector2.zero;
            foreach (CheatItemView item in _cheatItems)
            {
                if (term.Length == 0 || item.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    item.Id.ToString(CultureInfo.InvariantCulture).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    _cheatFilteredItems.Add(item);
            }
        }

        /// <summary>
        /// Keeps a valid target: an existing one is left alone; a vanished one is cleared with a
        /// notice and the lost flag; otherwise it picks the local player or the first player with
        /// an id.
        /// </summary>
        private void EnsureCheatPlayer()
        {
            if (FindPlayer(_cheatPlayerId) != null) return;
            if (!string.IsNullOrEmpty(_cheatPlayerId))
            {
                _cheatPlayerId = "";
                _cheatPlayerLost = true;
                _cheatLocalNotice = "La cible a quitté la partie. Sélectionne un joueur avant une nouvelle action.";
                return;
            }
            if (_cheatPlayerLost) return;
            _cheatPlayerId = FindPlayer(_state.LocalPlayerId) != null ? _state.LocalPlayerId : "";
            if (_cheatPlayerId.Length == 0 && _state.Players != null)
                foreach (PlayerRow player in _state.Players) if (player != null && !string.IsNullOrEmpty(player.Id)) { _cheatPlayerId = player.Id; break; }
        }

        private void DrawCheats()
        {
            if (!CanUseCheats) return;
            Rect panel = Centered(1110f, Mathf.Min(720f, _height - 40f));
            DrawWindow(panel, "TRICHES — HÔTE", "Objets, joueurs et monstres de cette partie. Les limites des statistiques restent appliquées.");
            // Closing from the button also clears the preview and capture immediately, then stops
            // drawing the rest of the panel.
            if (Button(new Rect(panel.xMax - 108f, panel.y + 17f, 86f, 32f), "Fermer")) { _cheatsOpen = false; SyncMonsterPreview(); SyncInputCapture(); return; }
            bool survival = _host is ISurvivalUiHost;
            bool commands = _host is IHostCheatConsole;
            bool monsters = _host is IHostMonsterCheats;
            // Tab width is shared among four or five slots, capped at 130: a 1110-wide panel gives
            // 204 for five, so 130 is used.
            int buttons = survival ? 5 : 4;
            float tabWidth = Mathf.Min(130f, (panel.width - 38f - buttons * 10f) / buttons);
            float tabStep = tabWidth + 10f;
            // Each tab keeps a fixed slot, so missing optional tabs leave gaps instead of shifting
            // later tabs left.
            if (Button(new Rect(panel.x + 24f, panel.y + 104f, tabWidth, 32f), "Objets", _cheatTab == 0)) SetCheatTab(0);
            if (Button(new Rect(panel.x + 24f + tabStep, panel.y + 104f, tabWidth, 32f), "Joueurs", _cheatTab == 1)) SetCheatTab(1);
            if (commands && Button(new Rect(panel.x + 24f + tabStep * 2f, panel.y + 104f, tabWidth, 32f), "Commandes", _cheatTab == 2)) SetCheatTab(2);
            if (monsters && Button(new Rect(panel.x + 24f + tabStep * 3f, panel.y + 104f, tabWidth, 32f), "Monstres", _cheatTab == 3)) SetCheatTab(3);
            if (survival && Button(new Rect(panel.x + 24f + tabStep * 4f, panel.y + 104f, tabWidth, 32f), "Survie", _cheatTab == 4)) SetCheatTab(4);
            // A tab whose host feature is missing falls back to Objets.
            if (_cheatTab == 2 && !commands) _cheatTab = 0;
            if (_cheatTab == 3 && !monsters) _cheatTab = 0;
            if (_cheatTab == 4 && !survival) _cheatTab = 0;
            GUI.Label(new Rect(panel.xMax - 230f, panel.y + 138f, 200f, 22f), "² ou Échap pour fermer", _small);
            Rect body = new Rect(panel.x + 24f, panel.y + 174f, panel.width - 48f, Mathf.Max(120f, panel.height - 244f));
            if (_cheatTab == 0) DrawCheatItems(body);
            else if (_cheatTab == 1) DrawCheatPlayers(body);
            else if (_cheatTab == 2) DrawCheatConsole(body);
            else if (_cheatTab == 3) DrawCheatMonsters(body);
            else DrawSurvivalSetup(body);
            // Local notices win over the host's cheat status; a throwing status getter gives a
            // fixed message.
            string message = _cheatLocalNotice;
            if (string.IsNullOrEmpty(message))
            {
                IHostCheatHost host = _host as IHostCheatHost;
                try { message = host == null ? "" : host.CheatStatus; }
                catch { message = "Outils temporairement indisponibles."; }
            }
            if (string.IsNullOrEmpty(message)) message = "Réservé à l'hôte. Sélectionne un objet ou un joueur pour agir.";
            GUIStyle note = Style(14, Muted, FontStyle.Normal, TextAnchor.MiddleLeft); note.wordWrap = true; note.clipping = TextClipping.Clip;
            GUI.Label(new Rect(panel.x + 25f, panel.yMax - 57f, panel.width - 50f, 43f), message, note);
        }

        private void DrawCheatItems(Rect body)
        {
            GUI.Label(new Rect(body.x, body.y, body.width - 160f, 24f), "Rechercher un objet par son nom ou son identifiant", _label);
            // Limited to 80 characters by the text field itself.
            _cheatSearch = CheatField(new Rect(body.x, body.y + 30f, body.width - 160f, 32f), "cheat_search", _cheatSearch, 80);
            if (Button(new Rect(body.xMax - 144f, body.y + 30f, 144f, 32f), "Actualiser")) RefreshCheatItems();
            // Filtering runs after the field so a keystroke affects the list in the same pass.
            FilterCheatItems();
            Rect list = new Rect(body.x, body.y + 76f, body.width, Mathf.Max(35f, body.height - 148f));
            Fill(list, Panel);
            float width = list.width - 22f;
            _cheatItemScroll = GUI.BeginScrollView(list, _cheatItemScroll, new Rect(0, 0, width, Mathf.Max(list.height, _cheatFilteredItems.Count * 39f)));
            try
            {
                // Same windowing as the roster: one row above, a few below the visible area, at 39
                // units per row.
                int first = Math.Max(0, (int)(_cheatItemScroll.y / 39f) - 1);
                int last = Math.Min(_cheatFilteredItems.Count, first + (int)(list.height / 39f) + 3);
                for (int i = first; i < last; i++)
                {
                    CheatItemView item = _cheatFilteredItems[i];
                    Rect row = new Rect(1f, i * 39f, width - 1f, 35f);
                    if (CheatListRow(row, item.Name + "  ·  #" + Number(item.Id), item.Id == _cheatItemId)) _cheatItemId = item.Id;
                }
                if (_cheatFilteredItems.Count == 0) GUI.Label(new Rect(14f, 8f, width - 28f, 28f), "Aucun objet trouvé.", _muted);
            }
            finally { GUI.EndScrollView(); }
            CheatItemView selected = FindCheatItem(_cheatItemId);
            GUIStyle selection = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft); selection.clipping = TextClipping.Clip;
            GUI.Label(new Rect(body.x, body.yMax - 57f, body.width - 280f, 32f), selected == null ? "Sélectionne l'objet à faire apparaître." : selected.Name + "  ·  #" + Number(selected.Id), selection);
            // The button is disabled without a selection, so selected is non-null whenever it
            // reports a click.
            if (Button(new Rect(body.xMax - 266f, body.yMax - 60f, 266f, 38f), "Faire apparaître à ma position", true, selected != null))
                SendCheat(new CheatRequest { Kind = CheatCommandKind.SpawnItem, ItemId = selected.Id });
        }

        private void DrawCheatPlayers(Rect body)
        {
            // Validated every draw, so a target who leaves is noticed while this tab is open.
            EnsureCheatPlayer();
            float listWidth = Mathf.Min(300f, body.width * 0.31f);
            Rect listPanel = new Rect(body.x, body.y, listWidth, body.height);
            Fill(listPanel, Panel);
            GUI.Label(new Rect(listPanel.x + 12f, listPanel.y + 5f, listPanel.width - 24f, 30f), "Joueur ciblé", _heading);
            Rect list = new Rect(listPanel.x + 8f, listPanel.y + 42f, listPanel.width - 16f, Mathf.Max(30f, listPanel.height - 51f));
            int count = PlayerCount(); float width = list.width - 20f;
            _cheatPlayerScroll = GUI.BeginScrollView(list, _cheatPlayerScroll, new Rect(0, 0, width, Mathf.Max(list.height, count * 40f)));
            try
            {
                int first = Math.Max(0, (int)(_cheatPlayerScroll.y / 40f) - 1), last = Math.Min(count, first + (int)(list.height / 40f) + 3);
                for (int i = first; i < last; i++)
                {
                    PlayerRow player = _state.Players[i]; if (player == null) continue;
                    // A manual pick also clears the lost flag, allowing automatic fallback again
                    // later.
                    if (CheatListRow(new Rect(0, i * 40f, width, 35f), Safe(player.Name, "Joueur") + (player.Id == _state.LocalPlayerId ? " · Vous" : ""), player.Id == _cheatPlayerId)) { _cheatPlayerId = player.Id; _cheatPlayerLost = false; }
                }
            }
            finally { GUI.EndScrollView(); }
            Rect tools = new Rect(listPanel.xMax + 20f, body.y, body.width - listPanel.width - 20f, body.height);
            float toolsWidth = tools.width - 22f;
            // Tools need at least 425 units of height, so short windows scroll instead of
            // clipping.
            _cheatToolsScroll = GUI.BeginScrollView(tools, _cheatToolsScroll, new Rect(0, 0, toolsWidth, Mathf.Max(tools.height, 425f)));
            try
            {
                PlayerRow target = FindPlayer(_cheatPlayerId); bool selected = target != null;
                GUI.Label(new Rect(0, 0, toolsWidth, 30f), "Donner de l'XP", _heading);
                _cheatXp = CheatField(new Rect(0, 36f, 150f, 33f), "cheat_xp", _cheatXp, 20);
                if (Button(new Rect(164f, 36f, 160f, 33f), "Donner l'XP", true, selected)) SubmitCheatXp();
                GUI.Label(new Rect(0, 73f, toolsWidth, 22f), "De 1 à 1 000 000 XP par action. Les niveaux suivent la courbe normale.", _small);
                GUI.Label(new Rect(0, 105f, toolsWidth, 30f), "Modifier une statistique", _heading);
                float statOptionWidth = (toolsWidth - 12f) / 3f;
                for (int i = 0; i < CheatStatNames.Length; i++)
                {
                    // Three columns: i % 3 picks the column and i / 3 the row, so six stats make
                    // two rows.
                    Rect option = new Rect((i % 3) * (statOptionWidth + 6f), 141f + (i / 3) * 33f, statOptionWidth, 29f);
                    // Choosing a stat resets the value to a default inside its range: 3 for the
                    // whole-number stat, 100 for the others.
                    if (CheatOption(option, CheatStatNames[i], _cheatStatIndex == i)) { _cheatStatIndex = i; _cheatStatValue = i == 5 ? "3" : "100"; }
                }
                _cheatStatValue = CheatField(new Rect(0, 216f, 150f, 33f), "cheat_stat", _cheatStatValue, 20);
                if (Button(new Rect(164f, 216f, 160f, 33f), "Appliquer", true, selected)) SubmitCheatStat();
                // Shows the target's stat at the same index as the chosen name, or a dash when
                // that entry is missing.
                string current = selected && target.Stats != null && target.Stats.Count > _cheatStatIndex && target.Stats[_cheatStatIndex] != null ? Safe(target.Stats[_cheatStatIndex].Value, "—") : "—";
                GUI.Label(new Rect(338f, 218f, Mathf.Max(0f, toolsWidth - 338f), 28f), "Actuel : " + current, _small);
                GUI.Label(new Rect(0, 253f, toolsWidth, 22f), CheatStatRangeLabel(), _small);
                GUI.Label(new Rect(0, 287f, toolsWidth, 30f), "Offrir une Cellule de Stats", _heading);
                float rarityOptionWidth = (toolsWidth - 24f) / 5f;
                for (int i = 0; i < CheatRarityNames.Length; i++)
                    if (CheatOption(new Rect(i * (rarityOptionWidth + 6f), 323f, rarityOptionWidth, 31f), CheatRarityNames[i], _cheatRarityIndex == i)) _cheatRarityIndex = i;
                if (Button(new Rect(0, 368f, Mathf.Min(toolsWidth, 285f), 35f), "Offrir la cellule", true, selected))
                    SendCheat(new CheatRequest { Kind = CheatCommandKind.GiveCell, PlayerId = _cheatPlayerId, RarityIndex = _cheatRarityIndex });
                GUI.Label(new Rect(0, 406f, toolsWidth, 19f), "Deux propositions, un seul choix. Disponible au retour dans le train.", _small);
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Marks the catalogue as loaded before fetching, so a failure is not retried every frame;
        /// Actualiser or reopening the tab retries.
        /// </summary>
        private void RefreshCheatMonsters()
        {
            _cheatMonsters.Clear();
            _cheatMonstersLoaded = true;
            _cheatMonsterScroll = Vector2.zero;
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            if (!CanUseCheats || host == null) return;
            try
            {
                HashSet<int> ids = new HashSet<int>();
                List<CheatMonsterView> source = host.GetCheatMonsters();
                if (source != null)
                {
                    foreach (CheatMonsterView monster in source)
                    {
                        // Same rules as items: null entries, non-positive ids and repeated ids are
                        // skipped.
                        if (monster == null || monster.Id <= 0 || !ids.Add(monster.Id)) continue;
                        _cheatMonsters.Add(new CheatMonsterView
                        {
                            Id = monster.Id,
                            Name = Safe(monster.Name, "Monstre"),
                            CanControl = monster.CanControl,
                            UnavailableReason = monster.UnavailableReason ?? ""
                        });
                    }
                }
                _cheatMonsters.Sort(delegate (CheatMonsterView a, CheatMonsterView b)
                {
                    int comparison = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                    return comparison == 0 ? a.Id.CompareTo(b.Id) : comparison;
                });
                // A selection missing from the reloaded catalogue is dropped.
                if (FindCheatMonster(_cheatMonsterId) == null) _cheatMonsterId = 0;
            }
            catch { _cheatLocalNotice = "Catalogue de monstres indisponible. Réessaie avec Actualiser les monstres."; }
        }

        private CheatMonsterView FindCheatMonster(int id)
        {
            foreach (CheatMonsterView monster in _cheatMonsters) if (monster.Id == id) return monster;
            return null;
        }

        /// <summary>
        /// Never returns null: a null from the host becomes an empty view, and an exception becomes
        /// a view carrying only a status message.
        /// </summary>
        private MonsterControlView ReadMonsterControl()
        {
            try { return (_host as IHostMonsterCheats).GetMonsterControl() ?? new MonsterControlView(); }
            catch { return new MonsterControlView { Status = "Contrôle temporairement indisponible." }; }
        }

        /// <summary>
        /// Refreshes _monsterView and detects the moment control switches on; hosts without monster
        /// support get an empty view and cleared flags.
        /// </summary>
        private void ObserveMonsterControlTransition()
        {
            if (!(_host is IHostMonsterCheats))
            {
                _monsterView = new MonsterControlView();
                _monsterWasActive = false;
                _monsterAwaitingStart = false;
                return;
            }

            _monsterView = ReadMonsterControl();
            // True only on the first frame Active is seen after being false.
            bool activated = _monsterView.Active && !_monsterWasActive;
            _monsterWasActive = _monsterView.Active;
            // Starting is latched so the panel can still close once Active arrives later.
            if (_monsterView.IsStarting) _monsterAwaitingStart = true;

            // On activation every panel closes and capture is released so the player can steer the
            // monster at once.
            if (activated)
            {
                _monsterAwaitingStart = false;
                _cheatsOpen = false;
                _rosterOpen = false;
                _shopOpen = false;
                SyncInputCapture();
            }
            else if (!_monsterView.Active && !_monsterView.IsStarting)
            {
                // Neither active nor starting means the start failed or ended, so nothing is
                // awaited any more.
                _monsterAwaitingStart = false;
            }
        }

        private bool MonsterHudOnly
        {
            get { return _monsterView.Active; }
        }

        /// <summary>
        /// Bottom-centre health bar for the controlled monster.
        /// </summary>
        private void DrawMonsterHealth()
        {
            if (!MonsterHudOnly) return;
            float width = Mathf.Min(330f, _width - 40f);
            Rect panel = new Rect((_width - width) * 0.5f, _height - 68f, width, 42f);
            Fill(panel, new Color(0.035f, 0.055f, 0.065f, 0.85f));
            Rect rail = new Rect(panel.x + 10f, panel.y + 29f, panel.width - 20f, 5f);
            Fill(rail, new Color(0.18f, 0.22f, 0.23f, 1f));
            long maximum = _monsterView.MaxHealth;
            long value = _monsterView.Health;
            // Health is clamped into 0..max, and a non-positive maximum shows an empty bar with a
            // dash.
            long bounded = maximum <= 0 ? 0 : Math.Max(0, Math.Min(maximum, value));
            float ratio = maximum <= 0 ? 0f : (float)((double)bounded / maximum);
            if (ratio > 0f) Fill(new Rect(rail.x, rail.y, rail.width * ratio, rail.height), Good);
            GUIStyle health = Style(15, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            health.clipping = TextClipping.Clip;
            // French formatting uses a comma decimal: 750 of 1000 shows "PV 75 %", 1 of 3 shows
            // "PV 33,3 %".
            string text = maximum <= 0 ? "PV —" : "PV " + (ratio * 100f).ToString("0.#", CultureInfo.GetCultureInfo("fr-FR")) + " %";
            GUI.Label(new Rect(panel.x + 10f, panel.y + 3f, panel.width - 20f, 24f), text, health);
        }

        private void DrawCheatMonsters(Rect body)
        {
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            if (!CanUseCheats || host == null) return;
            // Loads lazily, once per RefreshCheatItems or tab change, not every draw.
            if (!_cheatMonstersLoaded) RefreshCheatMonsters();

            MonsterControlView monster = _monsterView;
            // A start requested from this tab has become active; the panel closes and this pass
            // stops drawing.
            if (_monsterAwaitingStart && monster.Active)
            {
                _monsterAwaitingStart = false;
                _cheatsOpen = false;
                SyncInputCapture();
                return;
            }
            if (!monster.Active && !monster.IsStarting)
                _monsterAwaitingStart = false;

            GUIStyle info = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
            info.wordWrap = true;
            info.clipping = TextClipping.Clip;

            // While starting or controlling, the tab shows controls and skills instead of the
            // selection list.
            if (monster.Active || monster.IsStarting)
            {
                GUI.Label(new Rect(body.x, body.y, body.width - 265f, 38f), monster.IsStarting ? "Apparition à l'intérieur en cours…" : "Tu contrôles : " + Safe(monster.Name, "Monstre"), _heading);
                if (Button(new Rect(body.xMax - 255f, body.y, 255f, 36f), "Revenir au joueur", true))
                    StopCheatMonster();
                GUI.Label(new Rect(body.x, body.y + 48f, body.width, 64f), "ZQSD / WASD : déplacement · souris : regarder · clic gauche : attaque principale\n1–9 : compétences · F10 : revenir au joueur · ² : outils de l'hôte", info);
                List<string> skills = new List<string>();
                // At most nine skills are listed, numbered 1 to 9 to match the keys named in the
                // help text.
                if (monster.Skills != null)
                    for (int i = 0; i < Math.Min(9, monster.Skills.Count); i++)
                        skills.Add((i + 1).ToString(CultureInfo.InvariantCulture) + " : " + Safe(monster.Skills[i], "Compétence"));
                string text = skills.Count == 0 ? "Aucune compétence active disponible pour ce monstre." : string.Join("\n", skills.ToArray());
                if (!string.IsNullOrWhiteSpace(monster.Status)) text += "\n\n" + monster.Status;
                GUI.Label(new Rect(body.x, body.y + 122f, body.width, Mathf.Max(24f, body.height - 122f)), text, info);
                return;
            }

            // Content is at least 450 tall so the selection layout scrolls on short windows.
            float contentWidth = body.width - 22f;
            float contentHeight = Mathf.Max(450f, body.height);
            _cheatMonsterToolsScroll = GUI.BeginScrollView(body, _cheatMonsterToolsScroll, new Rect(0f, 0f, contentWidth, contentHeight));
            try { DrawMonsterSelection(new Rect(0f, 0f, contentWidth, contentHeight), monster, info); }
            finally { GUI.EndScrollView(); }
        }

        private void DrawMonsterSelection(Rect body, MonsterControlView control, GUIStyle info)
        {
            GUI.Label(new Rect(body.x, body.y, body.width, 36f), "Sélectionne un nom pour voir son modèle, puis confirme : apparition aléatoire dans le bâtiment.", info);
            _cheatMonsterSearch = CheatField(new Rect(body.x, body.y + 42f, body.width - 234f, 32f), "cheat_monster_search", _cheatMonsterSearch, 80);
            if (Button(new Rect(body.xMax - 220f, body.y + 42f, 220f, 32f), "Actualiser les monstres"))
            {
                RefreshCheatMonsters();
                ClearMonsterPreview();
                SyncMonsterPreview();
            }

            // Unlike items, the monster filter is rebuilt on every draw and does not reset the
            // scroll.
            string term = (_cheatMonsterSearch ?? "").Trim();
            List<CheatMonsterView> visible = new List<CheatMonsterView>();
            foreach (CheatMonsterView monster in _cheatMonsters)
                if (term.Length == 0 || monster.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 || monster.Id.ToString(CultureInfo.InvariantCulture).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    visible.Add(monster);

            float listWidth = body.width * 0.44f;
            Rect listPanel = new Rect(body.x, body.y + 86f, listWidth, body.height - 180f);
            Fill(listPanel, Panel);
            float width = listPanel.width - 22f;
            // Windowed drawing at 39 units per row, like the other lists.
            _cheatMonsterScroll = GUI.BeginScrollView(listPanel, _cheatMonsterScroll, new Rect(0, 0, width, Mathf.Max(listPanel.height, visible.Count * 39f)));
            try
            {
                int first = Math.Max(0, (int)(_cheatMonsterScroll.y / 39f) - 1);
                int last = Math.Min(visible.Count, first + (int)(listPanel.height / 39f) + 3);
                for (int i = first; i < last; i++)
                {
                    CheatMonsterView monster = visible[i];
                    if (CheatListRow(new Rect(1f, i * 39f, width - 1f, 35f), monster.Name + "  ·  #" + Number(monster.Id) + (monster.CanControl ? "" : "  ·  indisponible"), monster.Id == _cheatMonsterId))
                    {
                        _cheatMonsterId = monster.Id;
                        // A click also asks the host to prepare a preview for that monster.
                        SelectMonsterPreview(monster.Id);
                    }
                }
                if (visible.Count == 0) GUI.Label(new Rect(14f, 8f, width - 28f, 28f), "Aucun monstre trouvé.", _muted);
            }
            finally { GUI.EndScrollView(); }

            CheatMonsterView selected = FindCheatMonster(_cheatMonsterId);
            // The host's preview is used only when it belongs to the selected monster; otherwise a
            // placeholder with a retry message is shown.
            MonsterPreviewView preview = ReadMonsterPreview(selected);
            Rect previewPanel = new Rect(listPanel.xMax + 14f, listPanel.y, body.xMax - listPanel.xMax - 14f, listPanel.height);
            Fill(previewPanel, Panel);
            GUI.Label(new Rect(previewPanel.x + 10f, previewPanel.y + 4f, previewPanel.width - 20f, 25f), selected == null ? "APERÇU DU MONSTRE" : selected.Name, _heading);
            // The preview texture is held as a general object, so it is cast and null means
            // nothing can be drawn.
            UnityEngine.Texture texture = preview.Texture as UnityEngine.Texture;
            float imageSize = Mathf.Max(1f, Mathf.Min(previewPanel.width - 20f, previewPanel.height - 72f));
            if (texture != null && !preview.IsLoading)
                GUI.DrawTexture(new Rect(previewPanel.x + (previewPanel.width - imageSize) * 0.5f, previewPanel.y + 32f, imageSize, imageSize), texture);
            else
                GUI.Label(new Rect(previewPanel.x + 10f, previewPanel.y + 42f, previewPanel.width - 20f, Mathf.Max(24f, previewPanel.height - 85f)), selected == null ? "Choisis un nom dans la liste." : preview.IsLoading ? "Préparation de l'aperçu…" : "Aucun aperçu disponible.", info);
            GUI.Label(new Rect(previewPanel.x + 10f, previewPanel.yMax - 35f, previewPanel.width - 20f, 31f), preview.Status ?? "", _small);

            string message = selected == null ? "Le contrôle sera arrêté à la mort du monstre ou au changement de zone." :
                !selected.CanControl ? Safe(selected.UnavailableReason, "Ce monstre ne peut pas être contrôlé dans cette version.") :
                selected.Name + " · apparition aléatoire à l'intérieur du bâtiment.";
            if (!string.IsNullOrWhiteSpace(control.Status)) message += "\n" + control.Status;
            GUI.Label(new Rect(body.x, body.yMax - 84f, body.width, 42f), message, info);
            // Starting needs a controllable monster whose preview has finished loading with a
            // texture.
            if (Button(new Rect(body.x, body.yMax - 37f, 245f, 37f), "Jouer ce monstre", true, selected != null && selected.CanControl && texture != null && !preview.IsLoading))
                StartCheatMonster(selected.Id);
            GUI.Label(new Rect(body.x + 260f, body.yMax - 37f, body.width - 260f, 37f), "F10 : revenir au joueur", _small);
        }

        /// <summary>
        /// Returns an empty view without a selection; an error or a preview for another id becomes
        /// a placeholder with a retry message.
        /// </summary>
        private MonsterPreviewView ReadMonsterPreview(CheatMonsterView selected)
        {
            if (selected == null) return new MonsterPreviewView();
            IMonsterPreviewHost preview = _host as IMonsterPreviewHost;
            try { MonsterPreviewView view = preview == null ? null : preview.GetMonsterPreview(); if (view != null && view.MasterId == selected.Id) return view; }
            catch { }
            return new MonsterPreviewView { MasterId = selected.Id, Status = "Aperçu indisponible. Reclique sur le nom pour réessayer." };
        }

        /// <summary>
        /// Local tracking is updated only after the host accepts, so a failed request is retried by
        /// the next SyncMonsterPreview.
        /// </summary>
        private void SelectMonsterPreview(int id)
        {
            IMonsterPreviewHost preview = _host as IMonsterPreviewHost;
            if (preview == null || id <= 0) return;
            try { preview.SelectMonsterPreview(id); _monsterPreviewOpen = true; _monsterPreviewSelection = id; }
            catch { _cheatLocalNotice = "Impossible de préparer l'aperçu. Reclique sur le nom pour réessayer."; }
        }

        /// <summary>
        /// Skips the host call when no preview was ever requested; host errors while clearing are
        /// ignored.
        /// </summary>
        private void ClearMonsterPreview()
        {
            if (!_monsterPreviewOpen && _monsterPreviewSelection == 0) return;
            _monsterPreviewOpen = false;
            _monsterPreviewSelection = 0;
            IMonsterPreviewHost preview = _host as IMonsterPreviewHost;
            try { if (preview != null) preview.ClearMonsterPreview(); } catch { }
        }

        /// <summary>
        /// A preview is wanted only on the monsters tab of an open, permitted cheats panel while no
        /// monster is controlled or starting; anything else clears it.
        /// </summary>
        private void SyncMonsterPreview()
        {
            bool shouldPreview = _cheatsOpen && _cheatTab == 3 && _state.IsConnected && CanRender && CanUseCheats
                && !_monsterView.Active && !_monsterView.IsStarting;
            if (!shouldPreview)
            {
                ClearMonsterPreview();
                return;
            }
            // Requests a preview for the current selection only when none is open or it shows
            // another monster.
            if (_cheatMonsterId > 0 && (!_monsterPreviewOpen || _monsterPreviewSelection != _cheatMonsterId))
                SelectMonsterPreview(_cheatMonsterId);
        }
        private void StartCheatMonster(int id)
        {
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            // Rechecks that the panel is open and permitted, since this runs from a button during
            // drawing.
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            CheatMonsterView monster = FindCheatMonster(id);
            MonsterControlView current = ReadMonsterControl();
            // Refuses monsters that are unknown, not controllable, or any start while control is
            // active or starting.
            if (monster == null || !monster.CanControl || current.Active || current.IsStarting) return;
            try
            {
                _cheatLocalNotice = "";
                host.StartMonsterControl(id);
                // Control is read again after the request: if already active the panel closes now;
                // if only starting, the awaiting flag lets a later pass close it.
                MonsterControlView started = ReadMonsterControl();
                _monsterAwaitingStart = started.Active || started.IsStarting;
                if (started.Active)
                {
                    _monsterView = started;
                    _monsterWasActive = true;
                    _monsterAwaitingStart = false;
                    _cheatsOpen = false;
                    SyncInputCapture();
                }
            }
            catch { _cheatLocalNotice = "Impossible de contrôler ce monstre. Réessaie dans une zone prête."; }
        }

        private void StopCheatMonster()
        {
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            // Success just leaves a notice; the next control read shows the switch back.
            try { host.StopMonsterControl(); _monsterAwaitingStart = false; _cheatLocalNotice = "Retour au joueur demandé."; }
            catch { _cheatLocalNotice = "Retour au joueur impossible. Utilise F10 ou réessaie après le chargement."; }
        }

        /// <summary>
        /// Shares _cheatToolsScroll with the players tab; SetCheatTab resets it when the tab
        /// changes.
        /// </summary>
        private void DrawCheatConsole(Rect body)
        {
            GUI.Label(new Rect(body.x, body.y, body.width, 30f), "Commandes de l'hôte", _heading);
            // The field allows 256 characters, the same limit SubmitCheatCommand checks.
            _cheatCommand = CheatField(new Rect(body.x, body.y + 42f, body.width - 160f, 36f), "cheat_command", _cheatCommand, 256);
            if (Button(new Rect(body.xMax - 144f, body.y + 42f, 144f, 36f), "Exécuter", true)) SubmitCheatCommand();
            GUIStyle help = Style(16, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
            help.wordWrap = true; help.clipping = TextClipping.Clip;
            string text = "spawn 5120\nFaire apparaître cet objet à ta position.\n\nxp moi 100\nTe donner 100 XP.\n\nstat moi radiation 125\nRégler ta radiation maximale entre 50 et 150 %.\nStatistiques : vie, force, endurance, radiation, vitesse, capacite.\n\ncellule moi legendaire\nT'offrir deux propositions de rareté Légendaire ; une seule sera choisie.\n\nRemplace moi par un identifiant Steam ou un pseudo entre guillemets : xp \"Nom du joueur\" 100.";
            // The monster commands are documented only when the host supports them, and the scroll
            // height grows to fit.
            if (_host is IHostMonsterCheats)
                text += "\n\nmonstre <identifiant ou nom>\nApparaître aléatoirement dans le bâtiment et contrôler ce monstre.\nmonstre stop\nRevenir au joueur. F10 permet aussi de revenir au joueur.";
            Rect area = new Rect(body.x, body.y + 96f, body.width, Mathf.Max(30f, body.height - 96f));
            float contentWidth = area.width - 24f;
            // The command reference is long enough to run under the status bar.
            // Use the panel's own scroll view instead of clipping the last commands.
            float contentHeight = _host is IHostMonsterCheats ? 620f : 430f;
            _cheatToolsScroll = GUI.BeginScrollView(area, _cheatToolsScroll, new Rect(0, 0, contentWidth, Mathf.Max(contentHeight, area.height)));
            try { GUI.Label(new Rect(6f, 0, contentWidth - 12f, contentHeight), text, help); }
            finally { GUI.EndScrollView(); }
        }

        private void SubmitCheatCommand()
        {
            IHostCheatConsole host = _host as IHostCheatConsole;
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            // Blank input only sets a notice; trimming means surrounding spaces never reach the
            // host.
            string command = (_cheatCommand ?? "").Trim();
            if (command.Length == 0) { _cheatLocalNotice = "Entre une commande avant de l'exécuter."; return; }
            if (command.Length > 256) { _cheatLocalNotice = "La commande ne peut pas dépasser 256 caractères."; return; }
            _cheatLocalNotice = "";
            try { host.RunCheatCommand(command); }
            catch { _cheatLocalNotice = "Impossible d'exécuter cette commande. Réessaie une fois la partie prête."; }
        }

        private void SetCheatTab(int tab)
        {
            // Tools scroll is reset only on a real tab change, so clicking the current tab keeps
            // the position.
            if (_cheatTab != tab) _cheatToolsScroll = Vector2.zero;
            _cheatTab = tab;
            // Entering the monsters tab reloads the catalogue, even when already on it.
            if (tab == 3) RefreshCheatMonsters();
            // Entering the survival tab forces a fresh draft and map list and clears the survival
            // notice.
            if (tab == 4) { _survivalDraftReady = false; _survivalMapsLoaded = false; _survivalNotice = ""; }
            SyncMonsterPreview();
        }

        /// <summary>
        /// Builds the range line, e.g. "Vie : 50 à 200 % · bonus et malus du mod inclus"; the
        /// whole-number stat gets the integer wording instead.
        /// </summary>
        private string CheatStatRangeLabel()
        {
            bool count = _cheatStatIndex == 5;
            return CheatStatNames[_cheatStatIndex] + " : " + CheatStatMinimums[_cheatStatIndex].ToString(CultureInfo.InvariantCulture) +
                " à " + CheatStatMaximums[_cheatStatIndex].ToString(CultureInfo.InvariantCulture) + (count ? " · nombres entiers" : " % · bonus et malus du mod inclus");
        }

        /// <summary>
        /// Accepts only plain invariant integers from 1 to 1,000,000, so "1 000" with a space is
        /// rejected.
        /// </summary>
        private void SubmitCheatXp()
        {
            long xp;
            if (!long.TryParse((_cheatXp ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out xp) || xp < 1 || xp > 1000000L)
            { _cheatLocalNotice = "Entre un nombre entier de 1 à 1 000 000 XP."; return; }
            SendCheat(new CheatRequest { Kind = CheatCommandKind.GrantXp, PlayerId = _cheatPlayerId, Xp = xp });
        }

        /// <summary>
        /// A comma is read as a decimal point, so "87,5" becomes 87.5. NaN, infinity and
        /// out-of-range values are rejected, and the whole-number stat refuses fractions such as
        /// 3.5.
        /// </summary>
        private void SubmitCheatStat()
        {
            double value;
            if (!double.TryParse((_cheatStatValue ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value) || value < CheatStatMinimums[_cheatStatIndex] || value > CheatStatMaximums[_cheatStatIndex] ||
                (_cheatStatIndex == 5 && value != Math.Floor(value)))
            { _cheatLocalNotice = "Valeur invalide. " + CheatStatRangeLabel(); return; }
            SendCheat(new CheatRequest { Kind = CheatCommandKind.SetStat, PlayerId = _cheatPlayerId, StatIndex = _cheatStatIndex, StatValue = value });
        }

        /// <summary>
        /// Rechecks panel, connection and permission, and for player-targeted requests that the
        /// target is still listed, before calling the host.
        /// </summary>
        private void SendCheat(CheatRequest request)
        {
            IHostCheatHost host = _host as IHostCheatHost;
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            if (request.Kind != CheatCommandKind.SpawnItem && FindPlayer(request.PlayerId) == null) { _cheatLocalNotice = "Ce joueur n'est plus dans la partie. Sélectionne une autre cible."; return; }
            _cheatLocalNotice = "";
            // The local notice is cleared first so the host's CheatStatus shows the outcome.
            try { host.RunCheat(request); }
            catch { _cheatLocalNotice = "Impossible d'appliquer cette action. Réessaie une fois la partie prête."; }
        }

        /// <summary>
        /// Named controls give each field its own focus name. A new style is built per call with
        /// rich text off, and the text field itself enforces the length limit.
        /// </summary>
        private string CheatField(Rect rect, string name, string value, int maximumLength)
        {
            GUIStyle fieldStyle = new GUIStyle(GUI.skin.textField);
            fieldStyle.fontSize = 17; fieldStyle.richText = false; fieldStyle.normal.textColor = Color.white;
            GUI.SetNextControlName(name);
            return GUI.TextField(rect, value ?? "", maximumLength, fieldStyle);
        }

        /// <summary>
        /// Row background with an accent bar when selected, plus an invisible button over the whole
        /// row to catch clicks.
        /// </summary>
        private bool CheatListRow(Rect rect, string text, bool selected)
        {
            Fill(rect, selected ? new Color(0.25f, 0.25f, 0.11f, 1f) : Row);
            if (selected) Fill(new Rect(rect.x, rect.y, 3f, rect.height), Accent);
            bool clicked = GUI.Button(rect, "", _invisible);
            GUIStyle style = Style(15, selected ? Accent : Color.white, FontStyle.Normal, TextAnchor.MiddleLeft);
            style.clipping = TextClipping.Clip; GUI.Label(new Rect(rect.x + 10f, rect.y, rect.width - 20f, rect.height), text, style);
            return clicked;
        }

        /// <summary>
        /// Selected options get the accent fill with dark text, for the stat and rarity selectors.
        /// </summary>
        private bool CheatOption(Rect rect, string text, bool selected)
        {
            Fill(rect, selected ? Accent : Row);
            bool clicked = GUI.Button(rect, "", _invisible);
            GUIStyle style = Style(13, selected ? Backdrop : Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            style.clipping = TextClipping.Clip; GUI.Label(rect, text, style);
            return clicked;
        }

        /// <summary>
        /// Stages where the survival overlay replaces the normal player HUD and panels.
        /// </summary>
        private bool SurvivalBlocksPlayerHud { get { return _survivalView.Stage == SurvivalStage.Loading || _survivalView.Stage == SurvivalStage.PreparingHunters || _survivalView.Stage == SurvivalStage.Finished; } }
        /// <summary>
        /// Cancelling is offered only to the host, only while the host allows returning, and only
        /// during loading or hunter preparation.
        /// </summary>
        private bool SurvivalCanCancel { get { return _survivalView.IsHost && _survivalView.CanReturn && (_survivalView.Stage == SurvivalStage.Loading || _survivalView.Stage == SurvivalStage.PreparingHunters); } }
        /// <summary>
        /// These stages show a button, so the overlay must keep input even with every panel closed.
        /// </summary>
        private bool SurvivalNeedsInput { get { return SurvivalCanCancel || (_survivalView.Stage == SurvivalStage.Finished && _survivalView.CanReturn); } }

        /// <summary>
        /// Refreshes _survivalView and applies its side effects: notice reset on a new round, draft
        /// reset when a round ends, and panels closed during blocking stages.
        /// </summary>
        private void ReadSurvivalState()
        {
            SurvivalStage before = _survivalView.Stage;
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            SurvivalView view = null;
            // The host is queried only while connected and renderable, otherwise the view resets
            // to an empty one.
            try { if (host != null && _state.IsConnected && CanRender) view = host.GetSurvivalView(); }
            catch { if (_state.IsConnected && CanRender && before != SurvivalStage.Inactive) view = new SurvivalView { Stage = SurvivalStage.Loading, RoundId = _survivalRound, Notice = "Synchronisation de la manche…" }; }
            _survivalView = view ?? new SurvivalView();
            // A new or cleared round id drops the last survival notice.
            if (_survivalRound != (_survivalView.RoundId ?? "")) { _survivalRound = _survivalView.RoundId ?? ""; _survivalNotice = ""; }
            if (_survivalView.Stage == SurvivalStage.Inactive && before != SurvivalStage.Inactive) { _survivalDraftReady = false; _survivalMapsLoaded = false; }
            if (SurvivalBlocksPlayerHud) { _rosterOpen = false; _shopOpen = false; }
            // Cheats cannot stay open on the blocking stages, matching the key guard in Update.
            if (_survivalView.Stage == SurvivalStage.Loading || _survivalView.Stage == SurvivalStage.PreparingHunters || _survivalView.Stage == SurvivalStage.Finished) _cheatsOpen = false;
            SyncInputCapture();
        }

        /// <summary>
        /// Marked loaded before fetching so a failure waits for the refresh button; maps without an
        /// id or with a repeated id are skipped.
        /// </summary>
        private void RefreshSurvivalMaps()
        {
            _survivalMapsLoaded = true;
            _survivalMaps.Clear();
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            try
            {
                List<SurvivalMapView> maps = host == null ? null : host.GetSurvivalMaps();
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                if (maps != null) foreach (SurvivalMapView map in maps) if (map != null && !string.IsNullOrEmpty(map.Id) && ids.Add(map.Id)) _survivalMaps.Add(map);
            }
            catch { _survivalNotice = "Cartes indisponibles. Réessaie avec Actualiser les cartes."; }
        }

        /// <summary>
        /// Seeds the draft once from the host's current setup, including hunters already flagged,
        /// then leaves the user's edits alone until _survivalDraftReady is cleared.
        /// </summary>
        private void EnsureSurvivalDraft()
        {
            if (!_survivalMapsLoaded) RefreshSurvivalMaps();
            if (_survivalDraftReady) return;
            _survivalDraftReady = true;
            _survivalDraftMap = _survivalView.MapId ?? "";
            _survivalDraftRandom = _survivalView.RandomRoles;
            _survivalDraftTest = _survivalView.TestMode;
            _survivalDraftHunters.Clear();
            foreach (SurvivalPlayerView player in SurvivalPlayers()) if (player.IsHunter) _survivalDraftHunters.Add(player.Id);
        }

        /// <summary>
        /// Filters the host's players to non-null entries with unique non-empty ids, keeping the
        /// host's order.
        /// </summary>
        private List<SurvivalPlayerView> SurvivalPlayers()
        {
            List<SurvivalPlayerView> result = new List<SurvivalPlayerView>();
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            if (_survivalView.Players != null) foreach (SurvivalPlayerView player in _survivalView.Players) if (player != null && !string.IsNullOrEmpty(player.Id) && ids.Add(player.Id)) result.Add(player);
            return result;
        }

        /// <summary>
        /// Required hunters by player count: 2–6 need 1, 7–10 need 2, 11–18 need 3, and any other
        /// count gives 0, meaning the round cannot be set up; e.g. 8 players need 2.
        /// </summary>
        private static int SurvivalHunterCount(int players)
        { return players >= 2 && players <= 6 ? 1 : players >= 7 && players <= 10 ? 2 : players >= 11 && players <= 18 ? 3 : 0; }

        /// <summary>
        /// Chooses what the survival tab shows from the stage: test tools while a test plays, the
        /// recap while confirming, the setup form while inactive or configuring, and a notice
        /// otherwise.
        /// </summary>
        private void DrawSurvivalSetup(Rect body)
        {
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            if (host == null || !_survivalView.IsHost) { GUI.Label(body, "La préparation est réservée à l'hôte.", _muted); return; }
            if (_survivalView.TestMode && _survivalView.Stage == SurvivalStage.Playing) { DrawSurvivalTestTools(body); return; }
            if (_survivalView.Stage == SurvivalStage.Confirming) { DrawSurvivalRecap(body); return; }
            if (_survivalView.Stage != SurvivalStage.Inactive && _survivalView.Stage != SurvivalStage.Configuring)
            { GUI.Label(body, "Une manche Survie est déjà en cours. Ferme les outils pour la suivre.", _muted); return; }
            EnsureSurvivalDraft();
            float contentWidth = body.width - 22f;
            float contentHeight = Mathf.Max(550f, body.height);
            _survivalSetupScroll = GUI.BeginScrollView(body, _survivalSetupScroll, new Rect(0f, 0f, contentWidth, contentHeight));
            try
            {
                GUIStyle note = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft); note.wordWrap = true;
                GUI.Label(new Rect(0f, 0f, contentWidth, 40f), "Survivants contre chasseurs humains. Tous peuvent mourir. Aucun monstre ni IA. Prépare la manche dans le train en marche.", note);
                float leftWidth = contentWidth * 0.45f, rightX = leftWidth + 18f, rightW = contentWidth - rightX;
                List<SurvivalPlayerView> players = SurvivalPlayers();
                if (Button(new Rect(0f, 48f, leftWidth, 32f), "Survie (2–18 joueurs)", !_survivalDraftTest)) _survivalDraftTest = false;
                // Solo test can only be chosen when exactly one player is present.
                if (Button(new Rect(rightX, 48f, rightW, 32f), "Test solo", _survivalDraftTest, players.Count == 1)) { _survivalDraftTest = true; _survivalNotice = ""; }
                GUI.Label(new Rect(0f, 94f, leftWidth, 28f), "Carte", _heading);
                Rect mapArea = new Rect(0f, 129f, leftWidth, 248f);
                _survivalMapScroll = GUI.BeginScrollView(mapArea, _survivalMapScroll, new Rect(0f, 0f, mapArea.width - 20f, Mathf.Max(mapArea.height, _survivalMaps.Count * 39f)));
                try
                {
                    int first = Math.Max(0, (int)(_survivalMapScroll.y / 39f) - 1); int last = Math.Min(_survivalMaps.Count, first + (int)(mapArea.height / 39f) + 3);
                    // Unavailable maps can still be selected, but show their reason and keep the
                    // recap button disabled.
                    for (int i = first; i < last; i++) { SurvivalMapView map = _survivalMaps[i]; if (CheatListRow(new Rect(0f, i * 39f, mapArea.width - 20f, 35f), Safe(map.Name, map.Id) + (map.Available ? "" : " · indisponible"), map.Id == _survivalDraftMap)) { _survivalDraftMap = map.Id; _survivalNotice = map.Available ? "" : Safe(map.UnavailableReason, "Carte indisponible."); } }
                    if (_survivalMaps.Count == 0) GUI.Label(new Rect(5f, 5f, mapArea.width - 30f, 28f), "Aucune carte disponible.", _muted);
                }
                finally { GUI.EndScrollView(); }
                if (Button(new Rect(0f, 390f, leftWidth, 33f), "Actualiser les cartes")) RefreshSurvivalMaps();
                GUI.Label(new Rect(rightX, 94f, rightW, 28f), _survivalDraftTest ? "Test solo" : "Rôles", _heading);
                float half = (rightW - 8f) * 0.5f;
                if (!_survivalDraftTest)
                {
                    if (CheatOption(new Rect(rightX, 129f, half, 33f), "Aléatoires", _survivalDraftRandom)) _survivalDraftRandom = true;
                    if (CheatOption(new Rect(rightX + half + 8f, 129f, half, 33f), "Manuels", !_survivalDraftRandom)) _survivalDraftRandom = false;
                }
                Rect roleArea = new Rect(rightX, 174f, rightW, 203f);
                if (_survivalDraftTest) GUI.Label(roleArea, "Explore la carte en humain, avec un fusil à pompe à munitions illimitées.\n\nAucun chrono, aucune victoire ou défaite. Le plan et le retour au train restent accessibles dans ² > Survie.", note);
                else
                {
                    _survivalPlayerScroll = GUI.BeginScrollView(roleArea, _survivalPlayerScroll, new Rect(0f, 0f, roleArea.width - 20f, Mathf.Max(roleArea.height, players.Count * 36f)));
                    try
                    {
                        int first = Math.Max(0, (int)(_survivalPlayerScroll.y / 36f) - 1); int last = Math.Min(players.Count, first + (int)(roleArea.height / 36f) + 3);
                        for (int i = first; i < last; i++)
                        {
                            SurvivalPlayerView player = players[i]; bool hunter = _survivalDraftHunters.Contains(player.Id);
                            string text = _survivalDraftRandom ? Safe(player.Name, "Joueur") : (hunter ? "[x] " : "[ ] ") + Safe(player.Name, "Joueur");
                            // Manual mode toggles a player's hunter mark on click; in random mode
                            // rows are display-only.
                            if (CheatListRow(new Rect(0f, i * 36f, roleArea.width - 20f, 32f), text, !_survivalDraftRandom && hunter) && !_survivalDraftRandom) { if (hunter) _survivalDraftHunters.Remove(player.Id); else _survivalDraftHunters.Add(player.Id); }
                        }
                    }
                    finally { GUI.EndScrollView(); }
                }
                // Only players currently present are counted, so marks left on departed ids do not
                // count toward the required number.
                int required = SurvivalHunterCount(players.Count); int selected = 0;
                foreach (SurvivalPlayerView player in players) if (_survivalDraftHunters.Contains(player.Id)) selected++;
                string status = _survivalDraftTest ? "Test réservé à l'hôte seul dans la partie." : required == 0 ? "De 2 à 18 joueurs sont nécessaires." : required + " chasseur(s) pour " + players.Count + " joueurs." + (_survivalDraftRandom ? " Tirage au sort." : " Sélection : " + selected + "/" + required + ".");
                GUI.Label(new Rect(rightX, 390f, rightW, 58f), status, note);
                string notice = !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : !_survivalView.CanConfigure ? "Attends que tous les joueurs soient dans le train en marche." : _survivalView.Notice;
                GUI.Label(new Rect(0f, contentHeight - 96f, contentWidth, 45f), notice ?? "", note);
                bool mapAvailable = false; foreach (SurvivalMapView map in _survivalMaps) if (map.Id == _survivalDraftMap && map.Available) mapAvailable = true;
                // Needs host permission, an available map, and either exactly one player for a
                // test or the required hunters, marked by hand unless roles are random.
                bool ready = _survivalView.CanConfigure && mapAvailable && (_survivalDraftTest ? players.Count == 1 : required > 0 && (_survivalDraftRandom || selected == required));
                if (Button(new Rect(0f, contentHeight - 39f, Mathf.Min(285f, contentWidth), 37f), "Voir le récapitulatif", true, ready))
                {
                    List<string> hunters = new List<string>();
                    // Random mode sends an empty hunter list; manual mode sends marked ids in
                    // player-list order.
                    if (!_survivalDraftRandom) foreach (SurvivalPlayerView player in players) if (_survivalDraftHunters.Contains(player.Id)) hunters.Add(player.Id);
                    // Sends the configuration, asks the host for a confirmation step, then reads
                    // state at once so the recap appears on the next draw.
                    try { _survivalNotice = ""; if (_survivalDraftTest) host.ConfigureSurvivalTest(_survivalDraftMap); else host.ConfigureSurvival(_survivalDraftMap, _survivalDraftRandom, hunters); host.RequestSurvivalConfirmation(); ReadSurvivalState(); }
                    catch { _survivalNotice = "Impossible de préparer la manche. Réessaie lorsque le train est prêt."; }
                }
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Shows what the host will launch and offers confirm or back; roles, weapons and hunter
        /// count come from the host's view, not the draft.
        /// </summary>
        private void DrawSurvivalRecap(Rect body)
        {
            GUIStyle note = Style(18, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft); note.wordWrap = true;
            List<SurvivalPlayerView> players = SurvivalPlayers(); var hunters = new List<string>(); int shotguns = 0;
            // Counts hunters holding a shotgun, used in the confirm check.
            foreach (SurvivalPlayerView player in players) if (player.IsHunter) { if (player.HasShotgun) shotguns++; hunters.Add(Safe(player.Name, "Joueur") + (player.HasShotgun ? " — fusil à pompe, munitions illimitées" : " — batte")); }
            string text = "Carte : " + Safe(_survivalView.MapName, _survivalView.MapId) + "\n\n" + players.Count + " joueurs · " + _survivalView.RequiredHunters + " chasseur(s)\n\nRôles : " + (_survivalView.RandomRoles ? "tirés au sort, affichés ci-dessous" : "choix manuel") + "\n\nChasseurs :\n" + (hunters.Count == 0 ? "Attribution indisponible : recommence le récapitulatif." : string.Join("\n", hunters.ToArray())) + "\n\nTous restent humains et mortels. Des battes seront disponibles au sol pour les survivants.\n\nLes survivants gagnent après 15 minutes ou si tous les chasseurs meurent. Les chasseurs gagnent si tous les survivants meurent.";
            if (_survivalView.TestMode) text = "TEST SOLO\n\nCarte : " + Safe(_survivalView.MapName, _survivalView.MapId) + "\n\nPersonnage humain avec fusil à pompe à munitions illimitées.\n\nExploration libre : aucun chrono, aucune victoire ou défaite.\n\nL'équipement sera donné automatiquement après le chargement. Plan et retour au train : ² > Survie.";
            Rect scroll = new Rect(body.x, body.y, body.width, Mathf.Max(35f, body.height - 95f));
            _survivalSetupScroll = GUI.BeginScrollView(scroll, _survivalSetupScroll, new Rect(0f, 0f, scroll.width - 22f, Mathf.Max(440f, scroll.height)));
            try { GUI.Label(new Rect(0f, 0f, scroll.width - 25f, 435f), text, note); }
            finally { GUI.EndScrollView(); }
            GUI.Label(new Rect(body.x, body.yMax - 88f, body.width, 35f), !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : _survivalView.Notice ?? "", _small);
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            // Confirm needs a host-provided token and, outside test mode, the expected hunter
            // count with exactly one shotgun among them.
            if (Button(new Rect(body.x, body.yMax - 42f, 240f, 37f), "Confirmer le lancement", true, _survivalView.IsHost && _survivalView.CanConfigure && !string.IsNullOrEmpty(_survivalView.ConfirmationToken) && (_survivalView.TestMode || (hunters.Count == _survivalView.RequiredHunters && shotguns == 1))))
            {
                // Launch passes the token back, rereads state, and closes the tools so the loading
                // overlay takes over.
                try { _survivalNotice = ""; host.ConfirmSurvivalStart(_survivalView.ConfirmationToken); ReadSurvivalState(); _cheatsOpen = false; SyncInputCapture(); }
                catch { _survivalNotice = "Lancement refusé. Vérifie les joueurs et le train, puis recommence le récapitulatif."; }
            }
            if (Button(new Rect(body.x + 255f, body.yMax - 42f, 170f, 37f), "Revenir aux réglages"))
            {
                // Going back also marks the draft stale so the form reseeds from the host.
                try { _survivalNotice = ""; host.CancelSurvivalSetup(); _survivalDraftReady = false; ReadSurvivalState(); }
                catch { _survivalNotice = "Impossible d'annuler la préparation."; }
            }
        }

        /// <summary>
        /// Returns true after drawing a full-screen overlay for loading, hunter preparation or the
        /// result, and false for other stages so Draw carries on.
        /// </summary>
        private bool DrawSurvivalOverlay()
        {
            SurvivalStage stage = _survivalView.Stage;
            if (stage != SurvivalStage.Loading && stage != SurvivalStage.PreparingHunters && stage != SurvivalStage.Finished) return false;
            Fill(new Rect(0, 0, _width, _height), new Color(0.015f, 0.025f, 0.035f, 0.86f));
            GUIStyle title = Style(27, Accent, FontStyle.Bold, TextAnchor.MiddleCenter), note = Style(17, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter); note.wordWrap = true;
            string heading = stage == SurvivalStage.Finished ? "MANCHE TERMINÉE" : stage == SurvivalStage.Loading ? "SURVIE · CHARGEMENT" : "PRÉPARATION DES CHASSEURS";
            GUI.Label(new Rect(30f, 30f, _width - 60f, 40f), heading, title);
            string message = stage == SurvivalStage.Finished ? Safe(_survivalView.ResultText, "La manche est terminée.") : stage == SurvivalStage.Loading ? "La carte et les joueurs se préparent…" : _survivalView.TestMode ? "Ton personnage humain reçoit son fusil à pompe à munitions illimitées." : "Les chasseurs reçoivent leurs armes. Des battes sont placées au sol pour les survivants. La manche commencera quand tout le monde sera prêt.";
            GUI.Label(new Rect(50f, _height * 0.35f, _width - 100f, 130f), message, note);
            GUI.Label(new Rect(50f, _height * 0.60f, _width - 100f, 70f), !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : _survivalView.Notice ?? "", note);
            // The return button appears only on the result screen when the host allows returning.
            if (stage == SurvivalStage.Finished && _survivalView.CanReturn && Button(new Rect((_width - 270f) * 0.5f, _height - 100f, 270f, 40f), "Revenir au train", true))
            { try { _survivalNotice = ""; (_host as ISurvivalUiHost).ReturnFromSurvival(); ReadSurvivalState(); } catch { _survivalNotice = "Retour impossible pour le moment. Réessaie."; } }
            if (SurvivalCanCancel) DrawSurvivalCancel(new Rect((_width - 245f) * 0.5f, _height - 50f, 245f, 37f));
            return true;
        }

        /// <summary>
        /// The cancel button uses the same host call as the return action, then updates capture
        /// since the stage may have changed.
        /// </summary>
        private void DrawSurvivalCancel(Rect button)
        {
            if (!SurvivalCanCancel || !Button(button, "Annuler la manche")) return;
            try { _survivalNotice = ""; (_host as ISurvivalUiHost).ReturnFromSurvival(); ReadSurvivalState(); }
            catch { _survivalNotice = "Annulation impossible pour le moment. Réessaie."; }
            SyncInputCapture();
        }

        /// <summary>
        /// Draws the timer and team map only during a normal round, not in test mode or while a
        /// monster is controlled.
        /// </summary>
        private void DrawSurvivalHud()
        {
            if (_survivalView.Stage != SurvivalStage.Playing || MonsterHudOnly || _survivalView.TestMode) return;
            float size = Mathf.Min(250f, (_width - 60f) * 0.29f);
            float timerWidth = Mathf.Min(280f, Mathf.Max(110f, _width - size * 2f - 64f));
            Rect timer = new Rect((_width - timerWidth) * 0.5f, 20f, timerWidth, 47f); Fill(timer, new Color(0.02f, 0.035f, 0.045f, 0.88f));
            // Negative remaining time shows as zero; 754 seconds reads 12:34.
            int seconds = Math.Max(0, _survivalView.SecondsRemaining);
            GUI.Label(timer, "SURVIE  " + (seconds / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture), Style(23, Accent, FontStyle.Bold, TextAnchor.MiddleCenter));
            DrawSurvivalMinimap(new Rect(_width - size - 20f, 20f, size, size + 38f));
        }

        /// <summary>
        /// Solo-test panel: team map on the left, a return button and notices on the right, inside
        /// a scroll view at least 330 tall.
        /// </summary>
        private void DrawSurvivalTestTools(Rect body)
        {
            float contentWidth = body.width - 22f;
            float contentHeight = Mathf.Max(330f, body.height);
            _survivalTestToolsScroll = GUI.BeginScrollView(body, _survivalTestToolsScroll, new Rect(0f, 0f, contentWidth, contentHeight));
            try { DrawSurvivalTestToolContents(new Rect(0f, 0f, contentWidth, contentHeight)); }
            finally { GUI.EndScrollView(); }
        }

        private void DrawSurvivalTestToolContents(Rect body)
        {
            GUIStyle note = Style(17, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft); note.wordWrap = true;
            float minimap = Mathf.Min(280f, body.width * 0.43f);
            DrawSurvivalMinimap(new Rect(body.x, body.y, minimap, minimap + 38f));
            Rect details = new Rect(body.x + minimap + 24f, body.y, body.width - minimap - 24f, body.height);
            GUI.Label(new Rect(details.x, details.y, details.width, 35f), "TEST SOLO EN COURS", _heading);
            GUI.Label(new Rect(details.x, details.y + 47f, details.width, 125f), "Explore librement le bâtiment en humain, avec ton fusil à pompe.\n\nAucun chrono, aucune victoire ou défaite.\n\nFerme les outils avec ² pour reprendre le contrôle.", note);
            if (Button(new Rect(details.x, details.y + 190f, Mathf.Min(245f, details.width), 38f), "Revenir au train", true, _survivalView.CanReturn))
            {
                try { _survivalNotice = ""; (_host as ISurvivalUiHost).ReturnFromSurvival(); ReadSurvivalState(); }
                catch { _survivalNotice = "Retour impossible pour le moment. Réessaie."; }
            }
            GUI.Label(new Rect(details.x, details.y + 241f, details.width, 60f), !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : _survivalView.Notice ?? "", _small);
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private void DrawSurvivalMinimap(Rect panel)
        {
            Fill(panel, new Color(0.02f, 0.035f, 0.045f, 0.88f));
            GUI.Label(new Rect(panel.x + 10f, panel.y + 5f, panel.width - 20f, 24f), "ÉQUIPE", _small);
            SurvivalMinimapView map = _survivalView.Minimap;
            // Bounds must be finite with a span of at least 0.001 on both axes, or the map is
            // replaced by a message.
            if (map == null || !Finite(map.MinX) || !Finite(map.MinZ) || !Finite(map.MaxX) || !Finite(map.MaxZ) || !Finite(map.MaxX - map.MinX) || !Finite(map.MaxZ - map.MinZ) || map.MaxX - map.MinX < 0.001f || map.MaxZ - map.MinZ < 0.001f)
            { GUI.Label(new Rect(panel.x + 10f, panel.y + 45f, panel.width - 20f, 35f), "Plan indisponible", _small); return; }
            // One scale for both axes fits the longer side: bounds 100×50 with 226 units of width
            // give scale 2.26, a 226×113 plan centred in the square.
            float padding = 12f, contentWidth = panel.width - padding * 2f, scale = contentWidth / Mathf.Max(map.MaxX - map.MinX, map.MaxZ - map.MinZ);
            float plotWidth = (map.MaxX - map.MinX) * scale, plotHeight = (map.MaxZ - map.MinZ) * scale;
            Rect plan = new Rect(panel.x + (panel.width - plotWidth) * 0.5f, panel.y + 31f + (contentWidth - plotHeight) * 0.5f, plotWidth, plotHeight);
            // At most 2048 wall segments are drawn, each only with finite endpoints.
            if (map.Walls != null) for (int i = 0; i < Math.Min(2048, map.Walls.Count); i++) { SurvivalWallSegment wall = map.Walls[i]; if (wall != null && Finite(wall.X1) && Finite(wall.X2) && Finite(wall.Z1) && Finite(wall.Z2)) DrawLine(SurvivalMapPoint(plan, map, wall.X1, wall.Z1), SurvivalMapPoint(plan, map, wall.X2, wall.Z2), new Color(0.4f, 0.53f, 0.59f, 0.8f), 1.5f); }
            HashSet<string> drawn = new HashSet<string>(StringComparer.Ordinal);
            List<SurvivalPlayerView> players = SurvivalPlayers();
            // Up to 128 markers, each shown once, only for living players on the local player's
            // side who also appear alive on that side in the player list; the local player gets a
            // larger accent square.
            if (map.Markers != null) for (int i = 0; i < Math.Min(128, map.Markers.Count); i++) { SurvivalMapMarker marker = map.Markers[i]; if (marker == null || !marker.Alive || marker.IsHunter != _survivalView.IsHunter || string.IsNullOrEmpty(marker.PlayerId) || !Finite(marker.X) || !Finite(marker.Z) || !drawn.Add(marker.PlayerId)) continue; bool visible = false; foreach (SurvivalPlayerView player in players) if (player.Id == marker.PlayerId && player.Alive && player.IsHunter == _survivalView.IsHunter) { visible = true; break; } if (!visible) continue; Vector2 point = SurvivalMapPoint(plan, map, marker.X, marker.Z); bool local = marker.PlayerId == _survivalView.LocalPlayerId; Fill(new Rect(point.x - (local ? 4f : 3f), point.y - (local ? 4f : 3f), local ? 8f : 6f, local ? 8f : 6f), local ? Accent : Good); }
        }

        /// <summary>
        /// Maps world X to the plan's horizontal axis and Z upward, flipped because GUI y grows
        /// downward; positions outside the bounds are pinned to the plan edge.
        /// </summary>
        private static Vector2 SurvivalMapPoint(Rect plan, SurvivalMinimapView map, float x, float z)
        {
            return new Vector2(
                plan.x + Mathf.Clamp01((x - map.MinX) / (map.MaxX - map.MinX)) * plan.width,
                plan.yMax - Mathf.Clamp01((z - map.MinZ) / (map.MaxZ - map.MinZ)) * plan.height);
        }
    }
}
