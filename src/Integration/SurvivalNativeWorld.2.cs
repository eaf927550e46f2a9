/*
 * Runs a temporary survival round on the host. It swaps the moving train's game session for a
 * clone, sends everyone into one chosen large dungeon map, and uses Harmony prefixes to block that
 * room's native spawning, completion, saving and reports. While the round runs it allows only
 * hunter‑versus‑survivor combat and keeps players inside. Afterwards it puts back the original
 * session, the train settings and each player's inventory and stats. Update, called under the gate
 * lock, polls every 200 ms and sends one step at a time to the game's command executors through
 * QueueOn, so the chain runs ResolveTrain, CaptureTrain, InstallTemporarySession, DepartTrain,
 * then PollArena until ReturnToTrain, BeginArenaReturn, RestoreForTrain, FinishReturnIfReady and
 * FinishIdle. The static patch methods reach the shared state through the static current instance
 * and take the same lock.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Bifrost.Cooked;
using Bifrost.Core;
using DunGen;
using DunGen.Generation;
using HarmonyLib;
using MimesisPowerUps.Survival;
using ReluProtocol.Enum;
using ReluServerBase.Threading;
using UnityEngine;
using UtilGame;

namespace MimesisPowerUps.Integration {
    public sealed partial class SurvivalNativeWorld : IDisposable {
        /// <summary>
        /// The most recently constructed instance, which every static prefix reads. The constructor
        /// assigns it before the one-time patch check, so a later instance takes over as the target
        /// of hooks that are already installed.
        /// </summary>
        private static SurvivalNativeWorld current;
        /// <summary>
        /// Marks arena rooms without keeping them alive. IsSurvivalRoom checks membership, and
        /// nothing here removes entries, so a room stays marked for as long as it exists.
        /// </summary>
        private static readonly ConditionalWeakTable<DungeonRoom, object> survivalRooms = new ConditionalWeakTable<DungeonRoom, object>();
        /// <summary>
        /// A 0/1 flag that the constructor sets with Interlocked so the patches go in once per
        /// process. It is reset to 0 if patching throws, so a later construction can try again.
        /// </summary>
        private static int installed;
        /// <summary>
        /// Counts nested calls on the current thread only. DepartTrain raises it around
        /// OnRequestStartGame so that BeforePlayerAction lets CanAction checks on that thread
        /// through while the train's other actions are refused.
        /// </summary>
        [ThreadStatic] private static int authorizedDeparture;
        /// <summary>
        /// The single lock for all mutable instance state. Queued commands, timer callbacks, public
        /// methods and the static prefixes all take it, so they never see half-updated sets.
        /// </summary>
        private readonly object gate = new object();
        private readonly System.Random random = new System.Random();
        private bool huntersPlaceRequested;
        private bool loadoutsRequested;
        /// <summary>
        /// The five sets below are keyed by the decimal SteamID string from Id. survivors and
        /// hunters come from ConfigureTeams. participants is rebuilt from the players actually
        /// aboard. disconnected follows unregister and register events. eliminated only grows until
        /// FinishIdle.
        /// </summary>
        private readonly HashSet<string> survivors = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> hunters = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> participants = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> disconnected = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> eliminated = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps SteamID to the player's host flag, as last seen. RestoreForTrain adds these entries
        /// back into the original session.
        /// </summary>
        private readonly Dictionary<ulong, bool> connectedPlayers = new Dictionary<ulong, bool>();
        /// <summary>
        /// Maps SteamID to UID, refreshed by ReadPlayers. Only entries whose SteamID is still in
        /// connectedPlayers are written back to the session.
        /// </summary>
        private readonly Dictionary<ulong, long> knownPlayerUids = new Dictionary<ulong, long>();
        private readonly HashSet<VMonster> permitted = new HashSet<VMonster>();
        private readonly Dictionary<string, VMonster> pawns = new Dictionary<string, VMonster>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> pawnTypes = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// One equipment controller per player id, made once in PrepareLoadoutsNow, updated each
        /// ready poll and retired on return or finish.
        /// </summary>
        private readonly Dictionary<string, SurvivalHunterEquipment> loadouts = new Dictionary<string, SurvivalHunterEquipment>(StringComparer.Ordinal);
        /// <summary>
        /// Empty means no carrier has been chosen. PrepareLoadouts only accepts a carrier who is in
        /// hunters.
        /// </summary>
        private string shotgunCarrierId = "";
        /// <summary>
        /// Backups taken when the train departs. restoredPlayers makes sure each one is applied at
        /// most once after the return.
        /// </summary>
        private readonly Dictionary<string, PlayerBackup> playersBefore = new Dictionary<string, PlayerBackup>(StringComparer.Ordinal);
        private readonly HashSet<string> restoredPlayers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Mutated in place under the lock and replaced whole at Begin and FinishIdle. Outside
        /// callers get a deep copy through Snapshot, never this object.
        /// </summary>
        private SurvivalNativeSnapshot view = new SurvivalNativeSnapshot();
        /// <summary>
        /// Named train fields read before departure. They are written back onto the returned
        /// waiting room, both when it is found and when it rolls its dice.
        /// </summary>
        private readonly Dictionary<string, object> trainSettings = new Dictionary<string, object>();
        private string saveKey = "";
        private string hostId = "";
        /// <summary>
        /// Actions to run against the arena, capped at 32 by RunOnRoomExecutor. PollArena runs at
        /// most one per ready poll, in FIFO order.
        /// </summary>
        private readonly Queue<Action<DungeonRoom>> roomCommands = new Queue<Action<DungeonRoom>>();

        private VWorld world;
        private VRoomManager manager;
        private VWaitingRoom train;
        private DungeonRoom arena;
        /// <summary>
        /// originalSession is the manager's live session before departure. temporarySession is the
        /// clone installed in its place. originalDrain is a deep copy of the train's room drain,
        /// applied to both.
        /// </summary>
        private GameSessionInfo originalSession;
        private GameSessionInfo temporarySession;
        private RoomDrainInfo originalDrain;
        /// <summary>
        /// Incremented at Begin and FinishIdle. Commands and timer callbacks compare it with the
        /// value they captured and do nothing if it has changed.
        /// </summary>
        private long generation;
        /// <summary>
        /// Together these allow one outstanding command at a time. queuedTicket is non-zero while a
        /// command waits, and Update gives up on it after 5 seconds by clearing it, so the late
        /// command then fails its own ticket check.
        /// </summary>
        private long nextTicket;
        private long queuedTicket;
        private DateTime queuedAt;
        private DateTime startedAt;
        private DateTime nextPoll;
        private DateTime waitingRequestedAt;
        /// <summary>
        /// Time of the last stop request for the arena. FinishReturnIfReady repeats the request if
        /// the room still exists 5 seconds later.
        /// </summary>
        private DateTime arenaStopAt;
        private bool disposed;
        /// <summary>
        /// Return phase flags. transitionSent means the game accepted the departure. returnSent
        /// means restore has begun. returnPacketSent means the arena stop was requested.
        /// sessionRestored means the original session is back in the manager.
        /// </summary>
        private bool transitionSent;
        private bool returnSent;
        private bool returnPacketSent;
        private bool sessionRestored;
        private bool placeRequested;
        /// <summary>
        /// When set, BeforePosition checks participants' position changes in the arena. Placement
        /// and SetPlaying(true) set it, and it is cleared only on return or finish.
        /// </summary>
        private bool confine;
        private bool playing;
        /// <summary>
        /// True only while PlaceSurvivorsNow or PlaceHuntersNow runs, so BeforePosition accepts
        /// indoor moves during placement before play starts.
        /// </summary>
        private bool placing;
        /// <summary>
        /// Set once the context check fails, so the abandon-and-retry setup in Update happens a
        /// single time before RestoreDetachedContext is queued.
        /// </summary>
        private bool detachedRestore;
        /// <summary>
        /// The manager's event timer and the id of the event that ScheduleCleanupPump registers. It
        /// keeps Update running after Dispose, and ReleaseCleanupTimer removes it.
        /// </summary>
        private EventTimer cleanupTimer;
        private int cleanupTimerId;
        private bool cleanupScheduled;
        private string spawnNotice = "";
        /// <summary>
        /// Path results cached per entry candidate, then per target. The cache lives across polls
        /// so an entry search that is cut off by its per-call budget picks up where it stopped. It
        /// is cleared when a search ends.
        /// </summary>
        private readonly Dictionary<Vector3, Dictionary<Vector3, ReachableSpawn>> spawnRoutes = new Dictionary<Vector3, Dictionary<Vector3, ReachableSpawn>>();
        private DateTime nextSpawnSearch = DateTime.MinValue;

        /// <summary>
        /// Volatile because SuppressNormalRunResults reads it without taking the lock, from save
        /// and report prefixes.
        /// </summary>
        private volatile bool suppressResults;

        public static bool IsAuthorizedDeparture => authorizedDeparture > 0;

        /// <summary>
        /// Distance is the length of the all-indoor path from the entry to Point, or -1 when no
        /// such path exists.
        /// </summary>
        private sealed class ReachableSpawn {
            public Vector3 Point;
            public float Distance;
        }

        /// <summary>
        /// Snapshot of one player's harm block, undying cheat flag, inventory layout and mutable
        /// stats, taken at departure and put back after the return.
        /// </summary>
        private sealed class PlayerBackup {
            private readonly Dictionary<int, ItemElement> items;
            private readonly Dictionary<MutableStatType, long> stats;
            private readonly bool dedicated;
            private readonly bool unlocked;
            private readonly bool harmBlocked;
            private readonly bool cheatUndying;
            private readonly int currentSlot;

            /// <summary>
            /// Items are cloned through CloneItems, so arena changes to the live inventory do not
            /// reach the backup. StatManager is read by reflection, and a missing one records
            /// undying as false.
            /// </summary>
            public PlayerBackup(VPlayer player) {
                harmBlocked = player.HarmBlocked;
                StatManager statManager = GameAdapter.Read(player.StatControlUnit, "StatManager") as StatManager;
                cheatUndying = statManager != null && statManager.CheatUndying;
                InventoryController inventory = player.InventoryControlUnit;
                items = CloneItems(inventory.GetAllItemElements());
                dedicated = inventory.HasDedicatedSlots;
                unlocked = inventory.IsEquipSlotUnlocked;
                currentSlot = inventory.GetCurrentInvenSlotIndex();
                stats = new Dictionary<MutableStatType, long>(player.StatControlUnit.GetAllMutableStatValues());
            }

            /// <summary>
            /// Order is harm flag, then inventory, then stats. A refused inventory clone or a
            /// missing StatManager throws. Callers here run inside QueueOn, whose catch turns that
            /// into a status message. Items are cloned again so the backup itself stays unchanged.
            /// </summary>
            public void Restore(VPlayer player) {
                player.SetHarmBlocked(harmBlocked);
                if (!player.InventoryControlUnit.CloneInven(CloneItems(items), dedicated, unlocked, currentSlot)) throw new InvalidOperationException("Restauration d'inventaire incomplète.");
                StatManager statManager = GameAdapter.Read(player.StatControlUnit, "StatManager") as StatManager;
                if (statManager == null) throw new InvalidOperationException("Statistiques natives indisponibles.");
                statManager.CheatUndying = cheatUndying;
                foreach (KeyValuePair<MutableStatType, long> stat in stats) statManager.SetMutableStat(stat.Key, stat.Value, null, null);
            }
        }

        /// <summary>
        /// Each construction becomes current. Only the first one that wins the Interlocked exchange
        /// installs the patches. The rest return early and rely on the hooks already in place.
        /// </summary>
        public SurvivalNativeWorld(Harmony harmony) {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            current = this;
            if (Interlocked.CompareExchange(ref installed, 1, 0) != 0) return;
            try {
                Hook(harmony, typeof(DungeonRoom), "Initialize", nameof(BeforeDungeonInitialize));
                Hook(harmony, typeof(DungeonRoom), "ManageSpawnData", nameof(BeforeArenaRoutine));
                Hook(harmony, typeof(DungeonRoom), "SpawnEntireGroup", nameof(BeforeArenaRoutine));
                Hook(harmony, typeof(DungeonRoom), "SpawnSpecialMonsterFromSpawnedActorDatas", nameof(BeforeArenaRoutine));
                Hook(harmony, typeof(IVroom), "ExecuteCreatureSpawn", nameof(BeforeCreatureSpawn));
                Hook(harmony, typeof(IVroom), "SpawnMonster", nameof(BeforeMonsterSpawn));
                Hook(harmony, typeof(IVroom), "CreateMonster", nameof(BeforeMonsterFactory));
                Hook(harmony, typeof(IVroom), "CreateSummon", nameof(BeforeSummonFactory));
                Hook(harmony, typeof(IVroom), "AddActor", nameof(BeforeActorAdd));
                Hook(harmony, typeof(IVroom), "ScheduleBargeInKill", nameof(BeforeCreatureSpawn));
                Hook(harmony, typeof(DungeonRoom), "CheckComplete", nameof(BeforeComplete));
                Hook(harmony, typeof(DungeonRoom), "SetDungeonState", nameof(BeforeDungeonState));
                Hook(harmony, typeof(VWaitingRoom), "RollDiceDungeon", nameof(BeforeReturnedTrainRoll));
                Hook(harmony, typeof(VRoomManager), "OnUnregistPlayer", nameof(BeforeUnregisterPlayer));
                // Player registration needs a prefix that can refuse non-participants and a
                // postfix that records successful joins, so it is patched directly instead of
                // through Hook.
                harmony.Patch(AccessTools.Method(typeof(VRoomManager), "OnRegistPlayer"), prefix: new HarmonyMethod(typeof(SurvivalNativeWorld), nameof(BeforeRegisterPlayer)),
                    postfix: new HarmonyMethod(typeof(SurvivalNativeWorld), nameof(AfterRegisterPlayer)));
                Hook(harmony, typeof(VActor), "SetPosition", nameof(BeforePosition));
                Hook(harmony, typeof(VCreature), "CanAction", nameof(BeforePlayerAction));
                Hook(harmony, typeof(StatManager), "ApplyDamage", nameof(BeforeDamage));
                Hook(harmony, typeof(StatManager), "OnDamaged", nameof(BeforeDamage));
                // Every instance overload of IsValidTarget that takes exactly two parameters gets
                // the same prefix, whatever its parameter types.
                foreach (MethodInfo method in typeof(VActor).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                    if (method.Name == "IsValidTarget" && method.GetParameters().Length == 2) harmony.Patch(method, prefix: new HarmonyMethod(typeof(SurvivalNativeWorld), nameof(BeforeCombatTarget)));
                }
                Hook(harmony, typeof(MaintenanceRoom), "SaveGameData", nameof(BeforeSave));
                Hook(harmony, typeof(VWorld), "SendGameEventLogs", nameof(BeforeReports));
                SurvivalHunterEquipment.Install(harmony);
            } catch {
                Interlocked.Exchange(ref installed, 0);
                throw;
            }
        }

        /// <summary>
        /// Finds the method by name with AccessTools and adds one of this class's static methods as
        /// a prefix.
        /// </summary>
        private static void Hook(Harmony harmony, Type type, string method, string prefix) {
            harmony.Patch(AccessTools.Method(type, method), prefix: new HarmonyMethod(typeof(SurvivalNativeWorld), prefix));
        }

        /// <summary>
        /// True only while a round has suppressResults set and the game's current world is the same
        /// VWorld the round started in. After a world change this reads false even if the flag is
        /// stale.
        /// </summary>
        public static bool SuppressNormalRunResults {
            get {
                SurvivalNativeWorld value = current;
                return value != null && value.suppressResults && NativeWorld() == value.world;
            }
        }

        /// <summary>
        /// True only for DungeonRoom instances that MarkArena has recorded. Every other room type
        /// returns false.
        /// </summary>
        public static bool IsSurvivalRoom(IVroom room) {
            object marker;
            return room is DungeonRoom dungeon && survivalRooms.TryGetValue(dungeon, out marker);
        }

        /// <summary>
        /// Builds a field-by-field deep copy under the lock, so callers can read lists and entry
        /// points without racing the executor threads that mutate view.
        /// </summary>
        public SurvivalNativeSnapshot Snapshot {
            get {
                lock (gate) {
                    SurvivalNativeSnapshot value = new SurvivalNativeSnapshot {
                        Token = view.Token, Status = view.Status, Active = view.Active, Entering = view.Entering, Ready = view.Ready, Returning = view.Returning, TestMode = view.TestMode, LoadoutsReady = view.LoadoutsReady, RoomId = view.RoomId,
                        DungeonMasterId = view.DungeonMasterId, MapId = view.MapId, Entry = view.Entry == null ? null : view.Entry.Copy(),
                        MinX = view.MinX, MaxX = view.MaxX, MinZ = view.MinZ, MaxZ = view.MaxZ, MapPlanIsApproximate = view.MapPlanIsApproximate
                    };
                    foreach (SurvivalNativeWall wall in view.Walls) value.Walls.Add(new SurvivalNativeWall { X1 = wall.X1, Z1 = wall.Z1, X2 = wall.X2, Z2 = wall.Z2 });
                    foreach (SurvivalPoint point in view.MonsterPoints) value.MonsterPoints.Add(point.Copy());
                    foreach (SurvivalNativePlayer item in view.Players) value.Players.Add(new SurvivalNativePlayer { PlayerId = item.PlayerId, Name = item.Name, ActorId = item.ActorId, Alive = item.Alive, Health = item.Health, MaxHealth = item.MaxHealth, X = item.X, Y = item.Y, Z = item.Z });
                    foreach (SurvivalNativePawn pawn in view.Pawns) value.Pawns.Add(new SurvivalNativePawn { PlayerId = pawn.PlayerId, ActorId = pawn.ActorId, MasterId = pawn.MasterId, Alive = pawn.Alive });
                    foreach (SurvivalNativeHunter hunter in view.Hunters) value.Hunters.Add(new SurvivalNativeHunter { PlayerId = hunter.PlayerId, ActorId = hunter.ActorId, Ready = hunter.Ready, ShotgunCarrier = hunter.ShotgunCarrier, Alive = hunter.Alive, Health = hunter.Health, MaxHealth = hunter.MaxHealth });
                    return value;
                }
            }
        }

        /// <summary>
        /// Lists active dungeons whose map name ends in "_LV5", one entry per valid map id.
        /// Duplicates of the same name and id pair are dropped. For example
        /// "STRING_MAP_NAME_A_X_LV5" with map 3 yields the display name "X · 3".
        /// </summary>
        public List<SurvivalNativeMap> GetMaps() {
            var result = new List<SurvivalNativeMap>();
            ExcelDataManager data = Data();
            if (data == null || data.DungeonInfoDict == null) return result;
            var seen = new HashSet<string>();
            foreach (KeyValuePair<int, DungeonMasterInfo> pair in data.DungeonInfoDict) {
                DungeonMasterInfo master = pair.Value;
                if (master == null || !master.IsActive) continue;
                string mapName = master.mapName ?? "";
                if (!mapName.EndsWith("_LV5", StringComparison.Ordinal)) continue;
                foreach (int mapId in master.MapIDs) {
                    MapMasterInfo map = data.GetMapInfo(mapId);
                    if (map == null) continue;
                    string key = master.mapName + ":" + mapId.ToString(CultureInfo.InvariantCulture);
                    if (!seen.Add(key)) continue;
                    SurvivalNativeMap entry = new SurvivalNativeMap { DungeonMasterId = pair.Key, MapId = mapId, Width = map.SizeX, Depth = map.SizeY,
                        Name = FriendlyMap(master.mapName) + " · " + mapId.ToString(CultureInfo.InvariantCulture) };
                    result.Add(entry);
                }
            }
            // Sorted by display name, ignoring case, under the current culture.
            result.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));
            return result;
        }

        public void Begin(string expectedSaveKey, int dungeonMasterId, int mapId, string token) { BeginInternal(expectedSaveKey, dungeonMasterId, mapId, token, false); }
        public void BeginTest(string expectedSaveKey, int dungeonMasterId, int mapId, string token) { BeginInternal(expectedSaveKey, dungeonMasterId, mapId, token, true); }

        /// <summary>
        /// Refuses silently when disposed or already active. Otherwise it sets a status explaining
        /// why it stopped, or starts a new generation and queues ResolveTrain on the manager's
        /// executor.
        /// </summary>
        private void BeginInternal(string expectedSaveKey, int dungeonMasterId, int mapId, string token, bool testMode) {
            lock (gate) {
                if (disposed || view.Active) return;
                GameAdapter adapter = GameAdapter.Instance;
                // Requires host, reward presentation, a token, the same save key the caller
                // expected, and the tram waiting scene as the current main scene.
                if (adapter == null || !adapter.IsHost || !adapter.CanPresentRewards || string.IsNullOrEmpty(token) || adapter.SaveKey != expectedSaveKey || !(Hub.Main is InTramWaitingScene)) { view.Status = "Le mode se lance depuis le train en marche, une fois tout le monde revenu."; return; }
                bool map = false;
                // The pair must match one of GetMaps' current entries, so inactive or non-"_LV5"
                // dungeons are rejected.
                foreach (SurvivalNativeMap candidate in GetMaps()) if (candidate.DungeonMasterId == dungeonMasterId && candidate.MapId == mapId) map = true;
                if (!map) { view.Status = "Cette grande carte native n'est pas disponible."; return; }
                world = NativeWorld();
                if (world == null || !world.Running) { view.Status = "Partie indisponible."; return; }
                manager = world.VRoomManager;
                saveKey = expectedSaveKey;
                hostId = adapter.LocalPlayerId;
                // Bumping generation makes any command left over from an earlier round a no-op.
                generation++;
                // Set before the session swap, so saves and event reports are blocked from here
                // until FinishIdle clears it.
                suppressResults = true;
                view = new SurvivalNativeSnapshot { Active = true, Entering = true, TestMode = testMode, Token = token, DungeonMasterId = dungeonMasterId, MapId = mapId, Status = testMode ? "Préparation du test solo…" : "Préparation de la carte…" };
                // Test mode discards the configured teams and makes the host the only hunter.
                if (testMode) { survivors.Clear(); hunters.Clear(); hunters.Add(hostId); }
                // A provisional list only. CaptureTrain rebuilds participants from the players
                // actually in the train.
                participants.Clear();
                foreach (string id in survivors) participants.Add(id);
                foreach (string id in hunters) participants.Add(id);
                startedAt = DateTime.UtcNow;
                nextPoll = DateTime.MinValue;
                QueueOn(ManagerExecutor(), ResolveTrain);
            }
        }

        /// <summary>
        /// Empty ids are skipped. An id in both lists stays a survivor only. Calling this mid-round
        /// changes the sets that the damage, targeting and placement checks read straight away.
        /// </summary>
        public void ConfigureTeams(IEnumerable<string> survivorIds, IEnumerable<string> monsterIds) {
            lock (gate) {
                survivors.Clear(); hunters.Clear();
                if (survivorIds != null) foreach (string id in survivorIds) if (!string.IsNullOrEmpty(id)) survivors.Add(id);
                if (monsterIds != null) foreach (string id in monsterIds) if (!string.IsNullOrEmpty(id) && !survivors.Contains(id)) hunters.Add(id);
            }
        }

        /// <summary>
        /// Only sets a flag. PollArena places the survivors on its next ready poll.
        /// </summary>
        public void PlaceSurvivorsAtEntry() { lock (gate) { placeRequested = true; } }

        public void PlaceHuntersAtDistantPoints() { lock (gate) { huntersPlaceRequested = true; } }

        /// <summary>
        /// Ignored unless a round is active and not returning, and loadouts are neither pending nor
        /// ready. The given ids must equal the hunter set exactly and include the carrier, or it
        /// throws. A null list counts as empty, which always fails the carrier check.
        /// </summary>
        public void PrepareLoadouts(IEnumerable<string> hunterIds, string shotgunCarrier) {
            lock (gate) {
                if (!view.Active || view.Returning || loadoutsRequested || view.LoadoutsReady) return;
                HashSet<string> requested = new HashSet<string>(hunterIds ?? new string[0], StringComparer.Ordinal);
                if (!requested.SetEquals(hunters) || !hunters.Contains(shotgunCarrier)) throw new InvalidOperationException("Le porteur du fusil doit appartenir aux chasseurs de cette manche.");
                shotgunCarrierId = shotgunCarrier;
                loadoutsRequested = true;
                nextPoll = DateTime.MinValue;
            }
        }
        /// <summary>
        /// Play turns on only when the map is ready, loadouts are ready and no return is under way.
        /// Turning it on also confines players. Turning it off leaves confine as it was.
        /// </summary>
        public void SetPlaying(bool enabled) { lock (gate) { playing = enabled && view.Ready && view.LoadoutsReady && !view.Returning; if (playing) confine = true; nextPoll = DateTime.MinValue; } }
        /// <summary>
        /// Queues a room command that calls CreatePawnOnRoomExecutor. That method throws, so the
        /// command ends in QueueOn's catch when PollArena runs it.
        /// </summary>
        public void SpawnAuthorizedMonster(string playerId, int masterId) { RunOnRoomExecutor(room => CreatePawnOnRoomExecutor(playerId, masterId)); }

        /// <summary>
        /// Only flags the return. The next Update sends the arena poll, whose view.Returning check
        /// starts BeginArenaReturn.
        /// </summary>
        public void ReturnToTrain() { lock (gate) { if (!view.Active) return; view.Returning = true; view.Ready = false; view.Status = "Retour au train…"; nextPoll = DateTime.MinValue; } }

        /// <summary>
        /// Null whenever no round is active, even if an arena reference is still held.
        /// </summary>
        internal DungeonRoom NativeRoom { get { lock (gate) return view.Active ? arena : null; } }
        internal string NativeToken { get { lock (gate) return view.Token; } }
        /// <summary>
        /// The action is dropped silently when there is no round, a return has begun, or 32 actions
        /// are already waiting.
        /// </summary>
        internal void RunOnRoomExecutor(Action<DungeonRoom> action) {
            if (action == null) return;
            lock (gate) { if (!view.Active || view.Returning || roomCommands.Count >= 32) return; roomCommands.Enqueue(action); nextPoll = DateTime.MinValue; }
        }

        /// <summary>
        /// The state machine pump. It runs under the lock, performs no game work itself, and queues
        /// at most one step per call on the right executor.
        /// </summary>
        public void Update() {
            lock (gate) {
                if (!view.Active) return;
                // The host, save, or world changed. Wait for the world to stop, or queue
                // RestoreDetachedContext once, which only swaps the session back and goes idle.
                if (!ContextValid()) {
                    view.Ready = false; view.Returning = true; view.Status = "Restauration de la partie normale…";
                    if (world == null || !world.Running) { ForgetStoppedWorld(); return; }
                    if (!detachedRestore) {
                        // Clearing the ticket abandons any command still in flight, because its
                        // ticket check will fail, and makes room for the detached restore.
                        queuedTicket = 0; nextTicket++; detachedRestore = true;
                    }
                    if (queuedTicket != 0) {
                        // If the detached restore itself has not run within 5 seconds, it is
                        // abandoned and queued again on the next call.
                        if ((DateTime.UtcNow - queuedAt).TotalSeconds >= 5) { queuedTicket = 0; nextTicket++; }
                    }
                    if (queuedTicket == 0) QueueOn(ManagerExecutor(), RestoreDetachedContext);
                    return;
                }
                // Wait up to 5 seconds for the outstanding step. After that the step is abandoned
                // and a new one is sent below.
                if (queuedTicket != 0) {
                    if ((DateTime.UtcNow - queuedAt).TotalSeconds < 5) return;
                    queuedTicket = 0;
                    nextTicket++;
                    view.Status = "La transition attend la réponse du jeu…";
                }
                if (DateTime.UtcNow < nextPoll) return;
                // Throttles polling to one step every 200 ms. Setting nextPoll to MinValue
                // elsewhere forces an immediate step.
                nextPoll = DateTime.UtcNow.AddMilliseconds(200);
                // Once restore has started, it runs RestoreForTrain until the session is back,
                // then FinishReturnIfReady on each poll.
                if (returnSent) { QueueOn(ManagerExecutor(), sessionRestored ? FinishReturnIfReady : RestoreForTrain); return; }
                // Order of choice: poll the known arena on its own executor, otherwise start the
                // departure if nothing has been sent yet, otherwise look for the arena or a
                // returned train.
                if (arena != null) QueueOn(arena.GetCommandExecutor(), PollArena);
                else if (!transitionSent && temporarySession == null) QueueOn(ManagerExecutor(), ResolveTrain);
                else QueueOn(ManagerExecutor(), FindArenaOrReturnedTrain);
            }
        }

        /// <summary>
        /// Runs on the manager's executor. If the session was already swapped, it goes straight to
        /// looking for the arena. Otherwise it locates the train holding the host and requires a
        /// session in the Travel state before capturing.
        /// </summary>
        private void ResolveTrain() {
            if (!ContextValid()) throw new InvalidOperationException("L'hôte ou la sauvegarde a changé.");
            if (temporarySession != null) { FindArenaOrReturnedTrain(); return; }
            VPlayer host = FindHost(); train = host == null ? null : host.VRoom as VWaitingRoom;
            if (train == null || train.IsSessionEnding) throw new InvalidOperationException("Le train n'est plus disponible.");
            originalSession = manager.GetGameSessionInfo();
            if (originalSession == null || originalSession.GameSessionState != VGameSessionState.Travel) throw new InvalidOperationException("Le train n'est pas en déplacement.");
            QueueOn(train.GetCommandExecutor(), CaptureTrain);
        }

        /// <summary>
        /// Runs on the train's executor. It extracts and deep-copies the room drain, backs up every
        /// player with a non-zero SteamID, and records the train's selection fields before the
        /// session is swapped.
        /// </summary>
        private void CaptureTrain() {
            if (!ContextValid() || train == null || train.IsSessionEnding) throw new InvalidOperationException("Le départ a été annulé.");
            // ExtractRoomInfo is called with a reflected field saved first and written back in
            // finally, so the extraction leaves the train's deferred cycle value as it was, even
            // if it throws.
            object oldCycle = GameAdapter.Read(train, "_currentCycleDefered");
            try {
                originalDrain = CloneDrain((RoomDrainInfo)Call(train, "ExtractRoomInfo", false));
            } finally {
                if (oldCycle != null) Write(train, "_currentCycleDefered", oldCycle);
            }
            playersBefore.Clear(); participants.Clear(); connectedPlayers.Clear(); knownPlayerUids.Clear(); disconnected.Clear(); eliminated.Clear();
            train.IterateAllPlayer(player => {
                if (player == null || player.SteamID == 0) return;
                string id = Id(player);
                participants.Add(id);
                playersBefore[id] = new PlayerBackup(player);
                connectedPlayers[player.SteamID] = player.IsHost;
                knownPlayerUids[player.SteamID] = player.UID;
            });
            // The host must be aboard. The Count check can only fail when hostId is also absent.
            if (!participants.Contains(hostId) || participants.Count == 0) throw new InvalidOperationException("Joueurs absents du train.");
            if (view.TestMode) {
                // Test mode needs exactly one player, who must be the host by id and be flagged as
                // host. ulong.Parse throws if hostId is not numeric, and QueueOn catches that.
                if (participants.Count != 1 || !connectedPlayers.ContainsKey(ulong.Parse(hostId, CultureInfo.InvariantCulture)) || !connectedPlayers[ulong.Parse(hostId, CultureInfo.InvariantCulture)])
                    throw new InvalidOperationException("Le test solo exige que l'hôte soit seul dans le train.");
            } else if (participants.Count < 2 || participants.Count > 18) throw new InvalidOperationException("Une manche Survie exige entre 2 et 18 joueurs. Utilise le test solo pour essayer seul.");
            trainSettings.Clear();
            // Read by name through GameAdapter. A field that can't be read is stored as returned
            // and written back as is later.
            string[] names = new string[] { "CurrentSelectedDungeonMasterID", "FirstCandidateDungeonMasterID", "SecondCandidateDungeonMasterID", "BackToMaintenance", "JackpotSlotIndex", "WeatherRainySlotIndex", "FirstCrashlandingDungeonMasterID", "SecondCrashlandingDungeonMasterID", "_rolled" };
            foreach (string name in names) trainSettings[name] = GameAdapter.Read(train, name);
            QueueOn(ManagerExecutor(), InstallTemporarySession);
        }

        /// <summary>
        /// Runs on the manager's executor. It fails unless the manager still holds the captured
        /// session. If CloneSession throws, temporarySession stays null, so QueueOn's catch goes
        /// idle instead of starting a return.
        /// </summary>
        private void InstallTemporarySession() {
            if (!ContextValid() || manager.GetGameSessionInfo() != originalSession) throw new InvalidOperationException("La session a changé avant le départ.");
            temporarySession = CloneSession(originalSession);
            temporarySession.ApplyDrainInfo(CloneDrain(originalDrain));
            // Joins are locked on the clone only. The original session keeps its own join state
            // for the return.
            temporarySession.SetJoinLocked(true);
            Write(manager, "_gameSessionInfo", temporarySession);
            QueueOn(train.GetCommandExecutor(), DepartTrain);
        }

        /// <summary>
        /// Runs on the train's executor. If a return was asked for meanwhile, it restores without
        /// ever leaving. A refusal throws. Because temporarySession is set, QueueOn then marks the
        /// round as returning, and FindArenaOrReturnedTrain restores without an arena since
        /// transitionSent is still false.
        /// </summary>
        private void DepartTrain() {
            if (!ContextValid()) throw new InvalidOperationException("Le départ a été annulé.");
            if (view.Returning) { QueueOn(ManagerExecutor(), RestoreWithoutArena); return; }
            authorizedDeparture++;
            MsgErrorCode result;
            // The seed is drawn from 1 to int.MaxValue - 1, so it is never zero or negative.
            try { result = train.OnRequestStartGame(view.DungeonMasterId, random.Next(1, int.MaxValue), view.MapId); }
            finally { authorizedDeparture--; }
            if (result != MsgErrorCode.None) throw new InvalidOperationException("Le jeu a refusé le départ : " + result);
            transitionSent = true;
            view.Status = "Chargement de la grande carte…";
        }

        /// <summary>
        /// Runs on the manager's executor. It scans the manager's rooms for a DungeonRoom that
        /// matches the chosen dungeon, map and manager while the temporary session is still
        /// installed. If one is found, it marks it and polls it.
        /// </summary>
        private void FindArenaOrReturnedTrain() {
            if (returnSent) { FinishReturnIfReady(); return; }
            if (arena != null) { QueueOn(arena.GetCommandExecutor(), PollArena); return; }
            var rooms = GameAdapter.Read(manager, "_vrooms") as IDictionary;
            if (rooms != null) foreach (DictionaryEntry entry in rooms) {
                DungeonRoom room = entry.Value as DungeonRoom;
                if (room != null && MatchesArena(room)) { MarkArena(room); QueueOn(room.GetCommandExecutor(), PollArena); return; }
            }
            // After 60 seconds without an arena, only the status changes. The poll keeps waiting
            // and never gives up by itself.
            if (view.Returning && !transitionSent) RestoreWithoutArena();
            else if ((DateTime.UtcNow - startedAt).TotalSeconds > 60) view.Status = "Le jeu n'a pas terminé le chargement. Le retour reste en attente.";
        }

        /// <summary>
        /// The temporary session must still be the manager's current one. This keeps unrelated
        /// dungeon rooms from being taken as the arena, including those the same manager creates
        /// after restore.
        /// </summary>
        private bool MatchesArena(DungeonRoom room) {
            DungeonProperty property = room.Property as DungeonProperty;
            return view.Active && temporarySession != null && room.RoomManager == manager && property != null && property.DungeonMasterID == view.DungeonMasterId && property.PickedMapID == view.MapId && manager.GetGameSessionInfo() == temporarySession;
        }

        /// <summary>
        /// Runs on the arena's executor. It removes stray creatures, refreshes the players, waits
        /// until every connected participant is loaded and the room is playable, then builds the
        /// entry points and room plan once before handling requests.
        /// </summary>
        private void PollArena() {
            if (arena == null) return;
            if (view.Returning) { BeginArenaReturn(); return; }
            if (!ContextValid()) return;
            PurgeUnauthorized();
            ReadPlayers(arena);
            view.RoomId = arena.RoomID;
            var loaded = GameAdapter.Read(arena, "_levelLoadCompleteActorIDs") as HashSet<ulong>;
            // Every participant not marked disconnected must have its SteamID in the room's
            // load-complete set and appear in view.Players. An empty participant set never counts
            // as loaded.
            bool all = participants.Count > 0 && loaded != null;
            foreach (string id in participants) if (!disconnected.Contains(id)) {
                ulong parsed; bool exists = false;
                foreach (SurvivalNativePlayer player in view.Players) if (player.PlayerId == id) exists = true;
                if (!ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || loaded == null || !loaded.Contains(parsed) || !exists) all = false;
            }
            if (!all || !arena.IsPlayable()) { view.Ready = false; view.Entering = true; view.Status = "Chargement de la carte : attente des joueurs…"; return; }
            // The entry search is rate-limited by nextSpawnSearch and can stop early under its
            // budget. Until it succeeds, Ready stays false and no requests are handled.
            if (view.Entry == null) {
                if (DateTime.UtcNow < nextSpawnSearch) return;
                if (!BuildIndoorPoints()) return;
            }
            if (view.Walls.Count == 0) BuildRoomPlan();
            view.Ready = true; view.Entering = false;
            // Always true at this point. Requests are handled in a fixed order: survivors,
            // hunters, loadouts, equipment updates, then one queued room command.
            if (view.Ready) {
                if (placeRequested) { PlaceSurvivorsNow(); placeRequested = false; confine = true; }
                if (huntersPlaceRequested) { PlaceHuntersNow(); huntersPlaceRequested = false; confine = true; }
                if (loadoutsRequested && !view.LoadoutsReady) PrepareLoadoutsNow();
                foreach (SurvivalHunterEquipment equipment in loadouts.Values) equipment.Update();
                // Read a second time so moves made by placement and the equipment updates show up
                // in the snapshot.
                ReadPlayers(arena);
                view.Status = string.IsNullOrEmpty(spawnNotice) ? "Carte prête." : spawnNotice;
                if (roomCommands.Count > 0) roomCommands.Dequeue()(arena);
            }
            // Until play is enabled, every player's movement is stopped on each poll, so nobody
            // walks away from their placed spot.
            if (!playing) arena.IterateAllPlayer(player => {
                if (player != null && player.MovementControlUnit != null) player.MovementControlUnit.StopMove(true, false);
            });
            view.Pawns.Clear();
            foreach (KeyValuePair<string, VMonster> pawnEntry in pawns) {
                VMonster pawn = pawnEntry.Value;
                view.Pawns.Add(new SurvivalNativePawn { PlayerId = pawnEntry.Key, ActorId = pawn.ObjectID, MasterId = pawnTypes[pawnEntry.Key], Alive = pawn.LifeCycle == VCreatureLifeCycle.Alive && arena.FindActorByObjectID(pawn.ObjectID) == pawn });
            }
        }

        /// <summary>
        /// Collects indoor monster-marker points, sorts them by distance from the preferred player
        /// start (first-spawn points first, then the lowest index), and picks an entry with
        /// all-indoor paths to the other points. Returns false to retry on a later poll.
        /// </summary>
        private bool BuildIndoorPoints() {
            var candidates = new List<Vector3>();
            var seenCandidates = new HashSet<Vector3>();
            var data = arena == null ? null : GameAdapter.Read(arena, "_spawnedActorDatas") as IDictionary;
            if (data != null) foreach (DictionaryEntry entry in data) {
                SpawnedActorData info = entry.Value as SpawnedActorData;
                if (info == null || !info.IsIndoor || info.Pos == null) continue;
                if (info.MarkerType == MapMarkerType.Monster || info.MarkerType == MapMarkerType.MonsterSpawnPoint || info.MarkerType == MapMarkerType.MonsterSpawnPoint_BlackFog)
                    AddIndoorCandidate(candidates, seenCandidates, info.Pos.pos);
            }
            DynamicDataManager dynamicData = Hub.s == null ? null : GameAdapter.Read(Hub.s, "dynamicDataMan") as DynamicDataManager;
            if (dynamicData != null) {
                foreach (KeyValuePair<int, MapMarker_CreatureSpawnPoint> marker in dynamicData.GetAllMonsterSpawnPoints())
                    if (marker.Value != null && marker.Value.IsIndoor && marker.Value.pos != null) AddIndoorCandidate(candidates, seenCandidates, marker.Value.pos.pos);
                foreach (KeyValuePair<int, MapMarker_CreatureSpawnPoint> marker in dynamicData.GetAllSpecialMonsterSpawnPoints())
                    if (marker.Value != null && marker.Value.IsIndoor && marker.Value.pos != null) AddIndoorCandidate(candidates, seenCandidates, marker.Value.pos.pos);
            }
            if (candidates.Count == 0) { view.Status = "La carte n'a pas de point de créature intérieur sûr."; nextSpawnSearch = DateTime.UtcNow.AddSeconds(2); return false; }
            Vector3 origin = candidates[0];
            var playerSpawns = GameAdapter.Read(arena, "_playerStartSpawnPoints") as IDictionary;
            SpawnPointData playerSpawn = null;
            if (playerSpawns != null) foreach (DictionaryEntry entry in playerSpawns) {
                SpawnPointData spawn = entry.Value as SpawnPointData;
                if (spawn == null || spawn.Pos == null || !Finite(spawn.Pos.pos)) continue;
                if (playerSpawn == null || (spawn.IsFirstSpawnPoint && !playerSpawn.IsFirstSpawnPoint) || (spawn.IsFirstSpawnPoint == playerSpawn.IsFirstSpawnPoint && spawn.Index < playerSpawn.Index)) playerSpawn = spawn;
            }
            if (playerSpawn != null) origin = playerSpawn.Pos.pos;
            candidates.Sort((a, b) => (a - origin).sqrMagnitude.CompareTo((b - origin).sqrMagnitude));
            // Test mode skips path checks. The nearest candidate becomes the entry and every
            // candidate, the entry included, becomes a monster point.
            if (view.TestMode) {
                view.Entry = SurvivalPoint.From(candidates[0]); view.MonsterPoints.Clear();
                foreach (Vector3 point in candidates) view.MonsterPoints.Add(SurvivalPoint.From(point));
                spawnNotice = "Carte de test prête.";
                return true;
            }
            // Each call runs at most 32 new path searches or about 100 ms of searching. Results
            // already cached are reused, so a long search spreads over several polls.
            int searched = 0;
            DateTime searchStarted = DateTime.UtcNow;
            foreach (Vector3 entry in candidates) {
                var viable = new List<ReachableSpawn>();
                Dictionary<Vector3, ReachableSpawn> cache;
                if (!spawnRoutes.TryGetValue(entry, out cache)) { cache = new Dictionary<Vector3, ReachableSpawn>(); spawnRoutes.Add(entry, cache); }
                foreach (Vector3 point in candidates) {
                    // Points within 0.1 m of the entry count as the entry itself and are skipped.
                    if ((point - entry).sqrMagnitude < 0.01f) continue;
                    ReachableSpawn route;
                    if (!cache.TryGetValue(point, out route)) {
                        if (searched >= 32 || (DateTime.UtcNow - searchStarted).TotalMilliseconds >= 100) {
                            view.Status = "Recherche des points intérieurs reliés…";
                            return false;
                        }
                        searched++;
                        float length;
                        // Paths of 0.1 m or less are stored as Distance -1, so they are cached as
                        // unreachable and never retried in this search.
                        bool found = PathInside(entry, point, out length) && length > 0.1f;
                        route = new ReachableSpawn { Point = point, Distance = found ? length : -1 };
                        cache.Add(point, route);
                    }
                    if (route.Distance > 0.1f) viable.Add(route);
                }
                if (viable.Count == 0) continue;
                // The first entry candidate, nearest the player start, that reaches any other
                // point wins. Its targets are sorted by path length, farthest first.
                viable.Sort((a, b) => b.Distance.CompareTo(a.Distance));
                float separation = viable[0].Distance;
                view.Entry = SurvivalPoint.From(entry);
                view.MonsterPoints.Clear();
                // Only targets at least 20 m away are kept, unless even the farthest is under 20
                // m. For lengths 35, 22 and 12 the points at 35 and 22 stay. If the farthest is
                // 15, all stay and the notice says 15 m.
                foreach (ReachableSpawn target in viable) if (separation < 20 || target.Distance >= 20) view.MonsterPoints.Add(SurvivalPoint.From(target.Point));
                spawnNotice = separation < 20 ? "Carte prête : séparation intérieure maximale de " + Math.Floor(separation).ToString(CultureInfo.InvariantCulture) + " m." : "Carte prête.";
                spawnRoutes.Clear();
                return true;
            }
            // No candidate has an all-indoor path to another, so the cache is dropped and the
            // search restarts from scratch in 5 seconds.
            view.Status = "La carte n'a pas deux points de créature reliés par un chemin entièrement intérieur.";
            spawnRoutes.Clear();
            nextSpawnSearch = DateTime.UtcNow.AddSeconds(5);
            return false;
        }

        /// <summary>
        /// The seen check comes before Inside, so a duplicate point is tested once however many
        /// marker sources list it.
        /// </summary>
        private void AddIndoorCandidate(List<Vector3> candidates, HashSet<Vector3> seen, Vector3 point) {
            if (!seen.Add(point)) return;
            if (Inside(point, 0.5f)) candidates.Add(point);
        }

        /// <summary>
        /// Turns each DunGen tile's bounds into four edges of a rectangle on the XZ plane and
        /// widens the map bounds to cover them. Tiles are added only while the count is at most
        /// 2044, which caps the list at 2048 edges. Skipped tiles do not widen the bounds.
        /// </summary>
        private void BuildRoomPlan() {
            object group = arena == null ? null : GameAdapter.Read(arena, "_dungeonSpaceGroup");
            var tiles = group == null ? null : GameAdapter.Read(group, "m_tiles") as IDictionary;
            if (tiles == null) return;
            bool first = true;
            foreach (DictionaryEntry entry in tiles) {
                Tile tile = entry.Value as Tile;
                if (tile == null) continue;
                Bounds bounds = tile.Bounds;
                Vector3 min = bounds.min, max = bounds.max;
                if (!Finite(min) || !Finite(max)) continue;
                if (view.Walls.Count > 2044) continue;
                view.Walls.Add(new SurvivalNativeWall { X1 = min.x, Z1 = min.z, X2 = max.x, Z2 = min.z });
                view.Walls.Add(new SurvivalNativeWall { X1 = max.x, Z1 = min.z, X2 = max.x, Z2 = max.z });
                view.Walls.Add(new SurvivalNativeWall { X1 = max.x, Z1 = max.z, X2 = min.x, Z2 = max.z });
                view.Walls.Add(new SurvivalNativeWall { X1 = min.x, Z1 = max.z, X2 = min.x, Z2 = min.z });
                if (first) { view.MinX = min.x; view.MaxX = max.x; view.MinZ = min.z; view.MaxZ = max.z; first = false; }
                else { view.MinX = Math.Min(view.MinX, min.x); view.MaxX = Math.Max(view.MaxX, max.x); view.MinZ = Math.Min(view.MinZ, min.z); view.MaxZ = Math.Max(view.MaxZ, max.z); }
            }
        }

        /// <summary>
        /// Strict spawn test. The point must be finite, valid for the navmesh and the room, inside
        /// an indoor space, and at least max(radius, 0.1) inside the navmesh.
        /// </summary>
        private bool Inside(Vector3 point, float radius) {
            ISpaceGroup indoor = arena == null ? null : GameAdapter.Read(arena, "_dungeonSpaceGroup") as ISpaceGroup;
            return Finite(point) && NavMeshConstants.IsValid(point) && arena != null && arena.ValidPosition(point) && indoor != null && indoor.GetSpace(point) != null && world.IsSafelyInsideNavMesh(point, Math.Max(0.1f, radius));
        }
        /// <summary>
        /// Lighter check used for live movement. It needs the indoor space group and the per-point
        /// path test, with no navmesh clearance radius.
        /// </summary>
        private bool InsideMovement(Vector3 point) {
            ISpaceGroup indoor = arena == null ? null : GameAdapter.Read(arena, "_dungeonSpaceGroup") as ISpaceGroup;
            return indoor != null && InsidePathPoint(indoor, point);
        }
        private bool PathInside(Vector3 start, Vector3 end) {
            float length;
            return PathInside(start, end, out length);
        }
        /// <summary>
        /// Rejects a path unless every engine waypoint and samples at most 0.5 m apart along each
        /// segment lie indoors. A 1.2 m segment has 3 steps, so it is checked at 1/3 and 2/3 as
        /// well as at both ends. length is the sum of segment lengths.
        /// </summary>
        private bool PathInside(Vector3 start, Vector3 end, out float length) {
            length = 0;
            List<Vector3> points;
            if (!world.FindPath(start, end, out points) || points == null || points.Count == 0) return false;
            ISpaceGroup indoor = GameAdapter.Read(arena, "_dungeonSpaceGroup") as ISpaceGroup;
            if (indoor == null) return false;
            for (int i = 0; i < points.Count; i++) {
                Vector3 point = points[i];
                if (!InsidePathPoint(indoor, point)) return false;
                if (i == 0) continue;
                Vector3 diff = point - points[i - 1];
                float distance = (float)Math.Sqrt(diff.sqrMagnitude);
                // Stacked points are valid. A huge or infinite distance means the engine returned an
                // invalid path and must fail closed instead of becoming an unbounded sample loop.
                if (!Finite(distance)) return false;
                length += distance;
                // Finite has already capped the distance at 1e7, so the step count fits in an int.
                int steps = (int)Math.Ceiling(distance / 0.5f);
                for (int step = 1; step < steps; step++) if (!InsidePathPoint(indoor, points[i - 1] + diff * ((float)step / steps))) return false;
            }
            if (!Finite(length)) return false;
            return true;
        }
        /// <summary>
        /// Same as Inside without the navmesh radius or null checks. Callers must pass a non-null
        /// space group and have a non-null arena.
        /// </summary>
        private bool InsidePathPoint(ISpaceGroup indoor, Vector3 point) {
            return Finite(point) && NavMeshConstants.IsValid(point) && arena.ValidPosition(point) && indoor.GetSpace(point) != null;
        }

        /// <summary>
        /// Sends every living, non-eliminated survivor to the single entry point. placing is reset
        /// in finally, even if a move throws.
        /// </summary>
        private void PlaceSurvivorsNow() {
            placing = true;
            try {
                arena.IterateAllPlayer(player => {
                    if (player != null && survivors.Contains(Id(player)) && !eliminated.Contains(Id(player)) && player.LifeCycle == VCreatureLifeCycle.Alive && !player.Wasted)
                        player.MoveToPosition(ToPos(view.Entry.Vector), ActorMoveCause.Skill);
                });
            } finally { placing = false; }
        }

        /// <summary>
        /// Spreads living hunters over the monster points in turn. The index advances only on
        /// success, so 4 hunters on 3 usable points go to 0, 1, 2, 0. A point needs enough room for
        /// the hunter and, outside test mode, an all-indoor path from the entry. A hunter with no
        /// usable point throws, which QueueOn turns into a return.
        /// </summary>
        private void PlaceHuntersNow() {
            if (view.MonsterPoints.Count == 0) throw new InvalidOperationException("Aucun point intérieur de départ n'est disponible.");
            int index = 0;
            placing = true;
            try {
                arena.IterateAllPlayer(player => {
                    if (player == null || !hunters.Contains(Id(player)) || eliminated.Contains(Id(player)) || player.Wasted || player.LifeCycle != VCreatureLifeCycle.Alive) return;
                    bool spawned = false;
                    for (int attempts = 0; attempts < view.MonsterPoints.Count; attempts++) {
                        Vector3 point = view.MonsterPoints[(index + attempts) % view.MonsterPoints.Count].Vector;
                        if (!Inside(point, Math.Max(0.1f, player.MoveCollisionRadius))) continue;
                        if (!view.TestMode && !PathInside(view.Entry.Vector, point)) continue;
                        player.MoveToPosition(ToPos(point), ActorMoveCause.Skill);
                        spawned = true;
                        index++;
                        break;
                    }
                    if (!spawned) throw new InvalidOperationException("Aucun point intérieur sûr ne convient au chasseur.");
                });
            } finally { placing = false; }
        }

        /// <summary>
        /// Creates equipment once for each connected, non-eliminated participant. It first clears
        /// harm blocking and undying, which the departure backups put back. Then it drops the
        /// survivor bats and marks loadouts ready. A participant who can't be found in the arena
        /// throws.
        /// </summary>
        private void PrepareLoadoutsNow() {
            foreach (string id in participants) {
                if (disconnected.Contains(id) || eliminated.Contains(id)) continue;
                VPlayer player = FindPlayer(id);
                if (player == null) throw new InvalidOperationException("Un joueur n'est plus chargé pour les équipements.");
                if (!loadouts.ContainsKey(id)) {
                    player.SetHarmBlocked(false);
                    StatManager stats = GameAdapter.Read(player.StatControlUnit, "StatManager") as StatManager;
                    if (stats != null) stats.CheatUndying = false;
                    string requested = view.Token;
                    // The first delegate says whether this equipment still belongs to the live
                    // round in this arena. The second says whether its owner may act now. Both
                    // compare the token captured here, so equipment from an earlier round goes
                    // inert.
                    var equipment = new SurvivalHunterEquipment(
                        player,
                        hunters.Contains(id),
                        id == shotgunCarrierId,
                        () => { lock (gate) return view.Active && !view.Returning && view.Token == requested && ContextValid() && player.VRoom == arena; },
                        () => { lock (gate) return playing && view.Token == requested && !eliminated.Contains(id) && !disconnected.Contains(id); });
                    loadouts[id] = equipment;
                    equipment.Prepare();
                }
            }
            SpawnGroundBats();
            view.LoadoutsReady = true;
            loadoutsRequested = false;
        }

        /// <summary>
        /// Returns the last matching player in the arena, or null.
        /// </summary>
        private VPlayer FindPlayer(string id) {
            VPlayer found = null;
            arena.IterateAllPlayer(player => { if (player != null && Id(player) == id) found = player; });
            return found;
        }

        /// <summary>
        /// Drops one item 1100 per survivor, on indoor looting spawn points reachable from the
        /// entry. If none exist, it uses the entry and monster points. Positions are spread evenly:
        /// with 10 candidates and 4 survivors the indices are 0, 2, 5 and 7.
        /// </summary>
        private void SpawnGroundBats() {
            if (survivors.Count == 0) return;
            List<Vector3> candidates = new List<Vector3>();
            HashSet<Vector3> seen = new HashSet<Vector3>();
            DynamicDataManager dynamicData = GameAdapter.Read(Hub.s, "dynamicDataMan") as DynamicDataManager;
            Dictionary<int, MapMarker_LootingObjectSpawnPoint> lootingPoints = dynamicData == null ? null : dynamicData.GetAllLootingObjectSpawnPoints();
            if (lootingPoints != null) {
                foreach (KeyValuePair<int, MapMarker_LootingObjectSpawnPoint> marker in lootingPoints) {
                    MapMarker_LootingObjectSpawnPoint point = marker.Value;
                    if (point != null && point.IsIndoor && point.pos != null && Inside(point.pos.pos, .2f) && PathInside(view.Entry.Vector, point.pos.pos) && seen.Add(point.pos.pos)) candidates.Add(point.pos.pos);
                }
            }
            if (candidates.Count == 0) {
                if (Inside(view.Entry.Vector, .2f) && seen.Add(view.Entry.Vector)) candidates.Add(view.Entry.Vector);
                foreach (SurvivalPoint point in view.MonsterPoints)
                    if (Inside(point.Vector, .2f) && seen.Add(point.Vector)) candidates.Add(point.Vector);
            }
            if (candidates.Count == 0) throw new InvalidOperationException("Aucun emplacement intérieur sûr pour les battes.");
            // The item's maximum durability comes from this equipment info, so every dropped item
            // starts at full durability.
            ItemEquipmentInfo info = Data().GetItemInfo(1100) as ItemEquipmentInfo;
            if (info == null) throw new InvalidOperationException("Batte native indisponible.");
            for (int i = 0; i < survivors.Count; i++) {
                Vector3 point = candidates[(i * candidates.Count / Math.Max(1, survivors.Count)) % candidates.Count];
                ItemElement item = arena.GetNewItemElement(1100, false, 1, info.MaxDurability);
                if (item == null || arena.SpawnLootingObject(item, ToPos(point)) == 0) throw new InvalidOperationException("Création d'une batte au sol refusée.");
            }
        }

        /// <summary>
        /// Always throws. When a queued room command calls it, QueueOn's catch records the message
        /// and marks the round as returning.
        /// </summary>
        internal VMonster CreatePawnOnRoomExecutor(string playerId, int masterId) {
            throw new InvalidOperationException("Le mode Survie utilise uniquement des joueurs humains.");
        }

        /// <summary>
        /// Removes pawns whose player is disconnected, eliminated or no longer a hunter, then every
        /// non-player creature in the arena. Actors are collected first and removed afterwards, so
        /// the room is not changed while it is iterated.
        /// </summary>
        private void PurgeUnauthorized() {
            var removeKeys = new List<string>();
            foreach (KeyValuePair<string, VMonster> pair in pawns) {
                if (disconnected.Contains(pair.Key) || eliminated.Contains(pair.Key) || !hunters.Contains(pair.Key)) { RemoveNow(arena, pair.Value); permitted.Remove(pair.Value); removeKeys.Add(pair.Key); }
            }
            foreach (string key in removeKeys) { pawns.Remove(key); pawnTypes.Remove(key); }
            var unwanted = new List<VActor>();
            arena.IterateAllActor(actor => {
                if (!(actor is VCreature) || actor is VPlayer) return;
                unwanted.Add(actor);
            });
            foreach (VActor actor in unwanted) RemoveNow(arena, actor);
        }

        /// <summary>
        /// Runs once, on the arena's executor. It stops play and confinement, drops pending
        /// commands, retires the equipment, turns off AI, marks the room as ending and blocks
        /// entry, then hands over to RestoreForTrain on the manager's executor.
        /// </summary>
        private void BeginArenaReturn() {
            if (returnSent) return;
            view.Ready = false; confine = false; playing = false; roomCommands.Clear();
            foreach (VMonster monster in permitted) RemoveNow(arena, monster);
            permitted.Clear(); pawns.Clear(); pawnTypes.Clear();
            foreach (SurvivalHunterEquipment equipment in loadouts.Values) equipment.Retire();
            loadouts.Clear();
            view.LoadoutsReady = false;
            view.Hunters.Clear();
            arena.EnableAIControl(false);
            Write(arena, "IsSessionEnding", true);
            arena.BlockEntry();
            returnSent = true;
            QueueOn(ManagerExecutor(), RestoreForTrain);
        }

        /// <summary>
        /// Used when no arena was ever reached. It marks the round as returning and restores at
        /// once on the current executor.
        /// </summary>
        private void RestoreWithoutArena() { returnSent = true; view.Returning = true; view.Entering = false; RestoreForTrain(); }

        /// <summary>
        /// Puts the original session back only if the temporary one is still installed, and throws
        /// if a third session has replaced it. It then reapplies a fresh drain copy, reconciles the
        /// player list, asks for a new waiting room, and pushes the saved session and train
        /// settings onto the first waiting room found.
        /// </summary>
        private void RestoreForTrain() {
            if (originalSession == null) { FinishIdle("Départ annulé."); return; }
            if (world == null || !world.Running) { ForgetStoppedWorld(); return; }
            if (manager.GetGameSessionInfo() == temporarySession) Write(manager, "_gameSessionInfo", originalSession);
            else if (manager.GetGameSessionInfo() != originalSession) throw new InvalidOperationException("Une autre session a remplacé le mode.");
            if (originalDrain != null) originalSession.ApplyDrainInfo(CloneDrain(originalDrain));
            // Disconnected players are removed before the connected ones are added back with their
            // host flags, so a player who rejoined ends up present.
            foreach (string id in disconnected) { ulong player; if (ulong.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out player)) originalSession.RemoveSteamID(player); }
            foreach (KeyValuePair<ulong, bool> player in connectedPlayers) originalSession.AddPlayerSteamID(player.Key, player.Value);
            var uids = new Dictionary<ulong, long>();
            // UIDs are restored only for players still connected, so departed players' UIDs are
            // not carried back.
            foreach (KeyValuePair<ulong, long> uid in knownPlayerUids) if (connectedPlayers.ContainsKey(uid.Key)) uids[uid.Key] = uid.Value;
            originalSession.SetPlayerUIDs(uids);
            manager.InitWaitingRoom();
            waitingRequestedAt = DateTime.UtcNow;
            sessionRestored = true;
            var rooms = GameAdapter.Read(manager, "_vrooms") as IDictionary;
            if (rooms != null) foreach (DictionaryEntry entry in rooms) {
                VWaitingRoom returned = entry.Value as VWaitingRoom;
                if (returned != null) {
                    QueueOn(returned.GetCommandExecutor(), () => {
                        returned.ApplyBaseGameSessionInfo(originalSession);
                        foreach (KeyValuePair<string, object> setting in trainSettings) Write(returned, setting.Key, setting.Value);
                    });
                    break;
                }
            }
            // If the departure never happened and the original train is still running, nothing
            // else needs restoring, so the round finishes here.
            if (!transitionSent && train != null && !train.IsSessionEnding) { FinishIdle("Départ annulé, partie normale conservée."); return; }
            nextPoll = DateTime.MinValue;
        }

        /// <summary>
        /// Used after the context check fails. It only swaps the original session back if the
        /// temporary one is still installed, then goes idle without restoring players or settings.
        /// </summary>
        private void RestoreDetachedContext() {
            if (manager != null && temporarySession != null && originalSession != null && manager.GetGameSessionInfo() == temporarySession) Write(manager, "_gameSessionInfo", originalSession);
            FinishIdle("Le contexte a changé. L'ancienne session normale a été libérée.");
        }

        /// <summary>
        /// The return has two phases. First it waits for a ready waiting room, re-requesting
        /// InitWaitingRoom every 5 seconds, then asks for the arena to stop. After that it repeats
        /// the stop request every 5 seconds and restores backups in the host's waiting room. It
        /// finishes once every connected participant is restored and the arena is gone.
        /// </summary>
        private void FinishReturnIfReady() {
            if (!returnPacketSent) {
                ReluProtocol.RoomInfo target = manager.GetReadyRoomInfo();
                VWaitingRoom ready = target == null ? null : manager.GetRoom(target.roomUID) as VWaitingRoom;
                if (ready == null || ready.IsSessionEnding) {
                    if ((DateTime.UtcNow - waitingRequestedAt).TotalSeconds > 5) { manager.InitWaitingRoom(); waitingRequestedAt = DateTime.UtcNow; }
                    return;
                }
                if (arena != null) {
                    Call(manager, "RequestStopDungeonRoom", arena.RoomID);
                    arenaStopAt = DateTime.UtcNow;
                }
                returnPacketSent = true;
                return;
            }
            bool arenaGone = arena == null || manager.GetRoom(arena.RoomID) != arena;
            if (!arenaGone && (DateTime.UtcNow - arenaStopAt).TotalSeconds > 5) { Call(manager, "RequestStopDungeonRoom", arena.RoomID); arenaStopAt = DateTime.UtcNow; }
            VPlayer host = FindHost();
            VWaitingRoom returned = host == null ? null : host.VRoom as VWaitingRoom;
            if (returned == null || returned.IsSessionEnding) return;
            QueueOn(returned.GetCommandExecutor(), () => {
                ReadPlayers(returned);
                HashSet<ulong> loaded = GameAdapter.Read(returned, "_levelLoadCompleteActorIDs") as HashSet<ulong>;
                bool all = true;
                returned.IterateAllPlayer(player => {
                    if (player == null || player.SteamID == 0 || disconnected.Contains(Id(player))) return;
                    // A player's backup is applied only after their SteamID is in the room's
                    // load-complete set. A player who is not loaded yet keeps the round unfinished
                    // until a later poll.
                    if (loaded == null || !loaded.Contains(player.SteamID)) { all = false; return; }
                    string id = Id(player);
                    PlayerBackup backup;
                    if (playersBefore.TryGetValue(id, out backup) && !restoredPlayers.Contains(id)) { backup.Restore(player); restoredPlayers.Add(id); }
                });
                // Participants who have not reached the waiting room count as not restored.
                // Connected participants missing from the room hold off FinishIdle.
                foreach (string id in participants) if (!disconnected.Contains(id) && !restoredPlayers.Contains(id)) all = false;
                if (all && arenaGone) FinishIdle("Retour au train terminé. Partie normale restaurée.");
            });
        }

        /// <summary>
        /// Rebuilds view.Players and view.Hunters from a room. While playing, a participant who is
        /// dead or wasted is added to eliminated for good, which then stops their damage, targeting
        /// and movement.
        /// </summary>
        private void ReadPlayers(IVroom room) {
            view.Players.Clear();
            room.IterateAllPlayer(player => {
                if (player == null || player.SteamID == 0 || disconnected.Contains(Id(player))) return;
                Vector3 position = player.PositionVector;
                knownPlayerUids[player.SteamID] = player.UID;
                if (playing && participants.Contains(Id(player)) && (player.LifeCycle != VCreatureLifeCycle.Alive || player.Wasted)) eliminated.Add(Id(player));
                view.Players.Add(new SurvivalNativePlayer { PlayerId = Id(player), Name = player.ActorName ?? Id(player), ActorId = player.ObjectID, Alive = player.LifeCycle == VCreatureLifeCycle.Alive && !player.Wasted && !eliminated.Contains(Id(player)), Health = player.StatControlUnit.GetCurrentHP(), MaxHealth = player.StatControlUnit.GetSpecificStatValue(StatType.HealthPoint), X = position.x, Y = position.y, Z = position.z });
            });
            view.Hunters.Clear();
            foreach (SurvivalNativePlayer player in view.Players) if (hunters.Contains(player.PlayerId)) {
                SurvivalHunterEquipment equipment;
                view.Hunters.Add(new SurvivalNativeHunter { PlayerId = player.PlayerId, ActorId = player.ActorId, Alive = player.Alive, Health = player.Health, MaxHealth = player.MaxHealth,
                    ShotgunCarrier = player.PlayerId == shotgunCarrierId, Ready = loadouts.TryGetValue(player.PlayerId, out equipment) && equipment.Ready });
            }
        }

        /// <summary>
        /// Wraps a step so it runs under the lock only if generation, ticket and Active still
        /// match. A step that queues the next one gets a new ticket, and the finally block leaves
        /// that ticket in place. A step that throws sets the status and starts a return if the
        /// session was swapped, or goes idle otherwise.
        /// </summary>
        private void QueueOn(CommandExecutor executor, Action action) {
            if (executor == null) throw new InvalidOperationException("Exécuteur natif indisponible.");
            long token = generation;
            long ticket = ++nextTicket;
            queuedTicket = ticket;
            queuedAt = DateTime.UtcNow;
            bool invoked = executor.Invoke(new Command(() => {
                lock (gate) {
                    if (token != generation || queuedTicket != ticket || !view.Active) return;
                    try { action(); }
                    catch (Exception ex) { view.Status = "Mode interrompu : " + ex.Message; view.Ready = false; if (temporarySession != null) view.Returning = true; else FinishIdle(view.Status); }
                    finally { if (queuedTicket == ticket) queuedTicket = 0; }
                }
            }));
            // A refused invoke frees the ticket so Update can try again. If the session is swapped
            // but the departure was never accepted, the round returns instead.
            if (!invoked && queuedTicket == ticket) { queuedTicket = 0; view.Status = "Le jeu a refusé une commande ; nouvelle tentative en attente."; if (temporarySession != null && !transitionSent) view.Returning = true; }
        }

        /// <summary>
        /// True while the round's world is still running and current, the local player is still the
        /// same host, and the save key and the adapter's world field are unchanged.
        /// </summary>
        private bool ContextValid() {
            GameAdapter adapter = GameAdapter.Instance;
            return world != null && world.Running && NativeWorld() == world && adapter != null && adapter.IsHost && adapter.LocalPlayerId == hostId && adapter.SaveKey == saveKey && GameAdapter.Read(adapter, "world") == world;
        }

        /// <summary>
        /// Searches every room of the manager for the host player whose id matches hostId. Returns
        /// null if the host is in none of them.
        /// </summary>
        private VPlayer FindHost() {
            VPlayer result = null;
            var rooms = manager == null ? null : GameAdapter.Read(manager, "_vrooms") as IDictionary;
            if (rooms != null) foreach (DictionaryEntry entry in rooms) {
                IVroom room = entry.Value as IVroom;
                if (room != null) room.IterateAllPlayer(player => { if (player != null && player.IsHost && Id(player) == hostId) result = player; });
            }
            return result;
        }
        /// <summary>
        /// The manager's command executor is read by reflection. Null makes QueueOn throw.
        /// </summary>
        private CommandExecutor ManagerExecutor() { return manager == null ? null : GameAdapter.Read(manager, "_commandExecutor") as CommandExecutor; }

        /// <summary>
        /// Resets all round state and starts a new generation, so in-flight commands do nothing,
        /// and sets view to an inactive snapshot with the given status. The team sets, saveKey,
        /// hostId, world and manager are kept.
        /// </summary>
        private void FinishIdle(string status) {
            ReleaseCleanupTimer();
            foreach (SurvivalHunterEquipment equipment in loadouts.Values) equipment.Retire();
            loadouts.Clear(); shotgunCarrierId = "";
            huntersPlaceRequested = false; loadoutsRequested = false;
            generation++; queuedTicket = 0;
            view = new SurvivalNativeSnapshot { Status = status };
            arena = null; train = null; originalSession = null; temporarySession = null; originalDrain = null;
            suppressResults = false;
            permitted.Clear(); pawns.Clear(); pawnTypes.Clear(); playersBefore.Clear();
            participants.Clear(); disconnected.Clear(); eliminated.Clear(); connectedPlayers.Clear(); knownPlayerUids.Clear(); restoredPlayers.Clear(); roomCommands.Clear();
            transitionSent = returnSent = returnPacketSent = sessionRestored = placeRequested = confine = playing = detachedRestore = false;
            spawnNotice = ""; spawnRoutes.Clear(); nextSpawnSearch = DateTime.MinValue;
        }

        private void ForgetStoppedWorld() {
            FinishIdle("Le monde s'est fermé ; le mode temporaire a été libéré.");
        }

        /// <summary>
        /// Marks the instance disposed so no new round starts, asks for a return, registers the
        /// timer pump so Update keeps running without outside calls, and starts a step if none is
        /// outstanding.
        /// </summary>
        public void Dispose() {
            lock (gate) { disposed = true; if (!view.Active) return; ReturnToTrain(); if (world == null || !world.Running) { ForgetStoppedWorld(); return; } ScheduleCleanupPump(); if (queuedTicket == 0) { if (arena != null) QueueOn(arena.GetCommandExecutor(), BeginArenaReturn); else QueueOn(ManagerExecutor(), transitionSent ? FindArenaOrReturnedTrain : RestoreWithoutArena); } }
        }

        /// <summary>
        /// On the manager's executor, registers an event on the manager's timer whose callback
        /// forces a poll and calls Update. The callback stops once the generation changes or the
        /// round ends. If scheduling fails at any point, cleanupScheduled is cleared so a later
        /// call can try again.
        /// </summary>
        private void ScheduleCleanupPump() {
            if (cleanupScheduled) return;
            CommandExecutor executor = ManagerExecutor();
            if (executor == null) return;
            cleanupScheduled = true;
            bool invoked = executor.Invoke(new Command(() => {
                lock (gate) {
                    if (!view.Active) { cleanupScheduled = false; return; }
                    cleanupTimer = GameAdapter.Read(manager, "_eventTimer") as EventTimer;
                    if (cleanupTimer == null) { cleanupScheduled = false; return; }
                    long token = generation;
                    cleanupTimerId = cleanupTimer.CreateTimerEvent(new OnTimerHandler(() => { lock (gate) { if (token != generation || !view.Active) return; nextPoll = DateTime.MinValue; } Update(); }), 200, true);
                }
            }));
            if (!invoked) cleanupScheduled = false;
        }

        /// <summary>
        /// Clears the fields first, so the state counts as unscheduled right away, then removes the
        /// event on the manager's executor. An id below zero is not removed.
        /// </summary>
        private void ReleaseCleanupTimer() {
            EventTimer timer = cleanupTimer;
            int id = cleanupTimerId;
            cleanupTimer = null;
            cleanupTimerId = 0;
            cleanupScheduled = false;
            if (timer == null || id < 0) return;
            CommandExecutor executor = ManagerExecutor();
            if (executor != null) executor.Invoke(new Command(() => timer.RemoveTimerEvent(id)));
        }

        /// <summary>
        /// Marks a matching room while it initializes, before its spawn routines run, so the
        /// blocking prefixes apply from the start.
        /// </summary>
        private static void BeforeDungeonInitialize(DungeonRoom __instance) {
            SurvivalNativeWorld mode = current;
            if (mode == null) return;
            lock (mode.gate) if (mode.MatchesArena(__instance)) mode.MarkArena(__instance);
        }
        /// <summary>
        /// Records the room as the arena and marks it for IsSurvivalRoom, only once per room.
        /// </summary>
        private void MarkArena(DungeonRoom room) { arena = room; if (!survivalRooms.TryGetValue(room, out object _)) survivalRooms.Add(room, new object()); }
        /// <summary>
        /// Returning false skips the original method, so spawn-data management and group spawns
        /// never run in the arena.
        /// </summary>
        private static bool BeforeArenaRoutine(DungeonRoom __instance) { return !IsSurvivalRoom(__instance); }
        private static bool BeforeCreatureSpawn(IVroom __instance) { return !IsSurvivalRoom(__instance); }
        /// <summary>
        /// In the arena, monster spawning reports failure, the monster and summon factories return
        /// null, and the original methods are skipped.
        /// </summary>
        private static bool BeforeMonsterSpawn(IVroom __instance, ref bool __result) {
            if (!IsSurvivalRoom(__instance)) return true;
            __result = false;
            return false;
        }
        private static bool BeforeMonsterFactory(IVroom __instance, int __0, ref VMonster __result) {
            if (!IsSurvivalRoom(__instance)) return true;
            __result = null;
            return false;
        }
        private static bool BeforeSummonFactory(IVroom __instance, ref VSummon __result) {
            if (!IsSurvivalRoom(__instance)) return true;
            __result = null;
            return false;
        }
        /// <summary>
        /// A non-player creature added to the arena is disposed, and the add reports failure.
        /// Players and non-creature actors pass through.
        /// </summary>
        private static bool BeforeActorAdd(IVroom __instance, VActor __0, ref bool __result) {
            if (current == null || !IsSurvivalRoom(__instance) || !(__0 is VCreature) || __0 is VPlayer) return true;
            try { __0.Dispose(); } catch { }
            __result = false;
            return false;
        }
        /// <summary>
        /// The arena never completes: CheckComplete reports false, and switching to the cleared or
        /// failed state is skipped.
        /// </summary>
        private static bool BeforeComplete(DungeonRoom __instance, ref bool __result) {
            if (!IsSurvivalRoom(__instance)) return true;
            __result = false;
            return false;
        }
        private static bool BeforeDungeonState(DungeonRoom __instance, DungeonState __0) {
            return !IsSurvivalRoom(__instance) || (__0 != DungeonState.DungeonClear && __0 != DungeonState.Failed);
        }
        /// <summary>
        /// During the return, a waiting room from this manager gets the pre-departure train
        /// settings and reports its roll as done without rolling, so the train keeps its earlier
        /// choices.
        /// </summary>
        private static bool BeforeReturnedTrainRoll(VWaitingRoom __instance, ref bool __result) {
            SurvivalNativeWorld mode = current;
            if (mode == null) return true;
            lock (mode.gate) {
                if (!mode.view.Active || !mode.view.Returning || !mode.returnSent || __instance.RoomManager != mode.manager) return true;
                foreach (KeyValuePair<string, object> setting in mode.trainSettings) Write(__instance, setting.Key, setting.Value);
                __result = true;
                return false;
            }
        }
        /// <summary>
        /// A leaving player is marked disconnected and no longer connected. A participant who
        /// leaves is also eliminated and cannot take part again this round.
        /// </summary>
        private static void BeforeUnregisterPlayer(VRoomManager __instance, ulong __0) {
            SurvivalNativeWorld mode = current; if (mode == null) return;
            lock (mode.gate) if (mode.view.Active && mode.manager == __instance) {
                string id = __0.ToString(CultureInfo.InvariantCulture);
                mode.disconnected.Add(id);
                if (mode.participants.Contains(id)) mode.eliminated.Add(id);
                mode.connectedPlayers.Remove(__0);
            }
        }
        /// <summary>
        /// While a round is active, registration with this manager is refused for anyone who is not
        /// a participant, so outsiders can't join mid-round.
        /// </summary>
        private static bool BeforeRegisterPlayer(VRoomManager __instance, ulong __0, ref MsgErrorCode __result) {
            SurvivalNativeWorld mode = current;
            if (mode == null) return true;
            lock (mode.gate) {
                if (!mode.view.Active || mode.manager != __instance || mode.participants.Contains(__0.ToString(CultureInfo.InvariantCulture))) return true;
                __result = MsgErrorCode.RoomNotExist;
                return false;
            }
        }
        /// <summary>
        /// Runs only after a successful registration. It clears the disconnected mark and records
        /// the host flag, but does not remove the player from eliminated.
        /// </summary>
        private static void AfterRegisterPlayer(VRoomManager __instance, ulong __0, bool __1, MsgErrorCode __result) {
            SurvivalNativeWorld mode = current; if (mode == null || __result != MsgErrorCode.None) return;
            lock (mode.gate) if (mode.view.Active && mode.manager == __instance) { mode.disconnected.Remove(__0.ToString(CultureInfo.InvariantCulture)); mode.connectedPlayers[__0] = __1; }
        }
        /// <summary>
        /// Saving is refused while results are suppressed for the current world.
        /// </summary>
        private static bool BeforeSave(ref MsgErrorCode __result) {
            if (!SuppressNormalRunResults) return true;
            __result = MsgErrorCode.ForbiddenRequest;
            return false;
        }
        /// <summary>
        /// Event logs are skipped only for the round's own world while suppression applies.
        /// </summary>
        private static bool BeforeReports(VWorld __instance) {
            SurvivalNativeWorld mode = current;
            return mode == null || mode.world != __instance || !SuppressNormalRunResults;
        }
        /// <summary>
        /// Decides player-on-player damage in survival rooms. Damage is allowed only during play,
        /// with both players in the arena, both active participants, and on opposite teams: a
        /// hunter may hit a survivor and a survivor may hit a hunter, but same-team hits are
        /// skipped. Damage involving non-players is left to the game.
        /// </summary>
        private static bool BeforeDamage(ApplyDamageArgs __0) {
            SurvivalNativeWorld mode = current;
            if (mode == null || __0 == null) return true;
            VPlayer attacker = __0.Attacker as VPlayer, victim = __0.Victim as VPlayer;
            if (attacker == null || victim == null || !IsSurvivalRoom(victim.VRoom)) return true;
            lock (mode.gate) {
                if (victim.VRoom != mode.arena || attacker.VRoom != mode.arena || !mode.view.Active || !mode.playing || mode.view.Returning) return false;
                string attackerId = Id(attacker), victimId = Id(victim);
                return mode.participants.Contains(attackerId) && mode.participants.Contains(victimId) && !mode.eliminated.Contains(attackerId) && !mode.eliminated.Contains(victimId) && !mode.disconnected.Contains(attackerId) && !mode.disconnected.Contains(victimId) && mode.hunters.Contains(attackerId) != mode.hunters.Contains(victimId);
            }
        }
        /// <summary>
        /// Uses the same team rule for targeting. When the rule allows it, the game's own check
        /// decides. Otherwise the target is reported invalid.
        /// </summary>
        private static bool BeforeCombatTarget(VActor __instance, VActor __1, ref bool __result) {
            SurvivalNativeWorld mode = current;
            VPlayer attacker = __instance as VPlayer, victim = __1 as VPlayer;
            if (mode == null || attacker == null || victim == null || !IsSurvivalRoom(victim.VRoom)) return true;
            lock (mode.gate) {
                if (!(!mode.view.Active || !mode.playing || mode.view.Returning || attacker.VRoom != mode.arena || victim.VRoom != mode.arena || !mode.participants.Contains(Id(attacker)) || !mode.participants.Contains(Id(victim)) || mode.eliminated.Contains(Id(attacker)) || mode.eliminated.Contains(Id(victim)) || mode.disconnected.Contains(Id(attacker)) || mode.disconnected.Contains(Id(victim)) || mode.hunters.Contains(Id(attacker)) == mode.hunters.Contains(Id(victim)))) return true;
                __result = false;
                return false;
            }
        }
        /// <summary>
        /// In the arena, only active participants may act, and only while playing. In this
        /// manager's waiting room before the return, actions are refused unless they come from the
        /// authorized departure on this thread.
        /// </summary>
        private static bool BeforePlayerAction(VCreature __instance, ref MsgErrorCode __result) {
            SurvivalNativeWorld mode = current;
            VPlayer player = __instance as VPlayer;
            if (mode == null || player == null) return true;
            lock (mode.gate) {
                if (!mode.view.Active) return true;
                if (player.VRoom != mode.arena) {
                    if (!(player.VRoom is VWaitingRoom) || player.VRoom.RoomManager != mode.manager || mode.returnSent) return true;
                    if (IsAuthorizedDeparture) return true;
                    __result = MsgErrorCode.ForbiddenRequest;
                    return false;
                }
                if (mode.playing && mode.participants.Contains(Id(player)) && !mode.eliminated.Contains(Id(player)) && !mode.disconnected.Contains(Id(player))) return true;
                __result = MsgErrorCode.ForbiddenRequest;
                return false;
            }
        }
        /// <summary>
        /// While confinement is on, a participant's position update in the arena is accepted only
        /// if it leaves the position unchanged, or if it is an indoor point during play or
        /// placement. Dead, eliminated or disconnected participants can't move. Updates with
        /// non-finite values are rejected. Other refusals also stop the player and force their
        /// position back.
        /// </summary>
        private static bool BeforePosition(VActor __instance, ReluProtocol.PosWithRot __0) {
            SurvivalNativeWorld mode = current;
            if (mode == null) return true;
            lock (mode.gate) {
                if (!mode.view.Active || !mode.confine || __instance.VRoom != mode.arena) return true;
                VPlayer player = __instance as VPlayer;
                if (player == null || !mode.participants.Contains(Id(player))) return true;
                if (__0 == null || !Finite(__0.pos) || !Finite(__0.pitch) || !Finite(__0.yaw)) return false;
                string id = Id(player);
                if (player.LifeCycle == VCreatureLifeCycle.Alive && !player.Wasted && !mode.eliminated.Contains(id) && !mode.disconnected.Contains(id)) {
                    Vector3 position = player.PositionVector;
                    if (__0.x == position.x && __0.y == position.y && __0.z == position.z) return true;
                    if ((mode.playing || mode.placing) && mode.InsideMovement(__0.pos)) return true;
                }
                try { __instance.MovementControlUnit.StopMove(true, false); __instance.MovementControlUnit.ForceSyncPosition(TeleportReason.GM); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Copies the dictionary with each non-null item cloned, so changes to either side don't
        /// affect the other. A null source gives an empty result.
        /// </summary>
        private static Dictionary<int, ItemElement> CloneItems(IDictionary<int, ItemElement> source) {
            var result = new Dictionary<int, ItemElement>();
            if (source != null) foreach (KeyValuePair<int, ItemElement> pair in source) result[pair.Key] = pair.Value == null ? null : pair.Value.Clone();
            return result;
        }

        /// <summary>
        /// Rebuilds a RoomDrainInfo entry by entry, cloning items and positions and copying
        /// transition data through CopyValue, so the train's loot, stash and reservations can be
        /// applied more than once.
        /// </summary>
        private static RoomDrainInfo CloneDrain(RoomDrainInfo source) {
            RoomDrainInfo result = new RoomDrainInfo(source.RoomID, source.CycleCount);
            result.SetBoostedItem(source.BoostedItemMasterID, source.BoostedRate);
            foreach (DrainLootingObjectInfo loot in source.GetLootingObjects()) result.AddLootingObject(loot.ItemElement.Clone(), loot.PosWithRot.Clone(), loot.ReasonOfSpawn);
            foreach (KeyValuePair<long, PlayerTransitionData> pair in source.GetPlayerTransitionStates()) result.SetPlayerTransitionData(pair.Key, (PlayerTransitionData)CopyValue(pair.Value));
            result.SetStash(CloneItems(source.Stashes));
            result.SetTramUpgradeList(new List<int>(source.TramUpgradeList));
            result.SetDarkMatterConvertedItemIDs(new List<long>(source.DarkMatterConvertedItemIDs));
            foreach (KeyValuePair<long, List<int>> reservation in source.ItemsToProvide) foreach (int item in reservation.Value) result.AddReservedItem(reservation.Key, item);
            return result;
        }

        /// <summary>
        /// Copies every instance field of the session through CopyValue, except the report and
        /// death-witness managers, which keep the values a new GameSessionInfo starts with. Any
        /// field type CopyValue doesn't handle makes the whole clone throw.
        /// </summary>
        private static GameSessionInfo CloneSession(GameSessionInfo source) {
            GameSessionInfo result = new GameSessionInfo();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo field in typeof(GameSessionInfo).GetFields(flags)) {
                if (field.IsStatic || field.FieldType == typeof(PlayReportManager) || field.FieldType == typeof(DeathWitnessManager)) continue;
                field.SetValue(result, CopyValue(field.GetValue(source)));
            }
            return result;
        }

        /// <summary>
        /// Copies values recursively. Transition and loot records are memberwise-cloned with every
        /// field copied again. Value types and strings are shared. Items and positions use their
        /// own Clone. Dictionaries and lists are rebuilt as the same type. Anything else throws.
        /// </summary>
        private static object CopyValue(object value) {
            if (value == null) return null;
            Type type = value.GetType();
            if (value is PlayerTransitionData || value is DrainLootingObjectInfo) {
                // These are POCO server and protocol objects; set every field, public or private.
                object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (FieldInfo field in type.GetFields(flags)) {
                    if (field.IsStatic) continue;
                    field.SetValue(copy, CopyValue(field.GetValue(value)));
                }
                return copy;
            }
            if (type.IsValueType || type == typeof(string)) return value;
            ItemElement item = value as ItemElement;
            if (item != null) return item.Clone();
            ReluProtocol.PosWithRot position = value as ReluProtocol.PosWithRot;
            if (position != null) return position.Clone();
            IDictionary dictionary = value as IDictionary;
            // Assumes the collection type has a parameterless constructor. Keys are copied as well
            // as values.
            if (dictionary != null) { IDictionary copy = (IDictionary)Activator.CreateInstance(type); foreach (DictionaryEntry entry in dictionary) copy.Add(CopyValue(entry.Key), CopyValue(entry.Value)); return copy; }
            IList list = value as IList;
            if (list != null) { IList copy = (IList)Activator.CreateInstance(type); foreach (object entry in list) copy.Add(CopyValue(entry)); return copy; }
            throw new InvalidOperationException("Donnée de session non clonable : " + type.FullName);
        }

        /// <summary>
        /// Does nothing unless the actor is still in the room. After removal it checks again and
        /// throws if the actor is still there.
        /// </summary>
        private static void RemoveNow(IVroom room, VActor actor) {
            if (room == null || actor == null || room.FindActorByObjectID(actor.ObjectID) != actor) return;
            try { if (actor.MovementControlUnit != null) actor.MovementControlUnit.StopMove(true, false); } catch { }
            Call(room, "RemoveActor", actor.ObjectID);
            if (room.FindActorByObjectID(actor.ObjectID) == actor) throw new InvalidOperationException("Suppression du pion en attente.");
        }
        private static readonly BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Looks the method up by name on the runtime type, so an overloaded name resolves the way
        /// AccessTools resolves it.
        /// </summary>
        private static object Call(object target, string name, params object[] arguments) { MethodInfo method = AccessTools.Method(target.GetType(), name); if (method == null) throw new MissingMethodException(target.GetType().Name, name); return method.Invoke(target, arguments); }
        /// <summary>
        /// Walks from the runtime type up through its base types. At each level a property with any
        /// setter wins over a field of the same name. It throws if no level has either.
        /// </summary>
        private static void Write(object target, string name, object value) {
            for (Type type = target.GetType(); type != null; type = type.BaseType) {
                PropertyInfo property = type.GetProperty(name, InstanceMembers | BindingFlags.Public);
                if (property != null && property.GetSetMethod(true) != null) { property.SetValue(target, value, null); return; }
                FieldInfo field = type.GetField(name, InstanceMembers | BindingFlags.Public);
                if (field != null) { field.SetValue(target, value); return; }
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }
        private static VWorld NativeWorld() { return Hub.s == null ? null : GameAdapter.Read(Hub.s, "vworld") as VWorld; }
        private static ExcelDataManager Data() { DataManager dataManager = Hub.s == null ? null : GameAdapter.Read(Hub.s, "dataman") as DataManager; return dataManager == null ? null : dataManager.ExcelDataManager; }
        /// <summary>
        /// Every player key in this class is the SteamID as an invariant decimal string.
        /// </summary>
        private static string Id(VPlayer player) { return player.SteamID.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Also rejects magnitudes of 1e7 or more, which caps path sample counts and coordinates
        /// accepted from position updates.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 10000000; }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Strips the three name prefixes and the "_LV5" suffix and turns underscores into spaces.
        /// Null becomes an empty string.
        /// </summary>
        private static string FriendlyMap(string value) {
            return (value ?? "").Replace("STRING_MAP_NAME_A_", "").Replace("STRING_MAP_NAME_B_", "").Replace("STRING_MAP_NAME_C_", "").Replace("_LV5", "").Replace('_', ' ');
        }
    }
}
