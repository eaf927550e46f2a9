// Stand-in for the game's cooked data (Bifrost.Cooked: table rows, spawn data, map event actions) and its data enums
// (Bifrost.ConstEnum): rows are plain objects a runner fills; spawn data answers from its own fields.
using System.Collections.Generic;
using ReluProtocol;
using ReluProtocol.Enum;

namespace Bifrost.ConstEnum
{
    public enum WeaponType { None, Melee, Gun }

    public enum BulletType { None, Shell }

    [System.Flags]
    public enum SkillFlags { None = 0, ByAI = 1 }

    public enum SkillTargetingType { None, TargetingEnemy, NonTargeting }
}

namespace Bifrost.Cooked
{
    public enum MapMarkerType
    {
        None, Monster, MapBossMonster, BuffMonster, CreatureSpawnPoint, AutoSpawnPoint, AutoSpawnPointByTrigger, RandomItemBox,
    }

    /// <summary>An item row of the item table.</summary>
    public class ItemInfo
    {
        public int MasterID;
        public string Name = "";
        public string LootingObjectID = "";
        public long Weight;
    }

    public class ItemEquipmentInfo : ItemInfo
    {
        public Bifrost.ConstEnum.WeaponType WeaponType;
        public int MaxDurability;
        public int MaxGauge;
    }

    public class ItemConsumableInfo : ItemInfo
    {
        public Bifrost.ConstEnum.BulletType BulletType;
    }

    public class SkillInfo
    {
        public string SkillAnimationState = "";
        public float MinRange, MaxRange, AllowRange;
        public Bifrost.ConstEnum.SkillTargetingType TargetingType;
    }

    public class CreatureAIInfo
    {
        public int MasterID;
        public string Name = "";
        public string PuppetName = "";
        public List<int> SkillList = new List<int>();
    }

    /// <summary>A monster row: its AI row plus its body size.</summary>
    public class MonsterInfo : CreatureAIInfo
    {
        public float MoveCollisionRadius = 0.5f;
    }

    public class DungeonMasterInfo
    {
        public bool IsActive = true;
        public string mapName = "";
        public List<int> MapIDs = new List<int>();
        public int HazardLevel, RewardLevel;
    }

    public class MapMasterInfo
    {
        public int SizeX, SizeY;
    }

    /// <summary>A creature spawn marker placed by the current level.</summary>
    public class MapMarker_CreatureSpawnPoint
    {
        public bool IsIndoor;
        public PosWithRot pos;
    }

    /// <summary>A spawn marker of a loaded map and whether it may spawn now.</summary>
    public class SpawnedActorData
    {
        public MapMarkerType MarkerType;
        public PosWithRot Pos;
        public bool IsIndoor;
        public int MasterID;
        public bool Spawned;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CanSpawn() { return !Spawned && Pos != null; }
    }

    /// <summary>A group of spawn markers that spawn together.</summary>
    public class GroupSpawnData
    {
        public List<SpawnedActorData> Members = new List<SpawnedActorData>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CanGroupSpawn() { return Members.Count > 0 && Members.TrueForAll(member => member.CanSpawn()); }
    }

    /// <summary>A player start of a loaded map.</summary>
    public class SpawnPointData
    {
        public int Index;
        public bool IsFirstSpawnPoint;
        public PosWithRot Pos;
    }

    /// <summary>Who is casting a skill.</summary>
    public class SkillContextInfo
    {
        public VActor Creature;
    }

    public interface ISkillContext
    {
        SkillContextInfo ContextInfo { get; }
    }

    /// <summary>One action of a map event.</summary>
    public interface IGameAction { }

    public class GameActionInstantKill : IGameAction { }

    public class GameActionAddAbnormal : IGameAction { }

    public class GameActionChangeMutableStat : IGameAction
    {
        public MutableStatType StatType;
        public long Value;
    }

    public class GameActionChangeMutableStatRandom : IGameAction
    {
        public MutableStatType StatType;
        public long MinValue, MaxValue;
    }
}
