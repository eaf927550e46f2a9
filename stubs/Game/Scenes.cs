// Stand-in for the game's client side: scenes (GameMainBase and kinds), the main menu, UI manager and prefabs, level objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mimic;
using Mimic.Actors;
using UnityEngine;

/// <summary>A loaded scene. Holds the client actors by actor id and the scene's UI roots.</summary>
public class GameMainBase : MonoBehaviour
{
    private readonly Dictionary<int, ProtoActor> actors = new Dictionary<int, ProtoActor>();
    private ProtoActor myAvatar;
    private bool EnterExitingProcess;
    private bool goBackToMainMenuFlag;
    private bool _returningToMainMenu;
    public UIPrefab_InGame ingameui;
    public UIPrefab_Inventory inventoryui;
    public UIPrefabScript crosshairui;
    public UIPrefabScript gametipsui;
    public UIPrefabScript playerEnterInfoUI;
    public UIPrefabScript gameStatusUI;
    public long CurrentCurrency { get; set; }
    public bool IsGameLogicStarted { get; set; }
    public bool IsCrashlandingLoading { get; set; }
    public bool IsSceneLoading { get; private set; }

    public void AddActor(int actorId, ProtoActor actor, bool isMine = false)
    {
        actors[actorId] = actor;
        if (isMine) myAvatar = actor;
    }
    public void RemoveActor(int actorId) { ProtoActor actor; if (actors.TryGetValue(actorId, out actor) && actor == myAvatar) myAvatar = null; actors.Remove(actorId); }
    public void SetMyAvatar(ProtoActor actor) { myAvatar = actor; }
    public void SetExiting(bool exiting) { EnterExitingProcess = exiting; }
    public void SetReturningToMainMenu(bool returning) { goBackToMainMenuFlag = returning; _returningToMainMenu = returning; }

    public ProtoActor GetMyAvatar() { return myAvatar; }
    public ProtoActor GetActorByActorID(int actorId) { ProtoActor actor; return actors.TryGetValue(actorId, out actor) ? actor : null; }
    public List<ProtoActor> GetAllPlayers()
    {
        var result = new List<ProtoActor>();
        foreach (var actor in actors.Values) if (actor != null && actor.steamID != 0) result.Add(actor);
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSceneLoading() { IsSceneLoading = true; IsGameLogicStarted = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndSceneLoading() { IsSceneLoading = false; IsGameLogicStarted = true; }
}

/// <summary>The train scene.</summary>
public class InTramWaitingScene : GameMainBase
{
    private bool EnteringCompleteAll;
    public void SetEnteringCompleteAll(bool complete) { EnteringCompleteAll = complete; }
}

/// <summary>An expedition scene; tracks which renderables (indoor or outdoor) are shown.</summary>
public class GamePlayScene : GameMainBase
{
    public Transform CameraTarget;
    public readonly List<Bounds> IndoorVolumes = new List<Bounds>();
    public bool ShowingIndoorRenderables { get; private set; }
    public int VerticalZoneCullingUpdates { get; private set; }

    private bool TryCheckPosIsIndoor(ref Vector3 position, ref bool indoor)
    {
        if (IndoorVolumes.Count == 0) return false;
        indoor = false;
        foreach (var volume in IndoorVolumes) if (volume.Contains(position)) { indoor = true; break; }
        return true;
    }

    public bool CheckActorIsIndoor(ProtoActor actor)
    {
        if (actor == null) return false;
        var position = actor.transform.position; bool indoor = false;
        return TryCheckPosIsIndoor(ref position, ref indoor) && indoor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCameraTargetOutdoor()
    {
        if (CameraTarget == null) return true;
        var position = CameraTarget.position; bool indoor = false;
        return !TryCheckPosIsIndoor(ref position, ref indoor) || !indoor;
    }

    public void SwitchToIndoorOrOutdoorRenderables(bool indoor) { ShowingIndoorRenderables = indoor; }
    private void UpdateVerticalZoneCulling() { VerticalZoneCullingUpdates++; }
}

public class MaintenanceScene : GameMainBase { }
public class DeathMatchScene : GameMainBase { }

/// <summary>The title menu: starting a new game creates the host world with its shop room.</summary>
public class MainMenu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateNewGameInSlot(string saveName, int slotId) { CreateRoom(slotId, false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public VWorld CreateRoom(int slotId, bool loadFromAutoSave)
    {
        var world = new VWorld(slotId);
        world.Initialize();
        if (Hub.s != null) Hub.s.vworld = world;
        world.VRoomManager.InitMaintenenceRoom("new", slotId, loadFromAutoSave);
        return world;
    }
}

/// <summary>Base of the UI panels.</summary>
public class UIPrefabScript : MonoBehaviour { }

public class UIPrefab_InGame : UIPrefabScript { public Transform UE_StaminaGauge; }

public class UIPrefab_Inventory : UIPrefabScript
{
    public class Slot { public GameObject root; public RectTransform frame; }
    private List<Slot> inventorySlots = new List<Slot>();
    public void AddSlot(GameObject root, RectTransform frame) { inventorySlots.Add(new Slot { root = root, frame = frame }); }
}

public class UIPrefab_Feedback : UIPrefabScript { public bool IsOpen { get; set; } }

public class UIPrefab_GamepadEmote : UIPrefabScript
{
    private bool _didUnlockCursor;
    public void Open(bool unlockedCursor) { _didUnlockCursor = unlockedCursor; gameObject.SetActive(true); }
    public void Close() { _didUnlockCursor = false; gameObject.SetActive(false); }
}

/// <summary>Menus and modal panels; the in-game menu frees the cursor while open.</summary>
public class UIManager : MonoBehaviour
{
    public bool isGameMenuOpen;
    public bool isChangingKeyBind;
    public List<UIPrefabScript> ui_escapeStack = new List<UIPrefabScript>();
    public UIPrefabScript ui_sceneloading;
    private UnityEngine.UI.Image fadeInImage;
    private UIPrefab_GamepadEmote gamepadEmoteUI;

    public void SetFadeInImage(UnityEngine.UI.Image image) { fadeInImage = image; }
    public void SetGamepadEmoteUI(UIPrefab_GamepadEmote emote) { gamepadEmoteUI = emote; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenInGameMenu() { isGameMenuOpen = true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseInGameMenu() { isGameMenuOpen = false; Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
}

/// <summary>Base of the objects placed in a level (doors, levers, traps, loot).</summary>
public class LevelObject : MonoBehaviour
{
    public int LevelObjectID;
    public int State;
}

public class TrapLevelObject : LevelObject
{
    public bool Armed { get; private set; }
    private void Awake() { OnAwake(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAwake() { Armed = true; }
}

/// <summary>An item lying in the level that an avatar can grab.</summary>
public class LootingLevelObject : LevelObject
{
    private float _initializeXrotation;
    public int ItemMasterID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanGrap(ProtoActor actor) { return actor != null && !actor.dead && gameObject.activeInHierarchy; }
}

/// <summary>The train's departure lever.</summary>
public class NewTramLeverLevelObject : LevelObject
{
    public int Interactions { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryInteract(ProtoActor actor)
    {
        if (actor == null || actor.dead) return false;
        State = State == 1 ? 2 : 1;
        Interactions++;
        return true;
    }
}

/// <summary>An item's "scrap motion" (an instrument being played): plays its sound, looped or once.</summary>
public class ScrapMotionScrap : MonoBehaviour
{
    private InventoryItem item;
    private ProtoActor owner;
    public bool Playing { get; private set; }
    public bool Looping { get; private set; }
    /// <summary>The MasterAudio sound group the motion plays, following this object.</summary>
    public string sfxGroup = "";

    public void Setup(InventoryItem value, ProtoActor holder) { item = value; owner = holder; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartScrapMotion(int motionIndex, bool isLoop) { Playing = true; Looping = isLoop; DarkTonic.MasterAudio.MasterAudio.PlaySound3DFollowTransform(sfxGroup, transform); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopLoopingSfx() { Playing = false; Looping = false; DarkTonic.MasterAudio.MasterAudio.StopSoundGroupOfTransform(transform, sfxGroup); }
}
