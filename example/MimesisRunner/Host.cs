// The host's part, as MelonLoader and the game do it, on the stand-ins in stubs/: loads the mod
// through its MelonInfo attribute, sets up the game with the local player in the train of a
// running world (this machine hosting), and steps frames. Program.cs drives it from standard
// input; the tests start the mod the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
            Avatar = new GameObject("Avatar").AddComponent<ProtoActor>();
            Avatar.steamID = LocalSteamId;
            Avatar.IsAvatar = true;
            Scene.AddActor(Player.ObjectID, Avatar, true);
            Scene.EndSceneLoading();
            Train.MarkLevelLoaded(LocalSteamId);
            Scene.SetEnteringCompleteAll(true);
        }

        /// <summary>One frame: the mod's update, the game's queued work, late update, the GUI passes.</summary>
        public void Step(int frames = 1)
        {
            for (var i = 0; i < frames; i++)
            {
                Mod.OnUpdate();
                World.VRoomManager.RunPending((int)(Time.unscaledDeltaTime * 1000f));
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
