/*
 * Implements the host-only cheat panel: a tabbed window for spawning items, giving a chosen player
 * XP, stats or stat cells, typing console commands, taking control of a monster, and opening the
 * Prop Hunt setup. Catalogs come from optional host interfaces tested with "as" casts. They are
 * copied into local lists, deduplicated by id and sorted, then filtered for the search field.
 * Every action re-checks that the panel is open, the session connected, rendering allowed and
 * cheats permitted before calling the host. Host exceptions become a notice in _cheatLocalNotice,
 * and monster-control state is polled from Update and Draw through
 * ObserveMonsterControlTransition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public sealed partial class ModUi
    {
        /// <summary>
        /// The three stat arrays are parallel by index: entry i of names, minimums and maximums
        /// describes the same stat, and _cheatStatIndex indexes all three as well as the target
        /// player's Stats list. Index 5 is the one stat that only accepts whole numbers, so adding
        /// a stat means extending every array together and keeping that special index in step.
        /// </summary>
        private static readonly string[] CheatStatNames = { "Vie", "Force", "Endurance", "Radiation maximale", "Vitesse", "Capacité d'objets" };
        private static readonly double[] CheatStatMinimums = { 50, 50, 50, 50, 50, 2 };
        private static readonly double[] CheatStatMaximums = { 200, 150, 200, 150, 150, 5 };
        /// <summary>
        /// Six rarity labels; the selected index is sent unchanged as RarityIndex in a GiveCell
        /// request.
        /// </summary>
        private static readonly string[] CheatRarityNames = { "Commune", "Peu commune", "Rare", "Epic", "Légendaire", "Mythique" };
        /// <summary>
        /// Tab indices are 0 items, 1 players, 2 console, 3 monsters and 4 Prop Hunt. DrawCheats
        /// falls back to 0 when the host lacks the interface for the chosen tab.
        /// </summary>
        private int _cheatTab;
        /// <summary>
        /// Search text that _cheatFilteredItems was last built for. Null never equals a trimmed
        /// string, so setting it to null forces the next FilterCheatItems call to rebuild, even for
        /// an empty search.
        /// </summary>
        private string _cheatFilteredSearch;
        /// <summary>
        /// Set when the targeted player leaves, so EnsureCheatPlayer stops auto-picking a
        /// replacement until the user clicks a player.
        /// </summary>
        private bool _cheatPlayerLost;
        /// <summary>
        /// Zero means no item is selected, because catalog entries with ids of 0 or below are
        /// dropped.
        /// </summary>
        private int _cheatItemId;
        private int _cheatStatIndex;
        private int _cheatRarityIndex;
        private Vector2 _cheatItemScroll, _cheatPlayerScroll, _cheatToolsScroll;
        private int _cheatMonsterId;
        /// <summary>
        /// _cheatMonstersLoaded is cleared by RefreshCheatItems so the monster tab reloads lazily.
        /// _monsterAwaitingStart marks a requested control that is starting but not yet active.
        /// _monsterWasActive holds the previous poll's Active value and is used to detect the frame
        /// control begins.
        /// </summary>
        private bool _cheatMonstersLoaded, _monsterAwaitingStart, _monsterWasActive;
        private Vector2 _cheatMonsterScroll, _cheatMonsterToolsScroll;
        /// <summary>
        /// Mirror of what was last sent to IMonsterPreviewHost. SyncMonsterPreview uses it to
        /// reselect only when the wanted id differs, and ClearMonsterPreview uses it to skip the
        /// host call when nothing is open.
        /// </summary>
        private bool _monsterPreviewOpen;
        private int _monsterPreviewSelection;
        private string _cheatSearch = "";
        private string _cheatPlayerId = "";
        /// <summary>
        /// Text fields hold raw strings; they are parsed and range-checked only on submit. Picking
        /// a stat resets its value to "3" for capacity and "100" otherwise.
        /// </summary>
        private string _cheatXp = "10";
        private string _cheatStatValue = "100";
        /// <summary>
        /// A non-empty local notice takes priority over the host's CheatStatus in the status line.
        /// Actions clear it just before calling the host, so the host's status then shows the
        /// outcome.
        /// </summary>
        private string _cheatLocalNotice = "";
        private string _cheatCommand = "";
        /// <summary>
        /// _cheatItems is the deduplicated, sorted catalog. _cheatFilteredItems is the subset
        /// matching the search, kept across frames and rebuilt only when the search changes.
        /// </summary>
        private readonly List<CheatItemView> _cheatItems = new List<CheatItemView>();
        private readonly List<CheatItemView> _cheatFilteredItems = new List<CheatItemView>();
        private readonly List<CheatMonsterView> _cheatMonsters = new List<CheatMonsterView>();
        private string _cheatMonsterSearch = "";
        /// <summary>
        /// Latest control state polled from the host. It starts as an empty view so MonsterHudOnly
        /// reads false before the first poll.
        /// </summary>
        private MonsterControlView _monsterView = new MonsterControlView();

        /// <summary>
        /// Whether the host permits cheats right now. A host without IHostCheatHost, or one whose
        /// property throws, counts as not allowed, so every caller can treat this as a plain
        /// boolean.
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

        /// <summary>
        /// Marks the backquote or '²' key-down as used in the GUI event stream while cheats are
        /// usable. The panel toggle for this key is handled in Update, and a used event is not
        /// processed further by the GUI controls drawn after this call, such as a focused text
        /// field.
        /// </summary>
        private void ConsumeCheatShortcutEvent()
        {
            Event current = Event.current;
            if (current != null && current.type == EventType.KeyDown && (current.keyCode == KeyCode.BackQuote || current.character == '²') && CanUseCheats) current.Use();
        }

        /// <summary>
        /// Rebuilds the item catalog from the host. It also marks monsters as unloaded and resets
        /// the filter cache and scroll, so each opening of the panel reloads both lists. Null
        /// entries, ids of 0 or below and repeated ids are dropped, with the first occurrence kept.
        /// Each kept item is copied with a fallback name, so later code never sees a null Name.
        /// </summary>
        private void RefreshCheatItems()
        {
            _cheatMonstersLoaded = false;
            _cheatItems.Clear();
            _cheatFilteredItems.Clear();
            _cheatFilteredSearch = null;
            _cheatItemScroll = Vector2.zero;
            IHostCheatHost host = _host as IHostCheatHost;
            // The lists were already cleared above, so a denied or missing host leaves an empty
            // catalog rather than stale entries.
            if (!CanUseCheats || host == null) return;
            try
            {
                List<CheatItemView> catalog = host.GetCheatItems();
                HashSet<int> ids = new HashSet<int>();
                if (catalog != null)
                    foreach (CheatItemView item in catalog)
                        if (item != null && item.Id > 0 && ids.Add(item.Id))
                            _cheatItems.Add(new CheatItemView { Id = item.Id, Name = Safe(item.Name, "Objet") });
                // Sorted by case-insensitive current-culture name, then by id, so equal names keep
                // a fixed order: "Bandage #7" comes before "Bandage #12".
                _cheatItems.Sort((a, b) =>
                {
                    int names = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                    return names != 0 ? names : a.Id.CompareTo(b.Id);
                });
                // Drops the selection if the refreshed catalog no longer has that id.
                // FindCheatItem then returns null, which disables the spawn button.
                if (FindCheatItem(_cheatItemId) == null) _cheatItemId = 0;
            }
            catch { _cheatLocalNotice = "Catalogue indisponible. Réessaie avec Actualiser."; }
        }

        /// <summary>
        /// Linear search over the full catalog, not the filtered list, so a selection stays valid
        /// while a search hides its row.
        /// </summary>
        private CheatItemView FindCheatItem(int id)
        {
            foreach (CheatItemView item in _cheatItems) if (item.Id == id) return item;
            return null;
        }

        /// <summary>
        /// Recomputes the filtered list only when the trimmed search text changes. An item matches
        /// when the needle is a case-insensitive substring of its name or of its decimal id, so
        /// "51" matches id 5120 and any name containing "51". A new needle also scrolls the list
        /// back to the top.
        /// </summary>
        private void FilterCheatItems()
        {
            string needle = (_cheatSearch ?? "").Trim();
            // Same needle as last time: the list is already current, so drawing every frame does
            // no filtering work.
            if (_cheatFilteredSearch == needle) return;
            _cheatFilteredSearch = needle;
            _cheatFilteredItems.Clear();
            _cheatItemScroll = Vector2.zero;
            foreach (CheatItemView item in _cheatItems)
                if (needle.Length == 0
                    || item.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    _cheatFilteredItems.Add(item);
        }

        /// <summary>
        /// Keeps _cheatPlayerId pointing at someone in _state.Players. If the chosen target
        /// vanished, the id is cleared and _cheatPlayerLost is set, so no action silently lands on
        /// a different player. With no choice yet, it defaults to the local player, or else the
        /// first player with a non-empty id.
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
            // After a loss, the code waits for an explicit click, which clears the flag, instead
            // of auto-selecting.
            if (_cheatPlayerLost) return;
            _cheatPlayerId = FindPlayer(_state.LocalPlayerId) != null ? _state.LocalPlayerId : "";
            if (_cheatPlayerId.Length == 0 && _state.Players != null)
                foreach (PlayerRow player in _state.Players)
                    if (player != null && !string.IsNullOrEmpty(player.Id)) { _cheatPlayerId = player.Id; return; }
        }

        /// <summary>
        /// Draws the cheat window and its tab bar, then dispatches to the tab body. Tab buttons sit
        /// at fixed slots by index, so a missing console tab leaves a gap instead of shifting
        /// Monsters left. On a full 1110-wide panel with 5 tabs, (1110 - 38 - 50) / 5 = 204.4 is
        /// capped at 130, giving a 140 pitch.
        /// </summary>
        private void DrawCheats()
        {
            if (!CanUseCheats) return;
            Rect panel = Centered(1110f, Mathf.Min(720f, _height - 40f));
            DrawWindow(panel, "TRICHES — HÔTE", "Objets, joueurs et monstres de cette partie. Les limites des statistiques restent appliquées.");
            // Closing also clears the monster preview, because SyncMonsterPreview sees _cheatsOpen
            // false, and releases input capture in the same frame. The return skips drawing the
            // rest of the window.
            if (Button(new Rect(panel.xMax - 108f, panel.y + 17f, 86f, 32f), "Fermer")) { _cheatsOpen = false; SyncMonsterPreview(); SyncInputCapture(); return; }

            bool propHuntAvailable = _host is ISurvivalUiHost;
            int tabCount = propHuntAvailable ? 5 : 4;
            float tabWidth = Mathf.Min(130f, (panel.width - 38f - tabCount * 10f) / tabCount);
            float tabPitch = tabWidth + 10f;
            if (Button(new Rect(panel.x + 24f, panel.y + 104f, tabWidth, 32f), "Objets", _cheatTab == 0)) SetCheatTab(0);
            if (Button(new Rect(panel.x + 24f + tabPitch, panel.y + 104f, tabWidth, 32f), "Joueurs", _cheatTab == 1)) SetCheatTab(1);
            bool consoleAvailable = _host is IHostCheatConsole;
            if (consoleAvailable && Button(new Rect(panel.x + 24f + tabPitch * 2f, panel.y + 104f, tabWidth, 32f), "Commandes", _cheatTab == 2)) SetCheatTab(2);
            bool monstersAvailable = _host is IHostMonsterCheats;
            if (monstersAvailable && Button(new Rect(panel.x + 24f + tabPitch * 3f, panel.y + 104f, tabWidth, 32f), "Monstres", _cheatTab == 3)) SetCheatTab(3);
            if (propHuntAvailable && Button(new Rect(panel.x + 24f + tabPitch * 4f, panel.y + 104f, tabWidth, 32f), "Prop Hunt", _cheatTab == 4)) SetCheatTab(4);
            // Falls back to the items tab when the selected tab's host interface is absent, so the
            // dispatch below never draws a tab whose button was hidden.
            if (_cheatTab == 2 && !consoleAvailable) _cheatTab = 0;
            if (_cheatTab == 3 && !monstersAvailable) _cheatTab = 0;
            if (_cheatTab == 4 && !propHuntAvailable) _cheatTab = 0;
            GUI.Label(new Rect(panel.xMax - 230f, panel.y + 138f, 200f, 22f), "² ou Échap pour fermer", _small);

            // Body height is the panel height minus the header and status strip, but never below
            // 120.
            Rect body = new Rect(panel.x + 24f, panel.y + 174f, panel.width - 48f, Mathf.Max(120f, panel.height - 244f));
            // The final else covers tab 4 and any other value.
            if (_cheatTab == 0) DrawCheatItems(body);
            else if (_cheatTab == 1) DrawCheatPlayers(body);
            else if (_cheatTab == 2) DrawCheatConsole(body);
            else if (_cheatTab == 3) DrawCheatMonsters(body);
            else DrawSurvivalSetup(body);

            // Status line priority is the local notice, then the host's CheatStatus, then a
            // default hint. A CheatStatus that throws shows a temporary-unavailable message
            // instead.
            string notice = _cheatLocalNotice;
            if (string.IsNullOrEmpty(notice))
            {
                IHostCheatHost host = _host as IHostCheatHost;
                try { notice = host == null ? "" : host.CheatStatus; } catch { notice = "Outils temporairement indisponibles."; }
            }
            if (string.IsNullOrEmpty(notice)) notice = "Réservé à l'hôte. Sélectionne un objet ou un joueur pour agir.";
            GUIStyle status = Style(14, Muted, FontStyle.Normal, TextAnchor.MiddleLeft); status.wordWrap = true; status.clipping = TextClipping.Clip;
            GUI.Label(new Rect(panel.x + 25f, panel.yMax - 57f, panel.width - 50f, 43f), notice, status);
        }

        /// <summary>
        /// Items tab: a search field, a refresh button, a virtualized list of filtered items and a
        /// spawn button. Only rows near the visible region are drawn.
        /// </summary>
        private void DrawCheatItems(Rect body)
        {
            GUI.Label(new Rect(body.x, body.y, body.width - 160f, 24f), "Rechercher un objet par son nom ou son identifiant", _label);
            _cheatSearch = CheatField(new Rect(body.x, body.y + 30f, body.width - 160f, 32f), "cheat_search", _cheatSearch, 80);
            if (Button(new Rect(body.xMax - 144f, body.y + 30f, 144f, 32f), "Actualiser")) RefreshCheatItems();

            // Must run before the list is laid out, so the scroll content height uses the current
            // filtered count.
            FilterCheatItems();
            const float rowHeight = 39f;
            Rect view = new Rect(body.x, body.y + 76f, body.width, Mathf.Max(35f, body.height - 148f));
            Fill(view, Panel);
            float contentWidth = view.width - 22f;
            _cheatItemScroll = GUI.BeginScrollView(view, _cheatItemScroll, new Rect(0f, 0f, contentWidth, Mathf.Max(view.height, _cheatFilteredItems.Count * rowHeight)));
            try
            {
                // Rows are drawn from one above the first visible row to a few past the last. At
                // scroll y 400 with 39-pixel rows, first = 10 - 1 = 9; a 300-high view adds 7 + 3
                // rows, so last = 19, clamped to the item count.
                int first = Math.Max(0, (int)(_cheatItemScroll.y / rowHeight) - 1);
                int last = Math.Min(_cheatFilteredItems.Count, first + (int)(view.height / rowHeight) + 3);
                for (int index = first; index < last; index++)
                {
                    CheatItemView item = _cheatFilteredItems[index];
                    Rect row = new Rect(1f, index * rowHeight, contentWidth - 1f, 35f);
                    if (CheatListRow(row, item.Name + "  ·  #" + Number(item.Id), item.Id == _cheatItemId)) _cheatItemId = item.Id;
                }
                if (_cheatFilteredItems.Count == 0) GUI.Label(new Rect(14f, 8f, contentWidth - 28f, 28f), "Aucun objet trouvé.", _muted);
            }
            finally { GUI.EndScrollView(); }

            CheatItemView selectedItem = FindCheatItem(_cheatItemId);
            GUIStyle info = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft); info.clipping = TextClipping.Clip;
            GUI.Label(new Rect(body.x, body.yMax - 57f, body.width - 280f, 32f),
                selectedItem == null ? "Sélectionne l'objet à faire apparaître." : selectedItem.Name + "  ·  #" + Number(selectedItem.Id), info);
            // The request carries only the item id. SendCheat skips the player check for
            // SpawnItem, and where the item appears is left to the host.
            if (Button(new Rect(body.xMax - 266f, body.yMax - 60f, 266f, 38f), "Faire apparaître à ma position", highlight: true, enabled: selectedItem != null))
                SendCheat(new CheatRequest { Kind = CheatCommandKind.SpawnItem, ItemId = selectedItem.Id });
        }

        /// <summary>
        /// Players tab: a virtualized player list on the left and, on the right, a scrollable
        /// column of XP, stat and stat-cell actions for the selected target. Every action button is
        /// disabled while no target is found.
        /// </summary>
        private void DrawCheatPlayers(Rect body)
        {
            // Validates the target before drawing, so a player who left is reported and deselected
            // in this frame.
            EnsureCheatPlayer();
            float listWidth = Mathf.Min(300f, body.width * 0.31f);
            Rect list = new Rect(body.x, body.y, listWidth, body.height); Fill(list, Panel);
            GUI.Label(new Rect(list.x + 12f, list.y + 5f, list.width - 24f, 30f), "Joueur ciblé", _heading);
            Rect view = new Rect(list.x + 8f, list.y + 42f, list.width - 16f, Mathf.Max(30f, list.height - 51f));
            const float rowHeight = 40f;
            int total = PlayerCount();
            _cheatPlayerScroll = GUI.BeginScrollView(view, _cheatPlayerScroll, new Rect(0f, 0f, view.width - 20f, Mathf.Max(view.height, total * rowHeight)));
            try
            {
                int first = Math.Max(0, (int)(_cheatPlayerScroll.y / rowHeight) - 1);
                int last = Math.Min(total, first + (int)(view.height / rowHeight) + 3);
                for (int index = first; index < last; index++)
                {
                    // Rows index _state.Players directly, so a null entry leaves an empty slot at
                    // its position instead of shifting later rows.
                    PlayerRow player = _state.Players[index]; if (player == null) continue;
                    // Clicking a row selects that player and clears the lost flag, so
                    // EnsureCheatPlayer returns to its normal behavior.
                    if (CheatListRow(new Rect(0f, index * rowHeight, view.width - 20f, 35f), Safe(player.Name, "Joueur") + (player.Id == _state.LocalPlayerId ? " · Vous" : ""), player.Id == _cheatPlayerId)) { _cheatPlayerId = player.Id; _cheatPlayerLost = false; }
                }
            }
            finally { GUI.EndScrollView(); }

            Rect tools = new Rect(list.xMax + 20f, body.y, body.width - list.width - 20f, body.height);
            float viewWidth = tools.width - 22f;
            // Scroll content is at least 425 high, the bottom of the last label (406 + 19), so the
            // column scrolls instead of clipping in short windows.
            _cheatToolsScroll = GUI.BeginScrollView(tools, _cheatToolsScroll, new Rect(0f, 0f, viewWidth, Mathf.Max(tools.height, 425f)));
            try
            {
                PlayerRow target = FindPlayer(_cheatPlayerId); bool hasTarget = target != null;
                GUI.Label(new Rect(0f, 0f, viewWidth, 30f), "Donner de l'XP", _heading);
                _cheatXp = CheatField(new Rect(0f, 36f, 150f, 33f), "cheat_xp", _cheatXp, 20);
                if (Button(new Rect(164f, 36f, 160f, 33f), "Donner l'XP", highlight: true, enabled: hasTarget)) SubmitCheatXp();
                GUI.Label(new Rect(0f, 73f, viewWidth, 22f), "De 1 à 1 000 000 XP par action. Les niveaux suivent la courbe normale.", _small);

                GUI.Label(new Rect(0f, 105f, viewWidth, 30f), "Modifier une statistique", _heading);
                float optionWidth = (viewWidth - 12f) / 3f;
                for (int index = 0; index < CheatStatNames.Length; index++)
                {
                    // The options form a 3-column grid: index 4 lands in column 1 of row 1.
                    // Picking a stat resets the value field to a default inside that stat's range.
                    if (CheatOption(new Rect((index % 3) * (optionWidth + 6f), 141f + (index / 3) * 33f, optionWidth, 29f), CheatStatNames[index], _cheatStatIndex == index))
                    { _cheatStatIndex = index; _cheatStatValue = index == 5 ? "3" : "100"; }
                }
                _cheatStatValue = CheatField(new Rect(0f, 216f, 150f, 33f), "cheat_stat", _cheatStatValue, 20);
                if (Button(new Rect(164f, 216f, 160f, 33f), "Appliquer", highlight: true, enabled: hasTarget)) SubmitCheatStat();
                // Reads the target's stat at the same index as CheatStatNames, so the host's Stats
                // order must match that array. A missing or null entry shows a dash.
                string currentStat = hasTarget && target.Stats != null && target.Stats.Count > _cheatStatIndex && target.Stats[_cheatStatIndex] != null ? Safe(target.Stats[_cheatStatIndex].Value, "—") : "—";
                GUI.Label(new Rect(338f, 218f, Mathf.Max(0f, viewWidth - 338f), 28f), "Actuel : " + currentStat, _small);
                GUI.Label(new Rect(0f, 253f, viewWidth, 22f), CheatStatRangeLabel(), _small);

                GUI.Label(new Rect(0f, 287f, viewWidth, 30f), "Offrir une Cellule de Stats", _heading);
                // Six rarity buttons with five 6-pixel gaps, so each is (viewWidth - 30) / 6 wide.
                float rarityWidth = (viewWidth - 30f) / 6f;
                for (int index = 0; index < CheatRarityNames.Length; index++)
                    if (CheatOption(new Rect(index * (rarityWidth + 6f), 323f, rarityWidth, 31f), CheatRarityNames[index], _cheatRarityIndex == index)) _cheatRarityIndex = index;
                if (Button(new Rect(0f, 368f, Mathf.Min(viewWidth, 285f), 35f), "Offrir la cellule", highlight: true, enabled: hasTarget))
                    SendCheat(new CheatRequest { Kind = CheatCommandKind.GiveCell, PlayerId = _cheatPlayerId, RarityIndex = _cheatRarityIndex });
                GUI.Label(new Rect(0f, 406f, viewWidth, 19f), "Deux propositions, un seul choix. Disponible au retour dans le train.", _small);
            }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Rebuilds the monster catalog the same way as items: it drops nulls and ids that are not
        /// positive or are repeated, copies each entry with a fallback name and a non-null reason,
        /// then sorts by name and id. The catalog is marked loaded first, so a failing host is not
        /// retried every frame; the user retries with the refresh button.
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
                List<CheatMonsterView> catalog = host.GetCheatMonsters();
                if (catalog != null)
                    foreach (CheatMonsterView monster in catalog)
                        if (monster != null && monster.Id > 0 && ids.Add(monster.Id))
                            _cheatMonsters.Add(new CheatMonsterView { Id = monster.Id, Name = Safe(monster.Name, "Monstre"), CanControl = monster.CanControl, UnavailableReason = monster.UnavailableReason ?? "" });
                _cheatMonsters.Sort((a, b) =>
                {
                    int names = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
                    return names != 0 ? names : a.Id.CompareTo(b.Id);
                });
                // Clears a selection that vanished. This disables the play button, and
                // SyncMonsterPreview stops requesting a preview for it.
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
        /// Polls control state. A null result becomes an inactive view, and an exception becomes an
        /// inactive view carrying a status message, so callers never receive null.
        /// </summary>
        private MonsterControlView ReadMonsterControl()
        {
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            try { return host.GetMonsterControl() ?? new MonsterControlView(); }
            catch { return new MonsterControlView { Status = "Contrôle temporairement indisponible." }; }
        }

        /// <summary>
        /// Runs from Update and Draw to track control state, and resets everything when the host
        /// has no monster support. It detects the frame where Active turns on: any pending start
        /// then counts as done, and the cheat, roster and shop windows close. IsStarting keeps the
        /// awaiting flag set, while a view that is neither active nor starting clears it.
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
            // This is a rising edge only: Active is true now and was false on the previous poll.
            // The windows therefore close once, and the player can reopen the cheat panel while
            // controlling a monster.
            bool entered = _monsterView.Active && !_monsterWasActive;
            _monsterWasActive = _monsterView.Active;
            if (_monsterView.IsStarting) _monsterAwaitingStart = true;
            if (entered)
            {
                _monsterAwaitingStart = false;
                _cheatsOpen = false;
                _rosterOpen = false;
                _shopOpen = false;
                SyncInputCapture();
            }
            else if (!_monsterView.Active && !_monsterView.IsStarting) _monsterAwaitingStart = false;
        }

        /// <summary>
        /// While a monster is controlled, the normal player HUD, roster and shop are suppressed and
        /// only the monster HUD is drawn.
        /// </summary>
        private bool MonsterHudOnly { get { return _monsterView.Active; } }

        /// <summary>
        /// Monster health bar centered near the bottom. Health is clamped to 0..max before the
        /// ratio is taken, and a max of 0 or below shows a dash with an empty bar. For example, 750
        /// of 1000 gives ratio 0.75 and "PV 75 %", and a third gives "PV 33,3 %" because fr-FR
        /// formatting uses a decimal comma.
        /// </summary>
        private void DrawMonsterHealth()
        {
            if (!MonsterHudOnly) return;
            float width = Mathf.Min(330f, _width - 40f);
            Rect rect = new Rect((_width - width) * 0.5f, _height - 68f, width, 42f);
            Fill(rect, new Color(0.035f, 0.055f, 0.065f, 0.85f));
            Rect track = new Rect(rect.x + 10f, rect.y + 29f, rect.width - 20f, 5f);
            Fill(track, new Color(0.18f, 0.22f, 0.23f, 1f));
            long max = _monsterView.MaxHealth;
            long health = _monsterView.Health;
            long clampedHealth = max > 0 ? Math.Max(0L, Math.Min(max, health)) : 0L;
            float ratio = max > 0 ? (float)((double)clampedHealth / max) : 0f;
            if (ratio > 0f) Fill(new Rect(track.x, track.y, track.width * ratio, track.height), Good);
            GUIStyle text = Style(15, Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            text.clipping = TextClipping.Clip;
            string label = max > 0
                ? "PV " + (ratio * 100f).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " %"
                : "PV —";
            GUI.Label(new Rect(rect.x + 10f, rect.y + 3f, rect.width - 20f, 24f), label, text);
        }

        /// <summary>
        /// Monsters tab, which loads the catalog once per panel opening. While a monster is active
        /// or spawning it shows the controls, up to nine skills, the host status and a stop button.
        /// Otherwise it shows the selection screen inside a scroll view.
        /// </summary>
        private void DrawCheatMonsters(Rect body)
        {
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            if (!CanUseCheats || host == null) return;
            if (!_cheatMonstersLoaded) RefreshCheatMonsters();

            MonsterControlView control = _monsterView;
            // A start requested from this tab has taken effect, so the panel closes and input is
            // released for controlling the monster. The return skips drawing the tab this frame.
            if (_monsterAwaitingStart && control.Active) { _monsterAwaitingStart = false; _cheatsOpen = false; SyncInputCapture(); return; }
            if (!control.Active && !control.IsStarting) _monsterAwaitingStart = false;

            GUIStyle info = Style(15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft); info.wordWrap = true; info.clipping = TextClipping.Clip;
            if (control.Active || control.IsStarting)
            {
                string name = Safe(control.Name, "Monstre");
                GUI.Label(new Rect(body.x, body.y, body.width - 265f, 38f), control.IsStarting ? "Apparition à l'intérieur en cours…" : "Tu contrôles : " + name, _heading);
                if (Button(new Rect(body.xMax - 255f, body.y, 255f, 36f), "Revenir au joueur", highlight: true)) StopCheatMonster();
                GUI.Label(new Rect(body.x, body.y + 48f, body.width, 64f), "ZQSD / WASD : déplacement · souris : regarder · clic gauche : attaque principale\n1–9 : compétences · F10 : revenir au joueur · ² : outils de l'hôte", info);

                List<string> skills = new List<string>();
                // Only the first nine skills get labels, numbered from 1 to match the 1–9 key
                // hint.
                if (control.Skills != null) for (int index = 0; index < Math.Min(9, control.Skills.Count); index++) skills.Add((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " : " + Safe(control.Skills[index], "Compétence"));
                string label = skills.Count == 0 ? "Aucune compétence active disponible pour ce monstre." : string.Join("\n", skills.ToArray());
                if (!string.IsNullOrWhiteSpace(control.Status)) label += "\n\n" + control.Status;
                GUI.Label(new Rect(body.x, body.y + 122f, body.width, Mathf.Max(24f, body.height - 122f)), label, info);
                return;
            }

            // Content is at least 450 high, so the fixed selection layout scrolls in short
            // windows.
            float width = body.width - 22f;
            float height = Mathf.Max(450f, body.height);
            _cheatMonsterToolsScroll = GUI.BeginScrollView(body, _cheatMonsterToolsScroll, new Rect(0f, 0f, width, height));
            try { DrawMonsterSelection(new Rect(0f, 0f, width, height), control, info); }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Selection screen: a search field and refresh button, a virtualized filtered list on the
        /// left at 44% of the width, a preview on the right, and the play button. Unlike items, the
        /// filter is rebuilt every frame, with the same name-or-id substring rule. Clicking a row
        /// selects that monster and requests its preview from the host.
        /// </summary>
        private void DrawMonsterSelection(Rect body, MonsterControlView control, GUIStyle info)
        {
            GUI.Label(new Rect(body.x, body.y, body.width, 36f), "Sélectionne un nom pour voir son modèle, puis confirme : apparition aléatoire dans le bâtiment.", info);
            _cheatMonsterSearch = CheatField(new Rect(body.x, body.y + 42f, body.width - 234f, 32f), "cheat_monster_search", _cheatMonsterSearch, 80);
            if (Button(new Rect(body.xMax - 220f, body.y + 42f, 220f, 32f), "Actualiser les monstres"))
            {
                // Refresh clears any open preview first; SyncMonsterPreview then reopens it if the
                // selected id is still in the catalog.
                RefreshCheatMonsters();
                ClearMonsterPreview();
                SyncMonsterPreview();
            }

            string needle = (_cheatMonsterSearch ?? "").Trim();
            List<CheatMonsterView> filtered = new List<CheatMonsterView>();
            foreach (CheatMonsterView monster in _cheatMonsters)
                if (needle.Length == 0
                    || monster.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || monster.Id.ToString(System.Globalization.CultureInfo.InvariantCulture).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    filtered.Add(monster);
            const float rowHeight = 39f;
            float listWidth = body.width * 0.44f;
            Rect view = new Rect(body.x, body.y + 86f, listWidth, body.height - 180f); Fill(view, Panel);
            float contentWidth = view.width - 22f;
            _cheatMonsterScroll = GUI.BeginScrollView(view, _cheatMonsterScroll, new Rect(0f, 0f, contentWidth, Mathf.Max(view.height, filtered.Count * rowHeight)));
            try
            {
                int first = Math.Max(0, (int)(_cheatMonsterScroll.y / rowHeight) - 1);
                int last = Math.Min(filtered.Count, first + (int)(view.height / rowHeight) + 3);
                for (int index = first; index < last; index++)
                {
                    CheatMonsterView monster = filtered[index];
                    if (CheatListRow(new Rect(1f, index * rowHeight, contentWidth - 1f, 35f), monster.Name + "  ·  #" + Number(monster.Id) + (monster.CanControl ? "" : "  ·  indisponible"), monster.Id == _cheatMonsterId))
                    {
                        _cheatMonsterId = monster.Id;
                        SelectMonsterPreview(monster.Id);
                    }
                }
                if (filtered.Count == 0) GUI.Label(new Rect(14f, 8f, contentWidth - 28f, 28f), "Aucun monstre trouvé.", _muted);
            }
            finally { GUI.EndScrollView(); }

            CheatMonsterView selected = FindCheatMonster(_cheatMonsterId);
            // ReadMonsterPreview only passes on a host preview whose MasterId matches the
            // selection, so a late preview for an earlier click is never shown under the new name.
            MonsterPreviewView preview = ReadMonsterPreview(selected);
            Rect previewArea = new Rect(view.xMax + 14f, view.y, body.xMax - view.xMax - 14f, view.height);
            Fill(previewArea, Panel);
            GUI.Label(new Rect(previewArea.x + 10f, previewArea.y + 4f, previewArea.width - 20f, 25f), selected == null ? "APERÇU DU MONSTRE" : selected.Name, _heading);
            Texture texture = preview.Texture as Texture;
            // The square preview side fits both the area's width and its height minus title and
            // status space, and is at least 1.
            float side = Mathf.Max(1f, Mathf.Min(previewArea.width - 20f, previewArea.height - 72f));
            if (texture != null && !preview.IsLoading)
                GUI.DrawTexture(new Rect(previewArea.x + (previewArea.width - side) * 0.5f, previewArea.y + 32f, side, side), texture);
            else GUI.Label(new Rect(previewArea.x + 10f, previewArea.y + 42f, previewArea.width - 20f, Mathf.Max(24f, previewArea.height - 85f)),
                selected == null ? "Choisis un nom dans la liste." : preview.IsLoading ? "Préparation de l'aperçu…" : "Aucun aperçu disponible.", info);
            GUI.Label(new Rect(previewArea.x + 10f, previewArea.yMax - 35f, previewArea.width - 20f, 31f), preview.Status ?? "", _small);

            string action = selected == null ? "Le contrôle sera arrêté à la mort du monstre ou au changement de zone." :
                (!selected.CanControl ? Safe(selected.UnavailableReason, "Ce monstre ne peut pas être contrôlé dans cette version.") : selected.Name + " · apparition aléatoire à l'intérieur du bâtiment.");
            if (!string.IsNullOrWhiteSpace(control.Status)) action += "\n" + control.Status;
            GUI.Label(new Rect(body.x, body.yMax - 84f, body.width, 42f), action, info);
            // Playing requires a controllable monster whose preview texture has finished loading.
            // While the preview is loading or has no texture, the button stays disabled.
            if (Button(new Rect(body.x, body.yMax - 37f, 245f, 37f), "Jouer ce monstre", highlight: true, enabled: selected != null && selected.CanControl && texture != null && !preview.IsLoading)) StartCheatMonster(selected.Id);
            GUI.Label(new Rect(body.x + 260f, body.yMax - 37f, body.width - 260f, 37f), "F10 : revenir au joueur", _small);
        }

        /// <summary>
        /// Returns the host's current preview only if it belongs to the selected monster.
        /// Otherwise, including when the host is absent or throws, it returns a placeholder with
        /// the selected id and a retry hint. With no selection it returns an empty view.
        /// </summary>
        private MonsterPreviewView ReadMonsterPreview(CheatMonsterView selected)
        {
            if (selected == null) return new MonsterPreviewView();
            IMonsterPreviewHost host = _host as IMonsterPreviewHost;
            try
            {
                MonsterPreviewView preview = host == null ? null : host.GetMonsterPreview();
                if (preview != null && preview.MasterId == selected.Id) return preview;
            }
            catch { }
            return new MonsterPreviewView { MasterId = selected.Id, Status = "Aperçu indisponible. Reclique sur le nom pour réessayer." };
        }

        /// <summary>
        /// Asks the host to prepare the preview for an id, then records it as open; ids of 0 or
        /// below and a missing host do nothing. If the host call throws, the record keeps its old
        /// values, so SyncMonsterPreview sees a mismatch and tries again on the next pass.
        /// </summary>
        private void SelectMonsterPreview(int id)
        {
            IMonsterPreviewHost host = _host as IMonsterPreviewHost;
            if (host == null || id <= 0) return;
            try { host.SelectMonsterPreview(id); _monsterPreviewOpen = true; _monsterPreviewSelection = id; }
            catch { _cheatLocalNotice = "Impossible de préparer l'aperçu. Reclique sur le nom pour réessayer."; }
        }

        /// <summary>
        /// Releases the host preview only if one was recorded, so calling this every frame while
        /// the tab is closed costs nothing. The record is cleared before the host call, so a host
        /// that throws is not called again for the same preview.
        /// </summary>
        private void ClearMonsterPreview()
        {
            if (!_monsterPreviewOpen && _monsterPreviewSelection == 0) return;
            _monsterPreviewOpen = false;
            _monsterPreviewSelection = 0;
            IMonsterPreviewHost host = _host as IMonsterPreviewHost;
            try { if (host != null) host.ClearMonsterPreview(); } catch { }
        }

        /// <summary>
        /// Keeps the host preview in step with the UI. A preview should exist only while the panel
        /// is open on the monsters tab, the session is connected and renderable, cheats are allowed
        /// and no monster is active or starting; otherwise it is cleared. When allowed, it selects
        /// the current monster if the host has another one or none.
        /// </summary>
        private void SyncMonsterPreview()
        {
            if (!(_cheatsOpen && _cheatTab == 3 && _state.IsConnected && CanRender && CanUseCheats && !_monsterView.Active && !_monsterView.IsStarting))
            {
                ClearMonsterPreview();
                return;
            }
            if (_cheatMonsterId > 0 && (!_monsterPreviewOpen || _monsterPreviewSelection != _cheatMonsterId)) SelectMonsterPreview(_cheatMonsterId);
        }

        /// <summary>
        /// Starts control after rechecking every guard and reading fresh control state, so a second
        /// click while a control is active or starting is ignored. The state is then read back. If
        /// already active, the panel closes at once and _monsterWasActive is set, so the observer
        /// does not count it as a new entry. If only starting, _monsterAwaitingStart lets a later
        /// poll close the panel once the monster goes active.
        /// </summary>
        private void StartCheatMonster(int id)
        {
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            CheatMonsterView selected = FindCheatMonster(id);
            MonsterControlView current = ReadMonsterControl();
            if (selected == null || !selected.CanControl || current.Active || current.IsStarting) return;
            try
            {
                _cheatLocalNotice = "";
                host.StartMonsterControl(id);
                MonsterControlView readback = ReadMonsterControl();
                _monsterAwaitingStart = readback.Active || readback.IsStarting;
                if (readback.Active)
                {
                    _monsterView = readback;
                    _monsterWasActive = true;
                    _monsterAwaitingStart = false;
                    _cheatsOpen = false;
                    SyncInputCapture();
                }
            }
            catch { _cheatLocalNotice = "Impossible de contrôler ce monstre. Réessaie dans une zone prête."; }
        }

        /// <summary>
        /// Asks the host to end control. Here the UI only clears the awaiting flag and posts a
        /// notice; the inactive state itself arrives through later polls.
        /// </summary>
        private void StopCheatMonster()
        {
            IHostMonsterCheats host = _host as IHostMonsterCheats;
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            try { host.StopMonsterControl(); _monsterAwaitingStart = false; _cheatLocalNotice = "Retour au joueur demandé."; }
            catch { _cheatLocalNotice = "Retour au joueur impossible. Utilise F10 ou réessaie après le chargement."; }
        }

        /// <summary>
        /// Console tab: a 256-character command field, a run button and a scrollable usage guide.
        /// Monster commands are added to the guide only when the host supports them.
        /// </summary>
        private void DrawCheatConsole(Rect body)
        {
            GUI.Label(new Rect(body.x, body.y, body.width, 30f), "Commandes de l'hôte", _heading);
            _cheatCommand = CheatField(new Rect(body.x, body.y + 42f, body.width - 160f, 36f), "cheat_command", _cheatCommand, 256);
            if (Button(new Rect(body.xMax - 144f, body.y + 42f, 144f, 36f), "Exécuter", highlight: true)) SubmitCheatCommand();

            GUIStyle help = Style(16, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
            help.wordWrap = true;
            help.clipping = TextClipping.Clip;
            string guide =
                "spawn 5120\nFaire apparaître cet objet à ta position.\n\n" +
                "xp moi 100\nTe donner 100 XP.\n\n" +
                "stat moi radiation 125\nRégler ta radiation maximale entre 50 et 150 %.\nStatistiques : vie, force, endurance, radiation, vitesse, capacite.\n\n" +
                "cellule moi mythique\nT'offrir deux propositions Mythiques sans malus ; une seule sera choisie.\n\n" +
                "Remplace moi par un identifiant Steam ou un pseudo entre guillemets : xp \"Nom du joueur\" 100.";
            if (_host is IHostMonsterCheats) guide +=
                "\n\nmonstre <identifiant ou nom>\nApparaître aléatoirement dans le bâtiment et contrôler ce monstre.\n" +
                "monstre stop\nRevenir au joueur. F10 permet aussi de revenir au joueur.";

            Rect viewport = new Rect(body.x, body.y + 96f, body.width, Mathf.Max(30f, body.height - 96f));
            // Fixed content heights sized for the two guide variants; the viewport scrolls when it
            // is shorter.
            float contentHeight = _host is IHostMonsterCheats ? 620f : 430f;
            _cheatToolsScroll = GUI.BeginScrollView(viewport, _cheatToolsScroll, new Rect(0f, 0f, viewport.width - 24f, Mathf.Max(contentHeight, viewport.height)));
            try { GUI.Label(new Rect(6f, 0f, viewport.width - 36f, contentHeight), guide, help); }
            finally { GUI.EndScrollView(); }
        }

        /// <summary>
        /// Runs the typed command after the usual guards. Input that is empty after trimming, or
        /// longer than 256 characters, gets a notice and is not sent. The text field also limits
        /// typing to 256 characters.
        /// </summary>
        private void SubmitCheatCommand()
        {
            IHostCheatConsole host = _host as IHostCheatConsole;
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            string command = (_cheatCommand ?? "").Trim();
            if (command.Length == 0) { _cheatLocalNotice = "Entre une commande avant de l'exécuter."; return; }
            if (command.Length > 256) { _cheatLocalNotice = "La commande ne peut pas dépasser 256 caractères."; return; }
            _cheatLocalNotice = "";
            try { host.RunCheatCommand(command); }
            catch { _cheatLocalNotice = "Impossible d'exécuter cette commande. Réessaie une fois la partie prête."; }
        }

        /// <summary>
        /// Switches tab. A real change resets _cheatToolsScroll, which the players and console tabs
        /// share. Entering the monsters tab reloads its catalog, and entering Prop Hunt drops the
        /// draft and map list so they are rebuilt from the host's current view. The final sync
        /// clears the monster preview when leaving the monsters tab.
        /// </summary>
        private void SetCheatTab(int tab)
        {
            if (_cheatTab != tab) _cheatToolsScroll = Vector2.zero;
            _cheatTab = tab;
            if (tab == 3) RefreshCheatMonsters();
            if (tab == 4)
            {
                _survivalDraftReady = false;
                _survivalMapsLoaded = false;
                _survivalNotice = "";
            }
            SyncMonsterPreview();
        }

        /// <summary>
        /// Builds text such as "Vitesse : 50 à 150 % · bonus et malus du mod inclus", or "Capacité
        /// d'objets : 2 à 5 · nombres entiers" for the whole-number stat.
        /// </summary>
        private string CheatStatRangeLabel()
        {
            bool whole = _cheatStatIndex == 5;
            return CheatStatNames[_cheatStatIndex] + " : " + CheatStatMinimums[_cheatStatIndex].ToString(CultureInfo.InvariantCulture) + " à " + CheatStatMaximums[_cheatStatIndex].ToString(CultureInfo.InvariantCulture) + (whole ? " · nombres entiers" : " % · bonus et malus du mod inclus");
        }

        /// <summary>
        /// Accepts only an invariant-culture integer from 1 to 1,000,000, after trimming
        /// surrounding spaces. Inputs such as "1e3", "1 000" or "0" fail and show the range notice.
        /// </summary>
        private void SubmitCheatXp()
        {
            long xp;
            if (!long.TryParse((_cheatXp ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out xp) || xp < 1L || xp > 1000000L)
            {
                _cheatLocalNotice = "Entre un nombre entier de 1 à 1 000 000 XP.";
                return;
            }
            SendCheat(new CheatRequest { Kind = CheatCommandKind.GrantXp, PlayerId = _cheatPlayerId, Xp = xp });
        }

        /// <summary>
        /// Parses a decimal with either a comma or a dot as separator, so "112,5" becomes 112.5. It
        /// rejects NaN and infinity, enforces the chosen stat's range, and for the capacity stat
        /// requires a whole number, so 3.5 fails while 3 passes.
        /// </summary>
        private void SubmitCheatStat()
        {
            double value;
            if (!double.TryParse((_cheatStatValue ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value)
                || value < CheatStatMinimums[_cheatStatIndex] || value > CheatStatMaximums[_cheatStatIndex]
                || (_cheatStatIndex == 5 && value != Math.Floor(value)))
            {
                _cheatLocalNotice = "Valeur invalide. " + CheatStatRangeLabel();
                return;
            }
            SendCheat(new CheatRequest { Kind = CheatCommandKind.SetStat, PlayerId = _cheatPlayerId, StatIndex = _cheatStatIndex, StatValue = value });
        }

        /// <summary>
        /// Common send path for item, XP, stat and cell requests. The guards repeat the open,
        /// connected, renderable and permission checks, because a click can land after state has
        /// changed. Requests other than SpawnItem need their target in the current player list. The
        /// local notice is cleared so the host's CheatStatus reports the result.
        /// </summary>
        private void SendCheat(CheatRequest request)
        {
            IHostCheatHost host = _host as IHostCheatHost;
            if (!_cheatsOpen || !_state.IsConnected || !CanRender || !CanUseCheats || host == null) return;
            if (request.Kind != CheatCommandKind.SpawnItem && FindPlayer(request.PlayerId) == null)
            {
                _cheatLocalNotice = "Ce joueur n'est plus dans la partie. Sélectionne une autre cible.";
                return;
            }
            _cheatLocalNotice = "";
            try { host.RunCheat(request); }
            catch { _cheatLocalNotice = "Impossible d'appliquer cette action. Réessaie une fois la partie prête."; }
        }

        /// <summary>
        /// Text field with a fixed control name, white 17-point text and rich text off, so typed
        /// markup shows literally. A null value is drawn as empty, and typing is limited to
        /// maximumLength characters.
        /// </summary>
        private string CheatField(Rect rect, string name, string value, int maximumLength)
        {
            GUIStyle style = new GUIStyle(GUI.skin.textField);
            style.fontSize = 17;
            style.richText = false;
            style.normal.textColor = Color.white;
            GUI.SetNextControlName(name);
            return GUI.TextField(rect, value ?? "", maximumLength, style);
        }

        /// <summary>
        /// Selectable list row: a filled rectangle, an invisible button over it, then the label
        /// drawn on top. Selected rows get a dark yellow fill, an accent bar on the left edge and
        /// accent text. Returns true on the frame the row is clicked.
        /// </summary>
        private bool CheatListRow(Rect rect, string text, bool selected)
        {
            Fill(rect, selected ? new Color(0.25f, 0.25f, 0.11f, 1f) : Row);
            if (selected) Fill(new Rect(rect.x, rect.y, 3f, rect.height), Accent);
            bool clicked = GUI.Button(rect, "", _invisible);
            GUIStyle style = Style(15, selected ? Accent : Color.white, FontStyle.Normal, TextAnchor.MiddleLeft);
            style.clipping = TextClipping.Clip;
            GUI.Label(new Rect(rect.x + 10f, rect.y, rect.width - 20f, rect.height), text, style);
            return clicked;
        }

        /// <summary>
        /// Toggle-style option: accent fill with dark text when selected, row fill with white text
        /// otherwise. It returns true on click, and the caller decides what selection means.
        /// </summary>
        private bool CheatOption(Rect rect, string text, bool selected)
        {
            Fill(rect, selected ? Accent : Row);
            bool clicked = GUI.Button(rect, "", _invisible);
            GUIStyle style = Style(13, selected ? Backdrop : Color.white, FontStyle.Bold, TextAnchor.MiddleCenter);
            style.clipping = TextClipping.Clip;
            GUI.Label(rect, text, style);
            return clicked;
        }
    }
}
