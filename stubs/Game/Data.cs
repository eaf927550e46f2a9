// Stand-in for the game's root (Hub), its data managers and tables, saves, and the geometry helpers the server uses.
using System;
using System.Collections.Generic;
using System.IO;
using Bifrost.ConstEnum;
using Bifrost.Cooked;
using ReluProtocol;
using UnityEngine;

/// <summary>The game's root object: Hub.s holds the managers, Hub.Main the current scene.</summary>
public class Hub
{
    public static Hub s;
    public static GameMainBase Main { get; set; }

    public VWorld vworld;
    public UIManager uiman { get; set; }
    public DataManager dataman = new DataManager();
    public TableManager tableman = new TableManager();
    public DynamicDataManager dynamicDataMan = new DynamicDataManager();
    public FeedbackManager feedbackMan = new FeedbackManager();
    public NavManager navman { get; set; }
    public int AllWallsLayerMask = 1;
}

/// <summary>The game constants read from the data sheets (instance fields, read through the data manager's copy).</summary>
public class DataConsts
{
    public long C_MaxContaValue = 1000;
}

public class DataManager
{
    public ExcelDataManager ExcelDataManager = new ExcelDataManager();
    public AnimNotiManager AnimNotiManager = new AnimNotiManager();
}

/// <summary>The data sheets: items, dungeons, maps, monsters, skills, and the constants.</summary>
public class ExcelDataManager
{
    private static readonly DataConsts fallbackConsts = new DataConsts();
    public static ExcelDataManager Current { get { return Hub.s == null || Hub.s.dataman == null ? null : Hub.s.dataman.ExcelDataManager; } }
    public static DataConsts CurrentConsts { get { var data = Current; return data == null || data.Consts == null ? fallbackConsts : data.Consts; } }

    public DataConsts Consts = new DataConsts();
    public Dictionary<int, ItemInfo> ItemInfoDict = new Dictionary<int, ItemInfo>();
    public Dictionary<int, DungeonMasterInfo> DungeonInfoDict = new Dictionary<int, DungeonMasterInfo>();
    public Dictionary<int, MapMasterInfo> MapInfoDict = new Dictionary<int, MapMasterInfo>();
    public Dictionary<int, MonsterInfo> MonsterInfoDict = new Dictionary<int, MonsterInfo>();
    public Dictionary<int, CreatureAIInfo> CreatureAIInfoDict = new Dictionary<int, CreatureAIInfo>();
    public Dictionary<int, SkillInfo> SkillInfoDict = new Dictionary<int, SkillInfo>();

    private static TValue Find<TValue>(Dictionary<int, TValue> table, int id) where TValue : class
    { TValue value; return table != null && table.TryGetValue(id, out value) ? value : null; }

    public ItemInfo GetItemInfo(int id) { return Find(ItemInfoDict, id); }
    public DungeonMasterInfo GetDungeonInfo(int id) { return Find(DungeonInfoDict, id); }
    public MapMasterInfo GetMapInfo(int id) { return Find(MapInfoDict, id); }
    public MonsterInfo GetMonsterInfo(int id) { return Find(MonsterInfoDict, id); }
    public CreatureAIInfo GetCreatureAIInfo(int id) { return Find(CreatureAIInfoDict, id); }
    public SkillInfo GetSkillInfo(int id) { return Find(SkillInfoDict, id); }
}

/// <summary>Per-prefab animation points (the eye position used to aim).</summary>
public class AnimNotiManager
{
    public Dictionary<string, PosWithRot> EyeRaycastPositions = new Dictionary<string, PosWithRot>();
    public PosWithRot GetEyeRaycastPos(string prefabName)
    { PosWithRot pos; return prefabName != null && EyeRaycastPositions.TryGetValue(prefabName, out pos) ? pos : null; }
}

/// <summary>Map markers placed by the current level.</summary>
public class DynamicDataManager
{
    public Dictionary<int, MapMarker_CreatureSpawnPoint> MonsterSpawnPoints = new Dictionary<int, MapMarker_CreatureSpawnPoint>();
    public Dictionary<int, MapMarker_CreatureSpawnPoint> SpecialMonsterSpawnPoints = new Dictionary<int, MapMarker_CreatureSpawnPoint>();
    public Dictionary<int, MapMarker_CreatureSpawnPoint> GetAllMonsterSpawnPoints() { return MonsterSpawnPoints; }
    public Dictionary<int, MapMarker_CreatureSpawnPoint> GetAllSpecialMonsterSpawnPoints() { return SpecialMonsterSpawnPoints; }
}

public class TableManager
{
    public MMLootingObjectTable lootingObject = new MMLootingObjectTable();
    public MMPuppetTable monsterPuppet = new MMPuppetTable();
}

/// <summary>Looting-object prefabs by id.</summary>
public class MMLootingObjectTable
{
    public class Row { public string id; public GameObject prefab; }
    private List<Row> rows = new List<Row>();
    public void Add(string id, GameObject prefab) { rows.Add(new Row { id = id, prefab = prefab }); }
}

/// <summary>Monster puppet prefabs by name.</summary>
public class MMPuppetTable
{
    public class Row { public string name; public GameObject prefab; }
    private readonly List<Row> rows = new List<Row>();
    public void Add(string name, GameObject prefab) { rows.Add(new Row { name = name, prefab = prefab }); }
    public Row FindRow(string name) { foreach (var row in rows) if (row.name == name) return row; return null; }
}

public class FeedbackManager { public UIPrefab_Feedback feedbackUI; }

/// <summary>The navigation manager; its recast graph holds the walkable triangles.</summary>
public class NavManager { public Pathfinding.NavmeshBase recastGraph; }

/// <summary>The platform layer (save files live in a folder).</summary>
public class PlatformMgr
{
    public static PlatformMgr Instance;
    public string SaveDirectory;
    public PlatformMgr(string saveDirectory) { SaveDirectory = saveDirectory; }
    public bool IsSaveFileExist(string fileName) { return !string.IsNullOrEmpty(SaveDirectory) && File.Exists(Path.Combine(SaveDirectory, fileName)); }
    public void WriteSaveFile(string fileName)
    {
        if (string.IsNullOrEmpty(SaveDirectory)) return;
        Directory.CreateDirectory(SaveDirectory);
        File.WriteAllText(Path.Combine(SaveDirectory, fileName), DateTime.UtcNow.ToString("o"));
    }
}

public class MMSaveGameData
{
    public const int SlotCount = 4;
    public long Currency;
    public int CycleCount;
    public static bool CheckSaveSlotID(int slotId, bool autoSave) { return autoSave ? slotId >= 0 && slotId < SlotCount : slotId > 0 && slotId < SlotCount; }
    public static string GetSaveFileName(int slotId, bool autoSave) { return (autoSave ? "autosave_" : "save_") + slotId + ".sav"; }
}

public static class NavMeshConstants
{
    public const float MaxCoordinate = 100000f;
    public static bool IsValid(Vector3 point)
    {
        return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z)
            && Math.Abs(point.x) < MaxCoordinate && Math.Abs(point.y) < MaxCoordinate && Math.Abs(point.z) < MaxCoordinate;
    }
}

/// <summary>Line tests against physical walls (a list of wall segments the level registers).</summary>
public static class PhysicsUtility
{
    public static readonly List<NavWall> Walls = new List<NavWall>();
    /// <summary>True when no wall stands between the two points.</summary>
    public static bool CheckBlockByWall(Vector3 from, Vector3 to)
    { Vector3 hit; foreach (var wall in Walls) if (wall.Intersect(from, to, out hit)) return false; return true; }
}

/// <summary>Indoor volumes of a dungeon.</summary>
public interface ISpaceGroup { SpaceBox GetSpace(Vector3 point); }

public sealed class SpaceBox
{
    public string Name;
    public Bounds Bounds;
    public bool Contains(Vector3 point) { return Bounds.Contains(point); }
}

public class SpaceGroup : ISpaceGroup
{
    public readonly List<SpaceBox> Spaces = new List<SpaceBox>();
    public SpaceBox GetSpace(Vector3 point) { foreach (var space in Spaces) if (space.Contains(point)) return space; return null; }
}

public struct Rotator
{
    public float pitch, yaw, roll;
    public Rotator(float pitch, float yaw, float roll) { this.pitch = pitch; this.yaw = yaw; this.roll = roll; }
}

/// <summary>An actor's hit shape, relative to its position and yaw.</summary>
public interface IHitCheck
{
    string Key { get; }
    bool Contains(Vector3 actorPosition, float actorYaw, Vector3 point);
}

public class CubeHitCheck : IHitCheck
{
    public Vector3 Center { get; private set; }
    public Vector3 HalfExtents { get; private set; }
    public Rotator Rotation { get; private set; }
    public string Key { get; private set; }
    public CubeHitCheck(Vector3 center, Vector3 halfExtents, Rotator rotation, string key)
    { Center = center; HalfExtents = halfExtents; Rotation = rotation; Key = key; }

    public bool Contains(Vector3 actorPosition, float actorYaw, Vector3 point)
    {
        double angle = -(actorYaw + Rotation.yaw) * Math.PI / 180d;
        float dx = point.x - actorPosition.x, dz = point.z - actorPosition.z;
        float lx = (float)(Math.Cos(angle) * dx + Math.Sin(angle) * dz) - Center.x;
        float lz = (float)(-Math.Sin(angle) * dx + Math.Cos(angle) * dz) - Center.z;
        float ly = point.y - actorPosition.y - Center.y;
        return Math.Abs(lx) <= HalfExtents.x && Math.Abs(ly) <= HalfExtents.y && Math.Abs(lz) <= HalfExtents.z;
    }
}
