/*
 * Drives a simulated host session through whole game loops to check power-up progression from the
 * outside: players join the train, it departs into a dungeon, monsters are hit and killed, items
 * are returned, and the dungeon ends in a clear or a fail. The private helpers make each of these
 * moves by calling the server rooms and client scenes in the order the game does, and Step
 * advances the simulation between them. Results are read from drawn HUD entries, from the progress
 * JSON in the data folder and from the log. Several tests quit and restart the host on the same
 * data folder to check what persists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bifrost.Cooked;
using MimesisRunner;
using Mimic.Actors;
using Newtonsoft.Json.Linq;
using ReluProtocol;
using ReluProtocol.Enum;
using UnityEngine;
using Xunit;

namespace MimesisPowerUps.Tests {
    /// <summary>Issue 6, jobs 1, 2, 5 and 6: XP from combat and expeditions, the departure lock, progress and settings files.</summary>
    public class ProgressionJobTests {
        /// <summary>
        /// Server id of the second player; the two string keys are the PlayerId values under which
        /// the host and that player appear in the progress file.
        /// </summary>
        const ulong BobId = 76561198000000002UL;
        const string HostKey = "76561198000000001", BobKey = "76561198000000002";
        /// <summary>
        /// Error code the train returns while departure is held; the tests only compare against it.
        /// </summary>
        const MsgErrorCode Refused = (MsgErrorCode)20000024;
        /// <summary>
        /// Static version of Started.Shows for a host started directly with Host.Start, which has
        /// no Started wrapper.
        /// </summary>
        static bool Shows(Host host, string text) { return host.Drawn().Any(entry => entry.Text == text); }

        // A second player joins the train: registered on the server, spawned in the train, seen by the host's scene.
        static VPlayer Join(Started s) {
            // The server registers the player before the train spawns its VPlayer. The actor joins
            // the host's scene under the same ObjectID, and marking the level loaded stands in for
            // the client's report.
            s.Host.World.VRoomManager.OnRegistPlayer(BobId, false);
            var bob = s.Host.Train.SpawnPlayer(BobId, "Bob", false);
            s.Host.Scene.AddActor(bob.ObjectID, Actor(bob));
            s.Host.Train.MarkLevelLoaded(BobId);
            return bob;
        }

        /// <summary>
        /// Client-side actor carrying the player's id and name, used for every player except the
        /// host, who keeps the existing avatar.
        /// </summary>
        static ProtoActor Actor(VPlayer player) {
            var actor = new GameObject(player.ActorName).AddComponent<ProtoActor>();
            actor.steamID = player.SteamID; actor.nickName = player.ActorName;
            return actor;
        }

        // The client loads a scene of this kind with these players' actors (the host's own avatar among them).
        static T Load<T>(Started s, IEnumerable<VPlayer> players) where T : GameMainBase {
            // The new scene becomes Hub.Main, where later steps and the departure test's removal
            // look it up.
            var scene = new GameObject(typeof(T).Name).AddComponent<T>();
            Hub.Main = scene;
            scene.StartSceneLoading();
            // Actors are added between StartSceneLoading and EndSceneLoading; only the host's
            // player gets the existing avatar and the local flag.
            foreach (var p in players) scene.AddActor(p.ObjectID, p == s.Host.Player ? s.Host.Avatar : Actor(p), p == s.Host.Player);
            scene.EndSceneLoading();
            return scene;
        }

        // The train departs into dungeon 7 (its skulls, coins and map name) and the expedition scene loads.
        static DungeonRoom Depart(Started s, VWaitingRoom train, int skulls, int coins, string map) {
            // The rating is written into the shared table under id 7 before each request and
            // overwrites the previous entry, so one test can depart twice with different skulls,
            // coins or map.
            Hub.s.dataman.ExcelDataManager.DungeonInfoDict[7] = new DungeonMasterInfo { HazardLevel = skulls, RewardLevel = coins, mapName = map };
            // Members are collected before departure because the scene loaded afterwards needs the
            // same players.
            var players = new List<VPlayer>(); train.IterateAllPlayer(players.Add);
            Assert.Equal(MsgErrorCode.Success, train.OnRequestStartGame(7, 42, 1));
            // One step after the request and one after the load let the room and scene settle
            // before the dungeon is looked up.
            s.Host.Step();
            Load<GamePlayScene>(s, players);
            s.Host.Step();
            // The ending filter skips a dungeon from an earlier departure that is still winding
            // down; Single fails the test if zero or several live ones remain.
            return s.Host.World.VRoomManager.Rooms.OfType<DungeonRoom>().Single(room => !room.IsSessionEnding);
        }

        // The dungeon closes, its players go to a new train, whose scene loads with every member in it.
        static VWaitingRoom Return(Started s, DungeonRoom dungeon) {
            var manager = s.Host.World.VRoomManager;
            // Players are read while they are still listed in the dungeon, before it is stopped.
            var players = new List<VPlayer>(); dungeon.IterateAllPlayer(players.Add);
            // The new train is created before the dungeon stops, as the header describes its
            // players moving into it.
            var train = manager.InitWaitingRoom();
            manager.RequestStopDungeonRoom(dungeon.RoomID);
            var scene = Load<InTramWaitingScene>(s, players);
            // Every returning member is marked loaded and the scene reports that all have entered;
            // the three steps let the return complete, which the cell-picking tests depend on.
            foreach (var p in players) train.MarkLevelLoaded(p.SteamID);
            scene.SetEnteringCompleteAll(true);
            s.Host.Step(3);
            return train;
        }

        static VMonster Monster(IVroom room, int masterId) {
            // The room can be the train or a dungeon, so tests can compare kills inside and
            // outside an expedition.
            return room.CreateMonster(masterId, new PosWithRot { pos = new Vector3(1, 0, 1) }, true, "", "", ReasonOfSpawn.StageSpawn);
        }

        static void Hit(VCreature attacker, VCreature victim, long damage) {
            // Damage goes through the victim's stat unit with the attacker named, which is how the
            // hit is credited; 1000 is used wherever the hit must kill.
            victim.StatControlUnit.ApplyDamage(new ApplyDamageArgs(attacker, victim, MutableStatChangeCause.ActiveInteract, damage, 0, 1, 1, HitType.NORMAL, "test"));
        }

        // Puts a new item in the player's inventory and releases it on the train's starting volume.
        static ItemElement ReturnItem(VPlayer player, ItemElement item = null) {
            int slot;
            // Without an argument a fresh item is made; passing one in returns the same element
            // again, which the once-per-item rule must reject.
            if (item == null) item = player.VRoom.GetNewItemElement(5000, false, 1);
            // The add reports the slot it used and the release drops from that slot; either
            // failure stops the test here.
            Assert.Equal(MsgErrorCode.Success, player.InventoryControlUnit.HandleAddItem(item, out slot, true));
            Assert.Equal(MsgErrorCode.Success, player.HandleReleaseItem(0, slot, true));
            return item;
        }

        /// <summary>
        /// Lists the progress files in the mod's folder under the data directory.
        /// </summary>
        static string[] ProgressFiles(string data) { return Directory.GetFiles(Path.Combine(data, "MimesisPowerUps"), "progress-*.json"); }

        static JObject Player(string data, string id) {
            // Single throws unless exactly one progress file exists and exactly one entry has the
            // id, so every lookup also checks that no second run file was made.
            var file = JObject.Parse(File.ReadAllText(ProgressFiles(data).Single()));
            return (JObject)file["Progress"]["Players"].Single(p => (string)p["PlayerId"] == id);
        }

        // Job 1: in an expedition, every player who hit the monster shares its XP; the killer takes the remainder.
        [Fact]
        public void HitsAndAKillInAnExpeditionShareTheMonsterXp() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var bob = Join(s);
                var dungeon = Depart(s, s.Host.Train, 0, 0, "Forest");
                var monster = Monster(dungeon, 20000001);   // 7 XP: 3 each, the remainder to the killer
                Hit(bob, monster, 30);
                Hit(s.Host.Player, monster, 1000);
                s.Host.Step(2);
                // The host's HUD reads 3 + 1 = 4 of the 10 needed for level 2.
                Assert.True(s.Shows("4/10 XP"));
                // The file is read after the fail has ended the expedition; a fail adds no
                // survival XP, so the second player's total is just the 3 share.
                dungeon.SetDungeonState(DungeonState.CompleteFail);
                s.Host.Step(2);
                Assert.Equal(3, (int)Player(s.Data, BobKey)["TotalXp"]);
            }
        }

        // A kill on the train, or in a dungeon whose expedition is over, gives nothing.
        [Fact]
        public void AHitOutsideAnExpeditionGivesNoXp() {
            using (var s = new Started()) {
                s.Host.Step(3);
                // No expedition is running in the train, so this kill leaves the HUD at 0.
                Hit(s.Host.Player, Monster(s.Host.Train, 20000001), 1000);
                s.Host.Step(2);
                Assert.True(s.Shows("0/10 XP"));
                var dungeon = Depart(s, s.Host.Train, 0, 0, "Forest");
                // A clear rated 0 skulls and 0 coins gives 4 x 0 + 0 + 1 = 1; the kill afterwards
                // in the closed dungeon must leave the HUD at that 1.
                dungeon.SetDungeonState(DungeonState.CompleteClear);
                s.Host.Step(2);
                Hit(s.Host.Player, Monster(dungeon, 20000001), 1000);
                s.Host.Step(2);
                Assert.True(s.Shows("1/10 XP"));
            }
        }

        // Job 2: +1 XP per returned item, once per item; a clear gives the survivors 4 x skulls + coins + 1.
        [Fact]
        public void ReturnedItemsAndAClearedExpeditionGiveXp() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var host = s.Host.Player;
                // Rated 2 skulls and 1 coin, so the clear later gives 4 x 2 + 1 + 1 = 10.
                var dungeon = Depart(s, s.Host.Train, 2, 1, "Forest");
                var item = ReturnItem(host);
                s.Host.Step(2);
                Assert.True(s.Shows("1/10 XP"));
                // The host picks the released item back up from the dungeon's loot and returns the
                // same element, which must not count a second time.
                Assert.Equal(MsgErrorCode.Success, host.HandleGrapLootingObject(dungeon.SpawnedLoot.Last().ObjectID, 0));
                ReturnItem(host, item);
                s.Host.Step(2);
                Assert.True(s.Shows("1/10 XP"));
                dungeon.SetDungeonState(DungeonState.CompleteClear);
                s.Host.Step(2);
                // 1 + 10 = 11 in total: 10 buys level 2 and leaves 1 of the next cost of 13, and
                // the level text shows 2.
                Assert.True(s.Shows("1/13 XP"));
                Assert.True(s.Shows("2"));
            }
        }

        // A failed expedition gives no survival XP; a cleared jackpot map gives 30.
        [Fact]
        public void AFailedExpeditionGivesNoSurvivalXpAndAJackpotClearGivesThirty() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var dungeon = Depart(s, s.Host.Train, 3, 2, "Forest");
                // A clear at 3 skulls and 2 coins would give 15; the fail gives 0, and the file
                // records it.
                dungeon.SetDungeonState(DungeonState.CompleteFail);
                s.Host.Step(2);
                Assert.Equal(0, (int)Player(s.Data, HostKey)["TotalXp"]);
                var train = Return(s, dungeon);
                // The second departure leaves from the train Return produced, rated 0 and 0 but on
                // a jackpot map, so its clear gives 30 instead of 1.
                dungeon = Depart(s, train, 0, 0, "Map_Jackpot_01");
                dungeon.SetDungeonState(DungeonState.CompleteClear);
                s.Host.Step(2);
                Assert.Equal(30, (int)Player(s.Data, HostKey)["TotalXp"]);
            }
        }

        // A player who dies keeps the expedition's cells as shame cells and gets no survival XP.
        [Fact]
        public void ADeadPlayerGetsShameCellsAndNoSurvivalXp() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var bob = Join(s);
                var dungeon = Depart(s, s.Host.Train, 1, 0, "Forest");
                var owl = Monster(dungeon, 20000012);   // 15 XP: Bob reaches level 2
                Hit(bob, owl, 1000);
                // A monster kills the second player before the clear, so that player is dead when
                // the expedition ends.
                Hit(Monster(dungeon, 20000001), bob, 1000);
                s.Host.Step(2);
                Assert.Equal(VCreatureLifeCycle.Dead, bob.LifeCycle);
                dungeon.SetDungeonState(DungeonState.CompleteClear);
                s.Host.Step(2);
                var dead = Player(s.Data, BobKey);
                // The owl's 15 stays (10 for level 2 plus 5 toward level 3). Survival XP of 4 x 1
                // + 0 + 1 = 5 goes only to the host, the sole survivor.
                Assert.Equal(15, (int)dead["TotalXp"]);
                // The level-2 cell earned in this expedition is flagged as shame and is still made
                // ready by the clear.
                var cell = (JObject)dead["PendingRewards"].Single();
                Assert.True((bool)cell["IsShame"]);
                Assert.True((bool)cell["Ready"]);
                Assert.Equal(5, (int)Player(s.Data, HostKey)["TotalXp"]);
            }
        }

        // Job 5: departure request, lever and lever event are refused while a present player has a cell to pick.
        [Fact]
        public void TheTrainWaitsUntilNoPresentPlayerHasCellsToPick() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var dungeon = Depart(s, s.Host.Train, 0, 0, "Forest");
                // 15 XP from the owl plus 1 for the clear gives the host one level-2 cell, which
                // Return makes ready to pick.
                Hit(s.Host.Player, Monster(dungeon, 20000012), 1000);
                dungeon.SetDungeonState(DungeonState.CompleteClear);
                s.Host.Step(2);
                var train = Return(s, dungeon);
                // A lever registered as level object 3 in the new train, so the lever path and the
                // level-object event are checked alongside the plain start request.
                var lever = new GameObject("Lever").AddComponent<NewTramLeverLevelObject>();
                var info = new LevelObjectInfo(3, lever);
                train.RegisterLevelObject(info);
                Assert.Equal(Refused, train.OnRequestStartGame(7, 42, 1));
                Assert.False(lever.TryInteract(s.Host.Avatar));
                Assert.Equal(Refused, train.LevelObjectEventInternal(info, s.Host.Player, 0, 1));
                // After enough steps the HUD names the host as the player the departure waits for.
                s.Host.Step(60);
                Assert.True(s.Shows("Départ en attente : Hôte"));
                // Alpha1 picks the first offered card. With the host's only cell spent, the banner
                // goes and all three departure paths succeed.
                s.Host.Press(KeyCode.Alpha1);
                s.Host.Step(2);
                Assert.False(s.Shows("Départ en attente : Hôte"));
                Assert.True(lever.TryInteract(s.Host.Avatar));
                Assert.Equal(MsgErrorCode.Success, train.LevelObjectEventInternal(info, s.Host.Player, 1, 2));
                Assert.Equal(MsgErrorCode.Success, train.OnRequestStartGame(7, 42, 1));
            }
        }

        // Cells held by a player who has left the train no longer hold it.
        [Fact]
        public void APlayerWhoLeftTheTrainNoLongerHoldsItsDeparture() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var bob = Join(s);
                var dungeon = Depart(s, s.Host.Train, 0, 0, "Forest");
                Hit(bob, Monster(dungeon, 20000012), 1000);
                dungeon.SetDungeonState(DungeonState.CompleteClear);
                s.Host.Step(2);
                var train = Return(s, dungeon);
                // Only the second player holds a cell, and while that player is present the train
                // refuses to leave.
                Assert.Equal(Refused, train.OnRequestStartGame(7, 42, 1));
                ((GameMainBase)Hub.Main).RemoveActor(bob.ObjectID);
                train.RemoveActor(bob.ObjectID);
                // Unregistering completes the leave begun by removing the actor from the client
                // scene and the train; one step later the absent player's cell no longer blocks
                // departure.
                s.Host.World.VRoomManager.OnUnregistPlayer(BobId);
                s.Host.Step();
                Assert.Equal(MsgErrorCode.Success, train.OnRequestStartGame(7, 42, 1));
            }
        }

        // Job 6: progress is written to progress-<hash>.json for the slot's run and read back on the next start.
        [Fact]
        public void ProgressIsSavedPerSlotAndReadBackOnTheNextStart() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var dungeon = Depart(s, s.Host.Train, 0, 0, "Forest");
                Hit(s.Host.Player, Monster(dungeon, 20000001), 1000);
                dungeon.SetDungeonState(DungeonState.CompleteFail);
                s.Host.Step(2);
                // The name is progress- followed by 24 uppercase hex characters; only its form is
                // checked.
                Assert.Matches("progress-[0-9A-F]{24}\\.json$", ProgressFiles(s.Data).Single());
                Assert.Equal(7, (int)Player(s.Data, HostKey)["TotalXp"]);
                // Quitting and starting a new host on the same data folder stands for the next
                // game start; its HUD must show the saved 7 of 10.
                s.Host.Quit();
                var again = Host.Start(s.Data);
                try {
                    again.Step(3);
                    Assert.True(Shows(again, "7/10 XP"));
                } finally { again.Quit(); }
            }
        }

        // A new game created in the slot gets a new run, hence a fresh progress file; the old one is kept.
        [Fact]
        public void ANewGameOnTheSlotStartsFresh() {
            using (var s = new Started()) {
                s.Host.Step(3);
                var dungeon = Depart(s, s.Host.Train, 0, 0, "Forest");
                Hit(s.Host.Player, Monster(dungeon, 20000001), 1000);
                dungeon.SetDungeonState(DungeonState.CompleteFail);
                s.Host.Step(2);
                var old = ProgressFiles(s.Data).Single();
                // The main menu works through PlatformMgr.Instance, set here to a saves folder
                // under the test data and reset in finally so it does not carry into other tests.
                PlatformMgr.Instance = new PlatformMgr(Path.Combine(s.Data, "saves"));
                try {
                    new GameObject("MainMenu").AddComponent<MainMenu>().CreateNewGameInSlot("Nouvelle partie", 1);
                    var shop = Hub.s.vworld.VRoomManager.Rooms.OfType<MaintenanceRoom>().Single();
                    // The new game is saved in slot 1 through the maintenance room and its scene
                    // loads. After three steps the HUD is back at 0 and a second progress file
                    // sits beside the first.
                    Assert.Equal(MsgErrorCode.Success, shop.SaveGameData(1, "new", false));
                    Load<MaintenanceScene>(s, new[] { s.Host.Player });
                    s.Host.Step(3);
                    Assert.True(s.Shows("0/10 XP"));
                    Assert.Equal(2, ProgressFiles(s.Data).Length);
                    // The old run's file still holds its 7 XP, in the indented form the mod
                    // writes.
                    Assert.Contains("\"TotalXp\": 7", File.ReadAllText(old));
                } finally { PlatformMgr.Instance = null; }
            }
        }

        // An unreadable progress file is copied aside and the slot starts fresh.
        [Fact]
        public void AnUnreadableProgressFileIsSetAside() {
            using (var s = new Started()) {
                s.Host.Step(3);
                // A progress file exists after three steps even with no XP earned, which gives the
                // test a file to corrupt.
                var file = ProgressFiles(s.Data).Single();
                s.Host.Quit();
                // Written while no host is running, so the next start reads the broken text.
                File.WriteAllText(file, "{ pas du json");
                var again = Host.Start(s.Data);
                try {
                    again.Step(3);
                    // The copy keeps the original name followed by .unreadable- and a suffix, and
                    // holds exactly the broken text. The log line names that copy and the slot
                    // restarts at 0.
                    var archive = Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + ".unreadable-*").Single();
                    Assert.Equal("{ pas du json", File.ReadAllText(archive));
                    Assert.Contains(again.Logger.Lines, line => line.StartsWith("Sauvegarde Power-Ups illisible copiée dans une archive distincte : " + Path.GetFileName(archive), StringComparison.Ordinal));
                    Assert.True(Shows(again, "0/10 XP"));
                } finally { again.Quit(); }
            }
        }

        // settings.json is written with its defaults; its keys and UI scale are used on the next start.
        [Fact]
        public void SettingsAreCreatedWithDefaultsAndHonoured() {
            using (var s = new Started()) {
                // settings.json already exists before any step, with the default keys and a scale
                // of 1.
                var path = Path.Combine(s.Data, "MimesisPowerUps", "settings.json");
                var settings = JObject.Parse(File.ReadAllText(path));
                Assert.Equal("Tab", (string)settings["TabKey"]);
                Assert.Equal("F6", (string)settings["ShopKey"]);
                Assert.Equal(1f, (float)settings["UiScale"]);
                s.Host.Step();
                // The on-screen rect of the XP text at scale 1 is the baseline for the scaling
                // check.
                var normal = s.Host.Drawn().First(entry => entry.Text == "0/10 XP").ScreenRect;
                s.Host.Quit();
                // The tab key is written in lower case, and the restarted host still maps it to
                // F2.
                settings["TabKey"] = "f2"; settings["ShopKey"] = "F3"; settings["UiScale"] = 1.5;
                File.WriteAllText(path, settings.ToString());
                var again = Host.Start(s.Data);
                try {
                    again.Step();
                    var scaled = again.Drawn().First(entry => entry.Text == "0/10 XP").ScreenRect;
                    // The width must grow by the factor of 1.5, compared to one decimal place.
                    Assert.Equal(normal.width * 1.5f, scaled.width, 1);
                    again.Press(KeyCode.Tab);
                    Assert.False(Shows(again, "ÉQUIPE"));
                    again.Press(KeyCode.F2);
                    Assert.True(Shows(again, "ÉQUIPE"));
                    // The team panel is closed with the new key before the shop check, which needs
                    // a maintenance scene, built here by hand.
                    again.Press(KeyCode.F2);
                    var shop = new GameObject("MaintenanceScene").AddComponent<MaintenanceScene>();
                    Hub.Main = shop; shop.StartSceneLoading(); shop.AddActor(again.Player.ObjectID, again.Avatar, true); shop.EndSceneLoading();
                    again.Press(KeyCode.F6);
                    Assert.False(Shows(again, "POTIONS D'XP"));
                    again.Press(KeyCode.F3);
                    Assert.True(Shows(again, "POTIONS D'XP"));
                } finally { again.Quit(); }
                // A file that no longer parses is left as the user wrote it.
                File.WriteAllText(path, "{ \"TabKey\": \"F2\",");
                // Starting and quitting with a truncated file must leave the file exactly as
                // written rather than replacing it with defaults.
                Host.Start(s.Data).Quit();
                Assert.Equal("{ \"TabKey\": \"F2\",", File.ReadAllText(path));
            }
        }
    }
}
