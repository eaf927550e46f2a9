// Stand-in for the game's server actors (VActor, VCreature, VPlayer, VMonster...) and their control units.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Bifrost.ConstEnum;
using Bifrost.Cooked;
using Mimic.Actors;
using ReluProtocol;
using ReluProtocol.Enum;
using ReluVol;
using UnityEngine;

public enum VCreatureLifeCycle
{
    Created = 0,
    Alive = 1, ALIVE = 1, Live = 1, NORMAL = 1, Normal = 1,
    Dying = 2,
    Dead = 3,
}

public enum MutableStatChangeCause { None, ActiveInteract, Damage, Recover, Cheat }

/// <summary>A thread-safe on/off flag (the actors' and rooms' disposed marker).</summary>
public sealed class AtomicFlag
{
    private int value;
    public bool IsOn { get { return System.Threading.Volatile.Read(ref value) != 0; } }
    public bool On() { return System.Threading.Interlocked.Exchange(ref value, 1) == 0; }
    public bool Off() { return System.Threading.Interlocked.Exchange(ref value, 0) != 0; }
}

public class ApplyDamageArgs
{
    public VActor Attacker { get; private set; }
    public VActor Victim { get; private set; }
    public MutableStatChangeCause Cause { get; private set; }
    public long Damage { get; set; }
    public long StaminaDamage { get; private set; }
    public int SkillMasterID { get; private set; }
    public int SkillSequenceID { get; private set; }
    public HitType HitType { get; private set; }
    public string Reason { get; private set; }

    public ApplyDamageArgs(VActor attacker, VActor victim, MutableStatChangeCause cause, long damage, long staminaDamage,
        int skillMasterId, int skillSequenceId, HitType hitType, string reason)
    {
        Attacker = attacker; Victim = victim; Cause = cause; Damage = damage; StaminaDamage = staminaDamage;
        SkillMasterID = skillMasterId; SkillSequenceID = skillSequenceId; HitType = hitType; Reason = reason;
    }
}

/// <summary>Base of every server-side actor: identity, room, position, sight and targeting state.</summary>
public class VActor : ISpaceActor
{
    private readonly AtomicFlag _disposed = new AtomicFlag();
    private PosWithRot position = new PosWithRot();
    private IHitCheck hitCheck;
    public readonly List<IMsg> SentInSight = new List<IMsg>();

    public int ObjectID { get; private set; }
    public IVroom VRoom { get; private set; }
    public string ActorName { get; set; }
    public string PrefabName { get; set; }
    public bool IsIndoor { get; set; }
    public bool Visible { get; private set; } = true;
    public bool HarmBlocked { get; private set; }
    public float MoveCollisionRadius { get; private set; } = 0.4f;
    public float HitCollisionRadius { get; private set; } = 0.5f;
    public IHitCheck HitCheck { get { return hitCheck; } }
    public UntargetReason UntargetReason { get; private set; }
    public MovementController MovementControlUnit { get; protected set; }
    public VSpace VSpace { get; private set; }
    public PosWithRot Position { get { return position; } }
    public Vector3 PositionVector { get { return position.pos; } }

    public VActor(int objectId, PosWithRot pos)
    {
        ObjectID = objectId;
        if (pos != null) position = pos.Clone();
        MovementControlUnit = new MovementController(this);
        hitCheck = new CubeHitCheck(new Vector3(0f, 0.9f, 0f), new Vector3(0.3f, 0.9f, 0.3f), new Rotator(0f, 0f, 0f), "default");
    }

    internal virtual void EnterRoom(IVroom room) { VRoom = room; VSpace = VSpace.Of(room); VSpace.Add(this); SightInSector(); }
    internal virtual void LeaveRoom(IVroom room)
    {
        if (VRoom != room) return;
        SightOutSector();
        if (VSpace != null) VSpace.Remove(this);
        VRoom = null; VSpace = null;
    }

    public bool IsDisposed { get { return _disposed.IsOn; } }
    public virtual void Dispose()
    {
        if (!_disposed.On()) return;
        if (VRoom != null && VRoom.FindActorByObjectID(ObjectID) == this) VRoom.RemoveActor(ObjectID);
    }

    public void SetVisible(bool visible, bool broadcast) { Visible = visible; }
    public void SetHarmBlocked(bool blocked) { HarmBlocked = blocked; }
    public void SetCurrentHitCollisionRadius(float radius) { HitCollisionRadius = radius; }
    public void SetCurrentHitCheck(IHitCheck check) { hitCheck = check; }
    public void AddUntargetReason(UntargetReason reason) { UntargetReason |= reason; }
    public void RemoveUntargetReason(UntargetReason reason) { UntargetReason &= ~reason; }

    /// <summary>Places the actor (every move ends up here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetPosition(PosWithRot pos)
    {
        if (pos == null) return false;
        position = pos.Clone();
        return true;
    }

    public bool MoveToPosition(PosWithRot pos, ActorMoveCause cause)
    {
        if (MovementControlUnit != null) MovementControlUnit.StopMove(true, false);
        return SetPosition(pos);
    }

    /// <summary>Answers whether a skill may target the other actor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsValidTarget(int skillMasterId, VActor target)
    {
        if (target == null || target == this || target.VRoom != VRoom) return false;
        var creature = target as VCreature;
        if (creature != null && creature.LifeCycle != VCreatureLifeCycle.Alive) return false;
        return target.UntargetReason == 0;
    }

    /// <summary>Broadcasts a message to the actors that see this one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendInSight(IMsg msg)
    {
        SentInSight.Add(msg);
        if (VSpace == null) return;
        VSpace.IterateAroundObject(other => { var player = other as VPlayer; if (player != null && player != this) player.SendToMe(msg); });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SightInSector() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SightOutSector() { }

    public void FillSightInSig(ref SightInSig sig) { sig.actorIDs.Add(ObjectID); }
}

/// <summary>A living actor with stats, skills and a life cycle.</summary>
public class VCreature : VActor
{
    public int MasterID { get; protected set; }
    public VCreatureLifeCycle LifeCycle { get; private set; } = VCreatureLifeCycle.Alive;
    public bool Wasted { get; private set; }
    public StatController StatControlUnit { get; protected set; }
    public SkillController SkillControlUnit { get; protected set; }
    public AIController AIControlUnit { get; protected set; }
    public ActorDyingSig DyingSig { get; private set; }
    public readonly List<ItemElement> DroppedOnDeath = new List<ItemElement>();

    public VCreature(int objectId, int masterId, PosWithRot pos) : base(objectId, pos)
    {
        MasterID = masterId;
        StatControlUnit = new StatController(this);
        SkillControlUnit = new SkillController(this);
    }

    public void SetLifeCycle(VCreatureLifeCycle cycle) { LifeCycle = cycle; }
    public void SetWasted(bool wasted) { Wasted = wasted; }
    public bool IsAliveStatus() { return LifeCycle == VCreatureLifeCycle.Alive && !Wasted; }

    /// <summary>Answers whether the creature may act now (NONE = allowed).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode CanAction(int actionKind)
    {
        return IsAliveStatus() ? MsgErrorCode.Success : MsgErrorCode.ForbiddenRequest;
    }

    /// <summary>Marks the creature dead; called with the dying signal when its hp runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDying(ActorDyingSig sig)
    {
        if (LifeCycle == VCreatureLifeCycle.Dead) return;
        DyingSig = sig;
        LifeCycle = VCreatureLifeCycle.Dead;
        DropToFloorOnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropToFloorOnDeath()
    {
        var player = this as VPlayer;
        if (player == null || player.InventoryControlUnit == null) return;
        foreach (var pair in new List<KeyValuePair<int, ItemElement>>(player.InventoryControlUnit.GetAllItemElements()))
        {
            if (pair.Value == null) continue;
            player.InventoryControlUnit.RemoveInvenItem(pair.Key, true, false);
            DroppedOnDeath.Add(pair.Value);
            if (VRoom != null) VRoom.SpawnLootingObject(pair.Value, Position, IsIndoor, ReasonOfSpawn.DropByGame, 0, 0, 0L, false, false);
        }
    }

    /// <summary>Puts down the item of an inventory slot; on the train's starting volume it also counts as returned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode HandleReleaseItem(int hashCode, int slotIndex, bool onStartingVolume)
    {
        var player = this as VPlayer;
        if (player == null || player.InventoryControlUnit == null) return MsgErrorCode.ForbiddenRequest;
        ItemElement item;
        if (!player.InventoryControlUnit.GetAllItemElements().TryGetValue(slotIndex, out item) || item == null) return MsgErrorCode.ForbiddenRequest;
        player.InventoryControlUnit.RemoveInvenItem(slotIndex, true, false);
        if (onStartingVolume) item.NeedCheckReleaseOnStartingVolume = false;
        if (VRoom != null) VRoom.SpawnLootingObject(item, Position, IsIndoor, ReasonOfSpawn.DropByGame, 0, 0, 0L, false, false);
        return MsgErrorCode.Success;
    }
}

/// <summary>A player's server avatar.</summary>
public class VPlayer : VCreature
{
    public ulong SteamID { get; private set; }
    public long UID { get; private set; }
    public bool IsHost { get; private set; }
    public InventoryController InventoryControlUnit { get; private set; }
    public GrowthController GrowthControlUnit { get; private set; }
    public readonly List<IMsg> Received = new List<IMsg>();
    public readonly List<int> GrabbedLoot = new List<int>();

    public VPlayer(int objectId, ulong steamId, string name, bool isHost, PosWithRot pos = null) : base(objectId, 0, pos)
    {
        SteamID = steamId; UID = (long)(steamId & 0x7fffffffffffffff); IsHost = isHost; ActorName = name; PrefabName = "Player";
        InventoryControlUnit = new InventoryController(this);
        GrowthControlUnit = new GrowthController(this);
    }

    public void SendToMe(IMsg msg) { Received.Add(msg); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDying(ActorDyingSig sig) { base.OnDying(sig); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode HandleGrapLootingObject(int lootObjectId, int hashCode)
    {
        var loot = VRoom == null ? null : VRoom.FindActorByObjectID(lootObjectId) as VLootingObject;
        if (loot == null) return MsgErrorCode.RoomNotExist;
        int slot;
        var result = InventoryControlUnit.HandleAddItem(loot.Item, out slot, false);
        // Loot picked up is checked again when it is put down on the train's starting volume.
        if (result == MsgErrorCode.Success) { loot.Item.NeedCheckReleaseOnStartingVolume = true; GrabbedLoot.Add(lootObjectId); VRoom.RemoveActor(lootObjectId); }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode HandleHangItem(int slotIndex, int hashCode)
    {
        return InventoryControlUnit.GetAllItemElements().ContainsKey(slotIndex) ? MsgErrorCode.Success : MsgErrorCode.ForbiddenRequest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MsgErrorCode HandleUnhangItem(int slotIndex, int hashCode)
    {
        return InventoryControlUnit.GetAllItemElements().ContainsKey(slotIndex) ? MsgErrorCode.Success : MsgErrorCode.ForbiddenRequest;
    }
}

public class VMonster : VCreature
{
    public VMonster(int objectId, int masterId, PosWithRot pos) : base(objectId, masterId, pos)
    {
        AIControlUnit = new AIController(this);
        PrefabName = "Monster" + masterId;
        var ai = ExcelDataManager.Current == null ? null : ExcelDataManager.Current.GetCreatureAIInfo(masterId);
        if (ai != null && ai.SkillList != null) foreach (var skill in ai.SkillList) SkillControlUnit.AddSkill(skill);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDying(ActorDyingSig sig) { base.OnDying(sig); }
}

public class VSummon : VCreature
{
    public VActor Owner { get; private set; }
    public VSummon(int objectId, int masterId, VActor owner, PosWithRot pos) : base(objectId, masterId, pos) { Owner = owner; }
}

/// <summary>An item lying on the floor.</summary>
public class VLootingObject : VActor
{
    public ItemElement Item { get; private set; }
    public VLootingObject(int objectId, ItemElement item, PosWithRot pos) : base(objectId, pos) { Item = item; }
}

/// <summary>A skill's field effect (mine, fire, gas...) placed in the room.</summary>
public class FieldSkillObject : VActor
{
    public int FieldSkillMasterID { get; private set; }
    public VActor CasterActor { get; private set; }
    public FieldSkillObject(int objectId, int masterId, VActor caster, PosWithRot pos) : base(objectId, pos)
    { FieldSkillMasterID = masterId; CasterActor = caster; }
}

/// <summary>The actors of one room, for sight queries (everyone in a room sees everyone).</summary>
public class VSpace
{
    private static readonly ConditionalWeakTable<IVroom, VSpace> spaces = new ConditionalWeakTable<IVroom, VSpace>();
    private readonly List<ISpaceActor> members = new List<ISpaceActor>();
    public static VSpace Of(IVroom room) { return spaces.GetValue(room, _ => new VSpace()); }
    public void Add(ISpaceActor actor) { if (!members.Contains(actor)) members.Add(actor); }
    public void Remove(ISpaceActor actor) { members.Remove(actor); }
    public void IterateAroundObject(Action<ISpaceActor> action) { foreach (var member in new List<ISpaceActor>(members)) action(member); }
}

/// <summary>Walking along paths. Moves go through the owner's SetPosition.</summary>
public class MovementController
{
    private readonly VActor owner;
    private PathMoveContext current;
    public ActorMoveType MoveType { get; private set; }
    public float Yaw { get; private set; }
    public float Pitch { get; private set; }
    public int ForcedSyncs { get; private set; }
    public bool IsMoving { get { return current != null; } }

    public MovementController(VActor owner) { this.owner = owner; }

    public void StopMove(bool sync, bool byForce) { current = null; }
    public void ForceSyncPosition(TeleportReason reason) { ForcedSyncs++; }
    public void TurnAngle(float yaw, float pitch)
    {
        Yaw = yaw; Pitch = pitch;
        var pos = owner.Position.Clone(); pos.yaw = yaw; pos.pitch = pitch;
        owner.SetPosition(pos);
    }

    public bool FindPath(Vector3 destination, ref List<Vector3> path)
    {
        var world = owner.VRoom == null || owner.VRoom.RoomManager == null ? null : owner.VRoom.RoomManager.World;
        List<Vector3> found;
        if (world == null || !world.FindPath(owner.PositionVector, destination, out found)) return false;
        path = found;
        return true;
    }

    public PathMoveResult PathMoveStart(Vector3 destination, ActorMoveType type, bool a, bool b)
    {
        List<Vector3> path = null;
        if (!FindPath(destination, ref path)) return PathMoveResult.Failed;
        MoveType = type;
        current = new PathMoveContext(owner, path);
        return PathMoveResult.Started;
    }

    /// <summary>Advances the current path by one waypoint (a runner's frame step).</summary>
    public void Simulate()
    {
        if (current != null && !current.OnSimulate()) current = null;
    }

    private class PathMoveContext
    {
        private readonly VActor m_Owner;
        private readonly List<Vector3> m_PathList;
        private int m_CurrentPathIndex = 1;

        public PathMoveContext(VActor owner, List<Vector3> path) { m_Owner = owner; m_PathList = path; }

        /// <summary>Steps to the next waypoint; false once the path is done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnSimulate()
        {
            if (m_PathList == null || m_CurrentPathIndex >= m_PathList.Count) return false;
            var pos = m_Owner.Position.Clone();
            pos.pos = m_PathList[m_CurrentPathIndex];
            if (!m_Owner.SetPosition(pos)) return false;
            m_CurrentPathIndex++;
            return m_CurrentPathIndex < m_PathList.Count;
        }
    }
}

/// <summary>A monster's brain; Update runs one decision step.</summary>
public class AIController
{
    private readonly VMonster owner;
    public int Updates { get; private set; }
    public AIController(VMonster owner) { this.owner = owner; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (owner.VRoom == null || !owner.VRoom.AIEnabled || owner.LifeCycle != VCreatureLifeCycle.Alive) return;
        Updates++;
    }
}

/// <summary>The skills an actor has and uses.</summary>
public class SkillController
{
    private readonly VCreature owner;
    private readonly List<int> skillSlots = new List<int>();
    public readonly List<int> UsedSkills = new List<int>();
    public bool MovementLocked { get; set; }

    public SkillController(VCreature owner) { this.owner = owner; }

    public void AddSkill(int skillMasterId) { if (!skillSlots.Contains(skillMasterId)) skillSlots.Add(skillMasterId); }
    public List<int> GetSkillSlots() { return new List<int>(skillSlots); }
    public bool IsMovementAllowedBySkill() { return !MovementLocked; }

    public bool CanUseSkillByRange(VActor target, float minRange, float maxRange, float allowRange)
    {
        if (target == null) return false;
        float distance = Vector3.Distance(owner.PositionVector, target.PositionVector);
        return distance >= minRange && distance <= Math.Max(maxRange, allowRange);
    }

    public bool UseSkillReqByAI(VActor target, List<Vector3> positions, int skillMasterId, ref long generatedMasterId,
        SkillFlags flags, object context, bool byForce)
    {
        if (!skillSlots.Contains(skillMasterId) || owner.LifeCycle != VCreatureLifeCycle.Alive) return false;
        UsedSkills.Add(skillMasterId);
        generatedMasterId = skillMasterId;
        return true;
    }
}
