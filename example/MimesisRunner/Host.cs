// The host's part, as MelonLoader and the game do it, on the stand-ins in stubs/: loads the mod
// through its MelonInfo attribute, sets up the game with the local player in the train of a
// running world (this machine hosting), and steps frames. Program.cs drives it from standard
// input; the tests start the mod the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Bifrost.ConstEnum;
using Bifrost.Cooked;
using MelonLoader;
using MelonLoader.Utils;
using Mimic.Actors;
using Steamworks;
using UnityEngine;

namespace MimesisRunner
{
    public sealed class Host
    {
        public const ulong LocalSteamId = 76561198000000001UL;
        public MelonMod Mod { get; private set; }
        public MelonLogger.Instance Logger { get; private set; }
        public VWorld World { get; private set; }
        public VWaitingRoom Train { get; private set; }
        public VPlayer Player { get; private set; }
        public InTramWaitingScene Scene { get; private set; }
        public ProtoActor Avatar { get; private set; }
        public int Frame { get; private set; }

        /// <summary>Starts the mod with its data under userData, then the game around it.</summary>
        public static Host Start(string userData)
        {
            var host = new Host();
            host.Load(typeof(MimesisPowerUps.ModEntry).Assembly, userData);
            host.StartGame();
            return host;
        }

        /// <summary>
        /// Starts the mod on a machine that joined another player's game: no server world here,
        /// only the train scene with the local avatar and the host's avatar (its IsHost set).
        /// </summary>
        public static Host StartClient(string userData, ulong hostSteamId)
        {
            var host = new Host();
            host.Load(typeof(MimesisPowerUps.ModEntry).Assembly, userData);
            host.JoinGame(hostSteamId);
            return host;
        }

        private void Load(Assembly assembly, string userData)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.Type)) throw new InvalidOperationException("No MelonInfo mod in " + assembly.GetName().Name);
            Directory.CreateDirectory(userData);
            MelonEnvironment.UserDataDirectory = userData;
            SteamStandIn.LocalId = LocalSteamId;
            Mod = (MelonMod)Activator.CreateInstance(info.Type);
            Logger = new MelonLogger.Instance(info.Name);
            Mod.Setup(Logger, new HarmonyLib.Harmony(info.Author + "." + info.Name));
            Mod.OnInitializeMelon();
        }

        private void StartGame()
        {
            // Server side: the world of save slot 1, its train and the local player in it.
            Hub.s = new Hub();
            Hub.s.uiman = new GameObject("UIManager").AddComponent<UIManager>();
            AddSampleRows(Hub.s);
            World = new VWorld(1);
            Hub.s.vworld = World;
            World.Initialize();
            Train = World.VRoomManager.InitWaitingRoom();
            World.VRoomManager.OnRegistPlayer(LocalSteamId, true);
            Player = Train.SpawnPlayer(LocalSteamId, "Hôte", true);
            // Client side: the train scene, loaded, with the local avatar.
            Scene = new GameObject("InTramWaitingScene").AddComponent<InTramWaitingScene>();
            Hub.Main = Scene;
            Scene.StartSceneLoading();
            Avatar = AddActor(Player.ObjectID, LocalSteamId, Player.ActorName, true, true);
            Avatar.netSyncActorData = new NetSyncActorData { stamina = Player.StatControlUnit.GetCurrentStamina(), maxStamina = Player.StatControlUnit.GetSpecificStatValue(ReluProtocol.Enum.StatType.MaxStamina) };
            AddHud(Scene, Avatar);
            Scene.EndSceneLoading();
            Train.MarkLevelLoaded(LocalSteamId);
            Scene.SetEnteringCompleteAll(true);
        }

        /// <summary>
        /// The scene's HUD: an overlay canvas the size of the screen, the in-game panel with its stamina gauge, and the
        /// inventory bar in the bottom-left corner, one 64-pixel slot per slot the avatar shows.
        /// </summary>
        private static void AddHud(GameMainBase scene, ProtoActor avatar)
        {
            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            var screen = canvas.gameObject.AddComponent<RectTransform>();
            screen.sizeDelta = new Vector2(Screen.width, Screen.height);
            screen.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            scene.ingameui = new GameObject("UIPrefab_InGame").AddComponent<UIPrefab_InGame>();
            scene.ingameui.gameObject.AddComponent<RectTransform>().SetParent(screen, false);
            scene.ingameui.UE_StaminaGauge = new GameObject("StaminaGauge").AddComponent<RectTransform>();
            scene.ingameui.UE_StaminaGauge.SetParent(scene.ingameui.transform, false);
            scene.inventoryui = new GameObject("UIPrefab_Inventory").AddComponent<UIPrefab_Inventory>();
            var bar = scene.inventoryui.gameObject.AddComponent<RectTransform>();
            bar.SetParent(screen, false);
            bar.anchorMin = bar.anchorMax = bar.pivot = Vector2.zero;
            var count = avatar.GetVisibleSlots().Count;
            bar.sizeDelta = new Vector2(count * 72f, 72f);
            bar.anchoredPosition = new Vector2(40f, 40f);
            for (var i = 0; i < count; i++)
            {
                var slot = new GameObject("Slot" + i).AddComponent<RectTransform>();
                slot.SetParent(bar, false);
                slot.anchorMin = slot.anchorMax = slot.pivot = Vector2.zero;
                slot.sizeDelta = new Vector2(64f, 64f);
                slot.anchoredPosition = new Vector2(4f + i * 72f, 4f);
                var frame = new GameObject("Frame").AddComponent<RectTransform>();
                frame.SetParent(slot, false);
                frame.sizeDelta = new Vector2(64f, 64f);
                frame.anchoredPosition = Vector2.zero;
                scene.inventoryui.AddSlot(slot.gameObject, frame);
            }
        }

        /// <summary>A few rows of the game's data tables: three items, two monsters with their skills, and one monster's model.</summary>
        private static void AddSampleRows(Hub hub)
        {
            var data = hub.dataman.ExcelDataManager;
            data.ItemInfoDict[5120] = new ItemEquipmentInfo { MasterID = 5120, Name = "FlashLight_Big", MaxDurability = 100, MaxGauge = 100 };
            data.ItemInfoDict[5121] = new ItemConsumableInfo { MasterID = 5121, Name = "MedKit" };
            data.ItemInfoDict[5122] = new ItemInfo { MasterID = 5122, Name = "Gold_Bar", Weight = 5 };
            data.SkillInfoDict[3001] = new SkillInfo { SkillAnimationState = "BruteBunny.Attack", MaxRange = 3f, TargetingType = SkillTargetingType.NonTargeting };
            data.SkillInfoDict[3002] = new SkillInfo { SkillAnimationState = "BruteBunny.AttackEnd" };
            data.SkillInfoDict[3003] = new SkillInfo { SkillAnimationState = "QuakkaGlider.Glide" };
            var bunny = new MonsterInfo { MasterID = 20000004, Name = "BruteBunny", PuppetName = "BruteBunny", SkillList = { 3001, 3002 } };
            var glider = new MonsterInfo { MasterID = 20000007, Name = "QuakkaGlider", PuppetName = "QuakkaGlider", SkillList = { 3003 } };
            foreach (var monster in new[] { bunny, glider }) { data.MonsterInfoDict[monster.MasterID] = monster; data.CreatureAIInfoDict[monster.MasterID] = monster; }
            var model = new GameObject("BruteBunny");
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 1.8f, 0.5f) } };
            model.AddComponent<MeshRenderer>();
            model.SetActive(false);
            hub.tableman.monsterPuppet.Add("BruteBunny", model);
        }

        private void JoinGame(ulong hostSteamId)
        {
            Hub.s = new Hub();
            Hub.s.uiman = new GameObject("UIManager").AddComponent<UIManager>();
            Scene = new GameObject("InTramWaitingScene").AddComponent<InTramWaitingScene>();
            Hub.Main = Scene;
            Scene.StartSceneLoading();
            Avatar = AddActor(1, LocalSteamId, null, false, true);
            AddActor(2, hostSteamId, "Hôte", true, false);
            Scene.EndSceneLoading();
            Scene.SetEnteringCompleteAll(true);
        }

        /// <summary>A player's actor in the client scene; the local player's is the avatar.</summary>
        private ProtoActor AddActor(int actorId, ulong steamId, string name, bool isHost, bool mine)
        {
            var actor = new GameObject(mine ? "Avatar" : "Actor" + actorId).AddComponent<ProtoActor>();
            actor.steamID = steamId;
            actor.nickName = name;
            actor.IsHost = isHost;
            actor.IsAvatar = mine;
            actor.ActorType = ReluProtocol.Enum.ActorType.Player;
            Scene.AddActor(actorId, actor, mine);
            return actor;
        }

        /// <summary>One frame: the mod's update, the game's queued work, late update, the GUI passes.</summary>
        public void Step(int frames = 1)
        {
            for (var i = 0; i < frames; i++)
            {
                Mod.OnUpdate();
                if (World != null) World.VRoomManager.RunPending((int)(Time.unscaledDeltaTime * 1000f));
                Mod.OnLateUpdate();
                StandIn.RunGui(Mod.OnGUI);
                StandIn.StepFrame();
                Frame++;
            }
        }

        /// <summary>A key pressed for one frame: held for the update, and a key event for the GUI.</summary>
        public void Press(KeyCode key)
        {
            StandIn.PressKey(key);
            StandIn.QueueKey(key);
            Step();
            StandIn.ReleaseKey(key);
        }

        /// <summary>A left click at a point in GUI coordinates (pixels from the top left).</summary>
        public void Click(float x, float y)
        {
            StandIn.SetMousePosition(new Vector2(x, Screen.height - y));
            StandIn.PressMouse(0);
            StandIn.QueueClick(new Vector2(x, y));
            Step();
            StandIn.ReleaseMouse(0);
        }

        /// <summary>What the last frame drew and can be seen.</summary>
        public List<StandIn.GuiEntry> Drawn()
        {
            return StandIn.Drawn.FindAll(entry => entry.Visible);
        }

        /// <summary>Shuts the mod down and, as MelonLoader does for a melon it unloads, removes its patches.</summary>
        public void Quit()
        {
            Mod.OnDeinitializeMelon();
            Mod.HarmonyInstance.UnpatchAll(Mod.HarmonyInstance.Id);
        }
    }
}
