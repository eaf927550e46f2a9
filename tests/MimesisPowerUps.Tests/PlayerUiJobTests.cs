using System;
using System.Collections.Generic;
using System.Linq;
using Bifrost.Cooked;
using MimesisRunner;
using ReluProtocol;
using ReluProtocol.Enum;
using UnityEngine;
using Xunit;

namespace MimesisPowerUps.Tests {
    /// <summary>
    /// Issue 6, jobs 3, 4, 7 and 8: cell choice, stats in the game, team window, XP potion shop,
    /// each run from the mod as the runner starts it, on the stand-in game.
    /// </summary>
    public class PlayerUiJobTests {
        static StandIn.GuiEntry Find(Started s, string kind, Func<string, bool> text) {
            return s.Host.Drawn().LastOrDefault(e => e.Kind == kind && text(e.Text));
        }
        static void Click(Started s, StandIn.GuiEntry entry) { s.Host.Click(entry.ScreenRect.center.x, entry.ScreenRect.center.y); }

        /// <summary>The mod's own button (a painted rect with its caption) nearest to a label's row.</summary>
        static StandIn.GuiEntry ButtonBeside(Started s, string rowLabel, string caption) {
            var row = Find(s, "Label", t => t == rowLabel);
            Assert.NotNull(row);
            return s.Host.Drawn().Where(e => e.Kind == "Label" && e.Text == caption)
                .OrderBy(e => Math.Abs(e.ScreenRect.center.y - row.ScreenRect.center.y)).First();
        }

        /// <summary>Types a host command in the cheat console (` then Commandes) and runs it.</summary>
        static void Cheat(Started s, string command) {
            if (!s.Shows("Commandes")) s.Host.Press(KeyCode.BackQuote);
            Click(s, Find(s, "Label", t => t == "Commandes"));
            StandIn.FocusTextField("cheat_command");
            for (int i = 0; i < 64; i++) StandIn.QueueKey(KeyCode.Backspace);
            StandIn.QueueText(command);
            s.Host.Step();
            Click(s, Find(s, "Label", t => t == "Exécuter"));
            s.Host.Step(2);
        }

        static void CloseCheats(Started s) { if (s.Shows("Commandes")) s.Host.Press(KeyCode.BackQuote); }

        /// <summary>A client scene loaded with the local avatar in it, made current.</summary>
        static T LoadScene<T>(Host host) where T : GameMainBase {
            var scene = new GameObject(typeof(T).Name).AddComponent<T>();
            Hub.Main = scene;
            scene.StartSceneLoading();
            scene.AddActor(host.Player.ObjectID, host.Avatar, true);
            scene.EndSceneLoading();
            var train = scene as InTramWaitingScene;
            if (train != null) train.SetEnteringCompleteAll(true);
            return scene;
        }

        /// <summary>Departs the train to a 5-skull, 5-coin map; the expedition scene loads.</summary>
        static DungeonRoom Depart(Started s) {
            var host = s.Host;
            Hub.s.dataman.ExcelDataManager.DungeonInfoDict[77] = new DungeonMasterInfo { HazardLevel = 5, RewardLevel = 5, mapName = "Forêt" };
            Assert.Equal(MsgErrorCode.Success, host.Train.OnRequestStartGame(77, 1, 1));
            host.Step(2);
            var dungeon = host.World.VRoomManager.Rooms.OfType<DungeonRoom>().Single();
            LoadScene<GamePlayScene>(host);
            host.Step(30);
            return dungeon;
        }

        /// <summary>The dungeon is cleared and closed; its players go to a new train.</summary>
        static VWaitingRoom Return(Started s, DungeonRoom dungeon) {
            var manager = s.Host.World.VRoomManager;
            dungeon.SetDungeonState(DungeonState.CompleteClear);
            s.Host.Step(2);
            var train = manager.InitWaitingRoom();
            manager.RequestStopDungeonRoom(dungeon.RoomID);
            return train;
        }

        /// <summary>What the stand-in game reads for each stat of the local player, by the cards' names.</summary>
        static Dictionary<string, double> GameStats(Host host) {
            var p = host.Player; var stats = p.StatControlUnit; var inventory = p.InventoryControlUnit;
            return new Dictionary<string, double> {
                { "Vie", stats.GetSpecificStatValue(StatType.Health) }, { "Endurance", stats.GetSpecificStatValue(StatType.MaxStamina) },
                { "Vitesse", stats.GetSpecificStatValue(StatType.MoveSpeed) }, { "Force", p.GrowthControlUnit.GetDamageMultiplier() },
                { "Radiation maximale", stats.GetSpecificStatValue(StatType.RadiationMax) },
                { "Capacité d'objets", new[] { 1, 2, 3, 4, 7 }.Count(slot => inventory.IsSlotAvailableFor(slot, null)) } };
        }

        /// <summary>The card's click area, found under its "[ n ]" caption.</summary>
        static StandIn.GuiEntry Card(Started s, int number) {
            var caption = Find(s, "Label", t => t.StartsWith("[ " + number + " ]", StringComparison.Ordinal));
            if (caption == null) return null;
            var top = new Vector2(caption.ScreenRect.center.x, caption.ScreenRect.y + 1f);
            return s.Host.Drawn().First(e => e.Kind == "Button" && e.Text == "" && e.ScreenRect.Contains(top));
        }

        /// <summary>The stats a card raises (+1) and lowers (-1), from its "Vie  +1 %" lines.</summary>
        static Dictionary<string, int> CardChanges(Started s, int number) {
            var card = Card(s, number).ScreenRect;
            var changes = new Dictionary<string, int>();
            foreach (var e in s.Host.Drawn().Where(e => e.Kind == "Label" && card.Contains(e.ScreenRect.center))) {
                var parts = e.Text.Split(new[] { "  " }, StringSplitOptions.None);
                if (parts.Length == 2 && (parts[1].StartsWith("+") || parts[1].StartsWith("-"))) changes[parts[0]] = parts[1].StartsWith("+") ? 1 : -1;
            }
            Assert.NotEmpty(changes);
            return changes;
        }

        /// <summary>Picks with the given input; the game's stats move as the card said, and only those.</summary>
        static void Pick(Started s, int card, Action input) {
            s.Host.Step(60);
            var changes = CardChanges(s, card);
            var before = GameStats(s.Host);
            input();
            s.Host.Step(2);
            var after = GameStats(s.Host);
            foreach (var stat in before.Keys) Assert.Equal(changes.TryGetValue(stat, out var sign) ? sign : 0, Math.Sign(after[stat] - before[stat]));
        }

        [Fact]
        public void Job3_CellsEarnedInAnExpeditionAreOfferedOnceTheTeamIsBackInTheLoadedTrainAndPicksChangeStats() {
            using (var s = new Started()) {
                var host = s.Host;
                host.Step(30);
                var dungeon = Depart(s);
                // Three kills (15 + 13 + 14 XP) and the clear (4×5+5+1 = 26 XP): 68 XP, four levels.
                foreach (var master in new[] { 20000012, 20000011, 20000014 }) {
                    var monster = dungeon.CreateMonster(master, new PosWithRot { pos = new Vector3(1, 0, 1) }, true, "", "", ReasonOfSpawn.StageSpawn);
                    monster.StatControlUnit.ApplyDamage(new ApplyDamageArgs(host.Player, monster, MutableStatChangeCause.ActiveInteract, 500, 0, 1, 1, HitType.NORMAL, "test"));
                }
                host.Step(2);
                var train = Return(s, dungeon);
                host.Step(30);
                Assert.False(s.Shows("NIVEAU GAGNÉ"));
                // The train scene is loaded, but the team has not all entered the train yet.
                LoadScene<InTramWaitingScene>(host);
                host.Step(30);
                Assert.False(s.Shows("NIVEAU GAGNÉ"));
                train.MarkLevelLoaded(Host.LocalSteamId);
                host.Step(60);
                Assert.True(s.Shows("NIVEAU GAGNÉ"));
                Assert.NotNull(Card(s, 1)); Assert.NotNull(Card(s, 2));
                // Esc minimises the cards to a reminder; F7 brings them back.
                host.Press(KeyCode.Escape);
                Assert.Null(Card(s, 1));
                Assert.True(s.Shows("F7  ·  Choisir ma cellule de stats"));
                host.Press(KeyCode.F7);
                Assert.NotNull(Card(s, 1));
                // Four cells: a click on the left card, key 2, → then Enter, → ← then Enter.
                Pick(s, 1, () => Click(s, Card(s, 1)));
                Pick(s, 2, () => host.Press(KeyCode.Alpha2));
                Pick(s, 2, () => { host.Press(KeyCode.RightArrow); host.Press(KeyCode.Return); });
                Pick(s, 1, () => { host.Press(KeyCode.RightArrow); host.Press(KeyCode.LeftArrow); host.Press(KeyCode.Return); });
                host.Step(60);
                Assert.False(s.Shows("NIVEAU GAGNÉ"));
            }
        }

        [Fact]
        public void Job4_TheStatCellsScaleTheGamesStatReadsRadiationMaximumAndInventorySlots() {
            using (var s = new Started()) {
                var host = s.Host; var player = host.Player; var stats = player.StatControlUnit;
                host.Step(30);
                // Default stats: the game's own values, and three generic slots (slot 4 closed).
                Assert.Equal(100, stats.GetSpecificStatValue(StatType.Health));
                Assert.False(player.InventoryControlUnit.IsSlotAvailableFor(4, null));
                foreach (var command in new[] { "stat moi vie 150", "stat moi endurance 130", "stat moi vitesse 80", "stat moi force 120", "stat moi radiation 150", "stat moi capacite 5" })
                    Cheat(s, command);
                CloseCheats(s);
                host.Step(2);
                Assert.Equal(150, stats.GetSpecificStatValue(StatType.Health));
                Assert.Equal(130, stats.GetSpecificStatValue(StatType.MaxStamina));
                Assert.Equal(320, stats.GetSpecificStatValue(StatType.MoveSpeed));
                Assert.Equal(560, stats.GetSpecificStatValue(StatType.RunSpeed));
                Assert.Equal(1.2f, player.GrowthControlUnit.GetDamageMultiplier(), 3);
                Assert.Equal(60, player.GrowthControlUnit.GetWeightSpeedReliefThreshold());
                // Radiation: the maximum is 150 % of the game's 1000, for reads, clamps and recovery.
                Assert.Equal(1500, stats.GetSpecificStatValue(StatType.RadiationMax));
                stats.AdjustConta(5000);
                Assert.Equal(1500, stats.GetCurrentConta());
                host.Train.RecoverAllMemberConta();
                Assert.Equal(0, stats.GetCurrentConta());
                // Five generic slots: 1-4 and the extra slot 7; a sixth item finds no room.
                var train = host.Train; int slot;
                var placed = new List<int>();
                for (int i = 0; i < 6; i++)
                    if (player.InventoryControlUnit.HandleAddItem(train.GetNewItemElement(5000 + i, false, 1), out slot, true) == MsgErrorCode.Success) placed.Add(slot);
                Assert.Equal(new[] { 1, 2, 3, 4, 7 }, placed);
                // Capacity down to 2: the items of slots 3, 4 and 7 land on the floor.
                Cheat(s, "stat moi capacite 2");
                Cheat(s, "stat moi radiation 50");
                CloseCheats(s);
                host.Step(2);
                Assert.Equal(new[] { 1, 2 }, player.InventoryControlUnit.GetAllItemElements().Keys.OrderBy(k => k));
                Assert.Equal(new[] { 5002, 5003, 5004 }, train.SpawnedLoot.Select(l => l.Item.ItemMasterID).OrderBy(k => k));
                Assert.Equal(500, stats.GetSpecificStatValue(StatType.RadiationMax));
            }
        }

        [Fact]
        public void Job7_TabListsThePlayersWithTheirLevelsShowsAPlayersStatsAndTheDeadSeeTheSpectatorRoster() {
            using (var s = new Started()) {
                var host = s.Host;
                const ulong guestId = Host.LocalSteamId + 1;
                host.World.VRoomManager.OnRegistPlayer(guestId, false);
                var remote = host.Train.SpawnPlayer(guestId, "Invité", false);
                var guest = new GameObject("Guest").AddComponent<Mimic.Actors.ProtoActor>();
                guest.steamID = guestId; guest.nickName = "Invité";
                host.Scene.AddActor(remote.ObjectID, guest);
                host.Step(30);
                Cheat(s, "xp \"Invité\" 15");
                Cheat(s, "stat \"Invité\" vie 150");
                CloseCheats(s);
                host.Press(KeyCode.Tab);
                Assert.True(s.Shows("ÉQUIPE"));
                Assert.True(s.Shows("2 joueurs"));
                Assert.True(s.Shows("Niv. 1 · Vous"));
                Assert.True(s.Shows("Niv. 2"));
                Assert.True(s.Shows("0/10 XP"));
                // The local player's stats are shown first; the chart beside the guest shows theirs.
                Assert.True(s.Shows("Niveau 1 · Bonus et malus appliqués"));
                var chart = s.Host.Drawn().Where(e => e.Kind == "Button" && e.Text == "")
                    .OrderBy(e => Math.Abs(e.ScreenRect.center.y - Find(s, "Label", t => t == "Invité").ScreenRect.center.y)).First();
                Click(s, chart);
                Assert.True(s.Shows("Niveau 2 · Bonus et malus appliqués"));
                Assert.True(s.Shows("150 %"));
                host.Press(KeyCode.Tab);
                Assert.False(s.Shows("ÉQUIPE"));
                // Dead: the XP bar gives way to the spectator roster.
                host.Avatar.dead = true;
                host.Step(2);
                Assert.True(s.Shows("ÉQUIPE  ·  2"));
                Assert.True(s.Shows("Invité"));
                Assert.False(s.Shows("0/10 XP"));
            }
        }

        /// <summary>The host and the local player move to the shop between runs.</summary>
        static MaintenanceRoom EnterShop(Started s, long roomCurrency, long shownCurrency) {
            var host = s.Host; var manager = host.World.VRoomManager;
            manager.GetGameSessionInfo().Currency = roomCurrency;
            var shop = manager.InitMaintenenceRoom("test", 1, false);
            host.Train.RemoveActor(host.Player.ObjectID);
            shop.AddActor(host.Player);
            LoadScene<MaintenanceScene>(host).CurrentCurrency = shownCurrency;
            host.Step(30);
            return shop;
        }

        [Fact]
        public void Job8_InTheShopF6SellsXpPotionsForTheRoomsCurrencyAndDrinkingOneGivesItsXp() {
            using (var s = new Started()) {
                var host = s.Host;
                host.Step(30);
                host.Press(KeyCode.F6);
                Assert.False(s.Shows("POTIONS D'XP"));
                var shop = EnterShop(s, 120, 120);
                host.Press(KeyCode.F6);
                Assert.True(s.Shows("POTIONS D'XP"));
                Assert.True(s.Shows("Solde : 120"));
                Click(s, ButtonBeside(s, "+5 XP", "Acheter"));
                host.Step(3);
                Assert.Equal(70, shop.Currency);
                Assert.True(s.Shows("Boire (1)"));
                Click(s, ButtonBeside(s, "+5 XP", "Boire (1)"));
                host.Step(2);
                Assert.True(s.Shows("5/10 XP"));
                Assert.False(s.Shows("Boire (1)"));
                // 200 for the +20 XP potion: more than the 120 shown, so its button is disabled.
                var buy = ButtonBeside(s, "+20 XP", "Acheter");
                Assert.False(s.Host.Drawn().Last(e => e.Kind == "Button" && e.ScreenRect.Contains(buy.ScreenRect.center)).Enabled);
                Click(s, buy);
                host.Step(3);
                Assert.Equal(70, shop.Currency);
            }
        }

        [Fact]
        public void Job8_APurchaseTheRoomsCurrencyCannotPayIsRefusedByTheHost() {
            using (var s = new Started()) {
                var host = s.Host;
                host.Step(30);
                var shop = EnterShop(s, 70, 1000);
                host.Press(KeyCode.F6);
                Click(s, ButtonBeside(s, "+10 XP", "Acheter"));
                host.Step(3);
                Assert.Equal(70, shop.Currency);
                Assert.True(s.Shows("Achat refusé : vérifie la station et la monnaie disponible."));
                Assert.False(s.Shows("Boire (1)"));
            }
        }
    }
}
