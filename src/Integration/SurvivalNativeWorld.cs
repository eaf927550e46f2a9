/*
 * Runs a host-only prop-hunt round on one of the game's large native maps by borrowing the train's
 * own departure. It records the train, its session, its drain data and each player's inventory and
 * stats, then swaps in a cloned, join-locked session and lets the train start the chosen dungeon.
 * Afterwards it puts back the original session, the train settings and the player backups. All
 * state sits behind one lock. Each step runs as a command on the manager, train or arena executor
 * through QueueOn, while Update picks the next step from a few flags. Harmony prefixes, installed
 * once per process, block monsters, completion, saving, reports, stray damage, actions and
 * movement in tagged rooms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json;
using ReluProtocol;
using ReluProtocol.Enum;
using ReluServerBase.Threading;
using UnityEngine;
using Bifrost.Cooked;

namespace MimesisPowerUps.Integration
{
    public sealed partial class SurvivalNativeWorld : IDisposable
    {
        /// <summary>
        /// The newest constructed instance. Every static prefix copies it into a local and then
        /// locks that instance's gate, so constructing a new instance redirects all hooks to it.
        /// </summary>
        private static SurvivalNativeWorld current;
        /// <summary>
        /// Becomes 1 once patches are installed. The compare-exchange makes later constructors skip
        /// installation, and a failed install resets it to 0 so a later construction can retry.
        /// </summary>
        private static int installed;
        /// <summary>
        /// Tags arena rooms without keeping them alive. IsSurvivalRoom only checks membership here,
        /// so the spawn and completion prefixes can answer without taking the gate.
        /// </summary>
        private static readonly ConditionalWeakTable<DungeonRoom,object> survivalRooms=new ConditionalWeakTable<DungeonRoom,object>();
        private static readonly BindingFlags InstanceMembers=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        /// <summary>
        /// The single lock for all mutable instance state. Public calls, queued commands, the
        /// cleanup timer and the prefixes all take it, so commands never interleave with UI calls.
        /// </summary>
        private readonly object gate=new object();
        private readonly System.Random random=new System.Random();
        /// <summary>
        /// Survivors and hunters come from ConfigureTeams, and the player sets here are keyed by
        /// Id's decimal SteamID text. Participants are rebuilt from the train in CaptureTrain, and
        /// eliminated holds participants who died or left while playing.
        /// </summary>
        private readonly HashSet<string> survivors=new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> hunters=new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> participants=new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> disconnected=new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> eliminated=new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a SteamID to that player's IsHost flag. RestoreForTrain replays these entries into
        /// the original session, and BeforeUnregisterPlayer and AfterRegisterPlayer keep the map
        /// current.
        /// </summary>
        private readonly Dictionary<ulong,bool> connectedPlayers=new Dictionary<ulong,bool>();
        /// <summary>
        /// The last UID seen for each SteamID. ReadPlayers refreshes it, and on restore only
        /// entries still present in connectedPlayers are written back.
        /// </summary>
        private readonly Dictionary<ulong,long> knownPlayerUids=new Dictionary<ulong,long>();
        /// <summary>
        /// Pawn bookkeeping, keyed by owner id. PurgeUnauthorized and BeginArenaReturn remove these
        /// actors from the room before clearing the maps.
        /// </summary>
        private readonly HashSet<VMonster> permitted=new HashSet<VMonster>();
        private readonly Dictionary<string,VMonster> pawns=new Dictionary<string,VMonster>(StringComparer.Ordinal);
        private readonly Dictionary<string,int> pawnTypes=new Dictionary<string,int>(StringComparer.Ordinal);
        /// <summary>
        /// One equipment object per loaded participant, created in PrepareLoadoutsNow, updated on
        /// every arena poll and retired on return or reset.
        /// </summary>
        private readonly Dictionary<string,SurvivalHunterEquipment> loadouts=new Dictionary<string,SurvivalHunterEquipment>(StringComparer.Ordinal);
        /// <summary>
        /// A validated copy of the prop definitions: unique item ids, at most 512 entries, replaced
        /// only while no round is active.
        /// </summary>
        private readonly List<MimesisPowerUps.Core.PropHuntObjectDefinition> propCatalog=new List<MimesisPowerUps.Core.PropHuntObjectDefinition>();
        private readonly Dictionary<string,MimesisPowerUps.Core.PropHuntObjectDefinition> disguises=new Dictionary<string,MimesisPowerUps.Core.PropHuntObjectDefinition>(StringComparer.Ordinal);
        private readonly Dictionary<string,PropHuntHitboxes> propHitboxes=new Dictionary<string,PropHuntHitboxes>(StringComparer.Ordinal);
        /// <summary>
        /// For each survivor, the PropTime value (in seconds) before which ChangeProp is ignored.
        /// Each assignment sets it 2 s ahead.
        /// </summary>
        private readonly Dictionary<string,double> propNextChange=new Dictionary<string,double>(StringComparer.Ordinal);
        private string shotgunCarrierId="";
        /// <summary>
        /// Backups taken while the players are still on the train. Each backup is restored at most
        /// once per player, and restoredPlayers records who is done.
        /// </summary>
        private readonly Dictionary<string,PlayerBackup> playersBefore=new Dictionary<string,PlayerBackup>(StringComparer.Ordinal);
        private readonly HashSet<string> restoredPlayers=new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The live state, changed only under the gate. BeginInternal and FinishIdle replace it
        /// whole, and callers get a deep copy through Snapshot.
        /// </summary>
        private SurvivalNativeSnapshot view=new SurvivalNativeSnapshot();
        /// <summary>
        /// Values of the train's selection and roll members, read in CaptureTrain and written back
        /// onto the returned train so the next normal run keeps its choices.
        /// </summary>
        private readonly Dictionary<string,object> trainSettings=new Dictionary<string,object>();
        /// <summary>
        /// Fixed at Begin. ContextValid compares them with the adapter on every step, so a host or
        /// save change aborts the round.
        /// </summary>
        private string saveKey="";
        private string hostId="";
        private VWorld world;
        private VRoomManager manager;
        private VWaitingRoom train;
        private DungeonRoom arena;
        /// <summary>
        /// originalSession is left untouched while the temporary clone is installed on the manager,
        /// and it is put back during restore.
        /// </summary>
        private GameSessionInfo originalSession;
        private GameSessionInfo temporarySession;
        /// <summary>
        /// A private copy of the train's drain data. It is cloned again each time it is applied, so
        /// the stored copy itself is never handed to the game.
        /// </summary>
        private RoomDrainInfo originalDrain;
        /// <summary>
        /// Bumped by BeginInternal and FinishIdle. A queued command that captured an older value
        /// returns without running.
        /// </summary>
        private long generation;
        /// <summary>
        /// Only one QueueOn command is tracked at a time. queuedTicket is nonzero while it is
        /// pending, and clearing it makes that command skip when it finally runs.
        /// </summary>
        private long nextTicket;
        private long queuedTicket;
        private DateTime queuedAt;
        private DateTime startedAt;
        /// <summary>
        /// Throttles Update to one step every 200 ms. Setting it to MinValue makes the next Update
        /// act at once.
        /// </summary>
        private DateTime nextPoll;
        private DateTime waitingRequestedAt;
        private DateTime arenaStopAt;
        private bool disposed;
        /// <summary>
        /// transitionSent means the game accepted the departure. returnSent means the return path
        /// has started. returnPacketSent means a stop request for the arena was issued.
        /// sessionRestored means RestoreForTrain has finished.
        /// </summary>
        private bool transitionSent;
        private bool returnSent;
        private bool returnPacketSent;
        private bool sessionRestored;
        private bool placeRequested;
        private bool huntersPlaceRequested;
        private bool loadoutsRequested;
        /// <summary>
        /// confine turns on BeforePosition's checks. placing lets placement teleports through for
        /// as long as it stays true.
        /// </summary>
        private bool confine;
        private bool playing;
        private bool placing;
        /// <summary>
        /// Actions waiting for the arena executor, capped at 32. PollArena runs at most one per
        /// pass, and the queue is emptied on return or reset.
        /// </summary>
        private readonly Queue<Action<DungeonRoom>> roomCommands=new Queue<Action<DungeonRoom>>();
        /// <summary>
        /// Set on the first Update that finds the context invalid, so a pending ticket is dropped
        /// just once before the detached restore is queued.
        /// </summary>
        private bool detachedRestore;
        private EventTimer cleanupTimer;
        private int cleanupTimerId;
        private bool cleanupScheduled;
        /// <summary>
        /// Volatile because SuppressNormalRunResults reads it from the save and report hooks
        /// without taking the gate.
        /// </summary>
        private volatile bool suppressResults;
        private string spawnNotice="";
        /// <summary>
        /// Path measurements from each candidate entry to each other candidate. They survive
        /// between polls so the 32-check budget per pass can resume, and they are cleared once a
        /// search succeeds or fails.
        /// </summary>
        private readonly Dictionary<Vector3,Dictionary<Vector3,ReachableSpawn>> spawnRoutes = new Dictionary<Vector3,Dictionary<Vector3,ReachableSpawn>>();
        /// <summary>
        /// Distance is the measured indoor path length, or -1 when no fully indoor path was found.
        /// </summary>
        private sealed class ReachableSpawn
        {
            public Vector3 Point;
            public float Distance;
        }
        /// <summary>
        /// While the current time is before this value, PollArena skips the entry search. It is set
        /// 2 s ahead when there are no candidates and 5 s ahead when no candidates are linked.
        /// </summary>
        private DateTime nextSpawnSearch=DateTime.MinValue;
        /// <summary>
        /// The state of the incremental map capture. planRoom detects a new arena, and planFailures
        /// counts attempts toward the limit of 4 that sets MapFailed.
        /// </summary>
        private MimesisPowerUps.Core.SurvivalMapRaster roomPlan;
        private DungeonRoom planRoom;
        private DateTime nextPlanAttempt=DateTime.MinValue;
        private int planFailures;
        private bool planTerminalFailure;
        private string planDiagnostic="";

        /// <summary>
        /// Non-zero only on the thread that is inside DepartTrain's call to OnRequestStartGame.
        /// BeforePlayerAction lets the train's own departure through while it is set.
        /// </summary>
        public static bool IsAuthorizedDeparture { get { return authorizedDeparture>0; } }
        [ThreadStatic] private static int authorizedDeparture;

        public SurvivalNativeWorld(Harmony harmony)
        {
            if(harmony==null) throw new ArgumentNullException("harmony");
            // Assigned before the install guard, so even when the patches already exist, every
            // hook now serves this instance.
            current=this;
            if(Interlocked.CompareExchange(ref installed,1,0)!=0) return;
            try
            {
                // The helper patch sets are installed first, inside the same guard, so one failure
                // rolls back the installed flag for the whole set.
                NativeInventoryRestore.Install(harmony);
                CustomModeHazards.Install(harmony);
                CustomModeLootSpawning.Install(harmony);
                PropHuntShotDamage.Install(harmony);
                Hook(harmony,typeof(DungeonRoom),"Initialize","BeforeDungeonInitialize");
                Hook(harmony,typeof(DungeonRoom),"SpawnEntireGroup","BeforeArenaRoutine");
                Hook(harmony,typeof(DungeonRoom),"SpawnSpecialMonsterFromSpawnedActorDatas","BeforeArenaRoutine");
                Hook(harmony,typeof(IVroom),"ExecuteCreatureSpawn","BeforeCreatureSpawn");
                Hook(harmony,typeof(IVroom),"SpawnMonster","BeforeMonsterSpawn");
                Hook(harmony,typeof(IVroom),"CreateMonster","BeforeMonsterFactory");
                Hook(harmony,typeof(IVroom),"CreateSummon","BeforeSummonFactory");
                Hook(harmony,typeof(IVroom),"AddActor","BeforeActorAdd");
                Hook(harmony,typeof(IVroom),"ScheduleBargeInKill","BeforeCreatureSpawn");
                Hook(harmony,typeof(DungeonRoom),"CheckComplete","BeforeComplete");
                Hook(harmony,typeof(DungeonRoom),"SetDungeonState","BeforeDungeonState");
                Hook(harmony,typeof(VWaitingRoom),"RollDiceDungeon","BeforeReturnedTrainRoll");
                Hook(harmony,typeof(VRoomManager),"OnUnregistPlayer","BeforeUnregisterPlayer");
                // Registration needs both a prefix, which rejects outsiders, and a postfix, which
                // records successful joins. The shared Hook helper only takes a prefix.
                harmony.Patch(AccessTools.Method(typeof(VRoomManager),"OnRegistPlayer"),
                    new HarmonyMethod(typeof(SurvivalNativeWorld),"BeforeRegisterPlayer"),new HarmonyMethod(typeof(SurvivalNativeWorld),"AfterRegisterPlayer"));
                Hook(harmony,typeof(VActor),"SetPosition","BeforePosition");
                Hook(harmony,typeof(VCreature),"CanAction","BeforePlayerAction");
                Hook(harmony,typeof(StatManager),"ApplyDamage","BeforeDamage");
                Hook(harmony,typeof(StatManager),"OnDamaged","BeforeDamage");
                // IsValidTarget can have overloads, so only overloads with exactly two parameters
                // are patched. BeforeCombatTarget reads the second argument.
                foreach(MethodInfo method in typeof(VActor).GetMethods(InstanceMembers))
                    if(method.Name=="IsValidTarget"&&method.GetParameters().Length==2) harmony.Patch(method,new HarmonyMethod(typeof(SurvivalNativeWorld),"BeforeCombatTarget"));
                Hook(harmony,typeof(MaintenanceRoom),"SaveGameData","BeforeSave");
                Hook(harmony,typeof(VWorld),"SendGameEventLogs","BeforeReports");
                SurvivalHunterEquipment.Install(harmony);
                // Unsubscribing first means the handler stays attached exactly once.
                PropHuntShotDamage.ShotFired-=HandlePropShot;
                PropHuntShotDamage.ShotFired+=HandlePropShot;
            }
            catch { Interlocked.Exchange(ref installed,0); throw; }
        }
        /// <summary>
        /// Resolves the target method by name alone and attaches the named private static method of
        /// this class as its prefix.
        /// </summary>
        private static void Hook(Harmony harmony,Type type,string method,string prefix)
        { harmony.Patch(AccessTools.Method(type,method),new HarmonyMethod(typeof(SurvivalNativeWorld),prefix)); }

        public static bool SuppressNormalRunResults
        {
            // True only while a round has results suppressed and the native world is still the one
            // the round started in. A stale instance after a world change reports false.
            get { var local=current; return local!=null&&local.suppressResults&&NativeWorld()==local.world; }
        }
        public static bool IsSurvivalRoom(IVroom room)
        { object ignored; DungeonRoom dungeon=room as DungeonRoom; return dungeon!=null&&survivalRooms.TryGetValue(dungeon,out ignored); }
        /// <summary>
        /// Builds fresh element objects for every list so callers can keep or change the copy
        /// without touching the state the executors mutate.
        /// </summary>
        public SurvivalNativeSnapshot Snapshot
        {
            get
            {
                lock(gate)
                {
                    var copy=new SurvivalNativeSnapshot { Token=view.Token,Status=view.Status,Active=view.Active,Entering=view.Entering,
                        Ready=view.Ready,Returning=view.Returning,TestMode=view.TestMode,LoadoutsReady=view.LoadoutsReady,RoomId=view.RoomId,DungeonMasterId=view.DungeonMasterId,MapId=view.MapId,
                        Entry=view.Entry==null?null:view.Entry.Copy(),MinX=view.MinX,MaxX=view.MaxX,MinZ=view.MinZ,MaxZ=view.MaxZ,
                        MapPlanIsApproximate=view.MapPlanIsApproximate,MapReady=view.MapReady,MapFailed=view.MapFailed,MapStatus=view.MapStatus,
                        GridWidth=view.GridWidth,GridHeight=view.GridHeight };
                    foreach(MimesisPowerUps.Core.SurvivalMapFloorRaster floor in view.MapFloors) copy.MapFloors.Add(new MimesisPowerUps.Core.SurvivalMapFloorRaster{Y=floor.Y,Cells=floor.Cells});
                    foreach(SurvivalNativeWall wall in view.Walls) copy.Walls.Add(new SurvivalNativeWall{X1=wall.X1,Z1=wall.Z1,X2=wall.X2,Z2=wall.Z2});
                    foreach(SurvivalPoint point in view.MonsterPoints) copy.MonsterPoints.Add(point.Copy());
                    foreach(SurvivalNativePlayer player in view.Players) copy.Players.Add(new SurvivalNativePlayer
                    {PlayerId=player.PlayerId,Name=player.Name,ActorId=player.ActorId,Alive=player.Alive,Health=player.Health,
                        MaxHealth=player.MaxHealth,X=player.X,Y=player.Y,Z=player.Z,Yaw=player.Yaw,PropItemId=player.PropItemId,
                        PropName=player.PropName,PropSizeX=player.PropSizeX,PropSizeY=player.PropSizeY,PropSizeZ=player.PropSizeZ});
                    foreach(SurvivalNativePawn pawn in view.Pawns) copy.Pawns.Add(new SurvivalNativePawn{PlayerId=pawn.PlayerId,ActorId=pawn.ActorId,MasterId=pawn.MasterId,Alive=pawn.Alive});
                    foreach(SurvivalNativeHunter hunter in view.Hunters) copy.Hunters.Add(new SurvivalNativeHunter{PlayerId=hunter.PlayerId,ActorId=hunter.ActorId,Ready=hunter.Ready,ShotgunCarrier=hunter.ShotgunCarrier,Alive=hunter.Alive,Health=hunter.Health,MaxHealth=hunter.MaxHealth});
                    return copy;
                }
            }
        }
        /// <summary>
        /// Lists only active dungeon masters whose map name ends in _LV5. Duplicates are dropped on
        /// the pair of name and map id, and the list is sorted by display name. For example,
        /// STRING_MAP_NAME_A_OLD_MINE_LV5 with map 12 becomes "OLD MINE · 12".
        /// </summary>
        public List<SurvivalNativeMap> GetMaps()
        {
            var maps=new List<SurvivalNativeMap>();
            ExcelDataManager data=Data();
            if(data==null||data.DungeonInfoDict==null) return maps;
            var seen=new HashSet<string>();
            foreach(KeyValuePair<int,DungeonMasterInfo> pair in data.DungeonInfoDict)
            {
                DungeonMasterInfo master=pair.Value;
                if(master==null||!master.IsActive||!(master.mapName??"").EndsWith("_LV5",StringComparison.Ordinal)) continue;
                foreach(int mapId in master.MapIDs)
                {
                    MapMasterInfo map=data.GetMapInfo(mapId);
                    if(map==null) continue;
                    string stableKey=master.mapName+":"+mapId.ToString(CultureInfo.InvariantCulture);
                    if(!seen.Add(stableKey)) continue;
                    maps.Add(new SurvivalNativeMap{DungeonMasterId=pair.Key,MapId=mapId,Width=map.SizeX,
                        Depth=map.SizeY,Name=FriendlyMap(master.mapName)+" · "+mapId.ToString(CultureInfo.InvariantCulture)});
                }
            }
            maps.Sort((a,b)=>StringComparer.CurrentCultureIgnoreCase.Compare(a.Name,b.Name));
            return maps;
        }
        public void Begin(string expectedSaveKey,int dungeonMasterId,int mapId,string token)
        { BeginInternal(expectedSaveKey,dungeonMasterId,mapId,token,false); }
        public void BeginTest(string expectedSaveKey,int dungeonMasterId,int mapId,string token)
        { BeginInternal(expectedSaveKey,dungeonMasterId,mapId,token,true); }
        /// <summary>
        /// Refuses silently with a status message unless the host is on a running train with a
        /// matching save key, an offered map and a loaded prop catalog. On success it bumps
        /// generation so earlier commands are void, then queues ResolveTrain on the manager
        /// executor.
        /// </summary>
        private void BeginInternal(string expectedSaveKey,int dungeonMasterId,int mapId,string token,bool testMode)
        {
            lock(gate)
            {
                if(disposed||view.Active) return;
                GameAdapter adapter=GameAdapter.Instance;
                if(adapter==null||!adapter.IsHost||!adapter.CanPresentRewards||string.IsNullOrEmpty(token)||
                    adapter.SaveKey!=expectedSaveKey||!(Hub.Main is InTramWaitingScene)) { view.Status="Le mode se lance depuis le train en marche, une fois tout le monde revenu."; return; }
                bool mapExists=false;
                foreach(SurvivalNativeMap map in GetMaps()) if(map.DungeonMasterId==dungeonMasterId&&map.MapId==mapId) mapExists=true;
                if(!mapExists) { view.Status="Cette grande carte native n'est pas disponible."; return; }
                if(propCatalog.Count==0) { view.Status="Les apparences d'objets ne sont pas encore disponibles."; return; }
                world=NativeWorld(); if(world==null||!world.Running) { view.Status="Partie indisponible."; return; }
                // Results are suppressed from this point, so a save or report attempt made during
                // the round is blocked, even before the train departs.
                manager=world.VRoomManager; saveKey=expectedSaveKey; hostId=adapter.LocalPlayerId; generation++; suppressResults=true;
                view=new SurvivalNativeSnapshot { Active=true,Entering=true,TestMode=testMode,Token=token,DungeonMasterId=dungeonMasterId,MapId=mapId,Status=testMode?"Préparation du test solo…":"Préparation de la carte…" };
                // Test mode overrides any configured teams: the host becomes the only survivor,
                // and there are no hunters.
                if(testMode){ survivors.Clear(); hunters.Clear(); survivors.Add(hostId); }
                // A provisional participant list. CaptureTrain rebuilds it from the players
                // actually on the train.
                participants.Clear(); foreach(string id in survivors) participants.Add(id); foreach(string id in hunters) participants.Add(id);
                startedAt=DateTime.UtcNow; nextPoll=DateTime.MinValue;
                QueueOn(ManagerExecutor(),ResolveTrain);
            }
        }
        /// <summary>
        /// An id listed on both sides stays a survivor. Null or empty ids are ignored, and both
        /// sets are replaced, not merged.
        /// </summary>
        public void ConfigureTeams(IEnumerable<string> survivorIds,IEnumerable<string> monsterIds)
        {
            lock(gate)
            {
                survivors.Clear(); hunters.Clear();
                if(survivorIds!=null) foreach(string id in survivorIds) if(!string.IsNullOrEmpty(id)) survivors.Add(id);
                if(monsterIds!=null) foreach(string id in monsterIds) if(!string.IsNullOrEmpty(id)&&!survivors.Contains(id)) hunters.Add(id);
            }
        }
        /// <summary>
        /// Only raises a flag. PollArena performs the move on the arena executor once the map is
        /// ready, then clears the flag.
        /// </summary>
        public void PlaceSurvivorsAtEntry()
        { lock(gate) { placeRequested=true; } }
        public void PlaceHuntersAtDistantPoints() { lock(gate){huntersPlaceRequested=true;} }

        /// <summary>
        /// All-or-nothing: any null, invalid or duplicate entry, or a 513th item, throws before the
        /// stored catalog changes, and an empty result also throws.
        /// </summary>
        public void ConfigurePropCatalog(IEnumerable<MimesisPowerUps.Core.PropHuntObjectDefinition> catalog)
        {
            lock(gate)
            {
                if(view.Active) throw new InvalidOperationException("Une manche est déjà en cours.");
                var copy=new List<MimesisPowerUps.Core.PropHuntObjectDefinition>(); var ids=new HashSet<int>();
                if(catalog!=null) foreach(MimesisPowerUps.Core.PropHuntObjectDefinition item in catalog)
                {
                    if(item==null||!item.IsValid()||!ids.Add(item.ItemId)||copy.Count>=512)
                        throw new ArgumentException("Catalogue d'objets invalide.");
                    copy.Add(item.Copy());
                }
                if(copy.Count==0) throw new ArgumentException("Aucune apparence d'objet disponible.");
                propCatalog.Clear(); propCatalog.AddRange(copy);
            }
        }
        /// <summary>
        /// Monotonic seconds from the stopwatch counter, unaffected by wall-clock changes, used
        /// only for prop cooldowns.
        /// </summary>
        private static double PropTime()
        { return Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency; }
        /// <summary>
        /// Rounds the remaining time up. With 1.2 s left it returns 2, and once the deadline has
        /// passed it returns 0.
        /// </summary>
        public int ChangePropCooldownSeconds(string id)
        { lock(gate) { double end; return id!=null&&propNextChange.TryGetValue(id,out end)?Math.Max(0,(int)Math.Ceiling(end-PropTime())):0; } }
        /// <summary>
        /// Checked once here and again inside the queued action, because the round, the token or
        /// the player's state can change before the arena executor runs it.
        /// </summary>
        public void ChangeProp(string id,string token)
        {
            lock(gate)
            {
                if(!view.Active||!playing||view.Returning||view.Token!=token||!survivors.Contains(id)) return;
                RunOnRoomExecutor(room=>
                {
                    if(!view.Active||!playing||view.Returning||view.Token!=token||room!=arena||
                        eliminated.Contains(id)||disconnected.Contains(id)) return;
                    VPlayer player=FindPlayer(id); double nextTime;
                    if(player==null||player.Wasted||player.LifeCycle!=VCreatureLifeCycle.NORMAL||
                        (propNextChange.TryGetValue(id,out nextTime)&&PropTime()<nextTime)) return;
                    AssignProp(player,id); nextPoll=DateTime.MinValue;
                });
            }
        }
        /// <summary>
        /// Picks a random prop other than the current one. With 5 props and the current one at
        /// index 2, a repeat pick of 2 becomes (2+1+r)%5 for r in 0..3, giving 3, 4, 0 or 1. An
        /// existing hitbox is resized, and a failed resize throws.
        /// </summary>
        private void AssignProp(VPlayer player,string id)
        {
            if(propCatalog.Count==0) throw new InvalidOperationException("Apparences d'objets indisponibles.");
            MimesisPowerUps.Core.PropHuntObjectDefinition current; disguises.TryGetValue(id,out current);
            int index=random.Next(propCatalog.Count);
            if(current!=null&&propCatalog.Count>1&&propCatalog[index].ItemId==current.ItemId)
                index=(index+1+random.Next(propCatalog.Count-1))%propCatalog.Count;
            MimesisPowerUps.Core.PropHuntObjectDefinition selected=propCatalog[index];
            Vector3 size=new Vector3(selected.SizeX,selected.SizeY,selected.SizeZ);
            PropHuntHitboxes existing;
            if(propHitboxes.TryGetValue(id,out existing)) { if(!existing.Resize(size)) throw new InvalidOperationException("Transformation impossible pour ce joueur."); }
            else propHitboxes[id]=new PropHuntHitboxes(player,size);
            disguises[id]=selected.Copy(); propNextChange[id]=PropTime()+2.0;
        }
        /// <summary>
        /// Each dispose error is swallowed so one broken hitbox cannot stop the rest, or the map
        /// clearing after them.
        /// </summary>
        private void ReleasePropHitboxes()
        {
            foreach(PropHuntHitboxes hitbox in propHitboxes.Values) { try { hitbox.Dispose(); } catch { } }
            propHitboxes.Clear(); disguises.Clear(); propNextChange.Clear();
        }
        /// <summary>
        /// Only records the request. The listed hunters must equal the round's hunter set exactly,
        /// and the carrier must be one of them whenever there are hunters. PollArena builds the
        /// equipment.
        /// </summary>
        public void PrepareLoadouts(IEnumerable<string> hunterIds,string shotgunCarrier)
        {
            lock(gate)
            {
                if(!view.Active||view.Returning||loadoutsRequested||view.LoadoutsReady) return;
                var planned=new HashSet<string>(hunterIds??new string[0],StringComparer.Ordinal);
                if(!planned.SetEquals(hunters)||(hunters.Count>0&&!hunters.Contains(shotgunCarrier)))
                    throw new InvalidOperationException("Les équipements doivent correspondre aux chasseurs de cette manche.");
                shotgunCarrierId=shotgunCarrier; loadoutsRequested=true; nextPoll=DateTime.MinValue;
            }
        }
        public void SetPlaying(bool enabled)
        {
            // Play turns on only when the map and the loadouts are ready and no return is pending.
            // Turning it off leaves confine set, so players stay held in place.
            lock(gate) { playing=enabled&&view.Ready&&view.LoadoutsReady&&!view.Returning; if(playing) confine=true; nextPoll=DateTime.MinValue; }
        }
        /// <summary>
        /// Queues the pawn request. CreatePawnOnRoomExecutor always throws, so the exception
        /// reaches QueueOn's handler through PollArena, which sets the interrupted status and marks
        /// the round as returning.
        /// </summary>
        public void SpawnAuthorizedMonster(string playerId,int masterId)
        {
            RunOnRoomExecutor(room=>CreatePawnOnRoomExecutor(playerId,masterId));
        }
        /// <summary>
        /// Only flags the return. The next Update routes to BeginArenaReturn or RestoreForTrain on
        /// the proper executor.
        /// </summary>
        public void ReturnToTrain()
        {
            lock(gate)
            {
                if(!view.Active) return;
                view.Returning=true; view.Ready=false; view.Status="Retour au train…"; nextPoll=DateTime.MinValue;
            }
        }
        internal DungeonRoom NativeRoom { get { lock(gate) return view.Active?arena:null; } }
        internal string NativeToken { get { lock(gate) return view.Token; } }
        /// <summary>
        /// Silently drops the action when no round is active, a return is underway, or 32 actions
        /// are already waiting.
        /// </summary>
        internal void RunOnRoomExecutor(Action<DungeonRoom> action)
        {
            if(action==null) return;
            lock(gate)
            {
                if(!view.Active||view.Returning||roomCommands.Count>=32) return;
                roomCommands.Enqueue(action); nextPoll=DateTime.MinValue;
            }
        }
        /// <summary>
        /// A polling state machine. It handles a lost context first, then waits up to 5 s for a
        /// pending command, throttles to 200 ms, and finally queues the single step that fits the
        /// current flags.
        /// </summary>
        public void Update()
        {
            lock(gate)
            {
                if(!view.Active) return;
                // The host, save or world changed. If the world has stopped, state is reset at
                // once. Otherwise the pending ticket is abandoned and a detached restore is
                // queued, then retried every 5 s.
                if(!ContextValid()) { view.Ready=false; view.Returning=true; view.Status="Restauration de la partie normale…";
                    if(world==null||!world.Running) { ForgetStoppedWorld(); return; }
                    if(!detachedRestore) { queuedTicket=0; nextTicket++; detachedRestore=true; }
                    if(queuedTicket!=0&&(DateTime.UtcNow-queuedAt).TotalSeconds>=5) { queuedTicket=0; nextTicket++; }
                    if(queuedTicket==0) QueueOn(ManagerExecutor(),RestoreDetachedContext);
                    return; }
                // A command is still pending. After 5 s without a reply it is abandoned: clearing
                // the ticket makes it skip if it runs later.
                if(queuedTicket!=0)
                {
                    if((DateTime.UtcNow-queuedAt).TotalSeconds<5) return;
                    queuedTicket=0; nextTicket++; view.Status="La transition attend la réponse du jeu…";
                }
                if(DateTime.UtcNow<nextPoll) return;
                nextPoll=DateTime.UtcNow.AddMilliseconds(200);
                // Once the return has started, the session is restored first, and then the return
                // is awaited.
                if(returnSent) { QueueOn(ManagerExecutor(),sessionRestored?(Action)FinishReturnIfReady:RestoreForTrain); return; }
                if(arena!=null) { QueueOn(arena.GetCommandExecutor(),PollArena); return; }
                // Before the departure, and with no session swap yet, the chain starts (or
                // restarts) from ResolveTrain.
                if(!transitionSent&&temporarySession==null) { QueueOn(ManagerExecutor(),ResolveTrain); return; }
                QueueOn(ManagerExecutor(),FindArenaOrReturnedTrain);
            }
        }
        /// <summary>
        /// Runs on the manager executor. It finds the host's waiting room and requires the session
        /// to be InTransit, then continues on the train's executor.
        /// </summary>
        private void ResolveTrain()
        {
            if(!ContextValid()) throw new InvalidOperationException("L'hôte ou la sauvegarde a changé.");
            if(temporarySession!=null) { FindArenaOrReturnedTrain(); return; }
            VPlayer host=FindHost(); train=host==null?null:host.VRoom as VWaitingRoom;
            if(train==null||train.IsSessionEnding) throw new InvalidOperationException("Le train n'est plus disponible.");
            originalSession=manager.GetGameSessionInfo();
            if(originalSession==null||originalSession.GameSessionState!=VGameSessionState.InTransit)
                throw new InvalidOperationException("Le train n'est pas en déplacement.");
            QueueOn(train.GetCommandExecutor(),CaptureTrain);
        }
        /// <summary>
        /// Runs on the train executor. It records the drain data, every real player's backup,
        /// IsHost flag and UID, and the train's selection members, all before anything is changed.
        /// </summary>
        private void CaptureTrain()
        {
            if(!ContextValid()||train==null||train.IsSessionEnding) throw new InvalidOperationException("Le départ a été annulé.");
            // The member is read before ExtractRoomInfo and written back in the finally block, so
            // when it held a value, it ends up holding that value again.
            object deferred=GameAdapter.Read(train,"_currentCycleDefered");
            try { originalDrain=CloneDrain((RoomDrainInfo)Call(train,"ExtractRoomInfo",false)); }
            finally { if(deferred!=null) Write(train,"_currentCycleDefered",deferred); }
            playersBefore.Clear(); participants.Clear(); connectedPlayers.Clear(); knownPlayerUids.Clear(); disconnected.Clear(); eliminated.Clear();
            train.IterateAllPlayer(player=>{
                if(player==null||player.SteamID==0) return;
                string playerId=Id(player); participants.Add(playerId); playersBefore[playerId]=new PlayerBackup(player);
                connectedPlayers[player.SteamID]=player.IsHost; knownPlayerUids[player.SteamID]=player.UID;
            });
            if(!participants.Contains(hostId)||participants.Count==0) throw new InvalidOperationException("Joueurs absents du train.");
            // Test mode needs the host alone on the train and flagged as host. A normal round
            // needs between 2 and 18 players.
            if(view.TestMode) { if(participants.Count!=1||!connectedPlayers.ContainsKey(ulong.Parse(hostId,CultureInfo.InvariantCulture))||!connectedPlayers[ulong.Parse(hostId,CultureInfo.InvariantCulture)]) throw new InvalidOperationException("Le test solo exige que l'hôte soit seul dans le train."); }
            else if(participants.Count<2||participants.Count>18) throw new InvalidOperationException("Une manche Survie exige entre 2 et 18 joueurs. Utilise le test solo pour essayer seul.");
            trainSettings.Clear();
            foreach(string name in new[]{"CurrentSelectedDungeonMasterID","FirstCandidateDungeonMasterID","SecondCandidateDungeonMasterID","BackToMaintenance","JackpotSlotIndex","WeatherRainySlotIndex","FirstCrashlandingDungeonMasterID","SecondCrashlandingDungeonMasterID","_rolled"}) trainSettings[name]=GameAdapter.Read(train,name);
            QueueOn(ManagerExecutor(),InstallTemporarySession);
        }
        /// <summary>
        /// Installs a deep clone of the session, carrying a fresh copy of the drain data and locked
        /// against joins, directly into the manager's field. The original object stays untouched
        /// for the restore.
        /// </summary>
        private void InstallTemporarySession()
        {
            if(!ContextValid()||manager.GetGameSessionInfo()!=originalSession) throw new InvalidOperationException("La session a changé avant le départ.");
            temporarySession=CloneSession(originalSession); temporarySession.ApplyDrainInfo(CloneDrain(originalDrain));
            temporarySession.SetJoinLocked(true); Write(manager,"_gameSessionInfo",temporarySession);
            QueueOn(train.GetCommandExecutor(),DepartTrain);
        }
        /// <summary>
        /// Runs on the train executor. If a return was requested meanwhile, it skips the departure
        /// and restores instead. The counter marks this thread so BeforePlayerAction lets the start
        /// request through.
        /// </summary>
        private void DepartTrain()
        {
            if(!ContextValid()) throw new InvalidOperationException("Le départ a été annulé.");
            if(view.Returning) { QueueOn(ManagerExecutor(),RestoreWithoutArena); return; }
            authorizedDeparture++;
            MsgErrorCode result;
            // The seed is drawn from 1 to int.MaxValue−1. Any result other than NONE throws, and
            // QueueOn's handler then marks the round as returning.
            try { result=train.OnRequestStartGame(view.DungeonMasterId,random.Next(1,int.MaxValue),view.MapId); }
            finally { authorizedDeparture--; }
            if(result!=MsgErrorCode.NONE) throw new InvalidOperationException("Le jeu a refusé le départ : "+result);
            transitionSent=true; view.Status="Chargement de la grande carte…";
        }
        /// <summary>
        /// Runs on the manager executor after the departure. It scans the manager's rooms for the
        /// dungeon that matches this round, tags it, and hands polling to that room's executor.
        /// </summary>
        private void FindArenaOrReturnedTrain()
        {
            if(returnSent) { FinishReturnIfReady(); return; }
            if(arena!=null) { QueueOn(arena.GetCommandExecutor(),PollArena); return; }
            IDictionary rooms=GameAdapter.Read(manager,"_vrooms") as IDictionary;
            if(rooms!=null) foreach(DictionaryEntry entry in rooms)
            {
                DungeonRoom candidate=entry.Value as DungeonRoom;
                if(candidate!=null&&MatchesArena(candidate)) { MarkArena(candidate); QueueOn(candidate.GetCommandExecutor(),PollArena); return; }
            }
            // A return requested before the game accepted the departure needs no arena, so the
            // session is restored straight away.
            if(view.Returning&&!transitionSent) { RestoreWithoutArena(); return; }
            if((DateTime.UtcNow-startedAt).TotalSeconds>60)
                view.Status="Le jeu n'a pas terminé le chargement. Le retour reste en attente.";
        }
        /// <summary>
        /// A room counts as the arena only while a round is active, the temporary session is still
        /// installed, and the room belongs to this manager with the chosen dungeon master and map
        /// ids.
        /// </summary>
        private bool MatchesArena(DungeonRoom room)
        {
            DungeonProperty property=room.Property as DungeonProperty;
            return view.Active&&temporarySession!=null&&room.RoomManager==manager&&property!=null&&
                property.DungeonMasterID==view.DungeonMasterId&&property.PickedMapID==view.MapId&&
                manager.GetGameSessionInfo()==temporarySession;
        }
        /// <summary>
        /// Runs on the arena executor every poll. The order is: purge creatures, read players, wait
        /// for all loads, find the entry, build the map, handle placement and loadouts, run one
        /// queued action, and refresh pawns.
        /// </summary>
        private void PollArena()
        {
            if(arena==null) return;
            if(view.Returning) { BeginArenaReturn(); return; }
            if(!ContextValid()) return;
            PurgeUnauthorized(); ReadPlayers(arena); view.RoomId=arena.RoomID;
            HashSet<ulong> ready=GameAdapter.Read(arena,"_levelLoadCompleteActorIDs") as HashSet<ulong>;
            bool allReady=participants.Count>0&&ready!=null;
            // Each connected participant must be in the room's load-complete set and present in
            // the room. Disconnected participants are skipped so they cannot stall loading.
            foreach(string id in participants)
            {
                if(disconnected.Contains(id)) continue;
                ulong parsed; bool present=false;
                foreach(SurvivalNativePlayer player in view.Players) if(player.PlayerId==id) present=true;
                if(!ulong.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out parsed)||ready==null||!ready.Contains(parsed)||!present) allReady=false;
            }
            if(!allReady||!arena.IsPlayable())
            {
                view.Ready=false; view.Entering=true; view.Status="Chargement de la carte : attente des joueurs…";
                return;
            }
            // The entry search may take several passes because of its check budget.
            // nextSpawnSearch spaces out retries after a failure.
            if(view.Entry==null)
            {
                if(DateTime.UtcNow<nextSpawnSearch) return;
                if(!BuildIndoorPoints()) return;
            }
            if(!view.MapReady) BuildRoomPlan();
            view.Ready=true;
            view.Entering=false;
            // The flags are cleared after one placement. Confinement turns on so players cannot
            // walk off before play starts.
            if(view.Ready && placeRequested) { PlaceSurvivorsNow(); placeRequested=false; confine=true; }
            if(view.Ready && huntersPlaceRequested) { PlaceHuntersNow(); huntersPlaceRequested=false; confine=true; }
            if(view.Ready && loadoutsRequested && !view.LoadoutsReady) PrepareLoadoutsNow();
            foreach(SurvivalHunterEquipment equipment in loadouts.Values) equipment.Update();
            // Players are read again so the view reflects the placement and the new disguises made
            // in this pass.
            ReadPlayers(arena); view.Status=string.IsNullOrEmpty(spawnNotice)?"Carte prête.":spawnNotice;
            if(roomCommands.Count>0) roomCommands.Dequeue().Invoke(arena);
            // Before play starts, every player's movement in the arena is stopped on each pass.
            if(!playing) arena.IterateAllPlayer(player=>{ if(player!=null&&player.MovementControlUnit!=null) player.MovementControlUnit.StopMove(true,false); });
            view.Pawns.Clear(); foreach(KeyValuePair<string,VMonster> item in pawns)
            {
                VMonster pawn=item.Value;
                view.Pawns.Add(new SurvivalNativePawn{PlayerId=item.Key,ActorId=pawn.ObjectID,MasterId=pawnTypes[item.Key],
                    Alive=pawn.LifeCycle==VCreatureLifeCycle.NORMAL&&arena.FindActorByObjectID(pawn.ObjectID)==pawn});
            }
        }
        /// <summary>
        /// Collects indoor creature spawn points and sorts them by distance from the preferred
        /// player start point. Test mode takes the nearest point. Otherwise it takes the first
        /// candidate with a fully indoor path to another candidate. Hunter points are those whose
        /// path distance is at least 20 m, or every reachable point when even the farthest is
        /// closer than 20 m.
        /// </summary>
        private bool BuildIndoorPoints()
        {
            List<Vector3> candidates=new List<Vector3>();
            HashSet<Vector3> seen=new HashSet<Vector3>();
            IDictionary spawnedActors=GameAdapter.Read(arena,"_spawnedActorDatas") as IDictionary;
            if(spawnedActors!=null) foreach(DictionaryEntry item in spawnedActors)
            {
                SpawnedActorData data=item.Value as SpawnedActorData;
                if(data!=null&&data.IsIndoor&&data.Pos!=null&&
                    (data.MarkerType==MapMarkerType.CreatureSpawnPoint||data.MarkerType==MapMarkerType.AutoSpawnPoint||data.MarkerType==MapMarkerType.AutoSpawnPointByTrigger))
                    AddIndoorCandidate(candidates,seen,data.Pos.pos);
            }
            DynamicDataManager dynamicData=Hub.s==null?null:GameAdapter.Read(Hub.s,"dynamicDataMan") as DynamicDataManager;
            if(dynamicData!=null)
            {
                foreach(KeyValuePair<int,MapMarker_CreatureSpawnPoint> pair in dynamicData.GetAllMonsterSpawnPoints())
                    if(pair.Value!=null&&pair.Value.IsIndoor&&pair.Value.pos!=null) AddIndoorCandidate(candidates,seen,pair.Value.pos.pos);
                foreach(KeyValuePair<int,MapMarker_CreatureSpawnPoint> pair in dynamicData.GetAllSpecialMonsterSpawnPoints())
                    if(pair.Value!=null&&pair.Value.IsIndoor&&pair.Value.pos!=null) AddIndoorCandidate(candidates,seen,pair.Value.pos.pos);
            }
            if(candidates.Count==0) { view.Status="La carte n'a pas de point de créature intérieur sûr."; nextSpawnSearch=DateTime.UtcNow.AddSeconds(2); return false; }
            Vector3 origin=candidates[0];
            IDictionary startSpawns=GameAdapter.Read(arena,"_playerStartSpawnPoints") as IDictionary;
            SpawnPointData firstSpawn=null;
            if(startSpawns!=null) foreach(DictionaryEntry item in startSpawns)
            {
                SpawnPointData spawn=item.Value as SpawnPointData;
                // Prefers a point flagged IsFirstSpawnPoint, then the lowest Index. Points with
                // non-finite coordinates are ignored.
                if(spawn!=null&&spawn.Pos!=null&&Finite(spawn.Pos.pos)&&(firstSpawn==null||
                    (spawn.IsFirstSpawnPoint&&!firstSpawn.IsFirstSpawnPoint)||
                    (spawn.IsFirstSpawnPoint==firstSpawn.IsFirstSpawnPoint&&spawn.Index<firstSpawn.Index)))
                    firstSpawn=spawn;
            }
            if(firstSpawn!=null) origin=firstSpawn.Pos.pos;
            candidates.Sort((a,b)=>(a-origin).sqrMagnitude.CompareTo((b-origin).sqrMagnitude));
            if(view.TestMode)
            {
                view.Entry=SurvivalPoint.From(candidates[0]);
                view.MonsterPoints.Clear(); foreach(Vector3 point in candidates) view.MonsterPoints.Add(SurvivalPoint.From(point));
                spawnNotice="Carte de test prête.";
                return true;
            }
            int checks=0; DateTime start=DateTime.UtcNow;
            foreach(Vector3 entry in candidates)
            {
                List<ReachableSpawn> reachable=new List<ReachableSpawn>();
                Dictionary<Vector3,ReachableSpawn> cached;
                if(!spawnRoutes.TryGetValue(entry,out cached)) { cached=new Dictionary<Vector3,ReachableSpawn>(); spawnRoutes.Add(entry,cached); }
                foreach(Vector3 point in candidates)
                {
                    // Points within 0.1 m of the entry count as the entry itself.
                    if((point-entry).sqrMagnitude<0.01f) continue;
                    ReachableSpawn item;
                    if(!cached.TryGetValue(point,out item))
                    {
                        // At most 32 new path checks or 100 ms per pass. The cache is kept, so the
                        // next poll resumes where this one stopped.
                        if(checks>=32||(DateTime.UtcNow-start).TotalMilliseconds>=100) { view.Status="Recherche des points intérieurs reliés…"; return false; }
                        checks++;
                        float measured; bool canReach=PathInside(entry,point,out measured)&&measured>0.1f;
                        item=new ReachableSpawn { Point=point, Distance=canReach?measured:-1f };
                        cached.Add(point,item);
                    }
                    if(item.Distance>0.1f) reachable.Add(item);
                }
                if(reachable.Count==0) continue;
                reachable.Sort((a,b)=>b.Distance.CompareTo(a.Distance));
                // For example, reachable distances of 35, 24 and 12 give required = 35, and 35 and
                // 24 are kept. Distances of 15 and 8 are both kept, and the notice reports 15 m.
                float required=reachable[0].Distance;
                view.Entry=SurvivalPoint.From(entry);
                view.MonsterPoints.Clear();
                foreach(ReachableSpawn item in reachable)
                    if(required<20f||item.Distance>=20f)
                        view.MonsterPoints.Add(SurvivalPoint.From(item.Point));
                spawnNotice=required<20f?"Carte prête : séparation intérieure maximale de "+Math.Floor(required).ToString(CultureInfo.InvariantCulture)+" m.":"Carte prête.";
                spawnRoutes.Clear();
                return true;
            }
            view.Status="La carte n'a pas deux points de créature reliés par un chemin entièrement intérieur."; spawnRoutes.Clear();
            nextSpawnSearch=DateTime.UtcNow.AddSeconds(5); return false;
        }
        /// <summary>
        /// The point is marked as seen before it is checked, so a point that fails the indoor test
        /// is not tested again.
        /// </summary>
        private void AddIndoorCandidate(List<Vector3> candidates,HashSet<Vector3> seen,Vector3 point)
        {
            if(!seen.Add(point)) return;
            if(Inside(point,0.5f)) candidates.Add(point);
        }
        /// <summary>
        /// Captures the floor plan step by step, 16384 units of work per poll. Attempts restart
        /// when the arena changes. Failures retry after 2 s, or after 10 s once four have failed,
        /// and a terminal capture diagnostic stops any more attempts for that room.
        /// </summary>
        private void BuildRoomPlan()
        {
            if(planRoom!=arena) { planRoom=arena; roomPlan=null; nextPlanAttempt=DateTime.MinValue; planFailures=0; planTerminalFailure=false; planDiagnostic=""; view.MapFailed=false; view.MapStatus="Préparation du plan…"; }
            if(planTerminalFailure) return;
            try
            {
                if(roomPlan==null)
                {
                    if(DateTime.UtcNow<nextPlanAttempt) return;
                    SurvivalMapCapture.Diagnostic diagnostic;
                    roomPlan=SurvivalMapCapture.Create(arena,out diagnostic);
                    planDiagnostic=diagnostic.ToString();
                    if(roomPlan==null)
                    {
                        planFailures++;
                        view.MapFailed=diagnostic.Terminal||planFailures>=4; planTerminalFailure=diagnostic.Terminal;
                        view.MapStatus=view.MapFailed?"Plan indisponible : "+diagnostic.Message:diagnostic.Message;
                        nextPlanAttempt=DateTime.UtcNow.AddSeconds(view.MapFailed?10:2);
                        return;
                    }
                    view.MapFailed=false;
                    view.MapStatus="Construction du plan des pièces…";
                }
                roomPlan.Step(16384);
                if(!roomPlan.Complete) return;
                // A capture that completes with no floors counts as a failure, and the next
                // attempt starts from scratch.
                if(roomPlan.Floors.Count==0)
                {
                    roomPlan=null; planFailures++; view.MapFailed=planFailures>=4;
                    view.MapStatus="Le plan des pièces n'a pas encore pu être construit.";
                    nextPlanAttempt=DateTime.UtcNow.AddSeconds(view.MapFailed?10:2);
                    return;
                }
                view.MinX=roomPlan.MinX; view.MaxX=roomPlan.MaxX; view.MinZ=roomPlan.MinZ; view.MaxZ=roomPlan.MaxZ;
                view.GridWidth=roomPlan.Width; view.GridHeight=roomPlan.Height;
                view.MapFloors.Clear();
                view.Walls.Clear();
                foreach(MimesisPowerUps.Core.SurvivalMapFloorRaster floor in roomPlan.Floors)
                    view.MapFloors.Add(new MimesisPowerUps.Core.SurvivalMapFloorRaster{Y=floor.Y,Cells=floor.Cells});
                view.MapReady=true; view.MapFailed=false; view.MapStatus=""; roomPlan=null; planFailures=0;
            }
            catch(Exception error)
            {
                roomPlan=null;
                planFailures++;
                planDiagnostic=error.GetType().Name+"; "+planDiagnostic;
                view.MapFailed=planFailures>=4;
                view.MapStatus=view.MapFailed?"Le plan n'a pas pu être généré pour cette carte. Une nouvelle tentative sera faite automatiquement.":"Le plan se reconstruit…";
                nextPlanAttempt=DateTime.UtcNow.AddSeconds(view.MapFailed?10:2);
            }
        }
        /// <summary>
        /// The strict test used for spawn candidates and hunter points. It adds a nav-mesh
        /// clearance of at least 0.1 m to the indoor-space checks.
        /// </summary>
        private bool Inside(Vector3 point,float radius)
        {
            ISpaceGroup indoor=arena==null?null:GameAdapter.Read(arena,"_dungeonSpaceGroup") as ISpaceGroup;
            return Finite(point)&&NavMeshConstants.IsValid(point)&&arena!=null&&arena.ValidPosition(point)&&
                indoor!=null&&indoor.GetSpace(point)!=null&&
                world.IsSafelyInsideNavMesh(point,Math.Max(0.1f,radius));
        }
        /// <summary>
        /// The lighter test that BeforePosition uses on every confined move. It skips the nav-mesh
        /// clearance check.
        /// </summary>
        private bool InsideMovement(Vector3 point)
        {
            ISpaceGroup indoor=arena==null?null:GameAdapter.Read(arena,"_dungeonSpaceGroup") as ISpaceGroup;
            return indoor!=null&&InsidePathPoint(indoor,point);
        }
        private bool PathInside(Vector3 start,Vector3 end)
        {
            float ignored; return PathInside(start,end,out ignored);
        }
        /// <summary>
        /// Finds a path and requires every corner, and samples spaced at most 0.5 m apart along
        /// each segment, to be indoors. A 1.2 m segment gives 3 steps, so the points at 0.4 m and
        /// 0.8 m are checked, and the length is the sum of the segment lengths.
        /// </summary>
        private bool PathInside(Vector3 start,Vector3 end,out float length)
        {
            length=0;
            List<Vector3> path; if(!world.FindPath(start,end,out path)||path==null||path.Count==0) return false;
            ISpaceGroup indoor=GameAdapter.Read(arena,"_dungeonSpaceGroup") as ISpaceGroup;
            if(indoor==null) return false;
            for(int i=0;i<path.Count;i++)
            {
                Vector3 point=path[i]; if(!InsidePathPoint(indoor,point)) return false;
                if(i==0) continue;
                Vector3 delta=point-path[i-1];
                float magnitude=(float)Math.Sqrt(delta.sqrMagnitude);
                if(!Finite(magnitude)) return false;
                length+=magnitude;
                int samples=(int)Math.Ceiling(magnitude/0.5f);
                for(int sample=1;sample<samples;sample++)
                    if(!InsidePathPoint(indoor,path[i-1]+delta*(sample/(float)samples))) return false;
            }
            return Finite(length);
        }
        private bool InsidePathPoint(ISpaceGroup indoor,Vector3 point)
        {
            return Finite(point)&&NavMeshConstants.IsValid(point)&&arena.ValidPosition(point)&&indoor.GetSpace(point)!=null;
        }
        /// <summary>
        /// Every living survivor who has not been eliminated is moved to the same entry point.
        /// placing stays true during the moves so BeforePosition does not snap them back.
        /// </summary>
        private void PlaceSurvivorsNow()
        {
            placing=true;try { arena.IterateAllPlayer(player=>{ if(player!=null&&survivors.Contains(Id(player))&&!eliminated.Contains(Id(player))&&player.LifeCycle==VCreatureLifeCycle.NORMAL&&!player.Wasted) player.MoveToPosition(ToPos(view.Entry.Vector),ActorMoveCause.PLAYER_REQ); }); } finally { placing=false; }
        }
        /// <summary>
        /// Hands out hunter points round-robin. Each hunter tries points from the shared index
        /// onward, and the index advances only after a placement. With 3 points, if point 1 fails
        /// for the second hunter, that hunter takes point 2 and the next hunter starts at point 2.
        /// </summary>
        private void PlaceHuntersNow()
        {
            if(view.MonsterPoints.Count==0) throw new InvalidOperationException("Aucun point intérieur de départ n'est disponible.");
            int index=0;
            placing=true;
            try
            {
                arena.IterateAllPlayer(player=>
                {
                    if(player==null||!hunters.Contains(Id(player))||eliminated.Contains(Id(player))||player.Wasted||player.LifeCycle!=VCreatureLifeCycle.NORMAL) return;
                    bool placed=false;
                    for(int attempt=0;attempt<view.MonsterPoints.Count;attempt++)
                    {
                        Vector3 target=view.MonsterPoints[(index+attempt)%view.MonsterPoints.Count].Vector;
                        if(!Inside(target,Math.Max(0.1f,player.MoveCollisionRadius))) continue;
                        // Outside test mode, a point must also be reachable from the entry by an
                        // indoor path.
                        if(!view.TestMode&&!PathInside(view.Entry.Vector,target)) continue;
                        player.MoveToPosition(ToPos(target),ActorMoveCause.PLAYER_REQ); placed=true; index++; break;
                    }
                    // The exception ends this pass, and QueueOn's handler turns it into a return.
                    if(!placed) throw new InvalidOperationException("Aucun point intérieur sûr ne convient au chasseur.");
                });
            }
            finally { placing=false; }
        }
        /// <summary>
        /// Creates the equipment for each loaded participant that does not have any yet. It also
        /// lifts harm blocking and undying so hits can land, and gives survivors their first
        /// disguise. Any missing player throws, leaving LoadoutsReady false.
        /// </summary>
        private void PrepareLoadoutsNow()
        {
            foreach(string id in participants)
            {
                if(disconnected.Contains(id)||eliminated.Contains(id)) continue;
                VPlayer player=FindPlayer(id);
                if(player==null) throw new InvalidOperationException("Un joueur n'est plus chargé pour les équipements.");
                if(!loadouts.ContainsKey(id))
                {
                    player.SetHarmBlocked(false);
                    StatManager stats=GameAdapter.Read(player.StatControlUnit,"StatManager") as StatManager;
                    if(stats!=null) stats.CheatUndying=false;
                    string token=view.Token;
                    // The first predicate says whether the equipment still belongs to this round
                    // and this arena. The second says whether it may be used right now, which
                    // requires play to be on and the player to be neither eliminated nor
                    // disconnected.
                    SurvivalHunterEquipment equipment=new SurvivalHunterEquipment(player,hunters.Contains(id),hunters.Contains(id),()=>{
                        lock(gate) return view.Active && !view.Returning && view.Token==token && ContextValid() && player.VRoom==arena;
                    },()=>{ lock(gate) return playing && view.Token==token && !eliminated.Contains(id) && !disconnected.Contains(id); });
                    loadouts[id]=equipment;
                    equipment.Prepare();
                    if(!hunters.Contains(id)) AssignProp(player,id);
                }
            }
            view.LoadoutsReady=true; loadoutsRequested=false;
        }
        /// <summary>
        /// Needs a non-null arena. If more than one player matched, the last one iterated would be
        /// returned.
        /// </summary>
        private VPlayer FindPlayer(string id)
        {
            VPlayer found=null;
            arena.IterateAllPlayer(p=>{ if(p!=null&&Id(p)==id) found=p; });
            return found;
        }
        internal VMonster CreatePawnOnRoomExecutor(string playerId,int masterId)
        {
            throw new InvalidOperationException("Prop Hunt utilise uniquement les joueurs et leurs déguisements.");
        }
        /// <summary>
        /// Removes pawns whose owner left, was eliminated or is not a hunter, then every non-player
        /// creature in the arena, so the map holds only players.
        /// </summary>
        private void PurgeUnauthorized()
        {
            List<string> remove=new List<string>();
            foreach(KeyValuePair<string,VMonster> item in pawns)
                if(disconnected.Contains(item.Key)||eliminated.Contains(item.Key)||!hunters.Contains(item.Key)) { RemoveNow(arena,item.Value); permitted.Remove(item.Value); remove.Add(item.Key); }
            foreach(string id in remove) { pawns.Remove(id); pawnTypes.Remove(id); }
            List<VActor> unwanted=new List<VActor>();
            arena.IterateAllActor(actor=>{ if(actor is VCreature&&!(actor is VPlayer)) unwanted.Add(actor); });
            foreach(VActor actor in unwanted) RemoveNow(arena,actor);
        }
        /// <summary>
        /// Runs on the arena executor only once. It strips pawns, disguises and equipment, stops
        /// the AI, marks the room as ending and blocks entry, then continues the restore on the
        /// manager executor.
        /// </summary>
        private void BeginArenaReturn()
        {
            if(returnSent) return;
            view.Ready=false; confine=false; playing=false;
            roomCommands.Clear();
            foreach(VMonster pawn in permitted) RemoveNow(arena,pawn);
            permitted.Clear(); pawns.Clear(); pawnTypes.Clear();
            ReleasePropHitboxes();
            foreach(SurvivalHunterEquipment equipment in loadouts.Values) equipment.Retire();
            loadouts.Clear(); view.LoadoutsReady=false; view.Hunters.Clear();
            arena.EnableAIControl(false); Write(arena,"IsSessionEnding",true); arena.BlockEntry();
            returnSent=true; QueueOn(ManagerExecutor(),RestoreForTrain);
        }
        private void RestoreWithoutArena()
        {
            returnSent=true; view.Returning=true; view.Entering=false; RestoreForTrain();
        }
        /// <summary>
        /// Runs on the manager executor. It puts the original session back, or throws if a third
        /// session has replaced it. It then reapplies a fresh copy of the drain data and syncs the
        /// player list: disconnected players are removed, connected ones are re-added, and UIDs are
        /// kept only for connected players.
        /// </summary>
        private void RestoreForTrain()
        {
            if(originalSession==null) { FinishIdle("Départ annulé."); return; }
            if(world==null||!world.Running) { ForgetStoppedWorld(); return; }
            if(manager.GetGameSessionInfo()==temporarySession) Write(manager,"_gameSessionInfo",originalSession);
            else if(manager.GetGameSessionInfo()!=originalSession) throw new InvalidOperationException("Une autre session a remplacé le mode.");
            if(originalDrain!=null) originalSession.ApplyDrainInfo(CloneDrain(originalDrain));
            foreach(string id in disconnected)
            {
                ulong steamId;
                if(ulong.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out steamId))
                    originalSession.RemoveSteamID(steamId);
            }
            foreach(KeyValuePair<ulong,bool> player in connectedPlayers)
                originalSession.AddPlayerSteamID(player.Key,player.Value);
            var knownPlayers=new Dictionary<ulong,long>();
            foreach(KeyValuePair<ulong,long> player in knownPlayerUids)
                if(connectedPlayers.ContainsKey(player.Key)) knownPlayers[player.Key]=player.Value;
            originalSession.SetPlayerUIDs(knownPlayers);
            // Requests a new waiting room. The time is recorded so FinishReturnIfReady can ask
            // again every 5 s.
            manager.InitWaitingRoom(); waitingRequestedAt=DateTime.UtcNow; sessionRestored=true;
            IDictionary rooms=GameAdapter.Read(manager,"_vrooms") as IDictionary;
            if(rooms!=null) foreach(DictionaryEntry entry in rooms)
            {
                VWaitingRoom returned=entry.Value as VWaitingRoom;
                if(returned!=null)
                {
                    // Only the first waiting room found receives the base session and the saved
                    // train settings, on that room's own executor.
                    QueueOn(returned.GetCommandExecutor(),()=>{
                        returned.ApplyBaseGameSessionInfo(originalSession);
                        foreach(KeyValuePair<string,object> setting in trainSettings) Write(returned,setting.Key,setting.Value);
                    });
                    break;
                }
            }
            // If the train never left and is still usable, the round ends immediately and nothing
            // else needs undoing.
            if(!transitionSent&&train!=null&&!train.IsSessionEnding) { FinishIdle("Départ annulé, partie normale conservée."); return; }
            nextPoll=DateTime.MinValue;
        }
        /// <summary>
        /// Used when the host or save changed. It puts back the original session only if the
        /// temporary one is still installed, then resets everything.
        /// </summary>
        private void RestoreDetachedContext()
        {
            if(manager!=null&&temporarySession!=null&&originalSession!=null&&manager.GetGameSessionInfo()==temporarySession)
                Write(manager,"_gameSessionInfo",originalSession);
            FinishIdle("Le contexte a changé. L'ancienne session normale a été libérée.");
        }
        /// <summary>
        /// Three phases, each across repeated polls: wait for a usable train, request the arena
        /// stop, then restore each player once their load completes. The round ends only when every
        /// connected participant is restored and the arena has left the manager.
        /// </summary>
        private void FinishReturnIfReady()
        {
            // Attend d'abord que le train soit de nouveau prêt avant d'arrêter
            // la grande carte.
            if(!returnPacketSent)
            {
                ReluProtocol.RoomInfo readyRoom=manager.GetReadyRoomInfo();
                VWaitingRoom currentRoom=readyRoom==null?null:manager.GetRoom(readyRoom.roomUID) as VWaitingRoom;
                // First, wait for a usable train. InitWaitingRoom is requested again every 5 s
                // until it appears.
                if(currentRoom==null||currentRoom.IsSessionEnding)
                {
                    if((DateTime.UtcNow-waitingRequestedAt).TotalSeconds>5)
                    { manager.InitWaitingRoom(); waitingRequestedAt=DateTime.UtcNow; }
                    return;
                }
                if(arena==null) { returnPacketSent=true; return; }
                Call(manager,"RequestStopDungeonRoom",arena.RoomID); arenaStopAt=DateTime.UtcNow; returnPacketSent=true;
                return;
            }
            // The stop request is repeated every 5 s until the manager no longer returns this
            // arena for its id.
            bool arenaGone=arena==null||manager.GetRoom(arena.RoomID)!=arena;
            if(!arenaGone)
            {
                if((DateTime.UtcNow-arenaStopAt).TotalSeconds>5)
                {
                    Call(manager,"RequestStopDungeonRoom",arena.RoomID);
                    arenaStopAt=DateTime.UtcNow;
                }
            }
            VPlayer host=FindHost();
            VWaitingRoom returned=host==null?null:host.VRoom as VWaitingRoom;
            if(returned==null||returned.IsSessionEnding) return;
            QueueOn(returned.GetCommandExecutor(),()=>{
                // Runs on the returned train's executor. arenaGone is the value captured before
                // queueing, so the finish waits for a later poll that sees the arena gone.
                ReadPlayers(returned); HashSet<ulong> loaded=GameAdapter.Read(returned,"_levelLoadCompleteActorIDs") as HashSet<ulong>; bool allRestored=true;
                returned.IterateAllPlayer(player=>{
                    if(player==null||player.SteamID==0||disconnected.Contains(Id(player))) return;
                    if(loaded==null||!loaded.Contains(player.SteamID)) { allRestored=false; return; }
                    string id=Id(player); PlayerBackup backup;
                    if(playersBefore.TryGetValue(id,out backup)&&!restoredPlayers.Contains(id)) { backup.Restore(player); restoredPlayers.Add(id); }
                });
                foreach(string id in participants) if(!disconnected.Contains(id)&&!restoredPlayers.Contains(id)) allRestored=false;
                if(allRestored&&arenaGone) FinishIdle("Retour au train terminé. Partie normale restaurée.");
            });
        }
        /// <summary>
        /// Rebuilds the player list from the room. While playing, a participant who died or is
        /// wasted is marked eliminated for the rest of the round. It also refreshes each hitbox and
        /// adds the disguise details.
        /// </summary>
        private void ReadPlayers(IVroom room)
        {
            view.Players.Clear();
            room.IterateAllPlayer(player=>{
                if(player==null||player.SteamID==0||disconnected.Contains(Id(player))) return;
                Vector3 position=player.PositionVector; knownPlayerUids[player.SteamID]=player.UID;
                if(playing&&participants.Contains(Id(player))&&(player.LifeCycle!=VCreatureLifeCycle.NORMAL||player.Wasted)) eliminated.Add(Id(player));
                string id=Id(player);
                MimesisPowerUps.Core.PropHuntObjectDefinition disguise;
                PropHuntHitboxes hitbox;
                if(propHitboxes.TryGetValue(id,out hitbox)) hitbox.Refresh();
                SurvivalNativePlayer snapshot=new SurvivalNativePlayer
                {PlayerId=id,Name=player.ActorName??id,ActorId=player.ObjectID,Alive=player.LifeCycle==VCreatureLifeCycle.NORMAL&&!player.Wasted&&!eliminated.Contains(id),
                    Health=player.StatControlUnit.GetCurrentHP(),MaxHealth=player.StatControlUnit.GetSpecificStatValue(StatType.MAX_HP),X=position.x,
                    Y=position.y,Z=position.z,Yaw=player.Position.yaw};
                if(disguises.TryGetValue(id,out disguise)) { snapshot.PropItemId=disguise.ItemId;snapshot.PropName=disguise.Name;snapshot.PropSizeX=disguise.SizeX;snapshot.PropSizeY=disguise.SizeY;snapshot.PropSizeZ=disguise.SizeZ; }
                view.Players.Add(snapshot);
            });
            view.Hunters.Clear();
            foreach(SurvivalNativePlayer player in view.Players)
                if(hunters.Contains(player.PlayerId)) { SurvivalHunterEquipment equipment; view.Hunters.Add(new SurvivalNativeHunter { PlayerId=player.PlayerId, ActorId=player.ActorId, Alive=player.Alive, Health=player.Health, MaxHealth=player.MaxHealth, ShotgunCarrier=true, Ready=loadouts.TryGetValue(player.PlayerId,out equipment)&&equipment.Ready }); }
        }
        /// <summary>
        /// Queues one tracked command. It skips if a newer generation or ticket exists or the round
        /// ended. An exception turns into a return once the temporary session exists, and before
        /// that it resets everything. If the executor refuses the command, the ticket is cleared
        /// and, before the departure, a return is flagged.
        /// </summary>
        private void QueueOn(CommandExecutor executor,Action action)
        {
            if(executor==null) throw new InvalidOperationException("Exécuteur natif indisponible.");
            long token=generation; long ticket=++nextTicket; queuedTicket=ticket; queuedAt=DateTime.UtcNow;
            if(!executor.Invoke(new Command(()=>{
                lock(gate) { if(token!=generation||queuedTicket!=ticket||!view.Active)
                    { return; } try { action(); } catch(Exception error) { view.Status="Mode interrompu : "+error.Message; view.Ready=false; if(temporarySession!=null) view.Returning=true; else FinishIdle(view.Status); } finally { if(queuedTicket==ticket) queuedTicket=0; } }
            })) && queuedTicket==ticket) { queuedTicket=0; view.Status="Le jeu a refusé une commande ; nouvelle tentative en attente."; if(temporarySession!=null&&!transitionSent) view.Returning=true; }
        }
        /// <summary>
        /// Valid only while the same world is running and referenced by the adapter, and the
        /// adapter still reports the same host id and save key.
        /// </summary>
        private bool ContextValid()
        {
            GameAdapter adapter=GameAdapter.Instance;
            return world!=null&&world.Running&&NativeWorld()==world&&adapter!=null&&adapter.IsHost&&
                adapter.LocalPlayerId==hostId&&adapter.SaveKey==saveKey&&GameAdapter.Read(adapter,"world")==world;
        }
        /// <summary>
        /// Searches every room of the manager, not just the train, for the host's player.
        /// </summary>
        private VPlayer FindHost()
        {
            VPlayer result=null; IDictionary rooms=manager==null?null:GameAdapter.Read(manager,"_vrooms") as IDictionary;
            if(rooms!=null) foreach(DictionaryEntry entry in rooms)
            { IVroom room=entry.Value as IVroom; if(room!=null) room.IterateAllPlayer(player=>{ if(player!=null&&player.IsHost&&Id(player)==hostId) result=player; }); }
            return result;
        }
        private CommandExecutor ManagerExecutor()
        { return manager==null?null:GameAdapter.Read(manager,"_commandExecutor") as CommandExecutor; }
        /// <summary>
        /// A full reset to idle. The generation bump voids any command still queued, and the fresh
        /// inactive view keeps only the given status.
        /// </summary>
        private void FinishIdle(string status)
        {
            ReleaseCleanupTimer(); ReleasePropHitboxes(); foreach(SurvivalHunterEquipment equipment in loadouts.Values) equipment.Retire();
            loadouts.Clear(); shotgunCarrierId=""; huntersPlaceRequested=false; loadoutsRequested=false;
            generation++; queuedTicket=0;
            view=new SurvivalNativeSnapshot { Status=status }; arena=null; train=null; originalSession=null; temporarySession=null;
            originalDrain=null;suppressResults=false;permitted.Clear();pawns.Clear();pawnTypes.Clear();playersBefore.Clear();participants.Clear();disconnected.Clear();
            eliminated.Clear();connectedPlayers.Clear();knownPlayerUids.Clear();restoredPlayers.Clear();roomCommands.Clear();transitionSent=false;returnSent=false;
            returnPacketSent=false;sessionRestored=false;placeRequested=false;confine=false;playing=false;detachedRestore=false;spawnNotice="";spawnRoutes.Clear();
            nextSpawnSearch=DateTime.MinValue;roomPlan=null;planRoom=null;nextPlanAttempt=DateTime.MinValue;planFailures=0;
            planTerminalFailure=false;planDiagnostic="";
        }
        private void ForgetStoppedWorld()
        { FinishIdle("Le monde s'est fermé ; le mode temporaire a été libéré."); }
        /// <summary>
        /// Marks the instance as disposed and starts the return. It resets at once if the world
        /// stopped. Otherwise the timer pump keeps Update running, and if nothing is pending the
        /// next return step is queued now.
        /// </summary>
        public void Dispose()
        {
            lock(gate)
            {
                disposed=true; if(!view.Active) return;
                ReturnToTrain();
                if(world==null||!world.Running) { ForgetStoppedWorld(); return; }
                ScheduleCleanupPump();
                if(queuedTicket==0)
                {
                    if(arena!=null) QueueOn(arena.GetCommandExecutor(),BeginArenaReturn);
                    else QueueOn(ManagerExecutor(),transitionSent?(Action)FindArenaOrReturnedTrain:RestoreWithoutArena);
                }
            }
        }
        /// <summary>Branche la pompe temporaire à la boucle native du jeu.</summary>
        private void ScheduleCleanupPump()
        {
            // Creates, on the manager executor, a repeating 200 ms event timer that forces a poll
            // and calls Update outside the lock, since Update takes the gate itself. A refused
            // command or a missing timer clears the flag so it can be scheduled again.
            if(cleanupScheduled) return;
            CommandExecutor nativeExecutor=ManagerExecutor();
            if(nativeExecutor==null) return;
            cleanupScheduled=true;
            if(!nativeExecutor.Invoke(new Command(()=>
            {
                lock(gate)
                {
                    if(!view.Active) { cleanupScheduled=false; return; }
                    cleanupTimer=GameAdapter.Read(manager,"_eventTimer") as EventTimer;
                    if(cleanupTimer==null) { cleanupScheduled=false; return; }
                    long token=generation;
                    cleanupTimerId=cleanupTimer.CreateTimerEvent(delegate
                    {
                        lock(gate)
                        {
                            if(token!=generation||!view.Active) return;
                            nextPoll=DateTime.MinValue;
                        }
                        Update();
                    },200,true);
                }
            }))) cleanupScheduled=false;
        }
        /// <summary>
        /// Clears the fields first, then queues the timer removal on the manager executor. Negative
        /// ids are not removed.
        /// </summary>
        private void ReleaseCleanupTimer()
        {
            EventTimer timer=cleanupTimer; int id=cleanupTimerId; cleanupTimer=null; cleanupTimerId=0; cleanupScheduled=false;
            if(timer==null||id<0) return;
            CommandExecutor nativeExecutor=ManagerExecutor();
            if(nativeExecutor!=null) nativeExecutor.Invoke(new Command(()=>timer.RemoveTimerEvent(id)));
        }
        /// <summary>
        /// Tags the arena as soon as it initializes, before its spawn routines run, so the
        /// spawn-blocking prefixes already treat it as a survival room.
        /// </summary>
        private static void BeforeDungeonInitialize(DungeonRoom __instance)
        {
            var local=current; if(local==null) return;
            lock(local.gate) { if(local.MatchesArena(__instance)) local.MarkArena(__instance); }
        }
        private void MarkArena(DungeonRoom room)
        {
            arena=room; object ignored;
            if(!survivalRooms.TryGetValue(room,out ignored)) survivalRooms.Add(room,new object());
        }
        /// <summary>
        /// Each spawn prefix returns false for tagged rooms, which skips the game's method. The
        /// value-returning variants force a false or null result.
        /// </summary>
        private static bool BeforeArenaRoutine(DungeonRoom __instance)
        { return !IsSurvivalRoom(__instance); }
        private static bool BeforeCreatureSpawn(IVroom __instance)
        { return !IsSurvivalRoom(__instance); }
        private static bool BeforeMonsterSpawn(IVroom __instance,ref bool __result)
        {
            if(!IsSurvivalRoom(__instance)) return true;
            __result=false; return false;
        }
        private static bool BeforeMonsterFactory(IVroom __instance,int __0,ref VMonster __result)
        {
            if(!IsSurvivalRoom(__instance)) return true;
            __result=null; return false;
        }
        private static bool BeforeSummonFactory(IVroom __instance,ref VSummon __result)
        {
            if(!IsSurvivalRoom(__instance)) return true;
            __result=null; return false;
        }
        /// <summary>
        /// Rejects any non-player creature before it is added, disposing it, so nothing has to be
        /// removed from the room afterwards.
        /// </summary>
        private static bool BeforeActorAdd(IVroom __instance,VActor __0,ref bool __result)
        {
            if(current==null||!IsSurvivalRoom(__instance)||!(__0 is VCreature)||__0 is VPlayer) return true;
            // Refuse avant AddActor : retirer un actor déjà enregistré pouvait
            // corrompre la session, conservée au départ.
            try { __0.Dispose(); } catch { }
            __result=false; return false;
        }
        /// <summary>
        /// A tagged dungeon never reports itself complete.
        /// </summary>
        private static bool BeforeComplete(DungeonRoom __instance,ref bool __result)
        {
            if(!IsSurvivalRoom(__instance)) return true; __result=false; return false;
        }
        /// <summary>
        /// Tagged rooms cannot switch to ENDED or LEAVING. Every other state change goes through.
        /// </summary>
        private static bool BeforeDungeonState(DungeonRoom __instance,DungeonState __0)
        { return !IsSurvivalRoom(__instance)||(__0!=DungeonState.ENDED&&__0!=DungeonState.LEAVING); }
        /// <summary>
        /// During the return, a train of this manager gets the saved settings written onto it and
        /// reports a successful roll without rolling.
        /// </summary>
        private static bool BeforeReturnedTrainRoll(VWaitingRoom __instance,ref bool __result)
        {
            var local=current; if(local==null) return true;
            lock(local.gate)
            {
                if(!local.view.Active||!local.view.Returning||!local.returnSent||
                    __instance.RoomManager!=local.manager) return true;
                foreach(KeyValuePair<string,object> setting in local.trainSettings) Write(__instance,setting.Key,setting.Value);
                __result=true; return false;
            }
        }
        /// <summary>
        /// A player who leaves during a round is marked disconnected and, if a participant,
        /// eliminated, and is removed from the connected list used at restore.
        /// </summary>
        private static void BeforeUnregisterPlayer(VRoomManager __instance,ulong __0)
        {
            var local=current; if(local==null) return;
            lock(local.gate) if(local.view.Active&&local.manager==__instance)
            { string id=__0.ToString(CultureInfo.InvariantCulture); local.disconnected.Add(id); if(local.participants.Contains(id)) local.eliminated.Add(id); local.connectedPlayers.Remove(__0); }
        }
        /// <summary>
        /// Only participants may register while a round is active. Anyone else is refused with
        /// WAITING_ROOM_ARRIVE_NOT_EXIST.
        /// </summary>
        private static bool BeforeRegisterPlayer(VRoomManager __instance,ulong __0,ref MsgErrorCode __result)
        {
            var local=current;
            if(local==null) return true;
            lock(local.gate)
            {
                if(!local.view.Active||local.manager!=__instance||
                    local.participants.Contains(__0.ToString(CultureInfo.InvariantCulture))) return true;
                __result=MsgErrorCode.WAITING_ROOM_ARRIVE_NOT_EXIST; return false;
            }
        }
        /// <summary>
        /// A participant who rejoins successfully counts as connected again, but stays eliminated.
        /// </summary>
        private static void AfterRegisterPlayer(VRoomManager __instance,ulong __0,bool __1,MsgErrorCode __result)
        {
            var local=current; if(local==null||__result!=MsgErrorCode.NONE) return;
            lock(local.gate) if(local.view.Active&&local.manager==__instance)
            { local.disconnected.Remove(__0.ToString(CultureInfo.InvariantCulture)); local.connectedPlayers[__0]=__1; }
        }
        /// <summary>
        /// Saves are refused while results are suppressed, so no progress from the round is
        /// written.
        /// </summary>
        private static bool BeforeSave(ref MsgErrorCode __result)
        {
            if(!SuppressNormalRunResults) return true;
            __result=MsgErrorCode.MAINTENANCE_ROOM_MUST_CHARGE_UNIT; return false;
        }
        /// <summary>
        /// Skips game event reports only for this round's own world while results are suppressed.
        /// </summary>
        private static bool BeforeReports(VWorld __instance)
        {
            var local=current; return local==null||local.world!=__instance||!SuppressNormalRunResults;
        }

        /// <summary>
        /// In a tagged room, damage between players passes only if the hazard rule allows it, play
        /// is on, and an active hunter hits an active survivor with an authorized shot. Damage
        /// without a player attacker is refused.
        /// </summary>
        private static bool BeforeDamage(ApplyDamageArgs __0)
        {
            var local=current; if(local==null||__0==null) return true;
            VPlayer attacker=__0.Attacker as VPlayer; VPlayer victim=__0.Victim as VPlayer;
            if(victim==null||!IsSurvivalRoom(victim.VRoom)) return true;
            if(!CustomModeHazards.AllowDamage(victim.VRoom,__0)) return false;
            if(attacker==null) return false;
            lock(local.gate)
            {
                if(victim.VRoom!=local.arena||attacker.VRoom!=local.arena||!local.view.Active||!local.playing||local.view.Returning) return false;
                string attackerId=Id(attacker),victimId=Id(victim);
                return local.participants.Contains(attackerId)&&local.participants.Contains(victimId)&&!local.eliminated.Contains(attackerId)&&!local.eliminated.Contains(victimId)&&
                    !local.disconnected.Contains(attackerId)&&!local.disconnected.Contains(victimId)&&local.hunters.Contains(attackerId)&&local.survivors.Contains(victimId)&&
                    PropHuntShotDamage.IsAuthorized(__0);
            }
        }

        /// <summary>
        /// Finds the closest active disguised survivor whose prop box the aim ray hits within 7
        /// units. It then requires a clear line from the muzzle to that distance before applying a
        /// lethal hit.
        /// </summary>
        private static void HandlePropShot(VPlayer attacker)
        {
            var local=current; if(local==null||attacker==null) return;
            lock(local.gate)
            {
                string attackerId=Id(attacker);
                if(!local.view.Active||!local.playing||local.view.Returning||attacker.VRoom!=local.arena||
                    !local.hunters.Contains(attackerId)||local.disconnected.Contains(attackerId)||
                    local.eliminated.Contains(attackerId)||attacker.LifeCycle!=VCreatureLifeCycle.NORMAL||attacker.Wasted) return;
                Vector3 origin,direction; if(!PropHuntShotDamage.GetAim(attacker,out origin,out direction)) return;
                VPlayer target=null; float range=7;
                foreach(KeyValuePair<string,MimesisPowerUps.Core.PropHuntObjectDefinition> disguise in local.disguises)
                {
                    if(local.disconnected.Contains(disguise.Key)||local.eliminated.Contains(disguise.Key)) continue;
                    VPlayer player=local.FindPlayer(disguise.Key);
                    if(player==null||player.LifeCycle!=VCreatureLifeCycle.NORMAL||player.Wasted) continue;
                    Vector3 size=new Vector3(disguise.Value.SizeX,disguise.Value.SizeY,disguise.Value.SizeZ);
                    float distance; if(!PropHuntShotDamage.TryRayHit(origin,direction,player.PositionVector,player.Position.yaw,size,7,out distance)) continue;
                    if(distance>range) continue;
                    target=player; range=distance;
                }
                if(target==null||!PropHuntShotDamage.ClearShot(local.world,origin,origin+direction*range)) return;
                PropHuntShotDamage.ApplyLethalHit(attacker,target);
            }
        }

        /// <summary>
        /// Any check of whether one player may target another in a tagged room returns false, so
        /// hits between players come only from the shot handler.
        /// </summary>
        private static bool BeforeCombatTarget(VActor __instance,VActor __1,ref bool __result)
        {
            var local=current; VPlayer first=__instance as VPlayer,second=__1 as VPlayer;
            if(local==null||first==null||second==null||!IsSurvivalRoom(second.VRoom)) return true;
            lock(local.gate) { __result=false; return false; }
        }

        // Player actions and confined coordinates.
        private static bool BeforePlayerAction(VCreature __instance,ref MsgErrorCode __result)
        {
            // While a round is active, this manager's train blocks actions until the return
            // starts, except for the authorized departure. In the arena, only participants still
            // in play may act while play is on.
            var local=current; VPlayer player=__instance as VPlayer; if(local==null||player==null) return true;
            lock(local.gate)
            {
                if(!local.view.Active) return true;
                // Le salon de retour est permis uniquement après acceptation
                // native du départ.
                if(player.VRoom!=local.arena)
                {
                    if(!(player.VRoom is VWaitingRoom)||player.VRoom.RoomManager!=local.manager||
                        local.returnSent) return true;
                    if(IsAuthorizedDeparture) return true;
                    __result=MsgErrorCode.MAINTENANCE_ROOM_MUST_CHARGE_UNIT; return false;
                }
                if(local.playing&&local.participants.Contains(Id(player))&&!local.eliminated.Contains(Id(player))&&!local.disconnected.Contains(Id(player))) return true;
                __result=MsgErrorCode.MAINTENANCE_ROOM_MUST_CHARGE_UNIT; return false;
            }
        }
        private static bool BeforePosition(VActor __instance,PosWithRot __0)
        {
            var local=current; if(local==null) return true;
            lock(local.gate)
            {
                // Confinement applies only to participants in the arena. Coordinates or angles
                // that are not finite are always refused.
                if(!local.view.Active||!local.confine||__instance.VRoom!=local.arena) return true;
                VPlayer player=__instance as VPlayer; if(player==null||!local.participants.Contains(Id(player))) return true;
                if(__0==null||!Finite(__0.pos)||!Finite(__0.pitch)||!Finite(__0.yaw)) return false;
                string id=Id(player);
                if(player.LifeCycle==VCreatureLifeCycle.NORMAL&&!player.Wasted&&!local.eliminated.Contains(id)&&!local.disconnected.Contains(id))
                {
                    Vector3 currentPosition=player.PositionVector;
                    // An unchanged position always passes, so routine syncs are not treated as
                    // movement.
                    if(__0.x==currentPosition.x&&__0.y==currentPosition.y&&__0.z==currentPosition.z) return true;
                    if((local.playing||local.placing)&&local.InsideMovement(__0.pos)) return true;
                }
                // A refused move stops the player and forces a position sync, which snaps the
                // client back to the server's position.
                try { __instance.MovementControlUnit.StopMove(true,false); __instance.MovementControlUnit.ForceSyncPosition(TeleportReason.ROUND_RESTART); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Builds a new dictionary with each non-null item cloned, so the backups and drain copies
        /// do not share item objects with the live inventory.
        /// </summary>
        private static Dictionary<int,ItemElement> CloneItems(IDictionary<int,ItemElement> source)
        {
            Dictionary<int,ItemElement> result=new Dictionary<int,ItemElement>();
            if(source!=null) foreach(KeyValuePair<int,ItemElement> item in source) result[item.Key]=item.Value==null?null:item.Value.Clone();
            return result;
        }
        /// <summary>
        /// Records harm blocking, undying, the inventory contents, slot layout, current slot, and
        /// mutable stats when the player is on the train.
        /// </summary>
        private sealed class PlayerBackup
        {
            private readonly Dictionary<int,ItemElement> items;
            private readonly Dictionary<MutableStatType,long> stats;
            private readonly bool dedicated,unlocked,harmBlocked,cheatUndying;
            private readonly int currentSlot;
            public PlayerBackup(VPlayer player)
            {
                harmBlocked=player.HarmBlocked;
                StatManager currentStats=GameAdapter.Read(player.StatControlUnit,"StatManager") as StatManager;
                cheatUndying=currentStats!=null&&currentStats.CheatUndying;
                InventoryController inventory=player.InventoryControlUnit;
                items=CloneItems(inventory.GetAllItemElements());
                dedicated=inventory.HasDedicatedSlots;
                unlocked=inventory.IsEquipSlotUnlocked;
                currentSlot=inventory.GetCurrentInvenSlotIndex();
                stats=new Dictionary<MutableStatType,long>(player.StatControlUnit.GetAllMutableStatValues());
            }
            /// <summary>
            /// Restores harm blocking and the inventory first, throwing if the inventory restore
            /// reports failure, then undying and each stat value. A fresh clone of the items is
            /// passed so the backup can be applied again.
            /// </summary>
            public void Restore(VPlayer player)
            {
                player.SetHarmBlocked(harmBlocked);
                if(!NativeInventoryRestore.Restore(player.InventoryControlUnit,CloneItems(items),dedicated,unlocked,currentSlot))
                    throw new InvalidOperationException("Restauration d'inventaire incomplète.");
                StatManager stats=GameAdapter.Read(player.StatControlUnit,"StatManager") as StatManager;
                if(stats==null) throw new InvalidOperationException("Statistiques natives indisponibles.");
                stats.CheatUndying=cheatUndying;
                foreach(KeyValuePair<MutableStatType,long> pair in this.stats) stats.SetMutableStat(pair.Key,pair.Value,null,null);
            }
        }
        /// <summary>
        /// Rebuilds the drain data member by member: cycle info, boosted item, loot, per-player
        /// transition data, stash, tram upgrades, converted item ids and reserved items.
        /// </summary>
        private static RoomDrainInfo CloneDrain(RoomDrainInfo source)
        {
            RoomDrainInfo result=new RoomDrainInfo(source.RoomID,source.CycleCount);
            result.SetBoostedItem(source.BoostedItemMasterID,source.BoostedRate);
            foreach(DrainLootingObjectInfo loot in source.GetLootingObjects()) result.AddLootingObject(loot.ItemElement.Clone(),loot.PosWithRot.Clone(),loot.ReasonOfSpawn);
            foreach(KeyValuePair<long,PlayerTransitionData> pair in source.GetPlayerTransitionStates()) result.SetPlayerTransitionData(pair.Key,(PlayerTransitionData)CopyValue(pair.Value));
            result.SetStash(CloneItems(source.Stashes));
            result.SetTramUpgradeList(new List<int>(source.TramUpgradeList));
            result.SetDarkMatterConvertedItemIDs(new List<long>(source.DarkMatterConvertedItemIDs));
            foreach(KeyValuePair<long,List<int>> reserved in source.ItemsToProvide)
                foreach(int itemId in reserved.Value) result.AddReservedItem(reserved.Key,itemId);
            return result;
        }
        /// <summary>
        /// Copies every instance field deeply, except the report and death-witness managers, which
        /// keep the values the new object was constructed with.
        /// </summary>
        private static GameSessionInfo CloneSession(GameSessionInfo source)
        {
            GameSessionInfo result=new GameSessionInfo();
            foreach(FieldInfo field in typeof(GameSessionInfo).GetFields(InstanceMembers))
                if(!field.IsStatic&&field.FieldType!=typeof(PlayReportManager)&&field.FieldType!=typeof(DeathWitnessManager)) field.SetValue(result,CopyValue(field.GetValue(source)));
            return result;
        }
        /// <summary>
        /// Transition and loot entries are shallow-cloned, then each field is deep-copied. Value
        /// types and strings are reused, items and positions are cloned, and dictionaries and lists
        /// are rebuilt recursively. Any other type throws, which aborts the session swap.
        /// </summary>
        private static object CopyValue(object value)
        {
            if(value==null) return null;
            Type type=value.GetType(); if(value is PlayerTransitionData||value is DrainLootingObjectInfo)
            { object copy=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(value,null);
              foreach(FieldInfo field in type.GetFields(InstanceMembers)) if(!field.IsStatic) field.SetValue(copy,CopyValue(field.GetValue(value))); return copy; }
            if(type.IsValueType||type==typeof(string)) return value;
            ItemElement item=value as ItemElement; if(item!=null) return item.Clone();
            PosWithRot position=value as PosWithRot; if(position!=null) return position.Clone();
            IDictionary dictionary=value as IDictionary;
            if(dictionary!=null) { IDictionary copy=(IDictionary)Activator.CreateInstance(type); foreach(DictionaryEntry pair in dictionary) copy.Add(CopyValue(pair.Key),CopyValue(pair.Value)); return copy; }
            IList list=value as IList;
            if(list!=null) { IList copy=(IList)Activator.CreateInstance(type); foreach(object element in list) copy.Add(CopyValue(element)); return copy; }
            throw new InvalidOperationException("Donnée de session non clonable : "+type.FullName);
        }
        /// <summary>
        /// Returns quietly when the actor is already gone. It throws if the room still holds the
        /// same actor after removal.
        /// </summary>
        private static void RemoveNow(IVroom room,VActor actor)
        {
            if(room==null||actor==null||room.FindActorByObjectID(actor.ObjectID)!=actor) return;
            try { if(actor.MovementControlUnit!=null) actor.MovementControlUnit.StopMove(true,false); } catch { }
            Call(room,"RemoveActor",actor.ObjectID);
            if(room.FindActorByObjectID(actor.ObjectID)==actor) throw new InvalidOperationException("Suppression du pion en attente.");
        }
        /// <summary>
        /// Resolves the method by name on the runtime type and invokes it, throwing
        /// MissingMethodException when the name is not found.
        /// </summary>
        private static object Call(object target,string name,params object[] arguments)
        {
            MethodInfo method=AccessTools.Method(target.GetType(),name);
            if(method==null) throw new MissingMethodException(target.GetType().Name,name);
            return method.Invoke(target,arguments);
        }
        /// <summary>
        /// Walks from the runtime type up through its base types. At each level a settable property
        /// wins over a field of the same name.
        /// </summary>
        private static void Write(object target,string name,object value)
        {
            for(Type type=target.GetType();type!=null;type=type.BaseType)
            {
                PropertyInfo property=type.GetProperty(name,InstanceMembers|BindingFlags.DeclaredOnly);
                if(property!=null&&property.GetSetMethod(true)!=null) { property.SetValue(target,value,null); return; }
                FieldInfo field=type.GetField(name,InstanceMembers|BindingFlags.DeclaredOnly);
                if(field!=null) { field.SetValue(target,value); return; }
            }
            throw new MissingMemberException(target.GetType().Name,name);
        }
        private static VWorld NativeWorld()
        { return Hub.s==null?null:GameAdapter.Read(Hub.s,"vworld") as VWorld; }
        private static ExcelDataManager Data()
        { DataManager data=Hub.s==null?null:GameAdapter.Read(Hub.s,"dataman") as DataManager; return data==null?null:data.ExcelDataManager; }
        private static string Id(VPlayer player)
        { return player.SteamID.ToString(CultureInfo.InvariantCulture); }
        private static PosWithRot ToPos(Vector3 value)
        { return new PosWithRot { pos=value, rot=Vector3.zero }; }
        /// <summary>
        /// Rejects NaN, infinity and any magnitude of 10,000,000 or more, so corrupt coordinates
        /// fail every check that uses it.
        /// </summary>
        private static bool Finite(float value)
        { return !float.IsNaN(value)&&!float.IsInfinity(value)&&Math.Abs(value)<10000000f; }
        private static bool Finite(Vector3 value)
        { return Finite(value.x)&&Finite(value.y)&&Finite(value.z); }
        /// <summary>
        /// Strips the map-name prefixes and the _LV5 suffix, then turns underscores into spaces.
        /// </summary>
        private static string FriendlyMap(string value)
        { return (value??"").Replace("STRING_MAP_NAME_A_","").Replace("STRING_MAP_NAME_B_","").Replace("STRING_MAP_NAME_C_","").Replace("_LV5","").Replace('_',' '); }
    }
}
