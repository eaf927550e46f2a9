using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Bifrost.ConstEnum;
using Bifrost.Cooked;
using MimesisPowerUps.Integration;
using MimesisPowerUps.UI;
using MimesisRunner;
using Mimic.Actors;
using Newtonsoft.Json;
using ReluProtocol;
using ReluProtocol.Enum;
using Steamworks;
using UnityEngine;
using Xunit;

namespace MimesisPowerUps.Tests {
    /// <summary>
    /// Issue 10: the prop-hunt round, from the cheats window's Prop Hunt tab to the return. The
    /// test plays the game: its data rows, the arena level's loading, and a guest (Steam packets).
    /// </summary>
    public class PropHuntJobTests {
        const ulong Me = Host.LocalSteamId, Bob = Host.LocalSteamId + 5, HostId = Host.LocalSteamId + 9;

        static Started Start() { return new Started(); }

        /// <summary>The game's data rows the round needs, as its data files hold them.</summary>
        static void GameData() {
            var data = Hub.s.dataman.ExcelDataManager;
            data.DungeonInfoDict[5] = new DungeonMasterInfo { mapName = "STRING_MAP_NAME_A_HOTEL_LV5", MapIDs = new List<int> { 10 } };
            data.DungeonInfoDict[6] = new DungeonMasterInfo { mapName = "STRING_MAP_NAME_A_CAVE_LV2", MapIDs = new List<int> { 11 } };
            data.MapInfoDict[10] = new MapMasterInfo { SizeX = 100, SizeY = 100 };
            data.MapInfoDict[11] = new MapMasterInfo { SizeX = 40, SizeY = 40 };
            data.ItemInfoDict[1000] = new ItemEquipmentInfo { MasterID = 1000, Name = "Shotgun", WeaponType = WeaponType.Gun, MaxDurability = 100, MaxGauge = 2 };
            data.ItemInfoDict[3000] = new ItemConsumableInfo { MasterID = 3000, Name = "Shell", BulletType = BulletType.Shell };
            Look(data, 5001, "Chaise", new Vector3(0.6f, 1f, 0.6f));
            Look(data, 5002, "Lampe", new Vector3(0.3f, 1.5f, 0.3f));
        }

        static void Look(ExcelDataManager data, int id, string name, Vector3 size) {
            data.ItemInfoDict[id] = new ItemInfo { MasterID = id, Name = name, LootingObjectID = "loot_" + id };
            var prefab = new GameObject(name);
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-size.x / 2, 0f, -size.z / 2), new Vector3(size.x / 2, size.y, size.z / 2) } };
            prefab.AddComponent<MeshRenderer>();
            Hub.s.tableman.lootingObject.Add("loot_" + id, prefab);
        }

        /// <summary>The arena level as the game loads it (one indoor hall with its navmesh floor, two creature markers 30 m apart), then each client's load.</summary>
        static void LoadArena(DungeonRoom arena, IEnumerable<ulong> players) {
            var floor = new Pathfinding.RecastGraph();
            floor.AddTriangle(new Vector3(-30, 0, -30), new Vector3(-30, 0, 30), new Vector3(30, 0, 30));
            floor.AddTriangle(new Vector3(-30, 0, -30), new Vector3(30, 0, 30), new Vector3(30, 0, -30));
            Hub.s.navman = new NavManager { recastGraph = floor };
            ((SpaceGroup)arena.SpaceGroup).Spaces.Add(new SpaceBox { Name = "hall", Bounds = new Bounds(Vector3.zero, new Vector3(100, 20, 100)) });
            arena.AddSpawnedActorData(1, new SpawnedActorData { MarkerType = MapMarkerType.CreatureSpawnPoint, IsIndoor = true, Pos = new PosWithRot { pos = new Vector3(5, 0, 5) } });
            arena.AddSpawnedActorData(2, new SpawnedActorData { MarkerType = MapMarkerType.CreatureSpawnPoint, IsIndoor = true, Pos = new PosWithRot { pos = new Vector3(-25, 0, -5) } });
            foreach (ulong id in players) arena.MarkLevelLoaded(id);
        }

        static StandIn.GuiEntry Find(Host host, string text) { return host.Drawn().LastOrDefault(e => e.Kind == "Label" && e.Text != null && e.Text.StartsWith(text, StringComparison.Ordinal)); }
        static bool Shows(Host host, string text) { return Find(host, text) != null; }
        static void Click(Host host, string text) {
            var entry = Find(host, text);
            Assert.True(entry != null && entry.Enabled, "no enabled " + text);
            host.Click(entry.ScreenRect.center.x, entry.ScreenRect.center.y);
        }

        /// <summary>Steps frames in real time while the game loads the arena and the return train, until the condition holds.</summary>
        static void Run(Host host, Func<bool> until, params ulong[] players) {
            var manager = host.World.VRoomManager; var loaded = new HashSet<long> { host.Train.RoomID };
            var end = DateTime.UtcNow.AddSeconds(25);
            while (DateTime.UtcNow < end) {
                foreach (var room in manager.Rooms) if (loaded.Add(room.RoomID)) {
                    if (room is DungeonRoom) LoadArena((DungeonRoom)room, players);
                    else if (room is VWaitingRoom) foreach (ulong id in players) room.MarkLevelLoaded(id);
                }
                host.Step();
                if (until()) return;
                Thread.Sleep(30);
            }
            Assert.Fail("the round did not get there in 25 s");
        }

        static DungeonRoom Arena(Host host) { return host.World.VRoomManager.Rooms.OfType<DungeonRoom>().FirstOrDefault(); }

        static void Deliver(ulong from, NetworkMessage message) { Assert.True(SteamStandIn.Deliver(from, 77, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)))); }
        static List<NetworkMessage> Sent(ulong to, string kind) {
            return SteamStandIn.TakeSent().Where(p => p.Peer == to).Select(p => JsonConvert.DeserializeObject<NetworkMessage>(Encoding.UTF8.GetString(p.Data))).Where(m => kind == null || m.Kind == kind).ToList();
        }

        /// <summary>Bob joins the train (session, train, scene) with the mod, and greets the host.</summary>
        static VPlayer Join(Host host) {
            host.World.VRoomManager.OnRegistPlayer(Bob, false);
            var player = host.Train.SpawnPlayer(Bob, "Bob", false);
            host.Train.MarkLevelLoaded(Bob);
            var actor = new GameObject("Bob").AddComponent<ProtoActor>();
            actor.steamID = Bob; actor.nickName = "Bob"; actor.ActorType = ActorType.Player;
            host.Scene.AddActor(player.ObjectID, actor);
            host.Step(2);
            Deliver(Bob, new NetworkMessage { Kind = "hello" });
            host.Step();
            return player;
        }

        static ItemElement Give(Host host, VPlayer player, int itemId) {
            var item = host.Train.GetNewItemElement(itemId, false, 1); int slot;
            Assert.Equal(MsgErrorCode.Success, player.InventoryControlUnit.HandleAddItem(item, out slot, true));
            return item;
        }

        static void OpenPropHunt(Host host) {
            host.Step(3);
            host.Press(KeyCode.BackQuote);
            Click(host, "Prop Hunt");
        }

        /// <summary>The recap button sits below the setup's fold: the view scrolls to it.</summary>
        static void Review(Host host) { Scroll(host, 10f); Click(host, "Voir le récapitulatif"); }
        static void Scroll(Host host, float rows) { StandIn.QueueScroll(new Vector2(600f, 700f), rows); host.Step(); }

        /// <summary>The host starts a two-player round with a manual hunter, and the game loads it up to play.</summary>
        static void StartRound(Host host, string hunter) {
            OpenPropHunt(host);
            Click(host, "Manuels");
            Click(host, "[ ] " + hunter);
            Click(host, "HOTEL");
            Review(host);
            Click(host, "Confirmer le lancement");
            Run(host, () => Shows(host, "PROP HUNT  "), Me, Bob);
        }

        static ApplyDamageArgs Hit(VActor attacker, VPlayer victim) {
            return new ApplyDamageArgs(attacker, victim, MutableStatChangeCause.ActiveInteract, 30L, 0L, 1, 1, HitType.NORMAL, "test");
        }

        // Job 1: map list, hunters that fit the player count, the recap, and cancelling back to an empty draft.
        [Fact]
        public void Job1_TheSetupOffersLargeMapsAndFittingHuntersAndItsRecapConfirmsOrCancels() {
            using (var s = Start()) {
                var host = s.Host;
                GameData(); Join(host);
                OpenPropHunt(host);
                // Only the large (_LV5) map is offered; the solo test needs the host alone.
                Assert.True(Shows(host, "HOTEL · 10"));
                Assert.False(Shows(host, "CAVE"));
                Assert.False(Find(host, "Test solo").Enabled);
                Click(host, "HOTEL");
                Assert.True(Shows(host, "1 chasseur(s) pour 2 joueurs. Tirage au sort."));
                Click(host, "Manuels");
                Assert.True(Shows(host, "1 chasseur(s) pour 2 joueurs. Sélection : 0/1."));
                Scroll(host, 10f);
                Assert.False(Find(host, "Voir le récapitulatif").Enabled);
                Scroll(host, -10f);
                Click(host, "[ ] Bob");
                Assert.True(Shows(host, "1 chasseur(s) pour 2 joueurs. Sélection : 1/1."));
                Review(host);
                string recap = Find(host, "Carte : HOTEL · 10").Text;
                Assert.Contains("2 joueurs · 1 chasseur(s)", recap);
                Assert.Contains("Rôles : choix manuel", recap);
                Assert.Contains("Chasseurs :\nBob — fusil à pompe, réserve illimitée", recap);
                Assert.True(Find(host, "Confirmer le lancement").Enabled);
                // Cancelling clears the draft: back to the setup, no map chosen.
                Click(host, "Revenir aux réglages");
                Assert.False(Shows(host, "Carte : HOTEL"));
                Assert.True(Shows(host, "1 chasseur(s) pour 2 joueurs. Sélection : 0/1."));
                Scroll(host, 10f);
                Assert.False(Find(host, "Voir le récapitulatif").Enabled);
                // Random roles, confirmed: the round starts loading.
                Scroll(host, -10f);
                Click(host, "Aléatoires"); Click(host, "HOTEL"); Review(host);
                Assert.Contains("Rôles : tirés au sort", Find(host, "Carte : HOTEL · 10").Text);
                Click(host, "Confirmer le lancement");
                Assert.True(Shows(host, "PROP HUNT · CHARGEMENT"));
            }
        }

        // Job 2: the train and the players are backed up, the arena swapped in, props at the indoor
        // entry, the hunter far away, everyone frozen until play, the hunter armed, the prop empty-handed.
        [Fact]
        public void Job2_TheArenaReplacesTheTrainPlacesArmsAndFreezesThePlayersUntilPlay() {
            using (var s = Start()) {
                var host = s.Host;
                GameData(); var bob = Join(host);
                Give(host, bob, 5001); Give(host, host.Player, 5002);
                var session = host.World.VRoomManager.GetGameSessionInfo();
                OpenPropHunt(host);
                Click(host, "Manuels"); Click(host, "[ ] Hôte"); Click(host, "HOTEL"); Review(host);
                Click(host, "Confirmer le lancement");
                // Until the arena is playing, the players on the train cannot act.
                Assert.Equal(MsgErrorCode.MAINTENANCE_ROOM_MUST_CHARGE_UNIT, bob.CanAction(0));
                Run(host, () => Arena(host) != null && host.Player.VRoom == Arena(host), Me, Bob);
                var temporary = host.World.VRoomManager.GetGameSessionInfo();
                Assert.NotSame(session, temporary);
                Assert.True(temporary.JoinLocked);
                Run(host, () => Shows(host, "PROP HUNT  "), Me, Bob);
                Assert.Equal(new Vector3(5, 0, 5), bob.PositionVector);
                Assert.Equal(new Vector3(-25, 0, -5), host.Player.PositionVector);
                Assert.Equal(new[] { 1000, 3000 }, host.Player.InventoryControlUnit.GetAllItemElements().Values.Select(i => i.ItemMasterID).OrderBy(i => i));
                Assert.Empty(bob.InventoryControlUnit.GetAllItemElements());
                Assert.Equal(MsgErrorCode.Success, bob.CanAction(0));
                // Out of shells with every slot taken: the reload is refused and the round goes on.
                var inventory = host.Player.InventoryControlUnit;
                inventory.RemoveInvenItem(inventory.GetAllItemElements().Single(p => p.Value.ItemMasterID == 3000).Key, true, true);
                int taken; for (int i = 0; i < 6; i++) inventory.HandleAddItem(host.Train.GetNewItemElement(5001, false, 1), out taken, true);
                Assert.Equal(MsgErrorCode.ForbiddenRequest, inventory.HandleReloadWeapon());
                for (int i = 0; i < 10; i++) { host.Step(); Thread.Sleep(50); }
                Assert.True(Shows(host, "PROP HUNT  "));
            }
        }

        // Job 3 (solo test): a random look with a box of its size, R after the cooldown, the banner,
        // the minimap on Tab, blocked damage; F10 brings the host back with inventory and stats.
        [Fact]
        public void Job3_APropLooksLikeARandomObjectChangesOnRAndSeesTheBuildingPlan() {
            using (var s = Start()) {
                var host = s.Host;
                GameData(); var own = Give(host, host.Player, 5002);
                OpenPropHunt(host);
                Click(host, "Test solo"); Click(host, "HOTEL"); Review(host);
                Assert.StartsWith("TEST SOLO", Find(host, "TEST SOLO").Text);
                Click(host, "Confirmer le lancement");
                Run(host, () => Shows(host, "R : nouvel objet aléatoire · TAB : plan"), Me);
                var me = host.Player;
                string look = Shows(host, "Chaise") ? "Chaise" : "Lampe";
                var box = (CubeHitCheck)me.HitCheck;
                Assert.Equal(look == "Chaise" ? 0.3f : 0.15f, box.HalfExtents.x, 3);
                Assert.Empty(me.InventoryControlUnit.GetAllItemElements());
                // R gives the other look and starts the 2 s cooldown; R during it does nothing.
                string other = look == "Chaise" ? "Lampe" : "Chaise";
                host.Press(KeyCode.R);
                Run(host, () => Shows(host, other) && Shows(host, "Nouvel objet dans"), Me);
                host.Press(KeyCode.R);
                Run(host, () => Shows(host, "R : nouvel objet"), Me);
                Assert.True(Shows(host, other));
                host.Press(KeyCode.R);
                Run(host, () => Shows(host, look), Me);
                // Another player's hit or a monster's does nothing.
                long hp = me.StatControlUnit.GetCurrentHP();
                me.StatControlUnit.ApplyDamage(Hit(new VMonster(9999, 1, new PosWithRot()), me));
                Assert.Equal(hp, me.StatControlUnit.GetCurrentHP());
                // Tab: the plan of the building with its floor and the local marker.
                host.Press(KeyCode.Tab);
                Run(host, () => Shows(host, "ÉTAGE 1 / 1"), Me);
                Assert.True(Shows(host, "PLAN DU BÂTIMENT"));
                Assert.True(Shows(host, "Vous"));
                host.Press(KeyCode.Tab);
                // F10 ends the test: back on the train with the item held before.
                host.Press(KeyCode.F10);
                Run(host, () => me.VRoom is VWaitingRoom && !Shows(host, "PROP HUNT"), Me);
                Assert.Contains(me.InventoryControlUnit.GetAllItemElements().Values, i => i.ItemMasterID == own.ItemMasterID);
                Assert.IsType<CubeHitCheck>(me.HitCheck);
                Assert.Equal("default", me.HitCheck.Key);
            }
        }

        // Job 4: a shot through a wall misses, a clear shot eliminates the last prop, hunters win;
        // the host brings everyone back to the train with their items and health.
        [Fact]
        public void Job4_TheHuntersWinWhenTheLastPropIsShotAndEveryoneReturnsRestored() {
            using (var s = Start()) {
                var host = s.Host;
                GameData(); var bob = Join(host);
                Give(host, bob, 5001);
                var session = host.World.VRoomManager.GetGameSessionInfo();
                StartRound(host, "Hôte");
                Assert.Matches("^PROP HUNT  1[45]:[0-9]{2}$", Find(host, "PROP HUNT  ").Text);
                var me = host.Player;
                // Aimed at Bob (at the entry, 5 m ahead, down 13°), with a wall between: no hit.
                me.SetPosition(new PosWithRot { pos = new Vector3(5, 0, 0), yaw = 0f, pitch = 13f });
                PhysicsUtility.Walls.Add(new NavWall { X1 = 0, Z1 = 2, X2 = 10, Z2 = 2 });
                try { Assert.Equal(MsgErrorCode.Success, me.InventoryControlUnit.OnUseSkill(10900)); }
                finally { PhysicsUtility.Walls.Clear(); }
                Assert.Equal(VCreatureLifeCycle.Alive, bob.LifeCycle);
                // A plain hit from the hunter is refused too.
                bob.StatControlUnit.ApplyDamage(Hit(me, bob));
                Assert.Equal(100, bob.StatControlUnit.GetCurrentHP());
                Assert.Equal(MsgErrorCode.Success, me.InventoryControlUnit.OnUseSkill(10900));
                Assert.Equal(VCreatureLifeCycle.Dead, bob.LifeCycle);
                Run(host, () => Shows(host, "MANCHE TERMINÉE"), Me, Bob);
                Assert.True(Shows(host, "Les chasseurs ont trouvé tous les joueurs déguisés."));
                Click(host, "Revenir au train");
                Run(host, () => bob.VRoom is VWaitingRoom && me.VRoom is VWaitingRoom && !Shows(host, "PROP HUNT"), Me, Bob);
                Assert.Same(session, host.World.VRoomManager.GetGameSessionInfo());
                Assert.Equal(new[] { 5001 }, bob.InventoryControlUnit.GetAllItemElements().Values.Select(i => i.ItemMasterID));
                Assert.Empty(me.InventoryControlUnit.GetAllItemElements());
                Assert.Equal(100, bob.StatControlUnit.GetCurrentHP());
            }
        }

        // Job 4: the props win when the hunter leaves.
        [Fact]
        public void Job4_ThePropsWinWhenTheHunterLeaves() {
            using (var s = Start()) {
                var host = s.Host;
                GameData(); Join(host);
                StartRound(host, "Bob");
                host.World.VRoomManager.OnUnregistPlayer(Bob);
                Run(host, () => Shows(host, "MANCHE TERMINÉE"), Me);
                Assert.True(Shows(host, "Tous les chasseurs ont été éliminés ou ont quitté la manche."));
            }
        }

        // Job 5: traps removed and refused, field hazards and harmful map actions blocked, loot
        // grabbing and hanging refused, only players hurt players.
        [Fact]
        public void Job5_TheArenaRemovesTrapsBlocksHazardsAndRefusesLoot() {
            using (var s = Start()) {
                var host = s.Host;
                GameData(); var bob = Join(host);
                StartRound(host, "Hôte");
                var arena = Arena(host);
                var trap = new LevelObjectInfo(71, new GameObject("trap").AddComponent<TrapLevelObject>());
                var door = new LevelObjectInfo(72, new GameObject("door").AddComponent<LevelObject>());
                arena.InitLevel(new ILevelObjectInfo[] { trap, door });
                Assert.Null(arena.FindLevelObject(71));
                Assert.NotNull(arena.FindLevelObject(72));
                Assert.Equal(MsgErrorCode.EventNoMatchingFilter, arena.LevelObjectEventInternal(trap, bob, 0, 1));
                arena.ExecuteFieldSkillSpawn(4000, new PosWithRot { pos = new Vector3(1, 0, 1) });
                Assert.True(arena.RunEventActionInternal(new GameActionInstantKill()));
                Assert.True(arena.RunEventActionInternal(new GameActionChangeMutableStat { StatType = MutableStatType.Hp, Value = 5 }));
                // Max HP raised passes, max HP lowered is blocked.
                Assert.True(arena.RunEventActionInternal(new GameActionChangeMutableStat { StatType = MutableStatType.MaxHp, Value = 5 }));
                Assert.True(arena.RunEventActionInternal(new GameActionChangeMutableStatRandom { StatType = MutableStatType.MaxHp, MinValue = -5, MaxValue = 5 }));
                Assert.Equal(new[] { "GameActionChangeMutableStat", "GameActionChangeMutableStat" }, arena.ActionLog);
                Assert.Equal(MsgErrorCode.FailedSend, bob.HandleGrapLootingObject(1, 0));
                Assert.Equal(MsgErrorCode.FailedSend, bob.HandleHangItem(0, 0));
                // Of the level's spawn markers, only the random item box spawns.
                arena.AddSpawnedActorData(3, new SpawnedActorData { MarkerType = MapMarkerType.Monster, MasterID = 20000004, IsIndoor = true, Pos = new PosWithRot { pos = new Vector3(2, 0, 2) } });
                arena.AddSpawnedActorData(4, new SpawnedActorData { MarkerType = MapMarkerType.RandomItemBox, MasterID = 5002, IsIndoor = true, Pos = new PosWithRot { pos = new Vector3(3, 0, 3) } });
                arena.ManageSpawnData();
                Assert.Equal(new[] { 5002 }, arena.SpawnedLoot.Select(l => l.Item.ItemMasterID));
                Assert.False(arena.SpawnMonster(20000004, new PosWithRot(), ReasonOfSpawn.StageSpawn));
                int actors = 0; arena.IterateAllActor(a => { if (!(a is VLootingObject)) actors++; });
                Assert.Equal(2, actors);
                bob.StatControlUnit.ApplyDamage(Hit(new VMonster(9999, 1, new PosWithRot()), bob));
                Assert.Equal(100, bob.StatControlUnit.GetCurrentHP());
            }
        }

        // Job 6 (host side): clients get survival snapshots of the round; a prop's change request
        // is carried out by the host.
        [Fact]
        public void Job6_TheHostSendsTheRoundToClientsAndCarriesOutAPropsChangeRequest() {
            using (var s = Start()) {
                var host = s.Host;
                GameData(); Join(host);
                StartRound(host, "Hôte");
                Thread.Sleep(800); host.Step();
                var sent = Sent(Bob, null);
                string token = sent.Last(m => m.Kind == "snapshot").SessionToken;
                var snapshot = sent.Last(m => m.Kind == "survival_snapshot").Survival;
                Assert.Equal(SurvivalStage.Playing, snapshot.Stage);
                Assert.True(snapshot.IsProp);
                var bobView = snapshot.Players.Single(p => p.Id == Bob.ToString(CultureInfo.InvariantCulture));
                string before = bobView.PropName;
                Assert.Contains(before, new[] { "Chaise", "Lampe" });
                Thread.Sleep(2100);
                Deliver(Bob, new NetworkMessage { Kind = "survival_prop_change", SessionToken = token, PropRoundId = snapshot.RoundId, Sequence = 1 });
                Run(host, () => {
                    var last = Sent(Bob, "survival_snapshot").LastOrDefault();
                    return last != null && last.Survival.Players.Single(p => p.Id == bobView.Id).PropName != before;
                }, Me, Bob);
            }
        }

        // Job 6 (client side): a snapshot from the host shows the same round; R asks the host.
        [Fact]
        public void Job6_AClientShowsTheHostsRoundAndSendsItsChangeRequestToTheHost() {
            string data = Path.Combine(Path.GetTempPath(), "mimesis-tests-" + Guid.NewGuid().ToString("N"));
            Started.FreshProcess();
            SteamStandIn.Reset();
            var host = Host.StartClient(data, HostId);
            try {
                host.Step();
                string me = Me.ToString(CultureInfo.InvariantCulture), hunter = HostId.ToString(CultureInfo.InvariantCulture);
                var state = new UiState { IsConnected = true, LocalPlayerId = me, Revision = 1, Players = { new PlayerRow { Id = me, Name = "Moi", Alive = true }, new PlayerRow { Id = hunter, Name = "Hôte", Alive = true } } };
                Deliver(HostId, new NetworkMessage { Kind = "snapshot", SessionToken = "t1", State = state, Stats = new Dictionary<string, MimesisPowerUps.Core.StatBlock> { { me, new MimesisPowerUps.Core.StatBlock() } } });
                host.Step();
                var round = new SurvivalView { Stage = SurvivalStage.Playing, PropHunt = true, IsProp = true, LocalPlayerId = me, RoundId = "r1", RequiredHunters = 1, SecondsRemaining = 600,
                    Players = { new SurvivalPlayerView { Id = me, Name = "Moi", NativeActorId = 1, PropItemId = 5001, PropName = "Chaise", PropSizeX = .6f, PropSizeY = 1f, PropSizeZ = .6f },
                                new SurvivalPlayerView { Id = hunter, Name = "Hôte", IsHunter = true, HasShotgun = true, NativeActorId = 2 } } };
                Deliver(HostId, new NetworkMessage { Kind = "survival_snapshot", SessionToken = "t1", Sequence = 1, Survival = round });
                host.Step(2);
                Assert.Matches("^PROP HUNT  (10:00|09:5[0-9])$", Find(host, "PROP HUNT  ").Text);
                Assert.True(Shows(host, "Chaise"));
                Assert.True(Shows(host, "R : nouvel objet aléatoire · TAB : plan"));
                SteamStandIn.TakeSent();
                host.Press(KeyCode.R);
                var request = Sent(HostId, "survival_prop_change").Single();
                Assert.Equal(new object[] { "t1", "r1" }, new object[] { request.SessionToken, request.PropRoundId });
            }
            finally { host.Quit(); SteamStandIn.Reset(); try { Directory.Delete(data, true); } catch (IOException) { } }
        }
    }
}
