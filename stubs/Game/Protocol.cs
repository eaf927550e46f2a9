// Stand-in for the game's wire protocol (ReluProtocol, ReluProtocol.Enum; Protocol.Converter is only imported): messages, positions and enums.
using System.Collections.Generic;
using UnityEngine;

namespace ReluProtocol
{
    /// <summary>Any message sent to a client.</summary>
    public interface IMsg { }

    /// <summary>A position with its rotation (pitch, yaw in degrees); x/y/z are pos's, rot is (pitch, yaw, 0).</summary>
    public class PosWithRot
    {
        public Vector3 pos;
        public float yaw, pitch;
        public float x { get { return pos.x; } set { pos.x = value; } }
        public float y { get { return pos.y; } set { pos.y = value; } }
        public float z { get { return pos.z; } set { pos.z = value; } }
        public Vector3 rot { get { return new Vector3(pitch, yaw, 0f); } set { pitch = value.x; yaw = value.y; } }
        public PosWithRot Clone() { return new PosWithRot { pos = pos, yaw = yaw, pitch = pitch }; }
    }

    /// <summary>Actors entering a client's sight.</summary>
    public class SightInSig : IMsg
    {
        public ReluProtocol.Enum.SightReason sightReason;
        public List<int> actorIDs = new List<int>();
    }

    /// <summary>Actors leaving a client's sight.</summary>
    public class SightOutSig : IMsg
    {
        public ReluProtocol.Enum.SightReason sightReason;
        public List<int> actorIDs = new List<int>();
    }

    /// <summary>A room as listed to the clients.</summary>
    public class RoomInfo
    {
        public long roomUID;
    }
}

namespace ReluProtocol.Enum
{
    public enum MsgErrorCode
    {
        NONE = 0, None = NONE, Success = NONE, NoneError = NONE,
        ForbiddenRequest = 10001,
        RoomNotExist = 10002,
        InvalidSaveSlot = 10003,
        FailedSend = 10004,
        EventNoMatchingFilter = 10005,
        General_NotAllowedInSurvival = 10006,
        WAITING_ROOM_ARRIVE_NOT_EXIST = 20000023,
        MAINTENANCE_ROOM_MUST_CHARGE_UNIT = 20000025,
    }

    public enum DungeonState { None, Playing, CompleteClear, CompleteFail, ENDED, LEAVING }

    /// <summary>Immutable stats. Health is the health maximum (MaxHP/MAX_HP); Speed/SpeedMax are the walking/running
    /// speeds before carried weight, MoveSpeed/RunSpeed after it.</summary>
    public enum StatType
    {
        None = 0,
        Health = 1, MaxHP = Health, MAX_HP = Health,
        MaxStamina = 2,
        Speed = 3,
        SpeedMax = 4,
        MoveSpeed = 5,
        RunSpeed = 6,
        RadiationMax = 7,
    }

    /// <summary>Current values. Health/Hp is current hp; MaxHp a change of the maximum.</summary>
    public enum MutableStatType { None = 0, Health = 1, Hp = Health, MaxHp = 2, Stamina = 3, Radiation = 4 }

    public enum ActorType { None = 0, Player = 1, PLAYER = Player, EnemyMonster = 2 }

    public enum ActorMoveCause { None, PLAYER_REQ }

    public enum ActorMoveType { Walk, Run }

    public enum PathMoveResult { Failed, Started, Moving }

    public enum TeleportReason { None, ROUND_RESTART }

    public enum SightReason { None, Despawn, ModDebug }

    public enum ReasonOfSpawn { None, StageSpawn, DropByGame }

    public enum ReasonOfCommunicationChannelCancel { None, ReasonOfSuccess }

    public enum HitType { NORMAL }

    public enum VGameSessionState { New, Loaded, InTransit, InDungeon, Terminated }

    /// <summary>The message announcing an actor's death.</summary>
    public class ActorDyingSig : ReluProtocol.IMsg
    {
        public int actorID;
        public int attackerActorID;
    }
}

namespace Protocol.Converter
{
    // The mod imports this namespace but calls nothing in it; this keeps the namespace present.
    internal static class NamespaceMarker { }
}
