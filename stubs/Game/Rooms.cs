// Stand-in for the game's server rooms: IVroom and its kinds, the room manager, the session and drain data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bifrost.Cooked;
using ReluProtocol;
using ReluProtocol.Enum;
using ReluServerBase.Threading;
using UnityEngine;

/// <summary>
/// Rooms, spawns, saves and session changes here mostly just record into public lists and flags
/// (ActionLog, SpawnedLoot, SavedSlots, StopRequests, SentReports), and navmesh queries come down
/// to straight-segment tests against NavWall lines, so none of this shows how the game's own room,
/// world or session classes behave.
/// </summary>
public enum VRoomType { Waiting, Dungeon, Maintenance, DeathMatch }

public class IVroomProperty
{
    public VRoomType vRoomType;
    public IVroomProperty(VRoomType type) { vRoomType = type; }
}

public class DungeonProperty : IVroomProperty
{
    public int DungeonMasterID, PickedMapID;
    public DungeonProperty(int dungeonMasterId, int mapId) : base(VRoomType.Dungeon) { DungeonMasterID = dungeonMasterId; PickedMapID = mapId; }
}

public interface ILevelObjectInfo
{
    int LevelObjectID { get; }
    object DataOrigin { get; }
    int State { get; set; }
}

public class LevelObjectInfo : ILevelObjectInfo
{
    public int LevelObjectID { get; private set; }
    public object DataOrigin { get; private set; }
    public int State { get; set; }
    public LevelObjectInfo(int id, object origin) { LevelObjectID = id; DataOrigin = origin; }
}

public class CommunicationChannelController
{
    public readonly List<long> CancelledItems = new List<long>();
    public void CancelByItem(long itemId, ReasonOfCommunicationChannelCancel reason) { CancelledItems.Add(itemId); }
}

/// <summary>Base of every server room. Actors live in _actors keyed by object id; work is queued on the room's executor.</summary>
public abstract class IVroom
{
    private static long nextRoomId;
    private static long nextItemId = 1000;
    private static int nextObjectId;
    private readonly AtomicFlag _disposed = new AtomicFlag();
    protected readonly Dictionary<int, VActor> _actors = new Dictionary<int, VActor>();
    private Dictionary<int, ILevelObjectInfo> _levelObjects = new Dictionary<int, ILevelObjectInfo>();
    protected HashSet<ulong> _levelLoadCompleteActorIDs = new HashSet<ulong>();
    protected readonly CommandExecutor _commandExecutor = new CommandExecutor();
    private bool entryBlocked, aiEnabled = true;

    public long RoomID { get; private set; }
    public VRoomManager RoomManager { get; private set; }
    public IVroomProperty Property { get; protected set; }
    public bool IsSessionEnding { get; private set; }
    public int CurrentStage { get; set; }
    public int CurrentCycle { get; set; }
    public readonly CommunicationChannelController CommunicationChannelController = new CommunicationChannelController();
    public readonly List<LootDrop> SpawnedLoot = new List<LootDrop>();
    public readonly List<string> ActionLog = new List<string>();
    public bool EntryBlocked { get { return entryBlocked; } }
    public bool AIEnabled { get { return aiEnabled; } }

    protected IVroom(VRoomManager manager, IVroomProperty property)
    {
        RoomID = System.Threading.Interlocked.Increment(ref nextRoomId);
        RoomManager = manager; Property = property;
    }

    public CommandExecutor GetCommandExecutor() { return _commandExecutor; }
    public int NewObjectID() { return System.Threading.Interlocked.Increment(ref nextObjectId); }
    /// <summary>A client reports that it finished loading this room's level.</summary>
    public virtual void MarkLevelLoaded(ulong steamId) { _levelLoadCompleteActorIDs.Add(steamId); }

    /// <summary>Creates a player avatar and puts it in the room.</summary>
    public VPlayer SpawnPlayer(ulong steamId, string name, bool isHost, Vector3 position = default(Vector3))
    {
        var player = new VPlayer(NewObjectID(), steamId, name, isHost, new PosWithRot { pos = position });
        return AddActor(player) ? player : null;
    }
    public void RegisterLevelObject(ILevelObjectInfo info) { _levelObjects[info.LevelObjectID] = info; }
    public ILevelObjectInfo FindLevelObject(int id) { ILevelObjectInfo info; return _levelObjects.TryGetValue(id, out info) ? info : null; }
    public void EndSession() { IsSessionEnding = true; }
    public bool IsDisposed { get { return _disposed.IsOn; } }
    public virtual void Dispose() { _disposed.On(); }

    public void IterateAllActor(Action<VActor> action)
    { foreach (var actor in new List<VActor>(_actors.Values)) action(actor); }
    public void IterateAllPlayer(Action<VPlayer> action)
    { foreach (var actor in new List<VActor>(_actors.Values)) { var player = actor as VPlayer; if (player != null) action(player); } }
    public List<VPlayer> GetAlivePlayers()
    {
        var result = new List<VPlayer>();
        IterateAllPlayer(p => { if (p.LifeCycle == VCreatureLifeCycle.Alive) result.Add(p); });
        return result;
    }
    public VActor FindActorByObjectID(int objectId) { VActor actor; return _actors.TryGetValue(objectId, out actor) ? actor : null; }
    public VPlayer FindPlayerByObjectID(int objectId) { return FindActorByObjectID(objectId) as VPlayer; }
    public virtual bool IsPlayable() { return !IsSessionEnding && !_disposed.IsOn; }
    public virtual bool ValidPosition(Vector3 position) { return NavMeshConstants.IsValid(position); }
    public void EnableAIControl(bool enabled) { aiEnabled = enabled; }
    public void BlockEntry() { entryBlocked = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddActor(VActor actor)
    {
        if (actor == null || _actors.ContainsKey(actor.ObjectID)) return false;
        if (actor is VPlayer && entryBlocked) return false;
        _actors[actor.ObjectID] = actor;
        actor.EnterRoom(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveActor(int objectId)
    {
        VActor actor;
        if (!_actors.TryGetValue(objectId, out actor)) return;
        _actors.Remove(objectId);
        actor.LeaveRoom(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public VMonster CreateMonster(int masterId, PosWithRot pos, bool indoor, string aiName, string btName, ReasonOfSpawn reason)
    {
        var monster = new VMonster(NewObjectID(), masterId, pos);
        monster.IsIndoor = indoor;
        return AddActor(monster) ? monster : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public VSummon CreateSummon(int masterId, VActor owner, PosWithRot pos)
    {
        var summon = new VSummon(NewObjectID(), masterId, owner, pos);
        return AddActor(summon) ? summon : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnMonster(int masterId, PosWithRot pos, ReasonOfSpawn reason)
    { return CreateMonster(masterId, pos, true, "", "", reason) != null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteCreatureSpawn(int masterId, PosWithRot pos)
    { SpawnMonster(masterId, pos, ReasonOfSpawn.StageSpawn); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScheduleBargeInKill(int masterId, PosWithRot pos)
    { SpawnMonster(masterId, pos, ReasonOfSpawn.StageSpawn); }

    public long GetNewItemID() { return System.Threading.Interlocked.Increment(ref nextItemId); }

    public ItemElement GetNewItemElement(int masterId, bool fake, int count, int durability = 0, int gauge = 0, int customValue = 0)
    {
        var info = ExcelDataManager.Current == null ? null : ExcelDataManager.Current.GetItemInfo(masterId);
        ItemElement item;
        if (info is ItemEquipmentInfo) item = new EquipmentItemElement(masterId, GetNewItemID(), fake, durability, gauge, 0, customValue, null);
        else if (info is ItemConsumableInfo) item = new ConsumableItemElement(masterId, GetNewItemID(), fake, count, 0, null);
        else item = new MiscellanyItemElement(masterId, GetNewItemID(), fake, 0, null);
        if (info != null) item.Weight = info.Weight;
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemElement CloneNewFakeItemElement(ItemElement source)
    {
        var copy = source.Clone();
        copy.ItemID = GetNewItemID();
        copy.IsFake = true;
        return copy;
    }

    /// <summary>Drops an item on the floor as a looting object; answers its object id (0 = refused).</summary>
    public int SpawnLootingObject(ItemElement item, PosWithRot pos, bool indoor, ReasonOfSpawn reason, int a, int b, long c, bool d, bool e)
    {
        if (item == null || pos == null || !ValidPosition(pos.pos)) return 0;
        var loot = new VLootingObject(NewObjectID(), item, pos);
        if (!AddActor(loot)) return 0;
        SpawnedLoot.Add(new LootDrop { Item = item, Position = pos, Reason = reason, ObjectID = loot.ObjectID });
        return loot.ObjectID;
    }

    /// <summary>Gives every player's radiation back to zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecoverAllMemberConta()
    {
        foreach (var actor in new List<VActor>(_actors.Values))
        {
            var player = actor as VPlayer;
            if (player == null || player.StatControlUnit == null) continue;
            player.StatControlUnit.RecoverConta(ExcelDataManager.CurrentConsts.C_MaxContaValue);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitLevel(IEnumerable<ILevelObjectInfo> levelObjects)
    {
        if (levelObjects != null) foreach (var info in levelObjects) RegisterLevelObject(info);
    }

    /// <summary>Moves a level object (lever, door, trap) to its next state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode LevelObjectEventInternal(ILevelObjectInfo levelObject, VActor actor, int prevState, int nextState)
    {
        if (levelObject == null || !_levelObjects.ContainsKey(levelObject.LevelObjectID)) return MsgErrorCode.EventNoMatchingFilter;
        levelObject.State = nextState;
        return MsgErrorCode.Success;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteFieldSkillSpawn(int fieldSkillMasterId, PosWithRot pos)
    { CreateFieldSkillObject(fieldSkillMasterId, pos, null, 1, null); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<FieldSkillObject> CreateFieldSkillObject(int fieldSkillMasterId, PosWithRot pos, VActor caster, int count, ISkillContext context)
    {
        var result = new List<FieldSkillObject>();
        for (int i = 0; i < count; i++)
        {
            var skill = new FieldSkillObject(NewObjectID(), fieldSkillMasterId, caster, pos);
            if (AddActor(skill)) result.Add(skill);
        }
        return result;
    }

    /// <summary>Runs a map event action; answers whether it was handled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RunEventActionInternal(IGameAction action)
    {
        if (action == null) return false;
        ActionLog.Add(action.GetType().Name);
        return true;
    }
}

public sealed class LootDrop { public ItemElement Item; public PosWithRot Position; public ReasonOfSpawn Reason; public int ObjectID; }

/// <summary>The train between expeditions.</summary>
public class VWaitingRoom : IVroom
{
    private bool _startNotified;
    private int _currentCycleDefered;
    private bool _rolled;
    public int CurrentSelectedDungeonMasterID { get; set; }
    public int FirstCandidateDungeonMasterID { get; set; }
    public int SecondCandidateDungeonMasterID { get; set; }
    public bool BackToMaintenance { get; set; }
    public int JackpotSlotIndex { get; set; } = -1;
    public int WeatherRainySlotIndex { get; set; } = -1;
    public int FirstCrashlandingDungeonMasterID { get; set; }
    public int SecondCrashlandingDungeonMasterID { get; set; }
    public GameSessionInfo BaseSessionInfo { get; private set; }
    public int RequestedDungeonMasterID, RequestedSeed, RequestedMapID;
    public bool StartRequested, EndSessionRequested;

    public VWaitingRoom(VRoomManager manager) : base(manager, new IVroomProperty(VRoomType.Waiting)) { }

    public void ApplyBaseGameSessionInfo(GameSessionInfo info) { BaseSessionInfo = info; }

    /// <summary>Once every member the world expects on the train has loaded it, OnAllMemberEntered runs.</summary>
    public override void MarkLevelLoaded(ulong steamId)
    {
        base.MarkLevelLoaded(steamId);
        var world = RoomManager == null ? null : RoomManager.World;
        int expected = world == null ? 0 : world.GetRoomTypeMemberCount(Property.vRoomType);
        if (expected > 0 && _levelLoadCompleteActorIDs.Count >= expected) OnAllMemberEntered();
    }

    /// <summary>Called once every expected member has loaded the train.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAllMemberEntered() { _startNotified = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode OnRequestStartGame(int dungeonMasterId, int seed, int mapId)
    {
        if (IsSessionEnding) return MsgErrorCode.WAITING_ROOM_ARRIVE_NOT_EXIST;
        RequestedDungeonMasterID = dungeonMasterId; RequestedSeed = seed; RequestedMapID = mapId;
        StartRequested = true;
        EndSession();
        if (RoomManager != null) RoomManager.Invoke(() => RoomManager.StartDungeon(this, dungeonMasterId, mapId));
        return MsgErrorCode.Success;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode OnRequestEndSession(int reason)
    {
        if (IsSessionEnding) return MsgErrorCode.WAITING_ROOM_ARRIVE_NOT_EXIST;
        EndSessionRequested = true;
        EndSession();
        return MsgErrorCode.Success;
    }

    /// <summary>Draws the two dungeon candidates for the next stop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RollDiceDungeon(int seed)
    {
        var random = new System.Random(seed);
        FirstCandidateDungeonMasterID = random.Next(1, 100);
        SecondCandidateDungeonMasterID = random.Next(1, 100);
        _rolled = true;
        return true;
    }

    public RoomDrainInfo ExtractRoomInfo(bool consume)
    {
        var drain = new RoomDrainInfo(RoomID, CurrentCycle);
        _currentCycleDefered = consume ? 0 : CurrentCycle;
        return drain;
    }
}

/// <summary>An expedition map.</summary>
public class DungeonRoom : IVroom
{
    private DungeonMasterInfo _dungeonMasterInfo;
    private ISpaceGroup _dungeonSpaceGroup;
    private IDictionary _spawnedActorDatas = new Dictionary<int, SpawnedActorData>();
    private IDictionary _playerStartSpawnPoints = new Dictionary<int, SpawnPointData>();
    public DungeonState State { get; private set; }
    public int SpawnPasses { get; private set; }
    public bool Initialized { get; private set; }

    public DungeonRoom(VRoomManager manager, int dungeonMasterId, DungeonMasterInfo master, int mapId, ISpaceGroup spaces)
        : base(manager, new DungeonProperty(dungeonMasterId, mapId))
    { _dungeonMasterInfo = master; _dungeonSpaceGroup = spaces; }

    public ISpaceGroup SpaceGroup { get { return _dungeonSpaceGroup; } }
    public void AddSpawnedActorData(int id, SpawnedActorData data) { _spawnedActorDatas[id] = data; }
    public void AddPlayerStartSpawnPoint(int id, SpawnPointData data) { _playerStartSpawnPoints[id] = data; }

    public override bool IsPlayable() { return Initialized && base.IsPlayable(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Initialize()
    {
        if (Initialized) return false;
        Initialized = true;
        State = DungeonState.Playing;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDungeonState(DungeonState state) { State = state; }

    /// <summary>Answers whether the expedition is over; a cleared or failed dungeon moves on to its end state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckComplete()
    {
        if (State == DungeonState.CompleteClear || State == DungeonState.CompleteFail) return true;
        bool anyPlayer = false, anyAlive = false;
        IterateAllPlayer(p => { anyPlayer = true; if (p.LifeCycle == VCreatureLifeCycle.Alive) anyAlive = true; });
        if (anyPlayer && !anyAlive) { SetDungeonState(DungeonState.CompleteFail); return true; }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ManageSpawnData()
    {
        foreach (DictionaryEntry entry in _spawnedActorDatas)
        {
            var data = entry.Value as SpawnedActorData;
            if (data == null || !data.CanSpawn()) continue;
            // A random item box marker drops its item; the other markers spawn their monster.
            if (data.MarkerType == MapMarkerType.RandomItemBox) SpawnLootingObject(GetNewItemElement(data.MasterID, false, 1), data.Pos, data.IsIndoor, ReasonOfSpawn.StageSpawn, 0, 0, 0L, false, false);
            else SpawnMonster(data.MasterID, data.Pos, ReasonOfSpawn.StageSpawn);
        }
        SpawnPasses++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEntireGroup(GroupSpawnData group)
    {
        if (group == null || !group.CanGroupSpawn()) return;
        foreach (var data in group.Members) SpawnMonster(data.MasterID, data.Pos, ReasonOfSpawn.StageSpawn);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSpecialMonsterFromSpawnedActorDatas()
    {
        foreach (DictionaryEntry entry in _spawnedActorDatas)
        {
            var data = entry.Value as SpawnedActorData;
            if (data != null && data.MarkerType == MapMarkerType.AutoSpawnPointByTrigger && data.CanSpawn())
                SpawnMonster(data.MasterID, data.Pos, ReasonOfSpawn.StageSpawn);
        }
    }
}

/// <summary>The shop between runs, holding the shared currency.</summary>
public class MaintenanceRoom : IVroom
{
    public long Currency { get; private set; }
    public readonly List<int> SavedSlots = new List<int>();
    public MaintenanceRoom(VRoomManager manager, long currency) : base(manager, new IVroomProperty(VRoomType.Maintenance)) { Currency = currency; }
    public void AddCurrency(long amount) { Currency += amount; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode SaveGameData(int slotId, string reason, bool autoSave)
    {
        if (!MMSaveGameData.CheckSaveSlotID(slotId, autoSave)) return MsgErrorCode.InvalidSaveSlot;
        SavedSlots.Add(slotId);
        var platform = PlatformMgr.Instance;
        if (platform != null) platform.WriteSaveFile(MMSaveGameData.GetSaveFileName(slotId, autoSave));
        return MsgErrorCode.Success;
    }
}

public class DeathMatchRoom : IVroom
{
    public DeathMatchRoom(VRoomManager manager) : base(manager, new IVroomProperty(VRoomType.DeathMatch)) { }
}

/// <summary>Owns the rooms of a world, the session and the manager thread's executor.</summary>
public class VRoomManager
{
    private readonly Dictionary<long, IVroom> _vrooms = new Dictionary<long, IVroom>();
    private readonly CommandExecutor _commandExecutor = new CommandExecutor();
    private readonly EventTimer _eventTimer = new EventTimer();
    private GameSessionInfo _gameSessionInfo = new GameSessionInfo();
    private readonly Dictionary<ulong, bool> registered = new Dictionary<ulong, bool>();
    public VWorld World { get; private set; }
    public readonly List<long> StopRequests = new List<long>();

    public VRoomManager(VWorld world) { World = world; }

    public T AddRoom<T>(T room) where T : IVroom { _vrooms[room.RoomID] = room; return room; }
    public IVroom GetRoom(long roomId) { IVroom room; return _vrooms.TryGetValue(roomId, out room) ? room : null; }
    public IEnumerable<IVroom> Rooms { get { return new List<IVroom>(_vrooms.Values); } }
    public GameSessionInfo GetGameSessionInfo() { return _gameSessionInfo; }
    public bool IsRegistered(ulong steamId) { return registered.ContainsKey(steamId); }

    /// <summary>Queues an action on the manager thread (run by RunPending).</summary>
    public void Invoke(Action action) { _commandExecutor.Invoke(new Command(action)); }

    /// <summary>Runs everything queued on the manager and on every room, then advances the manager's timers by elapsedMs.</summary>
    public int RunPending(int elapsedMs = 0)
    {
        int ran = 0;
        for (int pass = 0; pass < 16; pass++)
        {
            int before = ran;
            ran += _commandExecutor.RunPending();
            foreach (var room in new List<IVroom>(_vrooms.Values)) ran += room.GetCommandExecutor().RunPending();
            if (ran == before) break;
        }
        ran += _eventTimer.Advance(elapsedMs);
        return ran;
    }

    /// <summary>One server tick for every actor: AI decision, one path step, stat upkeep.</summary>
    public void SimulateActors()
    {
        foreach (var room in new List<IVroom>(_vrooms.Values))
            room.IterateAllActor(actor =>
            {
                var creature = actor as VCreature;
                if (creature != null && creature.AIControlUnit != null) creature.AIControlUnit.Update();
                if (actor.MovementControlUnit != null) actor.MovementControlUnit.Simulate();
                if (creature != null && creature.StatControlUnit != null) creature.StatControlUnit.Update();
            });
    }

    public VWaitingRoom GetWaitingRoom()
    {
        foreach (var room in _vrooms.Values) { var waiting = room as VWaitingRoom; if (waiting != null && !waiting.IsSessionEnding) return waiting; }
        return null;
    }

    public RoomInfo GetReadyRoomInfo()
    {
        var waiting = GetWaitingRoom();
        return waiting == null ? null : new RoomInfo { roomUID = waiting.RoomID };
    }

    public VWaitingRoom InitWaitingRoom()
    {
        var room = AddRoom(new VWaitingRoom(this));
        _gameSessionInfo.SetState(VGameSessionState.InTransit);
        return room;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MaintenanceRoom InitMaintenenceRoom(string reason, int slotId, bool loadFromAutoSave)
    {
        if (World != null) World.SaveSlotID = slotId;
        return AddRoom(new MaintenanceRoom(this, _gameSessionInfo.Currency));
    }

    public DungeonRoom StartDungeon(VWaitingRoom from, int dungeonMasterId, int mapId)
    {
        var data = ExcelDataManager.Current;
        var master = data == null ? null : data.GetDungeonInfo(dungeonMasterId);
        var room = AddRoom(new DungeonRoom(this, dungeonMasterId, master, mapId, new SpaceGroup()));
        room.Initialize();
        if (from != null)
        {
            from.IterateAllPlayer(p => { from.RemoveActor(p.ObjectID); room.AddActor(p); });
            _vrooms.Remove(from.RoomID);
        }
        _gameSessionInfo.SetState(VGameSessionState.InDungeon);
        return room;
    }

    /// <summary>Closes a dungeon: its players go to the ready train (if any) and the room is removed.</summary>
    public void RequestStopDungeonRoom(long roomId)
    {
        StopRequests.Add(roomId);
        var room = GetRoom(roomId);
        if (room == null) return;
        room.EndSession();
        var train = GetWaitingRoom();
        room.IterateAllPlayer(p => { room.RemoveActor(p.ObjectID); if (train != null) train.AddActor(p); });
        _vrooms.Remove(roomId);
        room.Dispose();
    }

    /// <summary>Ends the session from a drained room (the run is over).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TerminateSession(IVroom room, RoomDrainInfo drain)
    {
        _gameSessionInfo.SetState(VGameSessionState.Terminated);
        if (room != null) room.EndSession();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode OnRegistPlayer(ulong steamId, bool isHost)
    {
        if (_gameSessionInfo.JoinLocked && !_gameSessionInfo.HasPlayer(steamId)) return MsgErrorCode.WAITING_ROOM_ARRIVE_NOT_EXIST;
        registered[steamId] = isHost;
        _gameSessionInfo.AddPlayerSteamID(steamId, isHost);
        return MsgErrorCode.Success;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUnregistPlayer(ulong steamId) { registered.Remove(steamId); }
}

/// <summary>The server world (host only): rooms via its VRoomManager, plus navmesh queries.</summary>
public class VWorld
{
    public bool Running { get; private set; }
    public VRoomManager VRoomManager { get; private set; }
    public int SaveSlotID { get; set; }
    public readonly Dictionary<VRoomType, int> RoomTypeMemberCounts = new Dictionary<VRoomType, int>();
    public readonly List<string> SentReports = new List<string>();
    public readonly List<NavWall> NavWalls = new List<NavWall>();
    public readonly List<NavWall> ClosedDoors = new List<NavWall>();

    public VWorld(int saveSlotId) { SaveSlotID = saveSlotId; VRoomManager = new VRoomManager(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Initialize() { Running = true; return true; }
    public void Stop() { Running = false; }

    /// <summary>How many players a room of this type waits for: a set count, else every player of the session.</summary>
    public int GetRoomTypeMemberCount(VRoomType type)
    {
        int count;
        if (RoomTypeMemberCounts.TryGetValue(type, out count)) return count;
        return VRoomManager.GetGameSessionInfo().PlayerSteamIDs.Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendGameEventLogs() { SentReports.Add(DateTime.UtcNow.ToString("o")); }

    public Vector3 FindNearestPoly(Vector3 position, float range) { return position; }
    public bool IsSafelyInsideNavMesh(Vector3 position, float radius) { return NavMeshConstants.IsValid(position); }

    /// <summary>A straight path (start, end) unless a nav wall crosses it.</summary>
    public bool FindPath(Vector3 start, Vector3 end, out List<Vector3> path)
    {
        path = null;
        if (!NavMeshConstants.IsValid(start) || !NavMeshConstants.IsValid(end) || IsHitBlockedByNavWall(start, end, 0f)) return false;
        path = new List<Vector3> { start, end };
        return true;
    }

    /// <summary>The point distance ahead of start along direction, stopped at the first nav wall.</summary>
    public Vector3 GetStraightLineEndPoint(Vector3 start, Vector3 direction, float distance)
    {
        Vector3 best = start + direction.normalized * distance;
        foreach (var wall in NavWalls) { Vector3 hit; if (wall.Intersect(start, best, out hit)) best = hit; }
        return best;
    }

    public bool IsHitBlockedByNavWall(Vector3 start, Vector3 end, float margin)
    { Vector3 hit; foreach (var wall in NavWalls) if (wall.Intersect(start, end, out hit)) return true; return false; }

    public bool IsHitBlockedByClosedDoor(Vector3 start, Vector3 end)
    { Vector3 hit; foreach (var door in ClosedDoors) if (door.Intersect(start, end, out hit)) return true; return false; }
}

/// <summary>A vertical wall segment on the XZ plane, used by the world's line tests.</summary>
public sealed class NavWall
{
    public float X1, Z1, X2, Z2;
    public bool Intersect(Vector3 a, Vector3 b, out Vector3 hit)
    {
        hit = b;
        float dx = b.x - a.x, dz = b.z - a.z, ex = X2 - X1, ez = Z2 - Z1;
        float denominator = dx * ez - dz * ex;
        if (Math.Abs(denominator) < 1e-9f) return false;
        float t = ((X1 - a.x) * ez - (Z1 - a.z) * ex) / denominator;
        float u = ((X1 - a.x) * dz - (Z1 - a.z) * dx) / denominator;
        if (t < 0f || t > 1f || u < 0f || u > 1f) return false;
        hit = a + (b - a) * t;
        return true;
    }
}

/// <summary>Session-wide data; fields hold only values and plain collections (the mod deep-copies them).</summary>
public class GameSessionInfo
{
    private VGameSessionState _state = VGameSessionState.New;
    private long _currentSessionID = 1;
    private bool _joinLocked;
    private long _currency;
    private int _cycleCount;
    private Dictionary<ulong, bool> _playerSteamIDs = new Dictionary<ulong, bool>();
    private Dictionary<ulong, long> _playerUIDs = new Dictionary<ulong, long>();
    private Dictionary<int, ItemElement> _stash = new Dictionary<int, ItemElement>();
    private List<int> _tramUpgrades = new List<int>();
    private List<long> _darkMatterConvertedItemIDs = new List<long>();
    private Dictionary<long, PlayerTransitionData> _playerTransitions = new Dictionary<long, PlayerTransitionData>();
    private List<DrainLootingObjectInfo> _lootingObjects = new List<DrainLootingObjectInfo>();
    private PlayReportManager _playReportManager = new PlayReportManager();
    private DeathWitnessManager _deathWitnessManager = new DeathWitnessManager();

    public VGameSessionState GameSessionState { get { return _state; } }
    public long CurrentSessionID { get { return _currentSessionID; } }
    public bool JoinLocked { get { return _joinLocked; } }
    public long Currency { get { return _currency; } set { _currency = value; } }
    public int CycleCount { get { return _cycleCount; } }
    public IDictionary<ulong, bool> PlayerSteamIDs { get { return _playerSteamIDs; } }
    public IDictionary<ulong, long> PlayerUIDs { get { return _playerUIDs; } }
    public IDictionary<int, ItemElement> Stash { get { return _stash; } }
    public List<int> TramUpgrades { get { return _tramUpgrades; } }

    public void SetState(VGameSessionState state) { _state = state; }
    public void SetJoinLocked(bool locked) { _joinLocked = locked; }
    public bool HasPlayer(ulong steamId) { return _playerSteamIDs.ContainsKey(steamId); }
    public void AddPlayerSteamID(ulong steamId, bool isHost) { _playerSteamIDs[steamId] = isHost; }
    public void RemoveSteamID(ulong steamId) { _playerSteamIDs.Remove(steamId); _playerUIDs.Remove(steamId); }
    public void SetPlayerUIDs(Dictionary<ulong, long> uids) { _playerUIDs = new Dictionary<ulong, long>(uids); }

    public void ApplyDrainInfo(RoomDrainInfo drain)
    {
        if (drain == null) return;
        _cycleCount = drain.CycleCount;
        _stash = new Dictionary<int, ItemElement>();
        foreach (var pair in drain.Stashes) _stash[pair.Key] = pair.Value;
        _tramUpgrades = new List<int>(drain.TramUpgradeList);
        _darkMatterConvertedItemIDs = new List<long>(drain.DarkMatterConvertedItemIDs);
        _playerTransitions = new Dictionary<long, PlayerTransitionData>(drain.GetPlayerTransitionStates());
        _lootingObjects = new List<DrainLootingObjectInfo>(drain.GetLootingObjects());
    }

    /// <summary>Applies a save that was read from disk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyLoadedGameData(MMSaveGameData data)
    {
        if (data == null) return;
        _currency = data.Currency;
        _cycleCount = data.CycleCount;
        _state = VGameSessionState.Loaded;
    }
}

public class PlayReportManager { public readonly List<string> Reports = new List<string>(); }
public class DeathWitnessManager { public readonly List<ulong> Witnesses = new List<ulong>(); }

public class DrainLootingObjectInfo
{
    public ItemElement ItemElement;
    public PosWithRot PosWithRot;
    public ReasonOfSpawn ReasonOfSpawn;
}

public class PlayerTransitionData
{
    public long PlayerUID;
    public long Hp, Stamina;
    public int CurrentSlot;
    public Dictionary<int, ItemElement> Items = new Dictionary<int, ItemElement>();
}

/// <summary>What a room hands over when it ends: loot left behind, players' state, the stash and upgrades.</summary>
public class RoomDrainInfo
{
    private readonly List<DrainLootingObjectInfo> _lootingObjects = new List<DrainLootingObjectInfo>();
    private readonly Dictionary<long, PlayerTransitionData> _playerTransitions = new Dictionary<long, PlayerTransitionData>();
    private Dictionary<int, ItemElement> _stash = new Dictionary<int, ItemElement>();
    private List<int> _tramUpgrades = new List<int>();
    private List<long> _darkMatterConverted = new List<long>();
    private readonly Dictionary<long, List<int>> _itemsToProvide = new Dictionary<long, List<int>>();

    public long RoomID { get; private set; }
    public int CycleCount { get; private set; }
    public int BoostedItemMasterID { get; private set; }
    public float BoostedRate { get; private set; }
    public IDictionary<int, ItemElement> Stashes { get { return _stash; } }
    public List<int> TramUpgradeList { get { return _tramUpgrades; } }
    public List<long> DarkMatterConvertedItemIDs { get { return _darkMatterConverted; } }
    public Dictionary<long, List<int>> ItemsToProvide { get { return _itemsToProvide; } }

    public RoomDrainInfo(long roomId, int cycleCount) { RoomID = roomId; CycleCount = cycleCount; }

    public void SetBoostedItem(int masterId, float rate) { BoostedItemMasterID = masterId; BoostedRate = rate; }
    public List<DrainLootingObjectInfo> GetLootingObjects() { return _lootingObjects; }
    public void AddLootingObject(ItemElement item, PosWithRot pos, ReasonOfSpawn reason)
    { _lootingObjects.Add(new DrainLootingObjectInfo { ItemElement = item, PosWithRot = pos, ReasonOfSpawn = reason }); }
    public Dictionary<long, PlayerTransitionData> GetPlayerTransitionStates() { return _playerTransitions; }
    public void SetPlayerTransitionData(long uid, PlayerTransitionData data) { _playerTransitions[uid] = data; }
    public void SetStash(Dictionary<int, ItemElement> stash) { _stash = stash; }
    public void SetTramUpgradeList(List<int> list) { _tramUpgrades = list; }
    public void SetDarkMatterConvertedItemIDs(List<long> ids) { _darkMatterConverted = ids; }
    public void AddReservedItem(long uid, int itemMasterId)
    {
        List<int> list;
        if (!_itemsToProvide.TryGetValue(uid, out list)) _itemsToProvide[uid] = list = new List<int>();
        list.Add(itemMasterId);
    }
}
