/*
 * Drives the Prop Hunt side of the UI: polling the host's round view, the host's setup and
 * confirmation screens inside the cheat panel, full-screen loading and result overlays, the
 * in-round timer and disguise banner, and a team roster whose map tab draws the building plan.
 * ReadSurvivalState runs from Update and Draw and resets per-round state when the round id
 * changes. Setup edits stay in a local draft until the host gets ConfigureSurvival or
 * ConfigureSurvivalTest and a confirmation request; ConfirmSurvivalStart later sends back the
 * token from that recap. The plan arrives as a base64 bitmask grid that is expanded into a cached
 * texture, and allied markers are placed by scaling world X/Z into it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MimesisPowerUps.Core;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public sealed partial class ModUi
    {
        /// <summary>
        /// Latest round view from the host, replaced on every poll and never null.
        /// </summary>
        private SurvivalView _survivalView = new SurvivalView();
        private readonly List<SurvivalMapView> _survivalMaps = new List<SurvivalMapView>();
        /// <summary>
        /// Player ids chosen as hunters in manual mode, compared ordinally.
        /// </summary>
        private readonly HashSet<string> _survivalDraftHunters = new HashSet<string>(StringComparer.Ordinal);
        private string _survivalDraftMap = "";
        private string _survivalNotice = "";
        /// <summary>
        /// Round id seen on the last poll. A change clears the notice, the roster stats tab and the
        /// cached plan textures.
        /// </summary>
        private string _survivalRound = "";
        private bool _survivalDraftRandom = true;
        /// <summary>
        /// Base64 cell string the cached plan texture was built from, compared so an unchanged grid
        /// is not rebuilt.
        /// </summary>
        private string _survivalPlanCells = "";

        /// <summary>
        /// The TAB roster shows the Prop Hunt map only while a round is being played and no monster
        /// is controlled.
        /// </summary>
        private bool SurvivalMapOnTab { get { return _survivalView.Stage == SurvivalStage.Playing && !MonsterHudOnly; } }
        /// <summary>
        /// Stages that show the full-screen overlay; the normal HUD, roster and shop are closed
        /// during them.
        /// </summary>
        private bool SurvivalBlocksPlayerHud { get { return _survivalView.Stage == SurvivalStage.Loading || _survivalView.Stage == SurvivalStage.PreparingHunters || _survivalView.Stage == SurvivalStage.Finished; } }
        /// <summary>
        /// Only the host may cancel, and only before play starts and while the view allows
        /// returning.
        /// </summary>
        private bool SurvivalCanCancel { get { return _survivalView.IsHost && _survivalView.CanReturn && (_survivalView.Stage == SurvivalStage.Loading || _survivalView.Stage == SurvivalStage.PreparingHunters); } }
        /// <summary>
        /// Input stays captured while a cancel or return-to-train button is on screen, even with no
        /// window open; Visible reads this.
        /// </summary>
        private bool SurvivalNeedsInput { get { return SurvivalCanCancel || (_survivalView.Stage == SurvivalStage.Finished && _survivalView.CanReturn); } }

        /// <summary>
        /// Polls the host for the round view. If reading throws during a round, a Loading
        /// placeholder that keeps the current round id shows a syncing message instead of dropping
        /// the overlay. Without a host, a connection or permission to render, the view becomes
        /// empty. It then resets per-round data on a round change, drops textures when inactive,
        /// closes windows the stage blocks and re-syncs input capture.
        /// </summary>
        private void ReadSurvivalState()
        {
            SurvivalStage oldStage = _survivalView.Stage;
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            SurvivalView view = null;
            try { if (host != null && _state.IsConnected && CanRender) view = host.GetSurvivalView(); }
            catch { if (_state.IsConnected && CanRender && oldStage != SurvivalStage.Inactive) view = new SurvivalView { Stage = SurvivalStage.Loading, RoundId = _survivalRound, Notice = "Synchronisation de la manche…" }; }
            _survivalView = view ?? new SurvivalView();
            // A null RoundId compares as "", so a host that reports null while no round runs does
            // not trigger a reset every frame.
            if (_survivalRound != (_survivalView.RoundId ?? ""))
            {
                _survivalRound = _survivalView.RoundId ?? "";
                _survivalNotice = "";
                _survivalRosterStats = false;
                ClearSurvivalMapTextures();
            }
            if (_survivalView.Stage == SurvivalStage.Inactive)
            {
                // Leaving a round invalidates the draft and the map list, so the next setup starts
                // from fresh host data.
                if (oldStage != SurvivalStage.Inactive)
                {
                    _survivalDraftReady = false;
                    _survivalMapsLoaded = false;
                }
                ClearSurvivalMapTextures();
            }
            if (SurvivalBlocksPlayerHud) { _rosterOpen = false; _shopOpen = false; }
            // The cheat panel cannot stay open over the overlay stages, and Update refuses to
            // reopen it during them.
            if (_survivalView.Stage == SurvivalStage.Loading || _survivalView.Stage == SurvivalStage.PreparingHunters || _survivalView.Stage == SurvivalStage.Finished) _cheatsOpen = false;
            SyncInputCapture();
        }

        /// <summary>
        /// Reloads the maps, keeping non-null entries with a non-empty id and dropping repeated
        /// ids, with the first kept. The list is marked loaded before the call, so a failure is not
        /// retried every frame; the notice points to the refresh button.
        /// </summary>
        private void RefreshSurvivalMaps()
        {
            _survivalMapsLoaded = true;
            _survivalMaps.Clear();
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            try
            {
                List<SurvivalMapView> maps = host == null ? null : host.GetSurvivalMaps();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                if (maps != null) foreach (SurvivalMapView map in maps) if (map != null && !string.IsNullOrEmpty(map.Id) && seen.Add(map.Id)) _survivalMaps.Add(map);
            }
            catch { _survivalNotice = "Cartes indisponibles. Réessaie avec Actualiser les cartes."; }
        }

        /// <summary>
        /// Loads the maps if needed, then seeds the draft once from the host's current settings:
        /// map, random-roles flag, test flag and the players it marks as hunters.
        /// _survivalDraftReady stays set until a tab switch, the end of a round or cancelling setup
        /// clears it, so later polls do not overwrite the user's edits.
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
        /// Players from the view without nulls, empty ids or repeated ids, in host order, returned
        /// as a fresh list on each call.
        /// </summary>
        private List<SurvivalPlayerView> SurvivalPlayers()
        {
            List<SurvivalPlayerView> players = new List<SurvivalPlayerView>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (_survivalView.Players != null) foreach (SurvivalPlayerView player in _survivalView.Players) if (player != null && !string.IsNullOrEmpty(player.Id) && seen.Add(player.Id)) players.Add(player);
            return players;
        }

        /// <summary>
        /// Hunters needed for a player count: 2–6 players need 1, 7–10 need 2 and 11–18 need 3. Any
        /// other count gives 0, which setup treats as invalid; for example, 8 players need 2
        /// hunters.
        /// </summary>
        private static int SurvivalHunterCount(int players) { return players >= 2 && players <= 6 ? 1 : players >= 7 && players <= 10 ? 2 : players >= 11 && players <= 18 ? 3 : 0; }

        /// <summary>
        /// Prop Hunt tab body. Non-hosts get a notice, a running solo test shows its tools, the
        /// Confirming stage shows the recap, and other running stages show a busy message.
        /// Otherwise it draws the setup form: the mode toggle, a virtualized map list, the role
        /// mode with a manual hunter checklist, a hint with required and selected counts, and the
        /// review button.
        /// </summary>
        private void DrawSurvivalSetup(Rect body)
        {
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            if (host == null || !_survivalView.IsHost) { GUI.Label(body, "La préparation est réservée à l'hôte.", _muted); return; }
            if (_survivalView.TestMode && _survivalView.Stage == SurvivalStage.Playing) { DrawSurvivalTestTools(body); return; }
            if (_survivalView.Stage == SurvivalStage.Confirming) { DrawSurvivalRecap(body); return; }
            if (_survivalView.Stage != SurvivalStage.Inactive && _survivalView.Stage != SurvivalStage.Configuring)
            { GUI.Label(body, "Une manche Prop Hunt est déjà en cours. Ferme les outils pour la suivre.", _muted); return; }
            EnsureSurvivalDraft();
            float viewWidth = body.width - 22f, setupHeight = Mathf.Max(550f, body.height);
            _survivalSetupScroll = GUI.BeginScrollView(body, _survivalSetupScroll, new Rect(0f, 0f, viewWidth, setupHeight));
            try
            {
                GUIStyle note = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft); note.wordWrap = true;
                GUI.Label(new Rect(0f, 0f, viewWidth, 40f), "Cache-toi en objet face aux chasseurs au fusil à pompe. Aucun monstre ni IA. Prépare la manche dans le train en marche.", note);
                float mapWidth = viewWidth * 0.45f, roleX = mapWidth + 18f, roleWidth = viewWidth - roleX;
                List<SurvivalPlayerView> players = SurvivalPlayers();
                if (Button(new Rect(0f, 48f, mapWidth, 32f), "Prop Hunt (2–18 joueurs)", !_survivalDraftTest)) _survivalDraftTest = false;
                // Solo test is offered only when exactly one player is present.
                if (Button(new Rect(roleX, 48f, roleWidth, 32f), "Test solo", _survivalDraftTest, players.Count == 1)) { _survivalDraftTest = true; _survivalNotice = ""; }
                GUI.Label(new Rect(0f, 94f, mapWidth, 28f), "Carte", _heading);
                Rect mapBox = new Rect(0f, 129f, mapWidth, 248f); float mapContentHeight = Mathf.Max(mapBox.height, _survivalMaps.Count * 39f);
                _survivalMapScroll = GUI.BeginScrollView(mapBox, _survivalMapScroll, new Rect(0f, 0f, mapBox.width - 20f, mapContentHeight));
                try
                {
                    int first = Math.Max(0, (int)(_survivalMapScroll.y / 39f) - 1), last = Math.Min(_survivalMaps.Count, first + (int)(mapBox.height / 39f) + 3);
                    for (int index = first; index < last; index++)
                    {
                        SurvivalMapView map = _survivalMaps[index];
                        // Unavailable maps can still be selected, but picking one shows its
                        // reason, and the review button stays disabled because mapAvailable
                        // remains false.
                        if (CheatListRow(new Rect(0f, index * 39f, mapBox.width - 20f, 35f), Safe(map.Name, map.Id) + (map.Available ? "" : " · indisponible"), map.Id == _survivalDraftMap)) { _survivalDraftMap = map.Id; _survivalNotice = map.Available ? "" : Safe(map.UnavailableReason, "Carte indisponible."); }
                    }
                    if (_survivalMaps.Count == 0) GUI.Label(new Rect(5f, 5f, mapBox.width - 30f, 28f), "Aucune carte disponible.", _muted);
                }
                finally { GUI.EndScrollView(); }
                if (Button(new Rect(0f, 390f, mapWidth, 33f), "Actualiser les cartes")) RefreshSurvivalMaps();
                GUI.Label(new Rect(roleX, 94f, roleWidth, 28f), _survivalDraftTest ? "Test solo" : "Rôles", _heading);
                float rolePair = (roleWidth - 8f) * 0.5f;
                if (!_survivalDraftTest)
                {
                    if (CheatOption(new Rect(roleX, 129f, rolePair, 33f), "Aléatoires", _survivalDraftRandom)) _survivalDraftRandom = true;
                    if (CheatOption(new Rect(roleX + rolePair + 8f, 129f, rolePair, 33f), "Manuels", !_survivalDraftRandom)) _survivalDraftRandom = false;
                }
                Rect roleBox = new Rect(roleX, 174f, roleWidth, 203f);
                if (_survivalDraftTest) GUI.Label(roleBox, "Explore la carte déguisé en objet. R : nouvel objet aléatoire (2 s entre deux changements).\n\nAucun adversaire ni chrono. TAB : plan du bâtiment. Retour au train : ² > Prop Hunt.", note);
                else
                {
                    _survivalPlayerScroll = GUI.BeginScrollView(roleBox, _survivalPlayerScroll, new Rect(0f, 0f, roleBox.width - 20f, Mathf.Max(roleBox.height, players.Count * 36f)));
                    try
                    {
                        int first = Math.Max(0, (int)(_survivalPlayerScroll.y / 36f) - 1), last = Math.Min(players.Count, first + (int)(roleBox.height / 36f) + 3);
                        for (int index = first; index < last; index++)
                        {
                            SurvivalPlayerView player = players[index]; bool selected = _survivalDraftHunters.Contains(player.Id);
                            string label = _survivalDraftRandom ? Safe(player.Name, "Joueur") : (selected ? "[x] " : "[ ] ") + Safe(player.Name, "Joueur");
                            // In random mode rows are not highlighted and clicks do nothing. In
                            // manual mode a click toggles the player in the hunter set.
                            if (CheatListRow(new Rect(0f, index * 36f, roleBox.width - 20f, 32f), label, !_survivalDraftRandom && selected) && !_survivalDraftRandom)
                            {
                                if (selected) _survivalDraftHunters.Remove(player.Id); else _survivalDraftHunters.Add(player.Id);
                            }
                        }
                    }
                    finally { GUI.EndScrollView(); }
                }
                int requiredHunters = SurvivalHunterCount(players.Count), selectedCount = 0;
                // Only draft hunters still present in the player list are counted, so ids of
                // players who left do not count toward the required number.
                foreach (SurvivalPlayerView player in players) if (_survivalDraftHunters.Contains(player.Id)) selectedCount++;
                string roleHint = _survivalDraftTest ? "Test réservé à l'hôte seul dans la partie."
                    : requiredHunters == 0 ? "De 2 à 18 joueurs sont nécessaires." : requiredHunters.ToString() + " chasseur(s) pour " + players.Count.ToString() + " joueurs." + (_survivalDraftRandom ? " Tirage au sort." : " Sélection : " + selectedCount.ToString() + "/" + requiredHunters.ToString() + ".");
                GUI.Label(new Rect(roleX, 390f, roleWidth, 58f), roleHint, note);
                string notice = !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : (!_survivalView.CanConfigure ? "Attends que tous les joueurs soient dans le train en marche." : _survivalView.Notice);
                GUI.Label(new Rect(0f, setupHeight - 96f, viewWidth, 45f), notice ?? "", note);
                bool mapAvailable = false; foreach (SurvivalMapView map in _survivalMaps) if (map.Id == _survivalDraftMap && map.Available) mapAvailable = true;
                // Review needs the host's permission to configure and an available selected map.
                // Test mode also needs exactly one player; normal mode needs a valid player count
                // and either random roles or exactly the required number of manual hunters. With 8
                // players in manual mode, 2 ticked enables it, while 1 or 3 keep it disabled.
                bool canReview = _survivalView.CanConfigure && mapAvailable && (_survivalDraftTest ? players.Count == 1 : requiredHunters > 0 && (_survivalDraftRandom || selectedCount == requiredHunters));
                if (Button(new Rect(0f, setupHeight - 39f, Mathf.Min(285f, viewWidth), 37f), "Voir le récapitulatif", highlight: true, enabled: canReview))
                {
                    List<string> hunters = new List<string>();
                    // Random mode sends an empty hunter list; manual mode sends the ticked ids in
                    // roster order.
                    if (!_survivalDraftRandom) foreach (SurvivalPlayerView player in players) if (_survivalDraftHunters.Contains(player.Id)) hunters.Add(player.Id);
                    try
                    {
                        _survivalNotice = "";
                        if (_survivalDraftTest) host.ConfigureSurvivalTest(_survivalDraftMap); else host.ConfigureSurvival(_survivalDraftMap, _survivalDraftRandom, hunters);
                        // The state is read at once after requesting confirmation, so a stage
                        // change to Confirming can show the recap without waiting for the next
                        // Update.
                        host.RequestSurvivalConfirmation(); ReadSurvivalState();
                    }
                    catch { _survivalNotice = "Impossible de préparer la manche. Réessaie lorsque le train est prêt."; }
                }
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Confirmation recap built from the host's view rather than the draft, so it lists the
        /// roles the host actually assigned, including random draws. Launch is enabled only for the
        /// host, while configuring is allowed and a confirmation token exists. Outside test mode,
        /// both the hunter count and the shotgun count must also equal RequiredHunters.
        /// </summary>
        private void DrawSurvivalRecap(Rect body)
        {
            GUIStyle text = Style(18, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft); text.wordWrap = true;
            List<SurvivalPlayerView> players = SurvivalPlayers();
            List<string> hunters = new List<string>(); int shotgunCount = 0;
            foreach (SurvivalPlayerView player in players) if (player.IsHunter) { if (player.HasShotgun) shotgunCount++; hunters.Add(Safe(player.Name, "Joueur") + " — fusil à pompe, réserve illimitée"); }
            string details = "Carte : " + Safe(_survivalView.MapName, _survivalView.MapId) + "\n\n" + players.Count.ToString() + " joueurs · " + _survivalView.RequiredHunters.ToString() + " chasseur(s)\n\nRôles : " + (_survivalView.RandomRoles ? "tirés au sort, affichés ci-dessous" : "choix manuel") + "\n\nChasseurs :\n" + (hunters.Count == 0 ? "Attribution indisponible : recommence le récapitulatif." : string.Join("\n", hunters.ToArray()))
                             + "\n\nLes survivants sont déguisés en objets du jeu. R change d'objet aléatoirement (2 s). Impossible de ramasser les objets au sol. Un tir qui touche un déguisement élimine son joueur.\n\nLes objets gagnent après 15 minutes ou si tous les chasseurs meurent. Les chasseurs gagnent s'ils éliminent tous les objets.";
            // Test mode replaces the whole text, since hunters and win conditions do not apply.
            if (_survivalView.TestMode) details = "TEST SOLO\n\nCarte : " + Safe(_survivalView.MapName, _survivalView.MapId) + "\n\nExplore librement le bâtiment déguisé en objet. R : changer d'objet aléatoirement (2 s).\n\nAucun adversaire ni chrono, aucune victoire ou défaite. Les objets au sol ne peuvent pas être ramassés.\n\nTAB : plan du bâtiment. Retour au train : ² > Prop Hunt.";
            Rect detailsBox = new Rect(body.x, body.y, body.width, Mathf.Max(35f, body.height - 95f));
            _survivalSetupScroll = GUI.BeginScrollView(detailsBox, _survivalSetupScroll, new Rect(0f, 0f, detailsBox.width - 22f, Mathf.Max(440f, detailsBox.height)));
            try { GUI.Label(new Rect(0f, 0f, detailsBox.width - 25f, 435f), details, text); }
            finally { GUI.EndScrollView(); }
            GUI.Label(new Rect(body.x, body.yMax - 88f, body.width, 35f), !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : (_survivalView.Notice ?? ""), _small);
            ISurvivalUiHost host = _host as ISurvivalUiHost;
            if (Button(new Rect(body.x, body.yMax - 42f, 240f, 37f), "Confirmer le lancement", highlight: true,
                enabled: _survivalView.IsHost && _survivalView.CanConfigure && !string.IsNullOrEmpty(_survivalView.ConfirmationToken) && (_survivalView.TestMode || (hunters.Count == _survivalView.RequiredHunters && shotgunCount == _survivalView.RequiredHunters))))
            {
                // Sends back the token received with this recap, then re-reads the state, closes
                // the panel and releases input.
                try { _survivalNotice = ""; host.ConfirmSurvivalStart(_survivalView.ConfirmationToken); ReadSurvivalState(); _cheatsOpen = false; SyncInputCapture(); }
                catch { _survivalNotice = "Lancement refusé. Vérifie les joueurs et le train, puis recommence le récapitulatif."; }
            }
            if (Button(new Rect(body.x + 255f, body.yMax - 42f, 170f, 37f), "Revenir aux réglages"))
            {
                // Cancelling also drops the draft, so setup is re-seeded from the host's settings.
                try { _survivalNotice = ""; host.CancelSurvivalSetup(); _survivalDraftReady = false; ReadSurvivalState(); }
                catch { _survivalNotice = "Impossible d'annuler la préparation."; }
            }
        }

        /// <summary>
        /// Full-screen overlay for the Loading, PreparingHunters and Finished stages. It returns
        /// true when drawn, and Draw then skips the rest of the HUD. Finished shows the result and,
        /// when allowed, a return button; the cancel button appears while SurvivalCanCancel holds.
        /// </summary>
        private bool DrawSurvivalOverlay()
        {
            SurvivalStage stage = _survivalView.Stage;
            if (stage != SurvivalStage.Loading && stage != SurvivalStage.PreparingHunters && stage != SurvivalStage.Finished) return false;
            Fill(new Rect(0f, 0f, _width, _height), new Color(.015f, .025f, .035f, .86f));
            GUIStyle title = Style(27, Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            GUIStyle body = Style(17, Color.white, FontStyle.Normal, TextAnchor.MiddleCenter); body.wordWrap = true;
            string header = stage == SurvivalStage.Finished ? "MANCHE TERMINÉE" : stage == SurvivalStage.Loading ? "PROP HUNT · CHARGEMENT" : "PRÉPARATION DU PROP HUNT";
            GUI.Label(new Rect(30f, 30f, _width - 60f, 40f), header, title);
            string message = stage == SurvivalStage.Finished ? Safe(_survivalView.ResultText, "La manche est terminée.")
                : stage == SurvivalStage.Loading ? "La carte et les joueurs se préparent…"
                : _survivalView.TestMode ? "Ton déguisement se prépare. Tu pourras explorer librement et changer d'objet avec R."
                : "Les chasseurs reçoivent leur fusil à pompe et les survivants leur déguisement. La manche commencera quand tout le monde sera prêt.";
            GUI.Label(new Rect(50f, _height * 0.35f, _width - 100f, 130f), message, body);
            Rect notice = new Rect(50f, _height * 0.6f, _width - 100f, 70f);
            GUI.Label(notice, !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : (_survivalView.Notice ?? ""), body);
            if (stage == SurvivalStage.Finished && _survivalView.CanReturn && Button(new Rect((_width - 270f) * 0.5f, _height - 100f, 270f, 40f), "Revenir au train", highlight: true, enabled: true))
            {
                try { _survivalNotice = ""; ((ISurvivalUiHost)_host).ReturnFromSurvival(); ReadSurvivalState(); }
                catch { _survivalNotice = "Retour impossible pour le moment. Réessaie."; }
            }
            if (SurvivalCanCancel) DrawSurvivalCancel(new Rect((_width - 245f) * 0.5f, _height - 50f, 245f, 37f));
            return true;
        }

        /// <summary>
        /// Host cancel button. A failure shows a notice, and input capture is re-synced either way.
        /// </summary>
        private void DrawSurvivalCancel(Rect button)
        {
            if (!SurvivalCanCancel || !Button(button, "Annuler la manche", enabled: true)) return;
            try { _survivalNotice = ""; ((ISurvivalUiHost)_host).ReturnFromSurvival(); ReadSurvivalState(); }
            catch { _survivalNotice = "Annulation impossible pour le moment. Réessaie."; }
            SyncInputCapture();
        }

        /// <summary>
        /// In-round HUD. Outside test mode a centered timer shows mm:ss, so 754 seconds becomes
        /// "12:34" and negative values show "00:00". A living prop also sees its disguise name and
        /// the change cooldown, hidden while the roster or cheat panel is open; in test mode this
        /// banner moves up to the timer's place.
        /// </summary>
        private void DrawSurvivalHud()
        {
            if (_survivalView.Stage != SurvivalStage.Playing || MonsterHudOnly) return;
            if (!_survivalView.TestMode)
            {
                float width = Mathf.Min(330f, _width - 40f);
                Rect timer = new Rect((_width - width) * 0.5f, 20f, width, 47f);
                Fill(timer, new Color(0.02f, 0.035f, 0.045f, 0.88f));
                int remaining = Math.Max(0, _survivalView.SecondsRemaining);
                GUI.Label(timer, "PROP HUNT  " + (remaining / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":" + (remaining % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture), Style(23, Accent, FontStyle.Bold, TextAnchor.MiddleCenter));
            }
            if (!_survivalView.PropHunt || !_survivalView.IsProp || _rosterOpen || _cheatsOpen) return;
            SurvivalPlayerView local = null;
            foreach (SurvivalPlayerView player in SurvivalPlayers()) if (player.Id == _survivalView.LocalPlayerId) { local = player; break; }
            if (local == null || !local.Alive || local.PropItemId <= 0) return;
            float availableWidth = Mathf.Min(520f, _width - 40f);
            Rect banner = new Rect((_width - availableWidth) * 0.5f, _survivalView.TestMode ? 20f : 74f, availableWidth, 48f);
            Fill(banner, new Color(0.02f, 0.035f, 0.045f, 0.86f));
            string displayedName = Safe(local.PropName, "Objet");
            // Names longer than 52 characters are cut to 49 plus an ellipsis.
            if (displayedName.Length > 52) displayedName = displayedName.Substring(0, 49) + "…";
            GUI.Label(new Rect(banner.x + 10f, banner.y + 2f, banner.width - 20f, 23f), displayedName, Style(16, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter));
            string hint = _survivalView.ChangePropCooldownSeconds > 0 ? "Nouvel objet dans " + _survivalView.ChangePropCooldownSeconds.ToString() + " s" : "R : nouvel objet aléatoire · TAB : plan";
            GUI.Label(new Rect(banner.x + 10f, banner.y + 24f, banner.width - 20f, 20f), hint, Style(13, Muted, FontStyle.Normal, TextAnchor.MiddleCenter));
        }

        /// <summary>
        /// Solo-test tools inside a scroll view whose content is at least 380 high.
        /// </summary>
        private void DrawSurvivalTestTools(Rect body)
        {
            float width = body.width - 22f, height = Mathf.Max(380f, body.height);
            _survivalTestToolsScroll = GUI.BeginScrollView(body, _survivalTestToolsScroll, new Rect(0f, 0f, width, height));
            try { DrawSurvivalTestToolContents(new Rect(0f, 0f, width, height)); }
            finally { GUI.EndScrollView(); }
        }

        private void DrawSurvivalTestToolContents(Rect body)
        {
            GUIStyle text = Style(17, Color.white, FontStyle.Normal, TextAnchor.MiddleLeft); text.wordWrap = true;
            GUI.Label(new Rect(body.x, body.y, body.width, 35f), "TEST SOLO EN COURS", _heading);
            GUI.Label(new Rect(body.x, body.y + 47f, body.width, 170f),
                "Explore librement le bâtiment déguisé en objet.\nR : nouvel objet aléatoire (2 s).\n\nAucun adversaire ni chrono, aucune victoire ou défaite.\nTAB : plan du bâtiment et positions de ton équipe.\nFerme les outils avec ² pour reprendre le contrôle.", text);
            if (Button(new Rect(body.x, body.y + 230f, Mathf.Min(245f, body.width), 38f), "Revenir au train", highlight: true, enabled: _survivalView.CanReturn))
            {
                try { _survivalNotice = ""; ((ISurvivalUiHost)_host).ReturnFromSurvival(); ReadSurvivalState(); }
                catch { _survivalNotice = "Retour impossible pour le moment. Réessaie."; }
            }
            GUI.Label(new Rect(body.x, body.y + 281f, body.width, 60f), !string.IsNullOrEmpty(_survivalNotice) ? _survivalNotice : (_survivalView.Notice ?? ""), _small);
        }

        /// <summary>
        /// True for ordinary numbers. It is used to reject NaN and infinities in host-supplied
        /// bounds and coordinates.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Prop Hunt version of the TAB roster: a player list with alive dots and chart buttons,
        /// beside a content area that switches between the building plan and the selected player's
        /// stats. Clicking a chart selects that player and switches to stats.
        /// </summary>
        private void DrawSurvivalRoster()
        {
            // The window's top is kept at 78 or lower, below the 20–67 band where DrawSurvivalHud
            // puts the timer, and its height is trimmed to leave 20 free at the bottom.
            Rect window = Centered(1420f, Mathf.Min(780f, _height - 100f)); window.y = Mathf.Max(78f, window.y); window.height = Mathf.Min(window.height, _height - window.y - 20f);
            DrawWindow(window, "ÉQUIPE · PROP HUNT", "TAB ou Échap pour fermer · Le plan affiche uniquement les alliés vivants.");
            if (Button(new Rect(window.xMax - 108f, window.y + 17f, 86f, 32f), "Fermer")) _rosterOpen = false;
            float top = window.y + 104f, height = window.height - 158f;
            float listWidth = Mathf.Min(360f, (window.width - 68f) * 0.31f);
            Rect list = new Rect(window.x + 24f, top, listWidth, height); Fill(list, Panel);
            GUI.Label(new Rect(list.x + 12f, list.y + 7f, list.width - 24f, 30f), PlayerCount().ToString() + " joueur" + (PlayerCount() == 1 ? "" : "s"), _heading);
            Rect view = new Rect(list.x + 8f, list.y + 47f, list.width - 16f, list.height - 57f);
            float contentWidth = view.width - 20f;
            _rosterScroll = GUI.BeginScrollView(view, _rosterScroll, new Rect(0f, 0f, contentWidth, Mathf.Max(view.height, PlayerCount() * 52f)));
            try
            {
                int first = Math.Max(0, (int)(_rosterScroll.y / 52f) - 1), last = Math.Min(PlayerCount(), first + (int)(view.height / 52f) + 3);
                for (int index = first; index < last; index++)
                {
                    PlayerRow player = _state.Players[index]; if (player == null) continue;
                    Rect row = new Rect(0f, index * 52f, contentWidth, 46f);
                    Fill(row, player.Id == _selectedPlayerId ? new Color(0.2f, 0.2f, 0.11f, 1f) : Row);
                    Fill(new Rect(8f, row.y + 18f, 7f, 7f), player.Alive ? Good : Bad);
                    GUI.Label(new Rect(25f, row.y + 3f, row.width - 79f, 24f), Safe(player.Name, "Joueur"), _label);
                    GUI.Label(new Rect(25f, row.y + 25f, row.width - 79f, 17f), "Niv. " + Number(player.Level) + (player.Id == _state.LocalPlayerId ? " · Vous" : "") + (player.Alive ? "" : " · Mort"), _small);
                    Rect button = new Rect(row.width - 43f, row.y + 7f, 34f, 32f);
                    if (Button(button, "", player.Id == _selectedPlayerId)) { _selectedPlayerId = player.Id; _survivalRosterStats = true; }
                    DrawChart(button, player.Id == _selectedPlayerId ? Backdrop : Accent);
                }
            }
            finally { GUI.EndScrollView(); }
            Rect contentRegion = new Rect(list.xMax + 20f, top, window.xMax - list.xMax - 44f, height);
            float halfWidth = Mathf.Min(170f, (contentRegion.width - 8f) * 0.5f);
            if (Button(new Rect(contentRegion.x, contentRegion.y, halfWidth, 34f), "Carte", !_survivalRosterStats)) _survivalRosterStats = false;
            if (Button(new Rect(contentRegion.x + halfWidth + 8f, contentRegion.y, halfWidth, 34f), "Statistiques", _survivalRosterStats)) _survivalRosterStats = true;
            Rect contentArea = new Rect(contentRegion.x, contentRegion.y + 44f, contentRegion.width, contentRegion.height - 44f);
            if (!_survivalRosterStats) DrawSurvivalMinimap(contentArea);
            else
            {
                Fill(contentArea, Panel);
                PlayerRow selected = FindPlayer(_selectedPlayerId);
                if (selected == null) GUI.Label(new Rect(contentArea.x + 18f, contentArea.y + 18f, contentArea.width - 36f, 90f), "Sélectionne le graphique d'un joueur.", _wrap);
                else DrawStats(contentArea, selected);
            }
            DrawStatus(window);
        }

        /// <summary>
        /// Draws the building plan for the local player's side. Until the minimap is ready it shows
        /// the host's status; it then rejects bounds that are not finite or are narrower than
        /// 0.001. It builds or reuses the plan texture and fits it into the panel with its aspect
        /// ratio kept. Markers are drawn only for living players on the local side who are also
        /// alive in the roster, and allies on other floors are counted for the legend.
        /// </summary>
        private void DrawSurvivalMinimap(Rect panel)
        {
            Fill(panel, new Color(0.02f, 0.035f, 0.045f, 0.88f));
            Fill(new Rect(panel.x, panel.y, panel.width, 2f), new Color(0.45f, 0.65f, 0.57f, 1f));
            GUI.Label(new Rect(panel.x + 14f, panel.y + 7f, panel.width - 28f, 28f), "PLAN DU BÂTIMENT", _heading);
            SurvivalMinimapView map = _survivalView.Minimap;
            if (map == null || !map.Ready)
            {
                string status = map != null && !string.IsNullOrWhiteSpace(map.Status) ? map.Status : "Préparation du plan…";
                // Host status text is limited to 256 characters.
                if (status.Length > 256) status = status.Substring(0, 256);
                GUI.Label(new Rect(panel.x + 14f, panel.y + 45f, panel.width - 28f, map != null && map.Failed ? 110f : 70f), status, _wrap);
                if (map != null && map.Failed) GUI.Label(new Rect(panel.x + 14f, panel.y + 163f, panel.width - 28f, 45f), "Tu peux continuer la manche sans le plan.", _small);
                return;
            }
            if (!Finite(map.MinX) || !Finite(map.MinZ) || !Finite(map.MaxX) || !Finite(map.MaxZ) || !Finite(map.MaxX - map.MinX) || !Finite(map.MaxZ - map.MinZ) || map.MaxX - map.MinX < 0.001f || map.MaxZ - map.MinZ < 0.001f)
            { GUI.Label(new Rect(panel.x + 10f, panel.y + 45f, panel.width - 20f, 35f), "Plan indisponible", _small); return; }
            if (!EnsureSurvivalPlanTexture(map)) { GUI.Label(new Rect(panel.x + 14f, panel.y + 45f, panel.width - 28f, 55f), "Plan indisponible", _wrap); return; }
            // The floor is clamped into range: a FloorCount of 0 is treated as 1, and index 5 with
            // 3 floors becomes 2, shown as "ÉTAGE 3 / 3".
            int floorCount = Math.Max(1, map.FloorCount), floor = Math.Max(0, Math.Min(floorCount - 1, map.FloorIndex));
            GUI.Label(new Rect(panel.x + 14f, panel.y + 36f, panel.width - 28f, 24f), "ÉTAGE " + (floor + 1).ToString() + " / " + floorCount.ToString() + " · Nord en haut", _small);
            bool compact = panel.height < 300f;
            float planTop = compact ? 60f : 68f, legendHeight = compact ? 32f : 51f;
            Rect plan = new Rect(panel.x + 14f, panel.y + planTop, panel.width - 28f, panel.height - planTop - legendHeight);
            if (plan.width <= 1f || plan.height <= 1f) return;
            Fill(plan, new Color(0.035f, 0.065f, 0.07f, 1f));
            // One scale fits both axes with 6 pixels of margin on each side. A 60×30 world area in
            // a 612×312 plan gives min(600/60, 300/30) = 10, so the map is 600×300, centered in
            // the plan.
            float scale = Mathf.Min((plan.width - 12f) / (map.MaxX - map.MinX), (plan.height - 12f) / (map.MaxZ - map.MinZ));
            float mapWidth = (map.MaxX - map.MinX) * scale, mapHeight = (map.MaxZ - map.MinZ) * scale;
            Rect content = new Rect((plan.width - mapWidth) * 0.5f, (plan.height - mapHeight) * 0.5f, mapWidth, mapHeight);
            HashSet<string> drawnPlayers = new HashSet<string>(StringComparer.Ordinal);
            List<SurvivalPlayerView> roster = SurvivalPlayers();
            int hiddenAllies = 0;
            GUI.BeginGroup(plan);
            try
            {
                GUI.DrawTexture(content, _survivalPlanTexture);
                // At most 128 markers are considered, and each player id is drawn once even if it
                // repeats.
                if (map.Markers != null) for (int index = 0; index < Math.Min(128, map.Markers.Count); index++)
                {
                    SurvivalMapMarker marker = map.Markers[index];
                    // A marker must be alive, on the local player's side (hunters see hunters,
                    // props see props), have a player id and have finite coordinates.
                    if (marker == null || !marker.Alive || marker.IsHunter != _survivalView.IsHunter || string.IsNullOrEmpty(marker.PlayerId) || !Finite(marker.X) || !Finite(marker.Z) || !drawnPlayers.Add(marker.PlayerId)) continue;
                    bool listedAlly = false;
                    // Cross-checked against the roster, so a marker whose player the roster lists
                    // as dead or on the other side is dropped.
                    foreach (SurvivalPlayerView player in roster) if (player.Id == marker.PlayerId && player.Alive && player.IsHunter == _survivalView.IsHunter) { listedAlly = true; break; }
                    if (!listedAlly) continue;
                    if (marker.FloorIndex != floor) { hiddenAllies++; continue; }
                    Vector2 point = SurvivalMapPoint(content, map, marker.X, marker.Z);
                    bool self = marker.PlayerId == _survivalView.LocalPlayerId;
                    float markerWidth = Mathf.Min(6f, content.width * 0.5f), markerHeight = Mathf.Min(6f, content.height * 0.5f);
                    // Marker centers are kept inside the map by half their size, so a player at
                    // the edge is not cut off.
                    point.x = Mathf.Clamp(point.x, content.x + markerWidth, content.xMax - markerWidth);
                    point.y = Mathf.Clamp(point.y, content.y + markerHeight, content.yMax - markerHeight);
                    // The local player gets an arrow texture for its yaw; others get a green dot
                    // with a dark outline.
                    if (self)
                    {
                        Fill(new Rect(point.x - 5f, point.y - 5f, 10f, 10f), new Color(0.02f, 0.03f, 0.035f, 1f));
                        GUI.DrawTexture(new Rect(point.x - 12f, point.y - 12f, 24f, 24f), SurvivalFacingTexture(marker.Yaw));
                    }
                    else { Fill(new Rect(point.x - 5f, point.y - 5f, 10f, 10f), new Color(0.02f, 0.03f, 0.035f, 1f)); Fill(new Rect(point.x - 3f, point.y - 3f, 6f, 6f), Good); }
                }
            }
            finally { GUI.EndGroup(); }
            float legendY = panel.yMax - (compact ? 28f : 36f);
            Fill(new Rect(panel.x + 15f, legendY + 8f, 8f, 8f), Accent);
            GUI.Label(new Rect(panel.x + 30f, legendY, 88f, 25f), "Vous", _small);
            Fill(new Rect(panel.x + 116f, legendY + 8f, 8f, 8f), Good);
            GUI.Label(new Rect(panel.x + 131f, legendY, panel.width - 145f, 25f), "Alliés vivants" + (hiddenAllies > 0 ? " · " + hiddenAllies.ToString() + " autre étage" : ""), _small);
        }

        /// <summary>
        /// Builds the plan texture from the packed grid, or reuses the cached one. The cell string
        /// must be base64 of exactly ceil(W*H/8) bytes, one bit per cell with the low bit first,
        /// and unused bits in the last byte must be zero. Each walkable cell becomes a 3×3 block in
        /// room color, with wall color on sides that face a non-walkable cell or the grid edge.
        /// Returns false for any invalid input or a grid with no walkable cell.
        /// </summary>
        private bool EnsureSurvivalPlanTexture(SurvivalMinimapView map)
        {
            if (map.GridWidth < 1 || map.GridHeight < 1 || map.GridWidth > SurvivalMapRaster.MaximumDimension || map.GridHeight > SurvivalMapRaster.MaximumDimension || string.IsNullOrEmpty(map.Cells)) return false;
            // A 10×10 grid has 100 bits, so (100 + 7) / 8 = 13 bytes, which base64 encodes as ((13
            // + 2) / 3) * 4 = 20 characters; the length is checked before decoding.
            int byteCount = (map.GridWidth * map.GridHeight + 7) / 8;
            if (map.Cells.Length != ((byteCount + 2) / 3) * 4) return false;
            // Same cells and same size mean the cached texture is still correct.
            if (_survivalPlanTexture != null && _survivalPlanCells == map.Cells && _survivalPlanWidth == map.GridWidth && _survivalPlanHeight == map.GridHeight) return true;
            byte[] cells;
            try { cells = Convert.FromBase64String(map.Cells); }
            catch { return false; }
            if (cells.Length != byteCount) return false;
            int usedBits = (map.GridWidth * map.GridHeight) & 7;
            // For 100 cells, 100 & 7 = 4 bits of the 13th byte are used, so masking out the low
            // four bits must leave zero.
            if (usedBits != 0 && (cells[cells.Length - 1] & ~((1 << usedBits) - 1)) != 0) return false;
            int textureWidth = map.GridWidth * 3, textureHeight = map.GridHeight * 3;
            Color[] pixels = new Color[textureWidth * textureHeight];
            Color empty = new Color(0.035f, 0.065f, 0.07f, 1f), room = new Color(0.19f, 0.36f, 0.28f, 1f), wall = new Color(0.68f, 0.78f, 0.72f, 1f);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = empty;
            bool hasRoom = false;
            // Grid row z fills texture rows z*3 to z*3+2. Unity textures count rows from the
            // bottom, so grid row 0 is drawn at the bottom of the plan.
            for (int z = 0; z < map.GridHeight; z++)
                for (int x = 0; x < map.GridWidth; x++)
                {
                    if (!SurvivalWalkable(cells, map.GridWidth, map.GridHeight, x, z)) continue;
                    hasRoom = true;
                    bool openW = !SurvivalWalkable(cells, map.GridWidth, map.GridHeight, x - 1, z), openE = !SurvivalWalkable(cells, map.GridWidth, map.GridHeight, x + 1, z);
                    bool openN = !SurvivalWalkable(cells, map.GridWidth, map.GridHeight, x, z - 1), openS = !SurvivalWalkable(cells, map.GridWidth, map.GridHeight, x, z + 1);
                    for (int dz = 0; dz < 3; dz++)
                        for (int dx = 0; dx < 3; dx++)
                        {
                            // A block's outer pixel row or column becomes wall on each side whose
                            // neighbor is not walkable, so a cell with no walkable neighbors is
                            // fully outlined.
                            bool edge = openW && dx == 0 || openE && dx == 2 || openN && dz == 0 || openS && dz == 2;
                            pixels[(z * 3 + dz) * textureWidth + x * 3 + dx] = edge ? wall : room;
                        }
                }
            if (!hasRoom) return false;
            Texture2D texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, false);
            // Point filtering keeps the 3×3 blocks sharp when scaled. HideAndDontSave keeps the
            // texture out of scene saving and unloading, so it is destroyed explicitly when
            // replaced or in ClearSurvivalMapTextures.
            texture.hideFlags = HideFlags.HideAndDontSave; texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            // Uploads without mipmaps and marks the texture no longer readable, which releases its
            // CPU-side copy.
            texture.SetPixels(pixels); texture.Apply(false, true);
            if (_survivalPlanTexture != null) UnityEngine.Object.Destroy(_survivalPlanTexture);
            _survivalPlanTexture = texture; _survivalPlanCells = map.Cells; _survivalPlanWidth = map.GridWidth; _survivalPlanHeight = map.GridHeight;
            return true;
        }

        /// <summary>
        /// Reads one bit of the grid; coordinates outside the grid count as not walkable, so grid
        /// borders draw as walls. Cell (x, z) is bit z*W + x: (3, 2) in a 10-wide grid is bit 23,
        /// which is byte 2, bit 7.
        /// </summary>
        private static bool SurvivalWalkable(byte[] cells, int width, int height, int x, int z)
        {
            if (x < 0 || z < 0 || x >= width || z >= height) return false;
            int index = z * width + x;
            return (cells[index >> 3] & (1 << (index & 7))) != 0;
        }

        /// <summary>
        /// Returns a cached 24×24 arrow for one of 16 headings. Yaw is wrapped to 0..360 and
        /// rounded to the nearest 22.5° step: 100° gives floor(111.25 / 22.5) = 4, meaning 90°, and
        /// 350° gives 16, which wraps to 0. A non-finite yaw uses heading 0.
        /// </summary>
        private Texture2D SurvivalFacingTexture(float yaw)
        {
            int direction = Finite(yaw) ? (int)Math.Floor((Mathf.Repeat(yaw, 360f) + 11.25f) / 22.5f) % 16 : 0;
            if (_survivalFacingTextures[direction] != null) return _survivalFacingTextures[direction];
            double angle = direction * Math.PI * 2d / 16d;
            // Heading 0 puts the tip at (12, 2), which the row flip below places at the top of the
            // texture, and headings turn clockwise: at 90° the tip is at (22, 12), on the right.
            float sin = (float)Math.Sin(angle), cos = -(float)Math.Cos(angle);
            float px = -cos, py = sin;
            Vector2 tip = new Vector2(12f + sin * 10f, 12f + cos * 10f);
            Vector2 right = new Vector2(12f - sin * 6f + px * 6f, 12f - cos * 6f + py * 6f);
            Vector2 left = new Vector2(12f - sin * 6f - px * 6f, 12f - cos * 6f - py * 6f);
            Color[] pixels = new Color[24 * 24];
            for (int pixelY = 0; pixelY < 24; pixelY++)
                for (int pixelX = 0; pixelX < 24; pixelX++)
                {
                    Vector2 point = new Vector2(pixelX + 0.5f, pixelY + 0.5f);
                    float first = TriangleSide(point, tip, right), second = TriangleSide(point, right, left), third = TriangleSide(point, left, tip);
                    // A pixel center counts as inside when it lies on the same side of all three
                    // edges, whichever winding the triangle has.
                    bool inside = first >= 0f && second >= 0f && third >= 0f || first <= 0f && second <= 0f && third <= 0f;
                    if (inside) pixels[(23 - pixelY) * 24 + pixelX] = Accent;
                }
            Texture2D texture = new Texture2D(24, 24, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave; texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(pixels); texture.Apply(false, true);
            _survivalFacingTextures[direction] = texture;
            return texture;
        }

        /// <summary>
        /// Signed-area test: the sign tells which side of the line through a and b the point p lies
        /// on, and zero means it is on the line.
        /// </summary>
        private static float TriangleSide(Vector2 p, Vector2 a, Vector2 b) { return (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y); }

        /// <summary>
        /// Destroys the plan texture and every cached arrow, then resets the cache keys so the next
        /// draw rebuilds them. It runs on a round change, while inactive and in Dispose.
        /// </summary>
        private void ClearSurvivalMapTextures()
        {
            if (_survivalPlanTexture != null) UnityEngine.Object.Destroy(_survivalPlanTexture);
            _survivalPlanTexture = null; _survivalPlanCells = ""; _survivalPlanWidth = 0; _survivalPlanHeight = 0;
            for (int i = 0; i < _survivalFacingTextures.Length; i++)
                if (_survivalFacingTextures[i] != null) { UnityEngine.Object.Destroy(_survivalFacingTextures[i]); _survivalFacingTextures[i] = null; }
        }

        /// <summary>
        /// Maps world X/Z linearly into the rect, X from left to right and Z from bottom to top,
        /// and clamps points outside the bounds to the edges. An x halfway between MinX and MaxX
        /// lands at the horizontal center.
        /// </summary>
        private static Vector2 SurvivalMapPoint(Rect plan, SurvivalMinimapView map, float x, float z)
        {
            return new Vector2(
                plan.x + Mathf.Clamp01((x - map.MinX) / (map.MaxX - map.MinX)) * plan.width,
                plan.yMax - Mathf.Clamp01((z - map.MinZ) / (map.MaxZ - map.MinZ)) * plan.height);
        }
    }
}
