/*
 * Runs one game session's mod logic. On the host it keeps a progression engine and a potion ledger
 * for the current save key, stores them in hashed JSON files and sends a per-player snapshot to
 * every peer it has recently heard from. On clients it checks each host snapshot and installs it,
 * then sends commands that carry the host's session token. Game callbacks and asynchronous
 * completions are queued in `pending` and run during Update, and shared progression state is
 * touched under `gate`. Host cheats, monster control, guitar relay and a Prop Hunt survival round
 * use the same roster, session token and transport. Update, LateUpdate and Draw are called every
 * frame, and Dispose flushes pending credits and saves before teardown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using HarmonyLib;
using MelonLoader.Utils;
using MimesisPowerUps.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MimesisPowerUps.Integration {
    /// <summary>
    /// One object serves every UI host interface, so the UI reads state and issues commands through
    /// this class only. Host and client paths are chosen at each call from game.IsHost, not fixed
    /// at construction.
    /// </summary>
    public sealed class SessionBridge : IGameSink, UI.IUiHost, UI.IUiLayoutHost, UI.IChoiceRequestHost, UI.IPlayerHudHost, UI.ILocalLifeHost, UI.IUiVisibilityHost, UI.IInventoryAlignmentHost, UI.IHostCheatHost, UI.IHostCheatConsole, UI.IHostMonsterCheats, UI.IMonsterPreviewHost, UI.IMonsterPreviewCacheHost, UI.ISurvivalUiHost, IDisposable {
        /// <summary>
        /// Default cheat-panel message. ResetCheatContext restores this same text, so the two
        /// strings must stay identical.
        /// </summary>
        string cheatStatus = "Choisis une action. Ces commandes sont réservées à l'hôte.";
        /// <summary>
        /// Id of the item spawn in flight, or empty when none is running. Only one spawn may run at
        /// a time, and a late callback is ignored unless its captured id still matches this field.
        /// </summary>
        string cheatSpawnOperation = "";
        /// <summary>
        /// When true, CheatStatus shows the monster server's own status text instead of
        /// cheatStatus.
        /// </summary>
        bool cheatMonsterStatus;
        public void SelectMonsterPreview(int masterId) {
            // A non-host, a stale save or an id of zero or less clears the preview instead of
            // leaving an old model on screen.
            if (!CanUseCheats || masterId <= 0) {
                monsterPreview.Clear();
                return;
            }
            monsterPreview.Select(masterId);
        }
        public UI.MonsterPreviewView GetMonsterPreview() {
            return monsterPreview.GetView();
        }
        public UI.MonsterPreviewView GetMonsterPreview(int masterId) {
            return monsterPreview.GetView(masterId);
        }
        public void ClearMonsterPreview() { monsterPreview.Clear(); }
        public bool CanUseCheats {
            // Every condition must hold. Cheats are tied to the save this bridge loaded: just
            // after the game switches saves, game.SaveKey differs from saveKey until SwitchSave
            // runs, so cheats stay off for that window. A save whose unreadable file could not be
            // archived also stays locked.
            get { return !disposed && game.IsHost && ownsProgress && game.CanRenderModUi && !string.IsNullOrEmpty(saveKey) && game.SaveKey == saveKey && !blockedSaveKeys.Contains(saveKey); }
        }
        public string CheatStatus {
            get {
                // The monster server's status wins only when a monster command set
                // cheatMonsterStatus, the server exists and construction did not fail. An empty
                // server status falls back to the stored text.
                if (cheatMonsterStatus && monsterServer != null && string.IsNullOrEmpty(monsterUnavailable)) {
                    MonsterControlSnapshot snapshot = monsterServer.Snapshot;
                    if (snapshot != null && !string.IsNullOrEmpty(snapshot.Status)) return snapshot.Status;
                }
                return cheatStatus;
            }
        }
        void ResetCheatContext() {
            // Stops any controlled monster. Clearing cheatSpawnOperation means a spawn callback
            // that arrives later no longer matches and is dropped.
            if (monsterServer != null) monsterServer.Stop();
            cheatMonsterStatus = false;
            cheatSpawnOperation = "";
            cheatStatus = "Choisis une action. Ces commandes sont réservées à l'hôte.";
        }
        public List<UI.CheatItemView> GetCheatItems() {
            List<UI.CheatItemView> result = new List<UI.CheatItemView>();
            // Returns an empty list when cheats are unavailable, so the command parser below also
            // rejects item names then.
            if (!CanUseCheats) return result;
            foreach (CheatItemEntry item in CheatGameActions.GetItems()) result.Add(new UI.CheatItemView { Id = item.Id, Name = item.Name });
            return result;
        }
        public void RunCheatCommand(string text) {
            if (!CanUseCheats) { cheatStatus = "Commande réservée à l'hôte dans une partie prête."; return; }
            UI.CheatRequest request; string error;
            // The parser resolves names against live lists: players from a fresh host state, items
            // and monsters from the cheat catalogs. On failure the monster status flag is cleared
            // so the parser's error is the text shown.
            if (!CheatCommandParser.TryParse(text, game.LocalPlayerId, BuildState(game.LocalPlayerId).Players, GetCheatItems(), GetCheatMonsters(), out request, out error)) { cheatMonsterStatus = false; cheatStatus = error; return; }
            RunCheat(request);
        }
        public void RunCheat(UI.CheatRequest request) {
            // Checks run in order: survival round first, then host permission, then request shape.
            // Enum.IsDefined rejects a Kind value outside the enum, such as a number cast from the
            // network.
            if (SurvivalActive) { cheatStatus = "La manche Survie est en cours. Les autres triches sont suspendues."; return; }
            if (!CanUseCheats) { cheatStatus = "Commande réservée à l'hôte dans une partie prête."; return; }
            if (request == null || !Enum.IsDefined(typeof(UI.CheatCommandKind), request.Kind)) { cheatStatus = "Commande de triche invalide."; return; }
            // Monster commands return early. Unlike the other commands they keep
            // cheatMonsterStatus, because their feedback comes from the monster server.
            if (request.Kind == UI.CheatCommandKind.ControlMonster) { StartMonsterControl(request.MonsterId); return; }
            if (request.Kind == UI.CheatCommandKind.StopMonsterControl) { StopMonsterControl(); return; }
            // Changing an item or another cheat should not retain an invisible monster-control state.
            cheatMonsterStatus = false;
            if (request.Kind == UI.CheatCommandKind.SpawnItem) {
                if (request.ItemId <= 0) { cheatStatus = "Identifiant d'objet invalide."; return; }
                if (!string.IsNullOrEmpty(cheatSpawnOperation)) { cheatStatus = "Une apparition d'objet est déjà en cours."; return; }
                // The save key and session token are captured now. The callback compares them
                // later so a result from a previous save or session never writes a status into the
                // current one.
                string operation = Guid.NewGuid().ToString("N"), context = saveKey, authority = sessionToken;
                cheatSpawnOperation = operation; cheatStatus = "Apparition de l'objet en cours…";
                try {
                    // The completion is queued into pending so it runs inside Update. It is
                    // dropped if the bridge was disposed or a newer spawn replaced this one. The
                    // operation is cleared before the context checks, so a spawn finishing after a
                    // save switch still frees the slot.
                    CheatGameActions.SpawnItem(context, request.ItemId, (success, detail) => pending.Enqueue(() => {
                        if (disposed || cheatSpawnOperation != operation) return;
                        cheatSpawnOperation = "";
                        if (!game.IsHost || saveKey != context || game.SaveKey != context || sessionToken != authority) return;
                        cheatStatus = string.IsNullOrEmpty(detail) ? (success ? "Objet apparu à ta position." : "L'objet n'a pas pu apparaître.") : detail;
                    }));
                } catch (Exception ex) { cheatSpawnOperation = ""; cheatStatus = "Apparition impossible : " + ex.Message; }
                return;
            }
            GamePlayerInfo target = null;
            // The remaining commands target a player. The id must match a current roster entry,
            // not merely a player known to the engine.
            foreach (GamePlayerInfo info in roster) if (info.Id == request.PlayerId) { target = info; break; }
            if (target == null) { cheatStatus = "Choisis un joueur connecté à cette partie."; return; }
            bool statsChanged = false;
            lock (gate) {
                PlayerProgress progress = engine.GetOrCreatePlayer(target.Id, target.Name);
                if (request.Kind == UI.CheatCommandKind.GrantXp) {
                    // One command is capped at one million XP. CountCheatLevels saturates continuous
                    // addition instead of wrapping and bypassing the pending-cell cap.
                    if (request.Xp < 1 || request.Xp > 1000000) { cheatStatus = "Choisis entre 1 et 1 000 000 XP par commande."; return; }
                    // The number of level-ups is predicted before any XP is added, so the cell
                    // limits below can be checked without mutating progress.
                    int levelUps = CountCheatLevels(progress, request.Xp);
                    // Two limits: at most 4096 pending cells, and at most 100000 applied plus
                    // pending. The long cast keeps the sum from wrapping even when the counts are
                    // large.
                    if (progress.PendingRewards.Count + levelUps > 4096 || (long)progress.AppliedPowerUps.Count + progress.PendingRewards.Count + levelUps > 100000) { cheatStatus = "Ce joueur a trop de cellules en attente. Il doit d'abord les choisir."; return; }
                    // Rewards added by AddXp are appended after this index, so only the new ones
                    // are marked ready below.
                    int previousReward = progress.PendingRewards.Count;
                    engine.AddXp(target.Id, request.Xp, RewardSource.Combat);
                    // Outside an expedition, with rewards already released, the new cells are made ready at once.
                    if (engine.ActiveExpedition == null && engine.RewardsReleased && game.CanPresentRewards) {
                        // A unique synthetic expedition id per command keeps these host-granted
                        // cells separate from any real expedition's rewards.
                        string expeditionId = "host-xp:" + Guid.NewGuid().ToString("N");
                        for (int i = previousReward; i < progress.PendingRewards.Count; i++) { progress.PendingRewards[i].Ready = true; progress.PendingRewards[i].ExpeditionId = expeditionId; }
                    }
                    cheatStatus = request.Xp.ToString(CultureInfo.InvariantCulture) + " XP ajoutés à " + target.Name + ".";
                } else if (request.Kind == UI.CheatCommandKind.SetStat) {
                    // NaN and infinity are rejected first, because a NaN passes neither the
                    // minimum nor the maximum comparison below.
                    if (request.StatIndex < 0 || request.StatIndex >= StatRules.All.Length || double.IsNaN(request.StatValue) || double.IsInfinity(request.StatValue)) { cheatStatus = "Statistique ou valeur invalide."; return; }
                    Stat stat = StatRules.All[request.StatIndex]; bool whole = !StatRules.IsPercentage(stat);
                    // Non-percentage stats must be whole numbers. For example 2.5 fails because
                    // Math.Floor(2.5) is 2, while 3.0 passes. The error message gives the allowed
                    // range.
                    if (request.StatValue < StatRules.Minimum(stat) || request.StatValue > StatRules.Maximum(stat) || (whole && request.StatValue != Math.Floor(request.StatValue))) { cheatStatus = StatRules.Label(stat) + " : valeur entre " + StatRules.Minimum(stat).ToString() + " et " + StatRules.Maximum(stat).ToString() + (whole ? ", en nombre entier." : " %."); return; }
                    progress.Stats.Set(stat, request.StatValue);
                    statsChanged = true;
                    cheatStatus = StatRules.Label(stat) + " de " + target.Name + " : " + StatRules.Format(stat, request.StatValue) + ".";
                } else if (request.Kind == UI.CheatCommandKind.GiveCell) {
                    // Rarity indexes 0 to 5 cover the six rarities. The same range is used for the
                    // six-slot RarityCounts array and for client validation.
                    if (request.RarityIndex < 0 || request.RarityIndex > 5) { cheatStatus = "Choisis une rareté entre Commune et Mythique."; return; }
                    // GrantHostCell returns false when the player has too many choices pending.
                    // Its last argument tells the engine whether rewards can be shown right now.
                    if (!engine.GrantHostCell(target.Id, (Rarity)request.RarityIndex, game.CanPresentRewards)) { cheatStatus = "La cellule ne peut pas être ajoutée : trop de choix en attente."; return; }
                    cheatStatus = "Cellule " + PowerUpCatalog.RarityLabel((Rarity)request.RarityIndex) + " offerte à " + target.Name + ((engine.RewardsReleased && game.CanPresentRewards) ? "." : ". Choix au retour dans le train.");
                } else { cheatStatus = "Commande de triche inconnue."; return; }
                // A successful command marks progress dirty, bumps the revision, and moves the
                // network and save timers to MinValue so the next Update sends snapshots and saves
                // at once.
                dirty = true; revision++; nextNetwork = DateTime.MinValue; nextSave = DateTime.MinValue;
            }
            // Only ApplyAllStats depends on statsChanged. Save runs after every successful branch,
            // because failed branches have already returned.
            if (statsChanged) game.ApplyAllStats(); Save();
        }
        public List<UI.CheatMonsterView> GetCheatMonsters() {
            List<UI.CheatMonsterView> result = new List<UI.CheatMonsterView>();
            // The list is empty when cheats are off or the monster server failed to build. Entries
            // with a non-positive master id are skipped so the UI never offers an id that
            // StartMonsterControl would reject.
            if (!CanUseCheats || monsterServer == null || !string.IsNullOrEmpty(monsterUnavailable)) return result;
            foreach (MonsterTypeEntry type in monsterServer.GetMonsterTypes()) {
                if (type == null || type.MasterId <= 0) continue;
                result.Add(new UI.CheatMonsterView { Id = type.MasterId, Name = type.Name, CanControl = type.CanControl, UnavailableReason = type.UnavailableReason });
            }
            return result;
        }
        public UI.MonsterControlView GetMonsterControl() {
            // Status starts as the construction error, if any. On clients LocalMonsterSnapshot
            // returns an empty snapshot, which is never null, so the view keeps its default
            // fields.
            UI.MonsterControlView view = new UI.MonsterControlView { Status = monsterUnavailable };
            MonsterControlSnapshot snapshot = LocalMonsterSnapshot();
            if (snapshot == null) return view;
            view.Active = snapshot.Active;
            view.IsStarting = snapshot.Pending;
            view.Name = snapshot.MonsterName;
            view.Health = snapshot.Health;
            view.MaxHealth = snapshot.MaxHealth;
            view.Status = snapshot.Status;
            // Only non-null skills are listed, by name.
            if (snapshot.Skills != null) foreach (MonsterControlSkill skill in snapshot.Skills) if (skill != null) view.Skills.Add(skill.Name);
            return view;
        }
        public void StartMonsterControl(int masterId) {
            if (SurvivalActive) { cheatStatus = "Le contrôle est attribué par le mode Survie en cours."; return; }
            // The flag is cleared before the checks so each refusal message is what CheatStatus
            // shows.
            cheatMonsterStatus = false;
            if (!CanUseCheats) { cheatStatus = "Commande réservée à l'hôte dans une partie prête."; return; }
            if (masterId <= 0) { cheatStatus = "Choisis un type de monstre valide."; return; }
            if (monsterServer == null || !string.IsNullOrEmpty(monsterUnavailable)) { cheatStatus = string.IsNullOrEmpty(monsterUnavailable) ? "Contrôle des monstres indisponible." : monsterUnavailable; return; }
            // Every other roster player must have a recent mod heartbeat. Otherwise a peer without
            // the mod could not hide the host's human body.
            if (!MonsterPeersReady()) { cheatStatus = "Tous les joueurs doivent avoir la version 0.10.0 et terminer sa synchronisation pour masquer le corps humain."; return; }
            MonsterControlSnapshot current = monsterServer.Snapshot;
            // Only one monster may be controlled or starting at a time; the host must return to
            // the player first.
            if (current != null && (current.Active || current.Pending)) { cheatStatus = "Reviens d'abord à ton joueur avant de choisir un autre monstre."; return; }
            // Begin receives the save key, which ties the controlled monster to this save. From
            // here CheatStatus follows the server's progress messages.
            monsterServer.Begin(saveKey, masterId); cheatMonsterStatus = true;
            cheatStatus = "Recherche d'un emplacement à l'intérieur du bâtiment…";
        }
        public void StopMonsterControl() {
            // During a survival round only the host in test mode may end control, and it does so
            // by leaving the whole round. In every other survival case the request is ignored.
            if (SurvivalActive) { if (game.IsHost && survival.TestMode) ReturnFromSurvival(); return; }
            if (monsterServer != null) monsterServer.Stop();
            // Input suppression is lifted explicitly, so the player regains control even if the
            // server had already stopped.
            cheatMonsterStatus = true; game.SetMonsterInputSuppressed(false); cheatStatus = "Retour au joueur.";
        }
        /// <summary>
        /// True only when every roster member other than the local player has a canonical decimal
        /// id and has sent a mod message within the last 10 seconds. A host alone in the roster
        /// counts as ready.
        /// </summary>
        bool MonsterPeersReady() {
            DateTime now = DateTime.UtcNow;
            foreach (GamePlayerInfo info in roster) {
                if (info.Id == game.LocalPlayerId) continue;
                ulong peer;
                DateTime lastSeen;
                if (!ulong.TryParse(info.Id, NumberStyles.None, CultureInfo.InvariantCulture, out peer) ||
                    !modPeers.TryGetValue(peer, out lastSeen) || (now - lastSeen).TotalSeconds > 10) return false;
            }
            return true;
        }
        /// <summary>
        /// Simulates level-ups without changing the player. Example: XpInLevel 40 plus 100 XP gives
        /// 140. If the current level costs 100, one level is counted and 40 remains; if the next
        /// level costs 150 the loop stops with a count of 1. SaturatingAdd keeps a huge grant from
        /// wrapping negative.
        /// </summary>
        static int CountCheatLevels(PlayerProgress player, long xp) {
            long xpInLevel = LevelCurve.SaturatingAdd(player.XpInLevel, xp);
            int level = player.Level, count = 0;
            // The int.MaxValue guard stops the loop before level would overflow.
            while (level < int.MaxValue && xpInLevel >= LevelCurve.CostForLevel(level)) {
                xpInLevel -= LevelCurve.CostForLevel(level); level++; count++;
            }
            return count;
        }
        /// <summary>
        /// Guards the engine, the potion ledger, remote stats and the purchase and credit maps.
        /// Queued callbacks and network handlers take it around multi-step changes.
        /// </summary>
        readonly object gate = new object();
        readonly Action<string> log;
        /// <summary>
        /// Work queued by game callbacks and asynchronous purchases or spawns. Update drains it, at
        /// most 256 actions per frame.
        /// </summary>
        readonly ConcurrentQueue<Action> pending = new ConcurrentQueue<Action>();
        /// <summary>
        /// Shared by network messages and save files. TypeNameHandling.None prevents type names in
        /// the JSON from choosing the types that get created, and MaxDepth 40 limits nesting.
        /// </summary>
        readonly JsonSerializerSettings json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 40 };
        readonly string dataRoot;
        readonly ModSettings settings;
        ProgressionEngine engine;
        /// <summary>
        /// Potion inventory of the current save: player id, then potion XP value, then count.
        /// SwitchSave replaces the whole dictionary, so a purchase captures the instance it started
        /// with.
        /// </summary>
        Dictionary<string, Dictionary<int, int>> potions = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// Time of the last message from each peer. Peers silent for 45 seconds stop receiving
        /// snapshots, and monster control requires a message within 10 seconds.
        /// </summary>
        readonly Dictionary<ulong, DateTime> modPeers = new Dictionary<ulong, DateTime>();
        /// <summary>
        /// Keys of the form sender:requestId already processed. requestOrder holds the same keys in
        /// insertion order so RememberRequest can evict the oldest.
        /// </summary>
        readonly HashSet<string> recentRequests = new HashSet<string>();
        readonly Queue<string> requestOrder = new Queue<string>();
        // Retrying must return the original outcome instead of a misleading later result.
        readonly Dictionary<string, UI.ChoiceAckView> choiceReplies = new Dictionary<string, UI.ChoiceAckView>(StringComparer.Ordinal);
        /// <summary>
        /// Key from PurchaseKey(save, actor), mapped to the purchase's operation id. One payment
        /// may be in flight per player per save, and a completion whose id no longer matches is
        /// ignored.
        /// </summary>
        readonly Dictionary<string, string> purchasesPending = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Paid purchases whose potion is not yet written. Each keeps the engine and ledger of the
        /// save it was bought in, and is removed only after a credit succeeds.
        /// </summary>
        readonly Dictionary<string, DetachedCredit> detachedCredits = new Dictionary<string, DetachedCredit>(StringComparer.Ordinal);
        /// <summary>
        /// Saves whose unreadable file could not be archived. Save, purchases, credits into the
        /// live ledger and cheats are refused for these keys.
        /// </summary>
        readonly HashSet<string> blockedSaveKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Client copy of every player's stats from the last accepted snapshot. It is replaced as a
        /// whole under gate.
        /// </summary>
        Dictionary<string, StatBlock> remoteStats = new Dictionary<string, StatBlock>();

        /// <summary>
        /// Snapshot of where a paid potion belongs: the original save key and actor, plus
        /// references to that save's engine and ledger as they were when the purchase was made.
        /// </summary>
        sealed class DetachedCredit {
            public string OperationId, SaveKey, Actor;
            public int Xp;
            public ProgressionEngine Engine;
            public Dictionary<string, Dictionary<int, int>> Potions;
        }

        readonly GameAdapter game;
        readonly SteamTransport transport;
        readonly UI.ModUi ui;
        readonly MonsterControlServer monsterServer;
        readonly MonsterControlClient monsterClient;
        readonly MonsterBodyVisibility monsterPeerBody = new MonsterBodyVisibility();
        readonly MonsterPreviewRenderer monsterPreview = new MonsterPreviewRenderer();
        /// <summary>
        /// Start at -1 so the first observation always differs and triggers one broadcast.
        /// </summary>
        long lastMonsterBodyGeneration = -1;
        int lastMonsterBodyActorId = -1;
        /// <summary>
        /// Non-empty when monster control could not be built. Every monster path checks this as
        /// well as null, because the server field may still hold a disposed instance.
        /// </summary>
        string monsterUnavailable = "";
        List<GamePlayerInfo> roster = new List<GamePlayerInfo>();
        /// <summary>
        /// Last snapshot accepted from the host. GetState combines it with local game state before
        /// showing it.
        /// </summary>
        UI.UiState clientState = new UI.UiState { Status = "En attente d'une partie…" };
        /// <summary>
        /// MinValue means due now. Timers are set to it when an action must happen on the next
        /// Update.
        /// </summary>
        DateTime nextNetwork = DateTime.MinValue, nextSave = DateTime.MinValue, nextHello = DateTime.MinValue, lastSnapshot = DateTime.MinValue;
        /// <summary>
        /// sessionToken is regenerated on every save switch, so commands built for the previous
        /// save no longer match. clientSessionToken is the host token from the last accepted
        /// snapshot.
        /// </summary>
        string saveKey = "", sessionToken = Guid.NewGuid().ToString("N"), clientSessionToken = "";
        ulong clientSnapshotHost;
        // An exact retired (host, session) may send one last best-effort status after it is retired.
        // Never let that delayed delivery recreate a UI or replace a newly adopted snapshot.
        readonly HashSet<string> retiredClientSessions = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// ownsProgress becomes true once SwitchSave has loaded or created this save's store on the
        /// host. dirty means memory holds changes not yet written.
        /// </summary>
        bool ownsProgress, dirty;
        DateTime nextCreditRetry = DateTime.MinValue;
        string status = "";
        /// <summary>
        /// Increases on every progression change. Clients drop snapshots with a lower revision
        /// within the same session.
        /// </summary>
        long revision;
        bool disposed;
        /// <summary>
        /// Set when the game reports a return to the train. While it is set, Update releases
        /// rewards each frame once rewards can be shown.
        /// </summary>
        string pendingTrainTransitionId = "";
        /// <summary>
        /// The client's choice waiting for a host reply. A reply is matched against all three
        /// fields before it is shown as this choice's result.
        /// </summary>
        string activeChoiceRequestId = "";
        string activeChoiceId = "";
        string activeChoiceSessionToken = "";
        UI.ChoiceAckView lastChoiceAck;
        /// <summary>
        /// True when a loaded save already had an expedition running. The first train return then
        /// closes it without adding XP.
        /// </summary>
        bool restoredExpeditionAwaitingRoom;
        readonly Dictionary<ulong, GuitarRateWindow> guitarRates = new Dictionary<ulong, GuitarRateWindow>();
        DateTime nextGuitarCallbackError = DateTime.MinValue;
        public Action<ulong, GuitarMusicMessage> GuitarMessageReceived;
        readonly PropHuntClient propHuntClient;
        /// <summary>
        /// Last sequence number accepted from each peer for prop changes, and the earliest time its
        /// next change is allowed. Both reset when the session or round changes.
        /// </summary>
        readonly Dictionary<ulong, long> propRequestSequences = new Dictionary<ulong, long>();
        readonly Dictionary<ulong, DateTime> propRequestNextAt = new Dictionary<ulong, DateTime>();
        long propOutboundSequence;
        string propRequestScope = "";
        sealed class GuitarRateWindow {
            public DateTime Started;
            public int Count;
        }
        /// <summary>
        /// Seeded from the tick count, so role rolls differ between game starts.
        /// </summary>
        readonly SurvivalEngine survival = new SurvivalEngine(Environment.TickCount);
        SurvivalNativeWorld survivalWorld;
        /// <summary>
        /// survivalEpoch invalidates queued world events across round start, end and revocation.
        /// survivalWireRevision numbers host survival snapshots, and survivalRemoteRevision at -1
        /// lets the first one through.
        /// </summary>
        long survivalEpoch, survivalWireRevision, survivalRemoteRevision = -1;
        string survivalSaveKey = "", survivalDraftMap = "", survivalConfirmation = "", survivalDraftRoster = "", survivalNotice = "";
        bool survivalRandomRoles = true, survivalConfirming, survivalDraftTest;
        List<string> survivalDraftHunters = new List<string>();
        List<SurvivalMember> survivalDraftTeams = new List<SurvivalMember>();
        /// <summary>
        /// survivalRemoteAt is when the client last accepted a survival snapshot. Survival views
        /// and SurvivalActive expire 3 seconds after it.
        /// </summary>
        DateTime survivalNextSend = DateTime.MinValue, survivalRemoteAt = DateTime.MinValue, survivalStartedAt = DateTime.MinValue;
        UI.SurvivalView survivalRemote = new UI.SurvivalView();

        public SessionBridge(Action<string> logger, Harmony harmony) {
            log = logger;
            // The folder under MelonLoader's user data directory is created if missing, before
            // settings are read from it.
            dataRoot = Path.Combine(MelonEnvironment.UserDataDirectory, "MimesisPowerUps");
            Directory.CreateDirectory(dataRoot);
            // Settings load before NewEngine because the engine options read
            // settings.AvoidIneffectiveStats.
            settings = LoadSettings();
            engine = NewEngine();
            game = new GameAdapter(this); game.Initialize(harmony);
            // A failure here disables only monster control, not the whole mod. Any part already
            // built is disposed and the message is kept in monsterUnavailable for the UI.
            try {
                monsterServer = new MonsterControlServer(harmony);
                // The client receives delegates into this bridge. Its input goes to
                // SubmitLocalMonsterInput, and its stop request goes to StopMonsterControl.
                monsterClient = new MonsterControlClient(LocalMonsterSnapshot, SubmitLocalMonsterInput, StopMonsterControl, game.SetMonsterInputSuppressed, log, null);
            } catch (Exception ex) {
                if (monsterClient != null) monsterClient.Dispose();
                if (monsterServer != null) monsterServer.Dispose();
                monsterUnavailable = "Contrôle des monstres indisponible : " + ex.Message;
                log(monsterUnavailable);
            }
            // The transport filters senders with IsAllowedPeer, which uses the current roster, and
            // hands each payload to ReceiveMessage.
            transport = new SteamTransport(IsAllowedPeer, ReceiveMessage, log);
            InitializeSurvival(harmony);
            propHuntClient = new PropHuntClient(GetSurvivalView, RequestPropChange, log);
            // UI scale is clamped to 0.65 to 1.5 whatever the settings file holds.
            ui = new UI.ModUi(this) { XpOffsetX = settings.XpOffsetX, XpOffsetY = settings.XpOffsetY, UiScale = Mathf.Clamp(settings.UiScale, 0.65f, 1.5f) };
            KeyCode key;
            // Key names are parsed without regard to case. A name that fails to parse leaves the
            // UI's default key.
            if (Enum.TryParse(settings.TabKey, true, out key)) ui.ToggleKey = key;
            if (Enum.TryParse(settings.ShopKey, true, out key)) ui.ShopKey = key;
        }

        ProgressionEngine NewEngine() {
            // When settings are not loaded yet, ineffective stats are avoided by default. Every
            // engine uses the same shame policy and a seeded random source.
            return new ProgressionEngine(new CoreOptions { ShamePolicy = ShamePolicy.HalfBonusDoubleMalus, AvoidIneffectiveStats = settings == null || settings.AvoidIneffectiveStats }, new SeededRandomSource());
        }

        public void Update() {
            if (disposed) return;
            // The roster is refreshed first, because peer checks, state building and survival in
            // this frame all read it.
            game.Update(); roster = game.GetRoster();
            if (game.IsHost) {
                string key = game.SaveKey;
                // A new non-empty save key triggers a full store switch before any queued event
                // runs, so those events see the new key and drop themselves if they were queued
                // for the old one.
                if (!string.IsNullOrEmpty(key) && key != saveKey) SwitchSave(key);
                // Every roster player gets a progress entry, so snapshots and stat lookups find
                // them.
                lock (gate) foreach (GamePlayerInfo info in roster) engine.GetOrCreatePlayer(info.Id, info.Name);
            }
            Action action; int count = 0;
            // At most 256 actions run per frame and the rest wait for the next frame. Each action
            // is isolated, so one exception is logged and does not stop the others.
            while (count++ < 256 && pending.TryDequeue(out action)) { try { action(); } catch (Exception ex) { log("Événement Power-Ups ignoré : " + ex.Message); } }
            if (game.IsHost && ownsProgress && game.CanPresentRewards && !string.IsNullOrEmpty(pendingTrainTransitionId)) {
                lock (gate) {
                    // A save loaded mid-expedition is closed on the first train return with no
                    // survivors listed and no success, so that zone adds no XP.
                    if (restoredExpeditionAwaitingRoom && engine.ActiveExpedition != null) {
                        // A return to the train after loading closes the interrupted zone.
                        // Finalization preserves current levels and adds no XP from that zone.
                        engine.CompleteExpedition(engine.ActiveExpedition.Id, new string[0], false);
                        restoredExpeditionAwaitingRoom = false;
                        dirty = true; revision++;
                        log("Retour au train après chargement : niveaux conservés, aucune XP de survie ajoutée pour la zone interrompue.");
                    }
                    // The release happens under the same lock, right after any closure above. When
                    // rewards are released, a snapshot is sent at once.
                    if (engine.ReleaseRewardsAfterTrainReturn(pendingTrainTransitionId)) { dirty = true; revision++; nextNetwork = DateTime.MinValue; }
                }
            }
            transport.Update(); UpdateSurvival();
            DateTime now = DateTime.UtcNow;
            if (game.IsHost && now >= nextNetwork) {
                // Every 0.75 seconds the host loops over a copy of the peer keys, because stale
                // peers are removed during the loop. A peer no longer in the roster, or silent for
                // over 45 seconds, is dropped; the others get a fresh snapshot.
                nextNetwork = now.AddSeconds(0.75);
                foreach (ulong peer in new List<ulong>(modPeers.Keys)) if (!IsAllowedPeer(peer) || (now - modPeers[peer]).TotalSeconds > 45) modPeers.Remove(peer); else SendState(peer);
            } else if (!game.IsHost && !string.IsNullOrEmpty(game.LocalPlayerId) && now >= nextHello) {
                // A client sends hello every 3 seconds. This keeps it in the host's peer list and
                // asks for a snapshot, which also restores a session after a reconnect.
                nextHello = now.AddSeconds(3); ulong host = HostSteamId(); if (host != 0) Send(host, new NetworkMessage { Kind = "hello" });
            }
            // ProcessDetachedCredits resets nextCreditRetry to 5 seconds ahead, so credits still
            // waiting are retried at that rate.
            if (now >= nextCreditRetry) ProcessDetachedCredits();
            // Saves are throttled to one every 3 seconds unless a timer was reset to MinValue.
            if (ownsProgress && dirty && now >= nextSave) { Save(); nextSave = now.AddSeconds(3); }
            // Losing cheat rights while a spawn is in flight resets the cheat context, so its late
            // result is dropped.
            if (!CanUseCheats && !string.IsNullOrEmpty(cheatSpawnOperation)) ResetCheatContext();
            if (monsterServer != null && string.IsNullOrEmpty(monsterUnavailable)) {
                MonsterControlSnapshot snapshot = monsterServer.Snapshot;
                // The server may keep working only while cheats are allowed, and an active or
                // starting control also needs every peer's mod to be responsive.
                monsterServer.Update(CanUseCheats && (!snapshot.Active && !snapshot.Pending || MonsterPeersReady()));
            }
            ui.Update();
            // The 3D preview renders only while the cheat UI can show it; otherwise its resources
            // are cleared each frame.
            if (game.CanRenderModUi && CanUseCheats) monsterPreview.Update();
            else monsterPreview.Clear();
            if (monsterClient != null) monsterClient.Update(ui.WantsInput);
            if (propHuntClient != null) propHuntClient.Update(ui.WantsInput);
            // Game hazard changes follow the survival flag on host and client alike.
            CustomModeHazards.UpdateClient(SurvivalActive);
            ObserveMonsterBodyState();
            // Keep the cosmetic hider aligned with later movement-owner transitions.
            UpdatePeerMonsterBody();
            RefreshMonsterHud();
        }

        public void Draw() {
            if (disposed) return;
            // A menu must not leave a previous monster HUD on screen.
            try { ui.Draw(); }
            finally { RefreshMonsterHud(); }
        }

        public void LateUpdate() {
            if (disposed) return;
            // Input capture is pushed to the game after UI updates, so menu typing does not move
            // the player in the same frame.
            bool captured = ui.WantsInput;
            game.SetInputCaptured(captured);
            if (propHuntClient != null) propHuntClient.LateUpdate();
            if (monsterClient == null) return;
            // Without cheat rights any host control is stopped. The client still gets its update
            // so it can release input and hide its state.
            if (!CanUseCheats) {
                if (monsterServer != null) monsterServer.Stop();
                monsterClient.Update(captured);
            }
            else {
                MonsterControlSnapshot snapshot = LocalMonsterSnapshot();
                // While a monster is active or starting, the extra client update is skipped and
                // only LateUpdate runs.
                if (snapshot == null || (!snapshot.Active && !snapshot.Pending)) monsterClient.Update(captured);
            }
            monsterClient.LateUpdate();
            UpdatePeerMonsterBody(); RefreshMonsterHud();
        }

        void ObserveMonsterBodyState() {
            // Host only. A change in control generation or hidden body actor bumps the revision
            // and sends a snapshot at once, so clients hide or show the human body promptly.
            if (!game.IsHost || monsterServer == null) return;
            MonsterControlSnapshot snapshot = monsterServer.Snapshot;
            // Actor 0 means no body is hidden, as it is whenever control is not active.
            int actor = snapshot.Active ? snapshot.HiddenBodyActorId : 0;
            if (lastMonsterBodyGeneration == snapshot.Generation && lastMonsterBodyActorId == actor) return;
            lastMonsterBodyGeneration = snapshot.Generation; lastMonsterBodyActorId = actor;
            // Send even at the same progression revision: body ownership is independent cosmetic state.
            revision++; nextNetwork = DateTime.MinValue;
        }

        void UpdatePeerMonsterBody() {
            // The client hides a body only while the UI can render and a snapshot from the host
            // arrived within the last 10 seconds. When the host stops sending, the body shows
            // again.
            monsterPeerBody.Update(!disposed && !game.IsHost && game.CanRenderModUi &&
                !string.IsNullOrEmpty(clientSessionToken) && (DateTime.UtcNow - lastSnapshot).TotalSeconds <= 10);
        }

        void RefreshMonsterHud() {
            MonsterControlSnapshot snapshot = LocalMonsterSnapshot();
            // The monster HUD shows only while the local host actively controls a monster. Clients
            // always get an empty snapshot here.
            MonsterHudVisibility.SetControlled(!disposed && game.CanRenderModUi && snapshot != null && snapshot.Active);
        }

        public bool CanRenderModUi { get { return !disposed && game.CanRenderModUi; } }
        public void SetInventoryCentered(bool centered) { InventoryHudAlignment.SetCentered(centered && !disposed); }
        public bool TryGetInventoryBounds(out Rect bounds) { return HudLayout.TryGetInventoryBounds(out bounds); }
        public bool TryGetStamina(out float current, out float maximum) { return HudLayout.TryGetStamina(out current, out maximum); }
        public void SetStaminaReplaced(bool replaced) { HudLayout.SetStaminaReplaced(replaced); }
        public bool TryGetLocalDeath(out bool dead) { return HudLayout.TryGetLocalDeath(out dead); }

        bool IsAllowedPeer(ulong peer) {
            // A peer is allowed only if its decimal id, in invariant culture, matches a current
            // roster entry. Players who left are rejected at once.
            string id = peer.ToString(CultureInfo.InvariantCulture);
            foreach (GamePlayerInfo info in roster) if (info.Id == id) return true;
            return false;
        }

        ulong HostSteamId() {
            // Returns the first host entry with a numeric id, or 0 when none parses. Callers treat
            // 0 as having no host to send to.
            foreach (GamePlayerInfo info in roster) { ulong steamId; if (info.IsHost && ulong.TryParse(info.Id, out steamId)) return steamId; }
            return 0;
        }

        bool IsAlive(string id) {
            // Unknown ids count as dead, which blocks buying and drinking for them.
            foreach (GamePlayerInfo info in roster) if (info.Id == id) return info.Alive;
            return false;
        }

        bool IsPresent(string id) {
            foreach (GamePlayerInfo info in roster) if (info.Id == id) return true;
            return false;
        }

        /// <summary>
        /// Lists the names of roster players who still have cells to choose: a ready choice, any
        /// ready pending reward, or a reward from the running expedition. A missing name is shown
        /// as a placeholder.
        /// </summary>
        List<string> PlayersAwaitingCells() {
            List<string> players = new List<string>();
            lock (gate) foreach (GamePlayerInfo info in roster) {
                PlayerProgress progress = engine.FindPlayer(info.Id);
                if (progress == null) continue;
                bool waiting = progress.ReadyChoices.Count > 0;
                foreach (PendingReward reward in progress.PendingRewards) if (reward.Ready || (engine.ActiveExpedition != null && reward.ExpeditionId == engine.ActiveExpedition.Id)) { waiting = true; break; }
                if (waiting) players.Add(string.IsNullOrEmpty(info.Name) ? "Joueur" : info.Name);
            }
            return players;
        }

        public bool CanDepartTrain() {
            // During a survival round only the host may leave, and only when the survival world
            // authorises the departure.
            if (SurvivalActive) return game.IsHost && SurvivalNativeWorld.IsAuthorizedDeparture;
            // A client blocks departure only while it has a connected snapshot younger than 10
            // seconds that says departure is blocked. A missing host never traps the client.
            if (!game.IsHost) return (DateTime.UtcNow - lastSnapshot).TotalSeconds > 10 || !clientState.IsConnected || !clientState.TrainDepartureBlocked;
            // A host that does not own a progress store yet does not block departure.
            if (disposed || !ownsProgress) return true;
            lock (gate) if (engine.ActiveExpedition != null) return false;
            // Otherwise departure waits until no expedition is running and no player still has
            // cells to choose.
            return PlayersAwaitingCells().Count == 0;
        }

        void ReceiveMessage(ulong sender, string payload) {
            NetworkMessage message;
            // Payloads that fail to parse are dropped without a reply.
            try { message = JsonConvert.DeserializeObject<NetworkMessage>(payload, json); } catch { return; }
            // Messages from any other protocol number are ignored, so peers on a different wire
            // format cannot change state.
            if (message == null || message.Protocol != 7 || string.IsNullOrEmpty(message.Kind)) return;
            // Survival messages go to their own handler first. The UTF-8 byte count lets it apply
            // size limits in bytes.
            if (ReceiveSurvivalMessage(sender, message, Encoding.UTF8.GetByteCount(payload))) return;
            if (game.IsHost) {
                if (!IsAllowedPeer(sender)) return;
                // Progression commands are ignored during a survival round, and no state is sent
                // back for them.
                if (SurvivalActive && (message.Kind == "choose" || message.Kind == "buy" || message.Kind == "drink")) return;
                if (message.Kind == "guitar") {
                    // Guitar messages are limited to 2048 characters, need the current session
                    // token, must pass message validation and stay under the sender's rate. The
                    // host relays them to the other peers and plays them locally.
                    if (payload.Length > 2048 || string.IsNullOrEmpty(message.SessionToken) || message.SessionToken != sessionToken || !GuitarMusicMessage.IsValid(message.Guitar) || !AllowGuitarRate(sender)) return;
                    modPeers[sender] = DateTime.UtcNow;
                    RelayGuitar(sender, message.Guitar, sender);
                    DeliverGuitar(sender, message.Guitar);
                    return;
                }
                // Any other message from an allowed peer refreshes its heartbeat, including
                // commands that end up rejected.
                modPeers[sender] = DateTime.UtcNow;
                if (message.Kind == "hello") { SendState(sender); return; }
                // Reconnect must receive a verified snapshot before it can submit with the new session.
                if (message.Kind == "choose") {
                    if (!ValidChoiceRequest(message)) return;
                    // A wrong token still goes to ExecuteChoice, which refuses it. The fresh state
                    // is sent first so the client learns the new token before it reads the
                    // refusal.
                    if (message.SessionToken != sessionToken) SendState(sender);
                    string choiceKey = sender.ToString(CultureInfo.InvariantCulture) + ":" + message.RequestId;
                    UI.ChoiceAckView saved;
                    // A retried request id gets its stored reply back unchanged. A key that was
                    // remembered without a stored reply, such as a buy or drink with the same id,
                    // gets a refusal instead of a second execution.
                    if (!choiceReplies.TryGetValue(choiceKey, out saved)) {
                        saved = recentRequests.Contains(choiceKey) ? ChoiceReply(message, false, "Cette demande a déjà été traitée. Réessaie le choix affiché.") : ExecuteChoice(sender.ToString(CultureInfo.InvariantCulture), message);
                        RememberRequest(choiceKey);
                        choiceReplies[choiceKey] = saved;
                    }
                    SendChoiceReply(sender, saved);
                    return;
                }
                // Only buy and drink remain at this point; any other kind is dropped silently.
                if (message.Kind != "choose" && message.Kind != "buy" && message.Kind != "drink") return;
                // A stale session, or a host with no store yet, gets a snapshot so the client can
                // pick up the current token and resend.
                if (!ownsProgress || message.SessionToken != sessionToken) { SendState(sender); return; }
                if (string.IsNullOrEmpty(message.RequestId) || message.RequestId.Length > 80) return;
                string key = sender.ToString(CultureInfo.InvariantCulture) + ":" + message.RequestId;
                // A duplicate request id is not run again; the sender only gets the current state.
                if (recentRequests.Contains(key)) { SendState(sender); return; }
                RememberRequest(key);
                Execute(sender.ToString(CultureInfo.InvariantCulture), message); SendState(sender);
            } else {
                if (message.Kind == "guitar") {
                    ulong sharedOwner;
                    // On clients, guitar messages must come from the host, under the accepted
                    // session, with a snapshot younger than 10 seconds. The owner id must
                    // round-trip to the same text, so leading zeros or signs fail, and must be in
                    // the roster and under its rate.
                    if (payload.Length > 2048 || sender != HostSteamId() || string.IsNullOrEmpty(clientSessionToken) || message.SessionToken != clientSessionToken ||
                        (DateTime.UtcNow - lastSnapshot).TotalSeconds > 10 ||
                        !ulong.TryParse(message.GuitarOwner, NumberStyles.None, CultureInfo.InvariantCulture, out sharedOwner) || sharedOwner == 0 ||
                        message.GuitarOwner != sharedOwner.ToString(CultureInfo.InvariantCulture) || !IsAllowedPeer(sharedOwner) || !GuitarMusicMessage.IsValid(message.Guitar) || !AllowGuitarRate(sharedOwner)) return;
                    DeliverGuitar(sharedOwner, message.Guitar);
                    return;
                }
                bool choiceReply = message.Kind == "choice_result";
                // Only host snapshots and choice replies for this local player are accepted. A
                // hidden body actor above 0 requires a generation of at least 1, so a body is
                // never hidden under generation 0.
                if (sender != HostSteamId() || (message.Kind != "snapshot" && !choiceReply) || message.State == null ||
                    message.State.LocalPlayerId != game.LocalPlayerId || string.IsNullOrEmpty(message.SessionToken) || message.SessionToken.Length > 64 ||
                    message.MonsterHiddenBodyActorId < 0 || message.MonsterBodyGeneration < 0 ||
                    (message.MonsterHiddenBodyActorId > 0 && message.MonsterBodyGeneration == 0) ||
                    !ValidateClientState(message.State)) return;
                string sessionKey = sender.ToString(CultureInfo.InvariantCulture) + ":" + message.SessionToken;
                // A session this client already left may still send one late message; it is
                // ignored.
                if (retiredClientSessions.Contains(sessionKey)) return;
                if (choiceReply && (message.SessionToken != clientSessionToken || !ValidChoiceReply(message.ChoiceAck))) return;
                // Within one session older revisions are dropped. A message with a new token skips
                // this check, so a restarted host with a lower revision is still accepted.
                if (message.SessionToken == clientSessionToken && message.State.Revision < clientState.Revision) return;
                Dictionary<string, StatBlock> validatedStats;
                // Stats are checked before any field changes, so a rejected message leaves the
                // current session intact.
                if (!TryValidateRemoteStats(message.Stats, out validatedStats)) return;
                // Keep the old session until this newer accepted snapshot is both decoded and
                // applied. A rejected/malformed replacement must not blank an active client UI.
                if (!string.IsNullOrEmpty(clientSessionToken) && (message.SessionToken != clientSessionToken || sender != clientSnapshotHost)) {
                    ResetRemoteSurvival();
                    // The old token is retired only when the same host changed sessions. A message
                    // from a different host replaces the session without retiring the old key.
                    if (sender == clientSnapshotHost) retiredClientSessions.Add(sender.ToString(CultureInfo.InvariantCulture) + ":" + clientSessionToken);
                    FinishActiveChoice(false, "La session a changé. Réessaie ton choix après synchronisation.");
                }
                clientSnapshotHost = sender; clientSessionToken = message.SessionToken; clientState = message.State;
                monsterPeerBody.SetHidden(sender, message.MonsterHiddenBodyActorId,
                    message.MonsterBodyGeneration, message.SessionToken);
                // remoteStats is replaced under gate because GetStats reads it under the same
                // lock.
                lock (gate) remoteStats = validatedStats;
                lastSnapshot = DateTime.UtcNow; game.ApplyAllStats();
                // A reply completes the active choice only if request id, choice id and session
                // all match; otherwise it only refreshes the snapshot.
                if (choiceReply && message.ChoiceAck.RequestId == activeChoiceRequestId && message.ChoiceAck.ChoiceId == activeChoiceId && message.SessionToken == activeChoiceSessionToken) {
                    lastChoiceAck = message.ChoiceAck; ClearActiveChoice();
                }
            }
        }

        /// <summary>
        /// Returns the transport's result, which callers use to report that the host cannot be
        /// reached.
        /// </summary>
        bool Send(ulong id, NetworkMessage message) { return transport.Send(id, JsonConvert.SerializeObject(message, Formatting.None, json)); }

        public bool SendGuitarMessage(GuitarMusicMessage message) {
            ulong local;
            // The local id must be a non-zero decimal id that is in the roster.
            if (disposed || !GuitarMusicMessage.IsValid(message) ||
                !ulong.TryParse(game.LocalPlayerId, NumberStyles.None, CultureInfo.InvariantCulture, out local) || local == 0 || !IsAllowedPeer(local)) return false;
            // The host relays its own music to everyone. Passing 0 as the excluded peer excludes
            // nobody; the owner is skipped inside RelayGuitar.
            if (game.IsHost) { RelayGuitar(local, message, 0); return true; }
            ulong host = HostSteamId();
            // A client sends only with an accepted session and a snapshot younger than 10 seconds,
            // so music is not sent to a host that stopped answering.
            if (host == 0 || string.IsNullOrEmpty(clientSessionToken) || (DateTime.UtcNow - lastSnapshot).TotalSeconds > 10) return false;
            return Send(host, new NetworkMessage { Kind = "guitar", SessionToken = clientSessionToken, Guitar = message.Copy() });
        }
        void RelayGuitar(ulong owner, GuitarMusicMessage message, ulong excludedPeer) {
            string wireOwner = owner.ToString(CultureInfo.InvariantCulture);
            // Iterates a copy of the peer map. Peers that are excluded, are the owner, have left
            // the roster or have been silent for over 45 seconds are skipped.
            foreach (KeyValuePair<ulong, DateTime> peer in new Dictionary<ulong, DateTime>(modPeers)) {
                if (peer.Key == excludedPeer || peer.Key == owner || !IsAllowedPeer(peer.Key) || (DateTime.UtcNow - peer.Value).TotalSeconds > 45) continue;
                // The owner travels as decimal text, which clients check for canonical form, and
                // each recipient gets its own copy of the message.
                Send(peer.Key, new NetworkMessage { Kind = "guitar", SessionToken = sessionToken, GuitarOwner = wireOwner, Guitar = message.Copy() });
            }
        }
        void DeliverGuitar(ulong owner, GuitarMusicMessage message) {
            System.Action<ulong, GuitarMusicMessage> receive = GuitarMessageReceived;
            if (receive == null) return;
            // Each listener call gets a copy so it cannot change the message used for relays. A
            // failing listener is logged at most once every 30 seconds.
            try { receive(owner, message.Copy()); }
            catch (Exception ex) {
                if (DateTime.UtcNow < nextGuitarCallbackError) return;
                nextGuitarCallbackError = DateTime.UtcNow.AddSeconds(30);
                log("Guitare personnalisée : message ignoré (" + ex.GetType().Name + ").");
            }
        }
        /// <summary>
        /// Allows at most 8 messages per owner in each one-second window. The 9th message in the
        /// same second is refused, and the window starts over once a second has passed since it
        /// began.
        /// </summary>
        bool AllowGuitarRate(ulong owner) {
            DateTime now = DateTime.UtcNow;
            GuitarRateWindow window;
            if (!guitarRates.TryGetValue(owner, out window)) {
                // Old windows are pruned only when a new owner appears, removing owners that are
                // no longer in the roster.
                var expired = new List<ulong>();
                foreach (ulong stored in guitarRates.Keys) if (!IsAllowedPeer(stored)) expired.Add(stored);
                foreach (ulong stored in expired) guitarRates.Remove(stored);
                window = new GuitarRateWindow { Started = now };
                guitarRates[owner] = window;
            }
            if ((now - window.Started).TotalSeconds >= 1) { window.Started = now; window.Count = 0; }
            if (window.Count >= 8) return false;
            window.Count++;
            return true;
        }

        /// <summary>
        /// Accepts up to 1024 entries with keys of 1 to 256 characters. Each block is cloned and
        /// clamped, and one bad entry rejects the whole map, which in turn rejects the snapshot.
        /// </summary>
        static bool TryValidateRemoteStats(Dictionary<string, StatBlock> source, out Dictionary<string, StatBlock> validated) {
            validated = new Dictionary<string, StatBlock>(StringComparer.Ordinal);
            if (source == null || source.Count > 1024) return false;
            foreach (KeyValuePair<string, StatBlock> pair in source) {
                if (string.IsNullOrEmpty(pair.Key) || pair.Key.Length > 256 || pair.Value == null) return false;
                // NaN compares false against both bounds; reject before its value reaches UI/game increments.
                foreach (Stat stat in StatRules.All) { double value = pair.Value.Get(stat); if (double.IsNaN(value) || double.IsInfinity(value)) return false; }
                StatBlock copy = pair.Value.Clone(); copy.ClampAll(); validated.Add(pair.Key, copy);
            }
            return true;
        }

        // Every later UI/read path assumes this catalog shape. Reject malformed snapshots before they
        // are installed instead of adding one defensive branch per access site.
        static bool ValidateClientState(UI.UiState state) {
            // Runs before the state is installed and fills some missing fields in place: the
            // awaiting list becomes empty and null names become placeholders. Caps are 1024
            // players and 256-character ids.
            if (state.Players == null || state.Players.Count > 1024 || state.LocalPlayerId == null || state.LocalPlayerId.Length > 256) return false;
            if (state.PlayersAwaitingCells == null) state.PlayersAwaitingCells = new List<string>();
            if (state.PlayersAwaitingCells.Count > 1024) return false;
            foreach (string name in state.PlayersAwaitingCells) if (name == null || name.Length > 256) return false;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (UI.PlayerRow row in state.Players) {
                // Player ids must be unique, level at least 1, and 0 ≤ XpInLevel ≤ XpToNextLevel
                // with XpToNextLevel at least 1. RarityCounts must have exactly six slots, one per
                // rarity index.
                if (row == null || string.IsNullOrEmpty(row.Id) || row.Id.Length > 256 || !ids.Add(row.Id) ||
                    row.Level < 1 || row.XpInLevel < 0 || row.XpToNextLevel < 1 || row.XpInLevel > row.XpToNextLevel ||
                    row.Stats == null || row.Stats.Count > 32 || row.RarityCounts == null || row.RarityCounts.Length != 6) return false;
                // Missing strings would be native NRE paths in UI submission and chat formatting.
                row.Name = row.Name ?? "Joueur";
                if (row.Name.Length > 256) return false;
                foreach (int count in row.RarityCounts) if (count < 0 || count > 100000) return false;
                foreach (UI.StatRow stat in row.Stats) { if (stat == null) return false; stat.Name = stat.Name ?? ""; stat.Value = stat.Value ?? ""; if (stat.Name.Length > 128 || stat.Value.Length > 128) return false; }
            }
            if (state.CurrentChoice != null) {
                UI.RewardChoiceView choice = state.CurrentChoice;
                // A shown choice must have an id and exactly two options, matching the option
                // indexes 0 and 1 that a choice request may send.
                if (string.IsNullOrEmpty(choice.Id) || choice.Id.Length > 256 || choice.Options == null || choice.Options.Count != 2) return false;
                foreach (UI.RewardOptionView option in choice.Options) if (option == null || option.RarityIndex < 0 || option.RarityIndex > 5) return false;
            }
            // Each potion must be a catalog entry listed once, so there can be no more entries
            // than the catalog holds. Counts and prices must not be negative.
            if (state.Potions == null) state.Potions = new List<UI.PotionView>();
            if (state.Potions.Count > PotionCatalog.All.Length) return false;
            var xps = new HashSet<int>();
            foreach (UI.PotionView potion in state.Potions) {
                if (potion == null || PotionCatalog.Find(potion.Xp) == null || potion.Count < 0 || potion.Count > 100000 || potion.Price < 0 || !xps.Add(potion.Xp)) return false;
            }
            return true;
        }

        /// <summary>
        /// Stats are cloned for every roster player under the lock, and BuildState uses the
        /// recipient's id so the shown choice and potions are that player's own.
        /// </summary>
        void SendState(ulong recipient) {
            string steamId = recipient.ToString(CultureInfo.InvariantCulture); Dictionary<string, StatBlock> stats = new Dictionary<string, StatBlock>();
            lock (gate) foreach (GamePlayerInfo info in roster) stats[info.Id] = engine.GetOrCreatePlayer(info.Id, info.Name).Stats.Clone();
            var message = new NetworkMessage { Kind = "snapshot", SessionToken = sessionToken, State = BuildState(steamId), Stats = stats };
            AttachMonsterBodyState(message);
            Send(recipient, message);
        }
        /// <summary>
        /// Same payload as SendState plus the stored acknowledgement, so the client gets the result
        /// and the updated state in one message.
        /// </summary>
        void SendChoiceReply(ulong recipient, UI.ChoiceAckView ack) {
            string steamId = recipient.ToString(CultureInfo.InvariantCulture); Dictionary<string, StatBlock> stats = new Dictionary<string, StatBlock>();
            lock (gate) foreach (GamePlayerInfo info in roster) stats[info.Id] = engine.GetOrCreatePlayer(info.Id, info.Name).Stats.Clone();
            var message = new NetworkMessage { Kind = "choice_result", SessionToken = sessionToken, ChoiceAck = ack, State = BuildState(steamId), Stats = stats };
            AttachMonsterBodyState(message);
            Send(recipient, message);
        }
        /// <summary>
        /// The generation is sent every time; the hidden actor is sent only while control is active
        /// and is 0 otherwise.
        /// </summary>
        void AttachMonsterBodyState(NetworkMessage message) {
            if (monsterServer == null) return;
            MonsterControlSnapshot snapshot = monsterServer.Snapshot;
            message.MonsterBodyGeneration = snapshot.Generation;
            message.MonsterHiddenBodyActorId = snapshot.Active ? snapshot.HiddenBodyActorId : 0;
        }

        // Bounded only for network idempotence; player progression itself is never discarded.
        void RememberRequest(string key) {
            // A key already present returns early, so requestOrder never holds duplicates. Beyond
            // 2048 keys the oldest is removed from the request set and from the stored replies.
            if (!recentRequests.Add(key)) return;
            requestOrder.Enqueue(key);
            while (requestOrder.Count > 2048) {
                string old = requestOrder.Dequeue();
                recentRequests.Remove(old);
                choiceReplies.Remove(old);
            }
        }
        static bool ValidChoiceRequest(NetworkMessage message) {
            // Request ids of up to 80 characters and choice ids of up to 256, with option index 0
            // or 1.
            return message != null && !string.IsNullOrEmpty(message.RequestId) && message.RequestId.Length <= 80 && !string.IsNullOrEmpty(message.ChoiceId) && message.ChoiceId.Length <= 256 && message.OptionIndex >= 0 && message.OptionIndex <= 1;
        }
        /// <summary>
        /// The optional message is capped at 512 characters.
        /// </summary>
        static bool ValidChoiceReply(UI.ChoiceAckView ack) { return ack != null && !string.IsNullOrEmpty(ack.RequestId) && ack.RequestId.Length <= 80 && !string.IsNullOrEmpty(ack.ChoiceId) && ack.ChoiceId.Length <= 256 && (ack.Message == null || ack.Message.Length <= 512); }
        static UI.ChoiceAckView ChoiceReply(NetworkMessage message, bool accepted, string detail) { return new UI.ChoiceAckView { RequestId = message.RequestId, ChoiceId = message.ChoiceId, Accepted = accepted, Message = detail }; }
        void ClearActiveChoice() { activeChoiceRequestId = ""; activeChoiceId = ""; activeChoiceSessionToken = ""; }
        void FinishActiveChoice(bool accepted, string detail) {
            // A failure result is recorded only when a choice was in flight; otherwise there is no
            // request id to report against.
            if (!string.IsNullOrEmpty(activeChoiceRequestId)) lastChoiceAck = new UI.ChoiceAckView { RequestId = activeChoiceRequestId, ChoiceId = activeChoiceId, Accepted = accepted, Message = detail };
            ClearActiveChoice();
        }

        public UI.UiState GetState() {
            // The host always builds live state from its own engine.
            if (game.IsHost) return BuildState(game.LocalPlayerId);
            // A stopped host must not leave a phantom session visible forever.
            if ((DateTime.UtcNow - lastSnapshot).TotalSeconds > 10) return new UI.UiState { LocalPlayerId = game.LocalPlayerId, IsConnected = false,
                Status = string.IsNullOrEmpty(game.LocalPlayerId) ? "Rejoins une partie pour afficher ta progression." : "En attente du mod Power-Ups de l'hôte…" };
            // Choice-related fields require both the host's permission and the local game's
            // ability to show rewards, so a client away from the train sees no choice even if the
            // host offers one. The result shown is the client's own lastChoiceAck.
            return new UI.UiState { IsConnected = clientState.IsConnected, IsInShop = clientState.IsInShop && game.IsInShop,
                CanChooseRewards = clientState.CanChooseRewards && game.CanPresentRewards, CurrentChoice = (clientState.CanChooseRewards && game.CanPresentRewards) ? clientState.CurrentChoice : null,
                TrainDepartureBlocked = clientState.TrainDepartureBlocked && clientState.CanChooseRewards && game.CanPresentRewards, PlayersAwaitingCells = (clientState.CanChooseRewards && game.CanPresentRewards) ? clientState.PlayersAwaitingCells : new List<string>(),
                LocalPlayerId = clientState.LocalPlayerId, Status = clientState.Status, Money = clientState.Money, Revision = clientState.Revision, Players = clientState.Players, Potions = clientState.Potions, ChoiceAck = lastChoiceAck };
        }

        UI.UiState BuildState(string localId) {
            // Choices are offered only outside survival, when the game can show rewards and the
            // engine has released them. The acknowledgement goes only into the host player's own
            // view.
            UI.UiState state = new UI.UiState { IsConnected = !string.IsNullOrEmpty(localId), IsInShop = game.IsInShop,
                CanChooseRewards = !SurvivalActive && game.CanPresentRewards && engine.RewardsReleased, LocalPlayerId = localId ?? "",
                Money = game.Money, Revision = revision, Status = status,
                ChoiceAck = localId == game.LocalPlayerId ? lastChoiceAck : null };
            // Computed before taking the lock; PlayersAwaitingCells takes gate itself. Departure
            // is blocked while anyone is listed.
            if (state.CanChooseRewards) { state.PlayersAwaitingCells = PlayersAwaitingCells(); state.TrainDepartureBlocked = state.PlayersAwaitingCells.Count > 0; }
            lock (gate) {
                foreach (GamePlayerInfo info in roster) {
                    PlayerProgress player = engine.GetOrCreatePlayer(info.Id, info.Name);
                    UI.PlayerRow row = new UI.PlayerRow { Id = info.Id, Name = info.Name, Alive = info.Alive, Level = player.Level, XpInLevel = player.XpInLevel, XpToNextLevel = player.XpRequired };
                    // Item capacity gets a weapon suffix on its displayed value.
                    foreach (Stat stat in StatRules.All) row.Stats.Add(new UI.StatRow { Name = StatRules.Label(stat), Value = StatRules.Format(stat, player.Stats.Get(stat)) + (stat == Stat.ItemCapacity ? " + arme" : "") });
                    // Undefined rarity values are skipped, so the six-slot index stays in range.
                    foreach (PowerUpOffer applied in player.AppliedPowerUps) if (applied != null && Enum.IsDefined(typeof(Rarity), applied.Rarity)) row.RarityCounts[(int)applied.Rarity]++;
                    state.Players.Add(row);
                }
                // An unknown local id gets no choice and no potions.
                PlayerProgress local = engine.FindPlayer(localId); if (local != null) {
                    bool readyBeforeSnapshot = local.ReadyChoices.Count > 0;
                    // GetNextChoice is asked only when choices are allowed. If the player had no
                    // ready choice before and one comes back, state is marked dirty so the next
                    // save records it.
                    ChoiceSet choice = state.CanChooseRewards ? engine.GetNextChoice(localId) : null;
                    if (choice != null) {
                        state.CurrentChoice = new UI.RewardChoiceView { Id = choice.Id, IsGift = !string.IsNullOrEmpty(choice.GiftId), IsShame = choice.IsShame };
                        foreach (PowerUpOffer offer in choice.Options) state.CurrentChoice.Options.Add(new UI.RewardOptionView { RarityIndex = (int)offer.Rarity, RarityText = PowerUpCatalog.RarityLabel(offer.Rarity),
                            MalusTitle = PowerUpCatalog.MalusLabel(offer.MalusTier), BonusText = StatRules.Label(offer.BonusStat) + " " + StatRules.FormatDelta(offer.BonusStat, offer.BonusAmount), MalusText = StatRules.Label(offer.MalusStat) + " " + StatRules.FormatDelta(offer.MalusStat, offer.MalusAmount),
                            BonusName = StatRules.Label(offer.BonusStat), BonusValue = StatRules.FormatDelta(offer.BonusStat, offer.BonusAmount), MalusName = StatRules.Label(offer.MalusStat), MalusValue = StatRules.FormatDelta(offer.MalusStat, offer.MalusAmount),
                            BonusSuppressed = offer.BonusAmount == 0, MalusSuppressed = offer.MalusAmount == 0 });
                        if (!readyBeforeSnapshot) dirty = true;
                    }
                    // Buying requires: no survival, an owned and writable store, being in the
                    // shop, alive, enough money, no purchase waiting for this save, and a count
                    // below 100000. Drinking only needs a potion and being alive.
                    foreach (PotionDefinition potion in PotionCatalog.All) { int count = PotionCount(localId, potion.Xp); state.Potions.Add(new UI.PotionView { Xp = potion.Xp, Price = potion.Price, Count = count,
                        CanBuy = !SurvivalActive && ownsProgress && !blockedSaveKeys.Contains(saveKey) && state.IsInShop && IsAlive(localId) && state.Money >= potion.Price && !HasPendingPurchase(saveKey, localId) && count < 100000,
                        CanDrink = !SurvivalActive && count > 0 && IsAlive(localId) }); }
                }
            }
            return state;
        }

        void Command(NetworkMessage message) {
            // Each command gets a fresh request id. The host runs it directly; a client sends it
            // and shows an error status only when the send fails.
            message.RequestId = Guid.NewGuid().ToString("N"); message.SessionToken = game.IsHost ? sessionToken : clientSessionToken;
            if (game.IsHost) Execute(game.LocalPlayerId, message);
            else if (!Send(HostSteamId(), message)) status = "Impossible de joindre l'hôte.";
        }
        public void ChoosePowerUp(string choiceId, int optionIndex) { SubmitPowerUpChoice(Guid.NewGuid().ToString("N"), choiceId, optionIndex); }
        public void SubmitPowerUpChoice(string requestId, string choiceId, int optionIndex) {
            NetworkMessage message = new NetworkMessage { Kind = "choose", RequestId = requestId, ChoiceId = choiceId, OptionIndex = optionIndex, SessionToken = game.IsHost ? sessionToken : clientSessionToken };
            // The active choice is recorded before validation so that even an invalid choice
            // yields a failure result the UI can match.
            activeChoiceRequestId = requestId; activeChoiceId = choiceId; activeChoiceSessionToken = message.SessionToken; lastChoiceAck = null;
            if (!ValidChoiceRequest(message)) { FinishActiveChoice(false, "Choix invalide. Réessaie la cellule affichée."); return; }
            // On the host the choice runs at once and its result is stored locally.
            if (game.IsHost) { lastChoiceAck = ExecuteChoice(game.LocalPlayerId, message); ClearActiveChoice(); }
            else if (string.IsNullOrEmpty(clientSessionToken) || (DateTime.UtcNow - lastSnapshot).TotalSeconds > 10 || !Send(HostSteamId(), message)) FinishActiveChoice(false, "Impossible de joindre l’hôte. Réessaie ton choix.");
        }
        public void BuyPotion(int xp) { Command(new NetworkMessage { Kind = "buy", PotionXp = xp }); }
        public void DrinkPotion(int xp) { Command(new NetworkMessage { Kind = "drink", PotionXp = xp }); }
        public void SetInputCaptured(bool captured) { game.SetInputCaptured(captured); }

        UI.ChoiceAckView ExecuteChoice(string actor, NetworkMessage message) {
            // Every refusal returns a result with a reason instead of failing silently, because
            // the reply is stored and replayed for retries of the same request id.
            if (SurvivalActive) return ChoiceReply(message, false, "Les Cellules de Stats reprendront après le mode Survie.");
            if (!game.IsHost || !ownsProgress) return ChoiceReply(message, false, "La progression est en cours de synchronisation. Réessaie ton choix.");
            if (message.SessionToken != sessionToken) return ChoiceReply(message, false, "La session a changé. Réessaie après synchronisation.");
            if (!IsPresent(actor)) return ChoiceReply(message, false, "Le joueur n’est pas encore revenu dans le train.");
            if (!game.CanPresentRewards || !engine.RewardsReleased) return ChoiceReply(message, false, "Les cellules seront disponibles après le retour de toute l’équipe dans le train.");
            lock (gate) {
                // False means the choice id or option no longer matches what the engine offers.
                if (!engine.ChoosePowerUp(actor, message.ChoiceId, message.OptionIndex)) return ChoiceReply(message, false, "Ce choix n’est plus disponible. Utilise les cellules affichées.");
                // After a change, stats are reapplied at once and the next Update sends a
                // snapshot.
                dirty = true; revision++; game.ApplyAllStats(); nextNetwork = DateTime.MinValue;
                return ChoiceReply(message, true, "Cellule de Stats appliquée.");
            }
        }

        void Execute(string actor, NetworkMessage message) {
            if (SurvivalActive) return;
            // The same checks as for network commands; they also protect host-local commands sent
            // through Command.
            if (!game.IsHost || !ownsProgress || message.SessionToken != sessionToken || !IsPresent(actor)) return;
            lock (gate) {
                if (message.Kind == "choose") {
                    UI.ChoiceAckView reply = ExecuteChoice(actor, message);
                    // Only the local player's result is stored here. Remote players get theirs
                    // through the reply path.
                    if (actor == game.LocalPlayerId) lastChoiceAck = reply;
                    return;
                }
                if (message.Kind == "buy") {
                    PotionDefinition potion = PotionCatalog.Find(message.PotionXp);
                    // Refused without a reply when the potion is unknown, the save is blocked, the
                    // buyer is dead or out of the shop, the stock is at 100000, or a purchase for
                    // this player is already waiting.
                    if (potion == null || blockedSaveKeys.Contains(saveKey) || !IsAlive(actor) || !game.IsInShop || PotionCount(actor, potion.Xp) >= 100000 || HasPendingPurchase(saveKey, actor)) return;
                    // The native atomic purchase may legitimately finish after a save switch. Its
                    // stores must be captured now and credited under their original key, never the new one.
                    string originalKey = saveKey; ProgressionEngine originalEngine = engine; var originalPotions = potions;
                    string operationId = Guid.NewGuid().ToString("N"), purchaseKey = PurchaseKey(originalKey, actor);
                    purchasesPending[purchaseKey] = operationId;
                    // The payment result is queued to run during Update. A result for a replaced
                    // operation is ignored. A refusal only sets a status. A payment becomes a
                    // detached credit and is written at once by ProcessDetachedCredits after the
                    // lock is released.
                    Action<bool> complete = paid => pending.Enqueue(() => { lock (gate) {
                        string currentOperation;
                        if (!purchasesPending.TryGetValue(purchaseKey, out currentOperation) || currentOperation != operationId) return;
                        purchasesPending.Remove(purchaseKey);
                        if (!paid) { status = "Achat refusé : vérifie la station et la monnaie disponible."; return; }
                        // Even if the save switched while the native transaction was pending, retain an
                        // independent engine/ledger. Switching away must not discard unrelated progress.
                        detachedCredits[operationId] = new DetachedCredit { OperationId = operationId, SaveKey = originalKey, Actor = actor, Xp = potion.Xp, Engine = originalEngine, Potions = originalPotions };
                    } ProcessDetachedCredits(); });
                    try {
                        game.TrySpend(actor, potion.Price, complete);
                    } catch (Exception ex) {
                        // If starting the payment throws, the reservation is removed only if it is
                        // still this operation's.
                        string currentOperation; if (purchasesPending.TryGetValue(purchaseKey, out currentOperation) && currentOperation == operationId) purchasesPending.Remove(purchaseKey);
                        log("Achat Power-Ups interrompu : " + ex.Message);
                    }
                    return;
                }
                if (message.Kind == "drink") {
                    if (!IsAlive(actor) || PotionCount(actor, message.PotionXp) <= 0) return;
                    // The XP is granted before the stock is decremented; if it is refused, the potion remains unused.
                    if (!engine.GrantPotionXp(actor, message.PotionXp)) return;
                    // The inventory exists here because PotionCount above returned a positive
                    // count from it.
                    Dictionary<int, int> inventory = potions[actor];
                    inventory[message.PotionXp]--;
                    dirty = true; revision++;
                }
            }
        }

        /// <summary>
        /// Missing players, missing inventories and missing potion types all count as zero.
        /// </summary>
        int PotionCount(string id, int xp) {
            Dictionary<int, int> inventory;
            int count;
            return potions.TryGetValue(id, out inventory) && inventory != null && inventory.TryGetValue(xp, out count) ? count : 0;
        }

        /// <summary>
        /// The newline separator keeps different save and actor pairs from forming the same key.
        /// </summary>
        static string PurchaseKey(string key, string actor) { return key + "\n" + actor; }
        bool HasPendingPurchase(string key, string actor) {
            // A purchase counts as waiting from payment request until its credit is written, so
            // one player cannot pay twice before the first potion lands.
            if (purchasesPending.ContainsKey(PurchaseKey(key, actor))) return true;
            foreach (DetachedCredit credit in detachedCredits.Values) if (credit.SaveKey == key && credit.Actor == actor) return true;
            return false;
        }
        static void CreditPotion(Dictionary<string, Dictionary<int, int>> target, string actor, int xp) {
            Dictionary<int, int> inventory;
            // Creates the player's inventory when missing and refuses to go beyond 100000 or to
            // build on a negative count, throwing instead.
            if (!target.TryGetValue(actor, out inventory)) target[actor] = inventory = new Dictionary<int, int>();
            int count; if (!inventory.TryGetValue(xp, out count)) count = 0;
            if (count < 0 || count >= 100000) throw new InvalidDataException("Nombre de potions hors limites.");
            inventory[xp] = count + 1;
        }

        /// <summary>
        /// Credits are written in order and each one is removed only after it succeeds. A failed
        /// credit is logged and retried 5 seconds later, so a paid potion is not dropped.
        /// </summary>
        void ProcessDetachedCredits() {
            lock (gate) {
                nextCreditRetry = DateTime.UtcNow.AddSeconds(5);
                foreach (DetachedCredit credit in new List<DetachedCredit>(detachedCredits.Values)) {
                    try {
                        // A credit for the save in memory goes into the live ledger, unless that
                        // save is blocked, in which case it waits.
                        if (credit.SaveKey == saveKey && ownsProgress) {
                            if (blockedSaveKeys.Contains(saveKey)) continue;
                            CreditPotion(potions, credit.Actor, credit.Xp);
                            dirty = true; revision++;
                        } else {
                            // A credit for another save is applied to that save's file on disk,
                            // read and validated like a normal load.
                            string path = SavePath(credit.SaveKey); SavedProgress stored;
                            if (File.Exists(path)) {
                                try { stored = ReadSavedProgress(path); }
                                catch (Exception ex) {
                                    // An unreadable file is first copied to an archive. If
                                    // archiving fails the credit waits; if it succeeds, the engine
                                    // and ledger captured at purchase time are used as the base.
                                    if (!ArchiveUnreadableSave(credit.SaveKey, path, ex)) continue;
                                    // Preserve the purchase: restore the independent snapshot before
                                    // crediting its original inventory rather than the replacement save.
                                    stored = new SavedProgress { Progress = credit.Engine.GetSnapshot(), Potions = ValidatePotions(credit.Potions) };
                                }
                            } else stored = new SavedProgress { Progress = credit.Engine.GetSnapshot(), Potions = ValidatePotions(credit.Potions) };
                            CreditPotion(stored.Potions, credit.Actor, credit.Xp);
                            WriteProgress(path, stored);
                            // Mirror only an already committed credit; never invent progress in RAM.
                            if (!ReferenceEquals(stored.Potions, credit.Potions)) { try { CreditPotion(credit.Potions, credit.Actor, credit.Xp); } catch { } }
                        }
                        detachedCredits.Remove(credit.OperationId);
                    } catch (Exception ex) { log("Potion payée en attente d'enregistrement : " + ex.Message); }
                }
            }
        }

        public StatBlock GetStats(string id) { lock (gate) {
            // The host answers from its engine; an unknown player gets an empty block. Every
            // result is a clone, so callers cannot change stored stats.
            if (game.IsHost) { PlayerProgress player = engine.FindPlayer(id); return player == null ? new StatBlock() : player.Stats.Clone(); }
            // Clients answer from the last accepted snapshot; a null or unknown id gets an empty
            // block.
            StatBlock remote; return id != null && remoteStats.TryGetValue(id, out remote) ? remote.Clone() : new StatBlock();
        } }

        public void OnHit(string monsterKey, int masterId, string attackerId) {
            // World callbacks are queued through QueueWorldEvent, so they run during Update and
            // are dropped if the save or survival epoch changed in the meantime.
            QueueWorldEvent(() => { lock (gate) { engine.RecordHit(monsterKey, attackerId, true); dirty = true; } });
        }
        public void OnMonsterDeath(string monsterKey, int masterId, string killerId) {
            QueueWorldEvent(() => { lock (gate) { engine.AwardKill(monsterKey, masterId, null, killerId); dirty = true; revision++; } });
        }
        public void OnPlayerDeath(string playerId) { QueueWorldEvent(() => { lock (gate) { engine.MarkPlayerDied(playerId); dirty = true; revision++; } }); }
        public void OnExpeditionBegin(string id, int skulls, int coins, bool special) {
            QueueWorldEvent(() => { lock (gate) {
                pendingTrainTransitionId = ""; restoredExpeditionAwaitingRoom = false;
                // A decoded save can already declare its active expedition. If the first level-load
                // callback then arrives, preserve that declared budget instead of rejecting it.
                if (engine.ActiveExpedition != null && engine.ActiveExpedition.Id != id) engine.ResumeExpedition(id, skulls, coins, special);
                else engine.BeginExpedition(id, skulls, coins, special);
                dirty = true; revision++;
            } });
        }
        public void OnItemReturned(string expeditionId, string playerId) {
            QueueWorldEvent(() => { lock (gate) {
                // Returning an item gives 1 XP only during the matching expedition and only to a
                // player not marked dead in it.
                if (engine.ActiveExpedition == null || engine.ActiveExpedition.Id != expeditionId || engine.ActiveExpedition.DeadPlayers.Contains(playerId)) return;
                engine.AddXp(playerId, 1, RewardSource.ItemReturn);
                dirty = true; revision++;
            } });
        }
        public void OnExpeditionEnd(string id, string[] alive, bool succeeded) {
            // Record the portal decision inside the game's own ordered event, including bonus extraction.
            string[] capturedAlive = alive == null ? new string[0] : (string[])alive.Clone();
            // The completion is saved right away instead of waiting for the save timer.
            QueueWorldEvent(() => { lock (gate) { engine.CompleteExpedition(id, capturedAlive, succeeded); dirty = true; revision++; } Save(); });
        }
        public void OnTrainReturnReady(string transitionId) {
            // Empty ids and ids longer than 256 characters are ignored.
            if (string.IsNullOrEmpty(transitionId) || transitionId.Length > 256) return;
            QueueWorldEvent(() => { pendingTrainTransitionId = transitionId; });
        }
        void QueueWorldEvent(Action action) {
            if (SurvivalActive) return;
            // The save key and survival epoch are captured now. The queued action runs only if
            // both are unchanged, survival is not running, and this host still owns the store for
            // that key.
            string context = game.SaveKey; long modeEpoch = survivalEpoch;
            pending.Enqueue(() => {
                if (SurvivalActive || modeEpoch != survivalEpoch || !game.IsHost || !ownsProgress || string.IsNullOrEmpty(context) || context != saveKey) return;
                action();
            });
        }

        ModSettings LoadSettings() {
            string path = Path.Combine(dataRoot, "settings.json");
            if (File.Exists(path)) {
                try {
                    // An empty settings file gives defaults.
                    ModSettings parsed = JsonConvert.DeserializeObject<ModSettings>(File.ReadAllText(path), json) ?? new ModSettings();
                    // The HUD moves once from its old default slot. Preserve a deliberately
                    // chosen non-default value but migrate the old default exactly once.
                    if (parsed.HudLayoutVersion < 1) {
                        // Only the exact old default offset, within 0.01, moves to the new
                        // default. Any other value is kept, and the version is then set to 1 so
                        // this runs once.
                        if (Math.Abs(parsed.XpOffsetY - 155f) < .01f) parsed.XpOffsetY = UI.UiLayout.DefaultXpOffsetY;
                        parsed.HudLayoutVersion = 1;
                        // If the migration cannot be written, it only lasts for this session.
                        try { File.WriteAllText(path, JsonConvert.SerializeObject(parsed, Formatting.Indented), Encoding.UTF8); }
                        catch (Exception ex) { log("Migration des réglages HUD non enregistrée : " + ex.Message); }
                    }
                    return parsed;
                }
                // An unreadable file is left as it is; this start uses the defaults.
                catch (Exception ex) { log("Réglages illisibles : " + ex.Message); return new ModSettings { HudLayoutVersion = 1 }; }
            }
            ModSettings result = new ModSettings { HudLayoutVersion = 1 };
            // A missing file is created with defaults, so the player has a file to edit.
            File.WriteAllText(path, JsonConvert.SerializeObject(result, Formatting.Indented), Encoding.UTF8);
            return result;
        }

        string SavePath(string key) {
            // The file name is the first 24 uppercase hex digits of the SHA-256 of the UTF-8 key,
            // so any save key maps to a fixed, file-safe name.
            using (SHA256 sha = SHA256.Create()) {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").Substring(0, 24);
                return Path.Combine(dataRoot, "progress-" + hash + ".json");
            }
        }

        void SwitchSave(string key) {
            // A survival round tied to another save loses its authority before the store changes.
            if (survival.Active && key != survivalSaveKey) RevokeSurvivalAuthority();
            // The old store is saved first, while saveKey still names it.
            Save();
            lock (gate) {
                // Everything from the old save is replaced, and a new session token makes clients
                // resend any command built for the old store.
                engine = NewEngine(); potions = new Dictionary<string, Dictionary<int, int>>(); saveKey = key; dirty = false; ownsProgress = true; sessionToken = Guid.NewGuid().ToString("N");
                // Request history, replies, choice tracking, train transition, guitar rates and
                // cheat context are all reset. The revision bump and zeroed timers push a snapshot
                // right away.
                recentRequests.Clear(); requestOrder.Clear(); choiceReplies.Clear(); pendingTrainTransitionId = ""; restoredExpeditionAwaitingRoom = false; lastChoiceAck = null; ClearActiveChoice(); guitarRates.Clear(); ResetCheatContext(); status = ""; revision++; nextNetwork = DateTime.MinValue; nextSave = DateTime.MinValue;
                string path = SavePath(key);
                // A new store is marked dirty so it is persisted and sent.
                if (!File.Exists(path)) { dirty = true; game.ApplyAllStats(); return; }
                try {
                    SavedProgress stored = ReadSavedProgress(path);
                    ProgressionEngine restored = NewEngine();
                    // The file is restored into a fresh engine and installed only on success, so a
                    // failing restore leaves the empty engine built above.
                    restored.Restore(stored.Progress);
                    engine = restored;
                    potions = stored.Potions;
                    // Stores in the older schema are marked dirty so the next save rewrites them
                    // in the current form.
                    dirty = stored.NeedsMigration;
                    restoredExpeditionAwaitingRoom = engine.ActiveExpedition != null;
                    // A successful read unblocks a key that an earlier failed archive had blocked.
                    blockedSaveKeys.Remove(key);
                    log("Progression Power-Ups chargée.");
                } catch (Exception ex) {
                    // Archive an unreadable file first, present a fresh store, and only stop writes
                    // if archiving fails.
                    bool archived = ArchiveUnreadableSave(key, path, ex);
                    // Either way an empty store is kept in memory; only a failed archive blocks
                    // writing, so the unreadable file is not replaced.
                    status = archived
                        ? "Sauvegarde Power-Ups illisible archivée ; nouvelle progression disponible."
                        : "Sauvegarde Power-Ups illisible : écriture bloquée pour préserver le fichier.";
                }
                game.ApplyAllStats();
            }
        }

        /// <summary>
        /// Progress files over 64 MiB are refused before they are read.
        /// </summary>
        const long maxProgressBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Returns a new dictionary with ordinal keys. Any bad entry throws, so the whole load or
        /// credit fails instead of losing part of an inventory. A null source gives an empty
        /// ledger.
        /// </summary>
        static Dictionary<string, Dictionary<int, int>> ValidatePotions(Dictionary<string, Dictionary<int, int>> source) {
            var result = new Dictionary<string, Dictionary<int, int>>(StringComparer.Ordinal);
            if (source == null) return result;
            if (source.Count > 4096) throw new InvalidDataException("Trop d'inventaires de potions.");
            foreach (KeyValuePair<string, Dictionary<int, int>> pair in source) {
                if (string.IsNullOrEmpty(pair.Key) || pair.Key.Length > 256 || pair.Value == null || pair.Value.Count > PotionCatalog.All.Length) throw new InvalidDataException("Inventaire de potions invalide.");
                var counts = new Dictionary<int, int>();
                foreach (KeyValuePair<int, int> potion in pair.Value) {
                    if (PotionCatalog.Find(potion.Key) == null || potion.Value < 0 || potion.Value > 100000) throw new InvalidDataException("Type ou quantité de potion invalide.");
                    counts.Add(potion.Key, potion.Value);
                }
                result.Add(pair.Key, counts);
            }
            return result;
        }

        SavedProgress ReadSavedProgress(string path) {
            // The size check runs before the file is read into memory.
            if (new FileInfo(path).Length > maxProgressBytes) throw new InvalidDataException("Sauvegarde Power-Ups trop volumineuse.");
            JObject document = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(path), json);
            JObject progressJson = document is null ? null : document["Progress"] as JObject;
            if (!(progressJson is null)) {
                // Files without a schema number are treated as schema 1 before typed
                // deserialization.
                if (progressJson["SchemaVersion"] is null) progressJson["SchemaVersion"] = 1;
            }
            SavedProgress value = document is null ? null : document.ToObject<SavedProgress>(JsonSerializer.Create(json));
            // Only container version 1 with a progress section is accepted; anything else counts
            // as unreadable.
            if (value is null || value.Version != 1 || value.Progress is null) throw new InvalidDataException("Version de sauvegarde inconnue.");
            value.NeedsMigration = value.Progress.SchemaVersion == 1;
            value.Potions = ValidatePotions(value.Potions);
            // The snapshot is restored into a throwaway engine and read back, so the caller gets
            // the engine's normalized form and a bad snapshot throws here, before anything is
            // installed.
            ProgressionEngine fresh = NewEngine();
            fresh.Restore(value.Progress);
            value.Progress = fresh.GetSnapshot();
            return value;
        }

        // Never destroy unreadable progress while writing a replacement. The copy is unconditional,
        // outside the normal save extension, and uniquely named so a later reload/repeated failure
        // cannot overwrite an earlier archive.
        bool ArchiveUnreadableSave(string key, string path, Exception error) {
            try {
                // The archive name adds a UTC time and a random id after the original name, with
                // no overwrite, so repeated failures keep every earlier copy.
                string archive = path + ".unreadable-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".json";
                File.Copy(path, archive, false);
                // A successful copy unblocks the key, so a fresh store may be written over the
                // original path.
                blockedSaveKeys.Remove(key);
                log("Sauvegarde Power-Ups illisible copiée dans une archive distincte : " + Path.GetFileName(archive) + " (" + error.Message + ").");
                return true;
            } catch (Exception archiveError) {
                // If the copy fails the key is blocked, and Save and credits leave the unreadable
                // file untouched.
                blockedSaveKeys.Add(key);
                log("Écriture Power-Ups bloquée pour préserver la sauvegarde illisible : " + archiveError.Message);
                return false;
            }
        }

        void WriteProgress(string path, SavedProgress value) {
            string temp = path + ".tmp";
            // The full JSON is written to a temporary file first, so a crash during writing leaves
            // the previous save whole.
            File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented, json), Encoding.UTF8);
            // An existing save is replaced in one step, keeping the previous version as .bak; a
            // first save simply moves the temporary file into place.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
        }

        void Save() {
            // Nothing is written without an owned store, a clean state, or for a blocked key.
            if (!ownsProgress || string.IsNullOrEmpty(saveKey) || !dirty || blockedSaveKeys.Contains(saveKey)) return;
            lock (gate) {
                SavedProgress value = new SavedProgress { Progress = engine.GetSnapshot(), Potions = potions };
                WriteProgress(SavePath(saveKey), value);
                // dirty is cleared only after the write succeeds, so a failed write is tried again
                // later.
                dirty = false;
            }
        }

        public void Dispose() {
            if (disposed) return;
            // Pending credits and the final save run first; failures are logged so teardown still
            // happens.
            try { ProcessDetachedCredits(); Save(); } catch (Exception ex) { log("Enregistrement final Power-Ups impossible : " + ex.Message); }
            finally {
                try {
                    // Each nested finally makes the later teardown steps run even if an earlier
                    // Dispose throws. Input suppression is always lifted, and disposed is set
                    // last, after the transport is closed.
                    try { DisposeSurvival(); if (monsterClient != null) monsterClient.Dispose(); }
                    finally {
                        try { if (monsterServer != null) monsterServer.Dispose(); }
                        finally { game.SetMonsterInputSuppressed(false); monsterPeerBody.Dispose(); monsterPreview.Dispose(); MonsterHudVisibility.Dispose(); ui.Dispose(); }
                    }
                }
                finally { InventoryHudAlignment.Dispose(); HudLayout.Dispose(); transport.Dispose(); disposed = true; }
            }
        }

        static List<MimesisPowerUps.Core.PropHuntObjectDefinition> BuildPropCatalog() {
            var result = new List<MimesisPowerUps.Core.PropHuntObjectDefinition>();
            var seen = new HashSet<int>();
            var props = PropHuntVisualCatalog.Build();
            // The catalog must hold at most 512 entries. Any null, invalid, unnamed or repeated
            // item id fails the whole build.
            if (props == null || props.Count > 512) throw new InvalidOperationException("Les apparences d'objets sont indisponibles.");
            for (int i = 0; i < props.Count; i++) {
                var row = props[i];
                if (row == null) throw new InvalidOperationException("Une apparence d'objet est invalide.");
                var definition = new MimesisPowerUps.Core.PropHuntObjectDefinition { ItemId = row.ItemId, Name = row.Name, SizeX = row.SizeX, SizeY = row.SizeY, SizeZ = row.SizeZ };
                if (!definition.IsValid() || string.IsNullOrWhiteSpace(definition.Name) || !seen.Add(definition.ItemId)) throw new InvalidOperationException("Une apparence d'objet est invalide.");
                result.Add(definition);
            }
            // Fewer than two looks makes the round impossible to start, and ConfirmSurvivalStart
            // shows this message.
            if (result.Count < 2) throw new InvalidOperationException("Au moins deux apparences d'objets sont nécessaires pour lancer Prop Hunt.");
            return result;
        }

        void RequestPropChange() {
            if (disposed) return;
            UI.SurvivalView view = GetSurvivalView();
            // Only a living prop in a running round, with no cooldown and a round id, may ask for
            // a change.
            if (view == null || !view.PropHunt || view.Stage != UI.SurvivalStage.Playing || !view.IsProp || view.LocalPlayerId != game.LocalPlayerId || view.ChangePropCooldownSeconds > 0 || string.IsNullOrEmpty(view.RoundId)) return;
            if (game.IsHost) {
                // The host changes its own prop directly after the same checks used for remote
                // requests, and sends the next survival snapshot at once.
                if (CanChangeProp(game.LocalPlayerId, view.RoundId)) {
                    survivalWorld.ChangeProp(game.LocalPlayerId, view.RoundId);
                    survivalNextSend = DateTime.MinValue;
                }
                return;
            }
            ulong host = HostSteamId();
            // A client sends only with a fresh host snapshot (10 seconds) and a fresh survival
            // snapshot (3 seconds).
            if (host == 0 || string.IsNullOrEmpty(clientSessionToken) || (DateTime.UtcNow - lastSnapshot).TotalSeconds > 10 || (DateTime.UtcNow - survivalRemoteAt).TotalSeconds > 3) return;
            // The sequence stops at long.MaxValue instead of wrapping, since the host accepts only
            // increasing numbers.
            if (propOutboundSequence == long.MaxValue) return;
            Send(host, new NetworkMessage { Kind = "survival_prop_change", SessionToken = clientSessionToken, PropRoundId = view.RoundId, Sequence = ++propOutboundSequence });
        }
        bool CanChangeProp(string id, string round) {
            if (!game.IsHost || survivalWorld == null || !survival.Active || survival.Phase != SurvivalPhase.Playing || string.IsNullOrEmpty(round) || round != survival.Token || !IsPresent(id)) return false;
            SurvivalMember member = survival.Find(id);
            if (member == null || member.IsHunter || !member.Alive || !member.Connected || survivalWorld.ChangePropCooldownSeconds(id) > 0) return false;
            SurvivalNativeSnapshot snapshot = survivalWorld.Snapshot;
            if (!snapshot.Active || snapshot.Returning || snapshot.Token != round) return false;
            foreach (SurvivalNativePlayer row in snapshot.Players) if (row.PlayerId == id) return row.Alive && row.ActorId > 0 && row.PropItemId > 0 && ValidPropMetadata(row.PropItemId, row.PropName, row.PropSizeX, row.PropSizeY, row.PropSizeZ);
            return false;
        }
        void ReceivePropChange(ulong sender, NetworkMessage message, int length) {
            // Only the current session and round are accepted, with a positive sequence and no
            // other command fields set.
            if (!game.IsHost || !IsAllowedPeer(sender) || length > 2048 || length < 1 || message.Protocol != 7 ||
                string.IsNullOrEmpty(message.SessionToken) || message.SessionToken != sessionToken || string.IsNullOrEmpty(message.PropRoundId) ||
                message.PropRoundId != survival.Token || message.Sequence <= 0 || !EmptyPropCommand(message)) return;
            string scope = sessionToken + ":" + survival.Token;
            // Sequence and timing history resets whenever the session or round changes, so
            // numbering restarts at 1 for each round.
            if (scope != propRequestScope) { propRequestScope = scope; propRequestSequences.Clear(); propRequestNextAt.Clear(); }
            long last;
            // Each sender's sequence must strictly increase. It is recorded before the throttle
            // check, so a throttled request still uses up its number.
            if (propRequestSequences.TryGetValue(sender, out last) && message.Sequence <= last) return;
            propRequestSequences[sender] = message.Sequence;
            string id = sender.ToString(CultureInfo.InvariantCulture);
            DateTime now = DateTime.UtcNow;
            DateTime nextAllowed;
            // At most one change every 250 ms per sender, and the timer starts only after a change
            // is accepted.
            if (propRequestNextAt.TryGetValue(sender, out nextAllowed) && now < nextAllowed) return;
            if (!CanChangeProp(id, message.PropRoundId)) return;
            propRequestNextAt[sender] = now.AddMilliseconds(250);
            modPeers[sender] = now;
            survivalWorld.ChangeProp(id, message.PropRoundId);
            survivalNextSend = DateTime.MinValue;
        }
        // A prop action is intentionally command-only. Every world/history field must be absent so
        // a trusted authenticated peer cannot replay full snapshots, guitar music, or progression commands.
        static bool EmptyPropCommand(NetworkMessage message) {
            // Every other field must be empty or zero.
            return message.State == null && message.Stats == null && message.Survival == null && message.Guitar == null && message.ChoiceAck == null &&
                string.IsNullOrEmpty(message.GuitarOwner) && string.IsNullOrEmpty(message.RequestId) && string.IsNullOrEmpty(message.ChoiceId) &&
                message.PotionXp == 0 && message.OptionIndex == 0 && message.MonsterHiddenBodyActorId == 0 && message.MonsterBodyGeneration == 0;
        }
        static bool ValidPropMetadata(int item, string name, float x, float y, float z) {
            // Metadata needs a positive item id, a name of up to 512 characters, and three sizes
            // within the hitbox limits.
            return item > 0 && !string.IsNullOrWhiteSpace(name) && name.Length <= 512 && PropDimension(x) && PropDimension(y) && PropDimension(z);
        }
        /// <summary>
        /// NaN fails both comparisons and infinity fails the upper bound, but both are rejected
        /// explicitly first.
        /// </summary>
        static bool PropDimension(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= PropHuntHitboxes.MinimumSize && value <= PropHuntHitboxes.MaximumSize; }
        /// <summary>
        /// Also resets the client's outbound counter, so the next request starts from 1.
        /// </summary>
        void ResetPropRequestSequences() { propRequestSequences.Clear(); propRequestNextAt.Clear(); propRequestScope = ""; propOutboundSequence = 0; }

        bool SurvivalActive {
            get {
                // A client treats survival as running only while its last survival snapshot is at
                // least Loading and less than 3 seconds old. A silent host ends the suspension of
                // progression.
                if (!game.IsHost) return survivalRemote.Stage >= UI.SurvivalStage.Loading && (DateTime.UtcNow - survivalRemoteAt).TotalSeconds <= 3;
                return survival.Active;
            }
        }

        /// <summary>
        /// Seconds from the monotonic stopwatch, unaffected by changes to the system clock.
        /// </summary>
        static double MatchTime() { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }
        void InitializeSurvival(Harmony harmony) {
            try {
                // If the native world cannot be built, survivalWorld stays null and the reason is
                // kept as the notice shown in the menu.
                survivalWorld = new SurvivalNativeWorld(harmony);
            }
            catch (Exception ex) { survivalNotice = "Prop Hunt indisponible : " + ex.Message; log(survivalNotice); }
        }
        bool CanSetupSurvival(bool test = false) {
            // Setup needs cheat rights, no running round, a world that is not active, a ready
            // train and responsive mods everywhere. Test mode needs the host alone; normal rounds
            // need 2 to 18 players.
            return CanUseCheats && !survival.Active && survivalWorld != null && !survivalWorld.Snapshot.Active && game.CanPresentRewards &&
                (test ? roster.Count == 1 : roster.Count >= 2 && roster.Count <= 18) &&
                MonsterPeersReady() && CanDepartTrain();
        }

        MonsterControlSnapshot LocalMonsterSnapshot() {
            return game.IsHost && monsterServer != null ? monsterServer.Snapshot : new MonsterControlSnapshot();
        }
        void SubmitLocalMonsterInput(MonsterControlInput input) {
            if (!SurvivalActive && game.IsHost && monsterServer != null) monsterServer.SubmitInput(input);
        }

        public List<UI.SurvivalMapView> GetSurvivalMaps() {
            var result = new List<UI.SurvivalMapView>();
            if (!CanUseCheats || survivalWorld == null) return result;
            foreach (SurvivalNativeMap map in survivalWorld.GetMaps()) result.Add(new UI.SurvivalMapView { Id = MapKey(map.DungeonMasterId, map.MapId), Name = map.Name });
            return result;
        }
        /// <summary>
        /// Map keys have the form "dungeon:map" in invariant digits, and the menu and confirmation
        /// both compare keys in this form.
        /// </summary>
        static string MapKey(int dungeon, int map) { return dungeon.ToString(CultureInfo.InvariantCulture) + ":" + map.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Sorted ids joined by commas. The draft and the confirmation compare this key, so any
        /// join or leave forces a new setup.
        /// </summary>
        string RosterKey() { var ids = new List<string>(); foreach (GamePlayerInfo info in roster) ids.Add(info.Id); ids.Sort(StringComparer.Ordinal); return string.Join(",", ids.ToArray()); }
        List<SurvivalMember> SurvivalRoster() { var result = new List<SurvivalMember>(); foreach (GamePlayerInfo info in roster) result.Add(new SurvivalMember { Id = info.Id, Name = info.Name }); return result; }
        void ClearSurvivalDraft() { survivalConfirming = false; survivalConfirmation = ""; survivalDraftMap = ""; survivalDraftRoster = ""; survivalDraftTeams.Clear(); survivalDraftHunters.Clear(); }

        public void ConfigureSurvival(string mapId, bool randomRoles, List<string> hunterPlayerIds) { ConfigureSurvivalCore(mapId, randomRoles, hunterPlayerIds, false); }
        // A deliberate one-player path records a distinct draft. It is never accepted from the
        // normal multiplayer destination because CanSetupSurvival(false) independently requires two+
        // players.
        public void ConfigureSurvivalTest(string mapId) { ConfigureSurvivalCore(mapId, false, new List<string>(), true); }
        void ConfigureSurvivalCore(string mapId, bool randomRoles, List<string> hunters, bool test) {
            // The hunter list is copied before the draft is cleared, so clearing cannot empty a
            // list the caller passed back.
            List<string> chosen = new List<string>(hunters ?? new List<string>());
            ClearSurvivalDraft();
            survivalDraftTest = false;
            if (!CanSetupSurvival(test)) { survivalNotice = test ? "Le test solo exige que l'hôte soit seul dans le train prêt." : "Attends le retour de l'équipe et ses choix de Cellules. Tous les joueurs doivent avoir la version 0.10.0."; return; }
            bool available = false;
            foreach (UI.SurvivalMapView candidate in GetSurvivalMaps()) if (candidate.Id == mapId && candidate.Available) available = true;
            if (!available) { survivalNotice = "Choisis une grande carte disponible."; return; }
            try {
                // PrepareTeams here only checks that teams can be formed; its result is discarded,
                // and an error message becomes the notice.
                survival.PrepareTeams(SurvivalRoster(), randomRoles, chosen, test);
            } catch (Exception ex) { survivalNotice = ex.Message; return; }
            survivalDraftTest = test;
            survivalRandomRoles = randomRoles; survivalDraftHunters = chosen;
            // The draft is stored only after every check passes, and the wire revision bump makes
            // clients refresh their setup view.
            survivalDraftMap = mapId; survivalDraftRoster = RosterKey(); survivalNotice = ""; survivalWireRevision++;
        }
        public void RequestSurvivalConfirmation() {
            if (!CanSetupSurvival(survivalDraftTest) || string.IsNullOrEmpty(survivalDraftMap) || survivalDraftRoster != RosterKey()) return;
            // Teams are formed again here, so random roles are rolled once for the summary that is
            // confirmed.
            survivalDraftTeams = survival.PrepareTeams(SurvivalRoster(), survivalRandomRoles, survivalDraftHunters, survivalDraftTest);
            // A new confirmation token per summary means a start request for an earlier summary no
            // longer matches.
            survivalConfirmation = Guid.NewGuid().ToString("N");
            survivalConfirming = true; survivalWireRevision++;
        }
        public void CancelSurvivalSetup() { if (!survival.Active) { ClearSurvivalDraft(); survivalDraftTest = false; survivalNotice = ""; survivalWireRevision++; } }
        public void ConfirmSurvivalStart(string token) {
            // Start needs the token of the summary shown and an unchanged roster, so players see
            // the teams that actually play.
            if (!CanSetupSurvival(survivalDraftTest) || !survivalConfirming || string.IsNullOrEmpty(token) || token != survivalConfirmation || RosterKey() != survivalDraftRoster) { survivalNotice = "La configuration a changé. Vérifie à nouveau le récapitulatif."; return; }
            SurvivalNativeMap selected = null;
            foreach (SurvivalNativeMap candidate in survivalWorld.GetMaps()) if (MapKey(candidate.DungeonMasterId, candidate.MapId) == survivalDraftMap) selected = candidate;
            if (selected == null) { survivalNotice = "Carte indisponible."; return; }
            string round = Guid.NewGuid().ToString("N");
            // The prop catalog is set up before the engine round begins; any failure stops here
            // with the message as the notice.
            try { survivalWorld.ConfigurePropCatalog(BuildPropCatalog()); survival.BeginPrepared(selected.DungeonMasterId, selected.MapId, survivalDraftTeams, survivalDraftTest, round, MatchTime()); }
            catch (Exception ex) { survivalNotice = ex.Message; return; }
            ResetPropRequestSequences();
            // The epoch bump drops progression events queued before the round, and the round
            // remembers its save so a switch revokes it.
            survivalEpoch++; survivalSaveKey = saveKey; survivalStartedAt = DateTime.UtcNow; survivalConfirming = false; survivalConfirmation = "";
            if (monsterServer != null) monsterServer.Stop();
            var survivors = new List<string>(); var hunterIds = new List<string>();
            foreach (SurvivalMember member in survival.Members) if (member.IsHunter) hunterIds.Add(member.Id); else survivors.Add(member.Id);
            survivalWorld.ConfigureTeams(survivors, hunterIds);
            // Test mode uses a separate world entry. If the world did not start, the round is
            // cancelled with the world's status.
            if (survival.TestMode) survivalWorld.BeginTest(saveKey, selected.DungeonMasterId, selected.MapId, round);
            else survivalWorld.Begin(saveKey, selected.DungeonMasterId, selected.MapId, round);
            SurvivalNativeSnapshot started = survivalWorld.Snapshot;
            if (!started.Active) survival.Cancel(started.Status);
            survivalNextSend = DateTime.MinValue;
        }
        /// <summary>
        /// Host only: the engine moves to Returning and the world starts the return. UpdateSurvival
        /// resets both once the world is no longer active.
        /// </summary>
        public void ReturnFromSurvival() { if (!game.IsHost || !survival.Active) return; survival.Returning(); if (survivalWorld != null) survivalWorld.ReturnToTrain(); survivalNextSend = DateTime.MinValue; }

        void UpdateSurvival() {
            if (survivalWorld != null) survivalWorld.Update();
            // The round loses authority as soon as this instance stops being host or either save
            // key leaves the round's save.
            if (survival.Active && (!game.IsHost || game.SaveKey != survivalSaveKey || saveKey != survivalSaveKey)) RevokeSurvivalAuthority();
            if (!game.IsHost || !survival.Active) return;
            SurvivalNativeSnapshot snapshot = survivalWorld.Snapshot;
            // If the world drops its temporary map before the round is returning or finished, the
            // round is cancelled instead of waiting.
            if (!snapshot.Active && survival.Phase != SurvivalPhase.Returning && survival.Phase != SurvivalPhase.Finished) {
                // A new level can replace the temporary zone. Never wait forever for a native confirmation.
                survival.Cancel(string.IsNullOrEmpty(snapshot.Status) ? "La carte temporaire n'est plus disponible." : snapshot.Status);
            }
            // Once the map is ready, players are placed and loadouts prepared. The hunter marked
            // with a shotgun gets it; the last such member in the list wins.
            if (snapshot.Ready && survival.Phase == SurvivalPhase.Loading) {
                survivalWorld.PlaceSurvivorsAtEntry(); survivalWorld.PlaceHuntersAtDistantPoints();
                var hunters = new List<string>(); string shotgun = "";
                foreach (SurvivalMember member in survival.Members) { if (member.IsHunter) hunters.Add(member.Id); if (member.HasShotgun) shotgun = member.Id; }
                survivalWorld.PrepareLoadouts(hunters, shotgun);
                survival.WorldReady(survival.Token);
            }
            // Hunter preparation ends when the world reports that loadouts are ready.
            if (survival.Phase == SurvivalPhase.PreparingHunters && snapshot.LoadoutsReady) survival.EquipmentReady(survival.Token, MatchTime());
            if (survival.Phase != SurvivalPhase.Loading) {
                List<string> seen = new List<string>(), alive = new List<string>();
                // After loading, the world's present and alive players feed the engine, which
                // decides eliminations and the end of the round.
                foreach (SurvivalNativePlayer player in snapshot.Players) { seen.Add(player.PlayerId); if (player.Alive) alive.Add(player.PlayerId); }
                survival.Observe(survival.Token, seen, alive, MatchTime());
            }
            survivalWorld.SetPlaying(survival.Phase == SurvivalPhase.Playing);
            if (survival.Phase == SurvivalPhase.Loading || survival.Phase == SurvivalPhase.PreparingHunters) {
                // Loading and hunter preparation are cancelled after 120 seconds from the start.
                if ((DateTime.UtcNow - survivalStartedAt).TotalSeconds > 120) survival.Cancel("La préparation de la manche a pris trop de temps.");
            }
            if (survival.TestMode && survival.Phase == SurvivalPhase.Playing && GameAdapter.UiKeyDown(KeyCode.F10)) ReturnFromSurvival();
            if (!snapshot.Active && survival.Phase == SurvivalPhase.Returning) {
                // When the world finishes returning, the round is reset, the epoch bumped, and
                // normal stats reapplied.
                survival.Reset(); survivalEpoch++; ClearSurvivalDraft(); survivalDraftTest = false; game.ApplyAllStats();
            }
            if (DateTime.UtcNow >= survivalNextSend) {
                // Every 150 ms each remote roster player gets a view built for them. The
                // increasing wire revision serves as the sequence clients check.
                survivalNextSend = DateTime.UtcNow.AddMilliseconds(150); survivalWireRevision++;
                foreach (GamePlayerInfo info in roster) { ulong player; if (info.Id != game.LocalPlayerId && ulong.TryParse(info.Id, out player)) Send(player, new NetworkMessage { Kind = "survival_snapshot", SessionToken = sessionToken, Sequence = survivalWireRevision, Survival = BuildSurvivalView(info.Id) }); }
            }
        }
        UI.SurvivalView BuildSurvivalView(string id) {
            // Each view is built for one player. Configuration is allowed if either a normal or a
            // test round could be set up.
            UI.SurvivalView view = new UI.SurvivalView { IsHost = game.IsHost && id == game.LocalPlayerId, LocalPlayerId = id, CanConfigure = CanSetupSurvival(false) || CanSetupSurvival(true), MapId = survivalDraftMap, RandomRoles = survivalRandomRoles, Notice = survivalNotice, ConfigurationRevision = survivalWireRevision, RoundId = survival.Token, TestMode = survivalDraftTest };
            if (!survival.Active) {
                view.Stage = survivalConfirming ? UI.SurvivalStage.Confirming : UI.SurvivalStage.Configuring; view.ConfirmationToken = survivalConfirmation;
                // Outside a round, the required hunter count comes from the roster size, and 0 is
                // shown for test drafts or rosters outside 2 to 18.
                view.RequiredHunters = survivalDraftTest ? 0
                    : roster.Count >= 2 && roster.Count <= 18 ? SurvivalEngine.HunterCount(roster.Count) : 0;
                // Prepared teams take priority over the host's hunter picks, and hunters are shown
                // with shotguns during setup.
                foreach (GamePlayerInfo info in roster) { SurvivalMember matching = null; foreach (SurvivalMember candidate in survivalDraftTeams) if (candidate.Id == info.Id) matching = candidate; bool hunter = matching != null ? matching.IsHunter : survivalDraftHunters.Contains(info.Id); view.Players.Add(new UI.SurvivalPlayerView { Id = info.Id, Name = info.Name, Alive = info.Alive, IsHunter = hunter, HasShotgun = hunter }); }
                foreach (UI.SurvivalMapView mapView in GetSurvivalMaps()) if (mapView.Id == view.MapId) view.MapName = mapView.Name;
                return view;
            }
            view.PropHunt = true;
            view.CanConfigure = false;
            view.TestMode = survival.TestMode;
            view.CanReturn = view.IsHost;
            view.MapId = MapKey(survival.DungeonId, survival.MapId);
            // Loading and Returning both appear as Loading; any phase after Playing appears as
            // Finished.
            view.Stage = survival.Phase == SurvivalPhase.Loading || survival.Phase == SurvivalPhase.Returning ? UI.SurvivalStage.Loading : survival.Phase == SurvivalPhase.PreparingHunters ? UI.SurvivalStage.PreparingHunters : survival.Phase == SurvivalPhase.Playing ? UI.SurvivalStage.Playing : UI.SurvivalStage.Finished;
            view.Notice = survival.Status; view.ResultText = survival.Status; view.SecondsRemaining = survival.SecondsRemaining(MatchTime());
            if (view.Stage == UI.SurvivalStage.Loading || view.Stage == UI.SurvivalStage.PreparingHunters) {
                SurvivalNativeSnapshot worldSnapshot = survivalWorld.Snapshot;
                // During loading and preparation the world's own status, when set, replaces the
                // round status.
                if (!string.IsNullOrEmpty(worldSnapshot.Status)) view.Notice = worldSnapshot.Status;
            }
            SurvivalMember self = survival.Find(id);
            if (self != null) { view.IsHunter = self.IsHunter; view.HasShotgun = self.HasShotgun; view.IsProp = !self.IsHunter; }
            view.ChangePropCooldownSeconds = survivalWorld.ChangePropCooldownSeconds(id);
            SurvivalNativeSnapshot snapshotNow = survivalWorld.Snapshot;
            foreach (SurvivalMember member in survival.Members) {
                // During a round the required hunter count is the actual number of hunters, which
                // clients check against the player list.
                if (member.IsHunter) view.RequiredHunters++;
                SurvivalNativePlayer native = null;
                foreach (SurvivalNativePlayer row in snapshotNow.Players) if (row.PlayerId == member.Id) { native = row; break; }
                // During Playing a player counts as alive only with a living native row. Before
                // that, a missing row does not count as death.
                view.Players.Add(new UI.SurvivalPlayerView { Id = member.Id, Name = member.Name, IsHunter = member.IsHunter, HasShotgun = member.HasShotgun, Alive = member.Alive && member.Connected && (native == null ? view.Stage != UI.SurvivalStage.Playing : native.Alive), NativeActorId = native == null ? 0 : native.ActorId, PropItemId = native == null ? 0 : native.PropItemId, PropName = native == null ? "" : native.PropName, PropSizeX = native == null ? 0 : native.PropSizeX, PropSizeY = native == null ? 0 : native.PropSizeY, PropSizeZ = native == null ? 0 : native.PropSizeZ });
            }
            view.Minimap = BuildSurvivalMinimap(id);
            return view;
        }
        public UI.SurvivalView GetSurvivalView() {
            if (game.IsHost) return BuildSurvivalView(game.LocalPlayerId);
            // A client with no survival snapshot in the last 3 seconds gets an empty view.
            if ((DateTime.UtcNow - survivalRemoteAt).TotalSeconds > 3) return new UI.SurvivalView { LocalPlayerId = game.LocalPlayerId };
            // A JSON round trip gives the UI a copy, so changes to the view cannot alter the
            // stored snapshot.
            UI.SurvivalView result = JsonConvert.DeserializeObject<UI.SurvivalView>(JsonConvert.SerializeObject(survivalRemote));
            // The countdown is reduced by whole seconds elapsed since receipt. For example, 90
            // seconds received 2.6 seconds ago shows 88. It never goes below zero and is not
            // adjusted in test mode.
            if (result.Stage == UI.SurvivalStage.Playing && !result.TestMode) result.SecondsRemaining = Math.Max(0, result.SecondsRemaining - (int)(DateTime.UtcNow - survivalRemoteAt).TotalSeconds);
            return result;
        }
        UI.SurvivalMinimapView BuildSurvivalMinimap(string viewer) {
            UI.SurvivalMinimapView map = new UI.SurvivalMinimapView();
            if (survivalWorld == null) return map;
            SurvivalNativeSnapshot snapshot = survivalWorld.Snapshot;
            map.MinX = snapshot.MinX; map.MaxX = snapshot.MaxX; map.MinZ = snapshot.MinZ; map.MaxZ = snapshot.MaxZ; map.Failed = snapshot.MapFailed; map.Status = snapshot.MapStatus ?? "";
            if (snapshot.MapReady && snapshot.MapFloors.Count > 0) {
                // The viewer's floor is the one nearest their height; if the viewer has no row,
                // the first floor's height is used.
                float viewerY = snapshot.MapFloors[0].Y;
                foreach (SurvivalNativePlayer row in snapshot.Players) if (row.PlayerId == viewer) { viewerY = row.Y; break; }
                map.FloorIndex = SurvivalMapRaster.NearestFloor(snapshot.MapFloors, viewerY);
                map.FloorCount = snapshot.MapFloors.Count; map.GridWidth = snapshot.GridWidth; map.GridHeight = snapshot.GridHeight; map.FloorY = snapshot.MapFloors[map.FloorIndex].Y; map.Cells = snapshot.MapFloors[map.FloorIndex].Cells; map.Ready = true;
            }
            // Only alive members of the viewer's visible team appear as markers, each placed on
            // the floor nearest its height.
            foreach (SurvivalMember visible in survival.VisibleTeam(viewer)) foreach (SurvivalNativePlayer row in snapshot.Players) if (row.PlayerId == visible.Id && row.Alive) {
                // Outside the captured map, avoid showing impossible coordinates.
                if (map.Ready && (row.X < map.MinX || row.X > map.MaxX || row.Z < map.MinZ || row.Z > map.MaxZ)) continue;
                map.Markers.Add(new UI.SurvivalMapMarker { PlayerId = row.PlayerId, IsHunter = visible.IsHunter, X = row.X, Y = row.Y, Z = row.Z, Yaw = row.Yaw, FloorIndex = map.Ready ? SurvivalMapRaster.NearestFloor(snapshot.MapFloors, row.Y) : 0 });
            }
            return map;
        }
        bool ReceiveSurvivalMessage(ulong sender, NetworkMessage message, int length) {
            // Any survival_ kind is consumed here, even when rejected, so it never reaches the
            // progression handler.
            if (message.Kind == null || !message.Kind.StartsWith("survival_", StringComparison.Ordinal)) return false;
            if (game.IsHost) {
                // The host accepts only prop change requests; other survival kinds from clients
                // are ignored.
                if (message.Kind == "survival_prop_change") ReceivePropChange(sender, message, length);
                return true;
            }
            // A client accepts only host snapshots for its session, of at most 262144 bytes, with
            // a strictly higher sequence, that pass validation. Anything else is dropped without
            // changing state.
            if (message.Kind != "survival_snapshot" || sender != HostSteamId() || string.IsNullOrEmpty(clientSessionToken) || message.SessionToken != clientSessionToken || length > 262144 || message.Sequence <= survivalRemoteRevision || !ValidateSurvivalSnapshot(message)) return true;
            survivalRemoteRevision = message.Sequence; survivalRemote = message.Survival; survivalRemoteAt = DateTime.UtcNow;
            return true;
        }
        /// <summary>
        /// Any map coordinate must be finite and below 10,000,000 in absolute value.
        /// </summary>
        const float mapCoordinateBound = 10000000f;
        bool ValidateSurvivalSnapshot(NetworkMessage message) {
            UI.SurvivalView view = message.Survival;
            // The view must be for this local player, not a host or test view, with a known stage.
            // Bounds: time within the round duration, round id up to 64 characters, at most 18
            // players, a cooldown of 0 to 2, and 0 to 3 hunters.
            if (view == null || view.LocalPlayerId != game.LocalPlayerId || view.IsHost || view.TestMode || !Enum.IsDefined(typeof(UI.SurvivalStage), view.Stage) || message.Protocol != 7 ||
                view.SecondsRemaining < 0 || view.SecondsRemaining > SurvivalEngine.DurationSeconds || view.RoundId == null || view.RoundId.Length > 64 || view.Players == null || view.Players.Count > 18 || view.ChangePropCooldownSeconds < 0 || view.ChangePropCooldownSeconds > 2 ||
                view.RequiredHunters < 0 || view.RequiredHunters > 3) return false;
            bool active = view.Stage >= UI.SurvivalStage.Loading;
            var ids = new HashSet<string>(StringComparer.Ordinal); var actors = new HashSet<int>(); int hunters = 0; UI.SurvivalPlayerView self = null;
            foreach (UI.SurvivalPlayerView player in view.Players) {
                ulong id;
                // Player ids must be canonical non-zero decimal ids, unique, with names and prop
                // names of up to 512 characters. Shotgun status must equal hunter status, and
                // positive native actor ids must not repeat.
                if (player == null || !ulong.TryParse(player.Id, NumberStyles.None, CultureInfo.InvariantCulture, out id) || id == 0 || player.Id != id.ToString(CultureInfo.InvariantCulture) || !ids.Add(player.Id) || player.Name == null || player.Name.Length > 512 || player.HasShotgun != player.IsHunter || player.NativeActorId < 0 || (player.NativeActorId > 0 && !actors.Add(player.NativeActorId) || player.PropName == null || player.PropName.Length > 512)) return false;
                if (player.IsHunter) hunters++;
                // During Playing every living player needs a native actor, and every living prop
                // needs prop metadata.
                if (view.Stage == UI.SurvivalStage.Playing && player.Alive && player.NativeActorId <= 0) return false;
                bool anyProp = player.PropItemId != 0 || player.PropName.Length != 0 || player.PropSizeX != 0 || player.PropSizeY != 0 || player.PropSizeZ != 0;
                // Hunters never carry prop metadata; any prop field that is set requires fully
                // valid metadata.
                if (player.IsHunter && anyProp) return false;
                if (anyProp && !ValidPropMetadata(player.PropItemId, player.PropName, player.PropSizeX, player.PropSizeY, player.PropSizeZ)) return false;
                if (view.Stage == UI.SurvivalStage.Playing && player.Alive && !player.IsHunter && !anyProp) return false;
                if (player.Id == game.LocalPlayerId) self = player;
            }
            if (active) {
                // In an active round the local player must appear, be exactly one of hunter or
                // prop, and match the top-level flags. The hunter count must match both
                // RequiredHunters and the engine's count for that player total.
                if (!view.PropHunt || string.IsNullOrEmpty(view.RoundId) || self == null || view.IsProp == view.IsHunter || self.IsHunter != view.IsHunter || self.HasShotgun != view.HasShotgun || view.RequiredHunters != hunters || view.Players.Count < 2 || hunters != SurvivalEngine.HunterCount(view.Players.Count)) return false;
            }
            // Hunters never have a prop cooldown.
            if (view.IsHunter && view.ChangePropCooldownSeconds != 0) return false;
            if (view.Minimap != null) {
                UI.SurvivalMinimapView map = view.Minimap;
                // A ready map may not also report failure, and the status text may contain no
                // control characters.
                if (map.Walls == null || map.Walls.Count > 2048 || map.Markers == null || map.Markers.Count > 18 || map.Status == null || map.Status.Length > 256 || (map.Ready && map.Failed)) return false;
                foreach (char character in map.Status) if (char.IsControl(character)) return false;
                if (!FiniteMap(map.MinX) || !FiniteMap(map.MaxX) || !FiniteMap(map.MinZ) || !FiniteMap(map.MaxZ)) return false;
                if (!ValidateSurvivalRaster(map)) return false;
                foreach (UI.SurvivalWallSegment wall in map.Walls) if (wall == null || !FiniteMap(wall.X1) || !FiniteMap(wall.X2) || !FiniteMap(wall.Z1) || !FiniteMap(wall.Z2)) return false;
                var markerIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (UI.SurvivalMapMarker marker in map.Markers) {
                    // Markers must belong to listed living players, appear once each, and show
                    // only the viewer's own side. Floor indexes must be valid; when the map is not
                    // ready, only floor 0 is allowed.
                    if (marker == null || !ids.Contains(marker.PlayerId) || !markerIds.Add(marker.PlayerId) || !marker.Alive || marker.IsHunter != view.IsHunter || !FiniteMap(marker.X) || !FiniteMap(marker.Y) || !FiniteMap(marker.Z) || !FiniteMap(marker.Yaw) || marker.FloorIndex < 0 || marker.FloorIndex >= (map.Ready ? map.FloorCount : 1)) return false;
                    if (map.Ready && (marker.X < map.MinX || marker.X > map.MaxX || marker.Z < map.MinZ || marker.Z > map.MaxZ)) return false;
                    UI.SurvivalPlayerView owner = null; foreach (UI.SurvivalPlayerView candidate in view.Players) if (candidate.Id == marker.PlayerId) owner = candidate;
                    // The marker's owner must also be alive in the player list, with the same
                    // role.
                    if (owner == null || !owner.Alive || owner.IsHunter != marker.IsHunter) return false;
                }
            }
            return true;
        }
        static bool ValidateSurvivalRaster(UI.SurvivalMinimapView map) {
            if (map.Cells == null || !FiniteMap(map.FloorY)) return false;
            // A map that is not ready must carry an empty raster with every grid field zero.
            if (!map.Ready) return map.GridWidth == 0 && map.GridHeight == 0 && map.FloorIndex == 0 && map.FloorCount == 0 && map.Cells.Length == 0;
            if (map.GridWidth < 1 || map.GridWidth > SurvivalMapRaster.MaximumDimension || map.GridHeight < 1 || map.GridHeight > SurvivalMapRaster.MaximumDimension || map.FloorCount < 1 || map.FloorCount > SurvivalMapRaster.MaximumFloors || map.FloorIndex < 0 || map.FloorIndex >= map.FloorCount || map.MaxX - map.MinX < .001f || map.MaxZ - map.MinZ < .001f || map.Cells.Length > 2732) return false;
            try {
                // The base64 text must decode and re-encode to exactly the same text, which
                // rejects padding or whitespace variants.
                byte[] bitmap = Convert.FromBase64String(map.Cells);
                int bitCount = map.GridWidth * map.GridHeight;
                // One bit per cell: a 10×10 grid gives 100 bits, so (100 + 7) / 8 = 13 bytes.
                if (bitmap.Length != (bitCount + 7) / 8 || Convert.ToBase64String(bitmap) != map.Cells) return false;
                // Unused high bits of the last byte must be zero. In the 10×10 case 100 % 8 = 4,
                // so the last byte shifted right by 4 must be 0.
                if (bitCount % 8 != 0 && bitmap[bitmap.Length - 1] >> (bitCount % 8) != 0) return false;
                // At least one byte must be non-zero; an all-empty raster is rejected.
                foreach (byte b in bitmap) if (b != 0) return true;
            } catch (FormatException) { return false; }
            return false;
        }

        /// <summary>
        /// Used for every minimap coordinate: NaN, infinity and values beyond the bound all fail.
        /// </summary>
        static bool FiniteMap(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < mapCoordinateBound; }
        void RevokeSurvivalAuthority() {
            // Each authority revocation invalidates deferred operations from the old scene.
            survivalEpoch++; survival.Reset(); survivalSaveKey = ""; ClearSurvivalDraft(); survivalDraftTest = false; ResetPropRequestSequences();
        }
        /// <summary>
        /// Sequence -1 lets the next session's first snapshot through; the empty view ends
        /// client-side survival at once.
        /// </summary>
        void ResetRemoteSurvival() { survivalRemoteRevision = -1; survivalRemote = new UI.SurvivalView(); survivalRemoteAt = DateTime.MinValue; ResetPropRequestSequences(); }
        void DisposeSurvival() {
            try { if (propHuntClient != null) propHuntClient.Dispose(); }
            finally { try { CustomModeHazards.UpdateClient(false); } finally { try { if (survivalWorld != null) survivalWorld.Dispose(); } finally { survival.Reset(); ResetPropRequestSequences(); } } }
        }
    }
}
