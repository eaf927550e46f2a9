/*
 * Drives the mod through the Host harness in both roles and checks the JSON NetworkMessages
 * carried on channel 77 through SteamStandIn. Host-side tests start with Started and add the guest
 * with Join. They grant the guest XP through the cheat console, then send its hello, choose, buy
 * and drink messages and read the replies with Sent. Client-side tests start Host.StartClient
 * against HostId, feed it snapshots and choice results, and check both what it draws and what it
 * sends back. Sent drains the whole outgoing queue, so each call sees only packets sent since the
 * previous drain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;
using MimesisPowerUps.UI;
using MimesisRunner;
using Mimic.Actors;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MimesisPowerUps.Tests {
    /// <summary>
    /// Issue 7: host and clients in sync over Steam messages. As host (the runner's start), a guest
    /// in the game's roster is played by packets from its Steam id; as client (Host.StartClient),
    /// the remote host is played by packets from the host's Steam id.
    /// </summary>
    public class SyncJobTests {
        const int Channel = 77;
        /// <summary>
        /// Guest and HostId are offsets from the local Steam id, so neither can be mistaken for the
        /// local player.
        /// </summary>
        const ulong Guest = Host.LocalSteamId + 7;
        const ulong HostId = Host.LocalSteamId + 9;
        /// <summary>
        /// Player ids inside UiState are decimal Steam ids formatted with the invariant culture, so
        /// rows are looked up by these strings.
        /// </summary>
        static readonly string Me = Host.LocalSteamId.ToString(CultureInfo.InvariantCulture), GuestKey = Guest.ToString(CultureInfo.InvariantCulture);
        readonly ITestOutputHelper output;
        public SyncJobTests(ITestOutputHelper output) { this.output = output; }

        void Dump(Host host) {
            // Texture entries are skipped to keep the test output readable.
            foreach (var e in host.Drawn()) if (e.Kind != "Texture") output.WriteLine(e.ToString());
            foreach (var l in host.Logger.Lines) output.WriteLine("LOG " + l);
        }

        /// <summary>The mod started as on a machine that joined HostId's game.</summary>
        sealed class Client : IDisposable {
            public readonly Host Host; readonly string data;
            public Client() {
                // A fresh temp folder per client keeps saved data from leaking between tests.
                data = Path.Combine(Path.GetTempPath(), "mimesis-tests-" + Guid.NewGuid().ToString("N"));
                SteamStandIn.Reset();
                Host = Host.StartClient(data, HostId);
            }
            /// <summary>
            /// Quit runs before SteamStandIn is reset. The data folder is deleted last, and an
            /// IOException there is ignored.
            /// </summary>
            public void Dispose() { Host.Quit(); SteamStandIn.Reset(); try { Directory.Delete(data, true); } catch (IOException) { } }
        }

        /// <summary>
        /// Returns what SteamStandIn.Deliver reports. The transport test shows it is false for a
        /// peer without a session.
        /// </summary>
        static bool Deliver(ulong from, string json) { return SteamStandIn.Deliver(from, Channel, Encoding.UTF8.GetBytes(json)); }
        static bool Deliver(ulong from, NetworkMessage message) { return Deliver(from, JsonConvert.SerializeObject(message)); }
        static List<NetworkMessage> Sent(ulong to) {
            // Drains every sent packet, keeping only those addressed to the given peer on channel
            // 77. Packets to other peers are discarded as well.
            return SteamStandIn.TakeSent().Where(p => p.Peer == to && p.Channel == Channel)
                .Select(p => JsonConvert.DeserializeObject<NetworkMessage>(Encoding.UTF8.GetString(p.Data))).ToList();
        }
        static bool Shows(Host host, string text) { return host.Drawn().Any(e => e.Text == text); }
        static void Click(Host host, string rowLabel, string caption) {
            // Takes the row label drawn last, then the caption whose vertical center is closest to
            // it, so the click lands on the button on that row.
            var row = host.Drawn().Last(e => e.Kind == "Label" && e.Text == rowLabel);
            var button = host.Drawn().Where(e => e.Kind == "Label" && e.Text == caption).OrderBy(e => Math.Abs(e.ScreenRect.center.y - row.ScreenRect.center.y)).First();
            host.Click(button.ScreenRect.center.x, button.ScreenRect.center.y);
        }

        /// <summary>The guest joins the host's game: registered in the session, in the train, loaded, and seen in the scene.</summary>
        static VPlayer Join(Host host) {
            // The guest is registered in the room manager, spawned and marked loaded in the train,
            // and given a scene actor with the same Steam id. The 30 steps let the mod notice it.
            host.World.VRoomManager.OnRegistPlayer(Guest, false);
            var player = host.Train.SpawnPlayer(Guest, "Invité", false);
            host.Train.MarkLevelLoaded(Guest);
            var actor = new GameObject("Guest").AddComponent<ProtoActor>();
            actor.steamID = Guest; actor.nickName = "Invité";
            host.Scene.AddActor(player.ObjectID, actor);
            host.Step(30);
            return player;
        }

        /// <summary>Types a host command in the cheat console and runs it.</summary>
        static void Cheat(Host host, string command) {
            // BackQuote opens the console. The "Commandes" tab holds the command field, and a
            // second BackQuote closes the console.
            host.Press(KeyCode.BackQuote);
            var tab = host.Drawn().Last(e => e.Kind == "Label" && e.Text == "Commandes");
            host.Click(tab.ScreenRect.center.x, tab.ScreenRect.center.y);
            // The text is queued into the focused "cheat_command" field. One step lets it land
            // before "Exécuter" is clicked.
            StandIn.FocusTextField("cheat_command");
            StandIn.QueueText(command);
            host.Step();
            var run = host.Drawn().Last(e => e.Kind == "Label" && e.Text == "Exécuter");
            host.Click(run.ScreenRect.center.x, run.ScreenRect.center.y);
            host.Press(KeyCode.BackQuote);
        }

        /// <summary>The guest says hello; the host's snapshot for it.</summary>
        static NetworkMessage Hello(Host host) {
            // Drains earlier packets so that Last finds the snapshot answering this hello.
            SteamStandIn.TakeSent();
            Assert.True(Deliver(Guest, new NetworkMessage { Kind = "hello" }));
            host.Step();
            return Sent(Guest).Last(m => m.Kind == "snapshot");
        }

        static PlayerRow Row(NetworkMessage m, string id) { return m.State.Players.Single(p => p.Id == id); }

        /// <summary>A host snapshot for this client: level 3, 4/17 XP, two Rare cells, Health 120 %, potions.</summary>
        static NetworkMessage Snapshot(string token, long revision = 1, string kind = "snapshot") {
            // Level 3 with 4 of 17 XP should render as "4/17 XP". RarityCounts[2] = 2 should
            // render as "Rare  2".
            var row = new PlayerRow { Id = Me, Name = "Moi", Level = 3, XpInLevel = 4, XpToNextLevel = 17, Alive = true };
            row.Stats.Add(new StatRow { Name = "Vie", Value = "120 %" });
            row.RarityCounts[2] = 2;
            var host = new PlayerRow { Id = HostId.ToString(CultureInfo.InvariantCulture), Name = "Hôte", Alive = true };
            host.Stats.Add(new StatRow { Name = "Vie", Value = "100 %" });
            var state = new UiState { IsConnected = true, LocalPlayerId = Me, Revision = revision, Money = 500, Players = { row, host } };
            // Every catalog potion is listed; only the 5 XP one is held (twice) and drinkable.
            foreach (var potion in PotionCatalog.All) state.Potions.Add(new PotionView { Xp = potion.Xp, Price = potion.Price, Count = potion.Xp == 5 ? 2 : 0, CanBuy = true, CanDrink = potion.Xp == 5 });
            return new NetworkMessage { Kind = kind, SessionToken = token, State = state, Stats = new Dictionary<string, StatBlock> { { Me, new StatBlock { Health = 120 } } } };
        }

        [Fact]
        public void Job1_AsHost_AGuestsHelloIsAnsweredWithASnapshotOfItsOwnProgress() {
            using (var s = new Started()) {
                var host = s.Host;
                Join(host);
                // 15 XP takes the guest to level 2 with 5 of 13, as checked below. That means 10
                // were needed to leave level 1.
                Cheat(host, "xp \"Invité\" 15");
                host.Step(2);
                // Before it greets, the guest gets nothing.
                Assert.Empty(Sent(Guest));
                NetworkMessage snapshot = Hello(host);
                Assert.Equal(GuestKey, snapshot.State.LocalPlayerId);
                Assert.False(string.IsNullOrEmpty(snapshot.SessionToken));
                PlayerRow guest = Row(snapshot, GuestKey);
                // The guest's own row carries its name, level and XP within the level.
                Assert.Equal(new object[] { "Invité", 2, 5L, 13L }, new object[] { guest.Name, guest.Level, guest.XpInLevel, guest.XpToNextLevel });
                Assert.Contains(guest.Stats, st => st.Name == "Vie" && st.Value == "100 %");
                // The pending level-up choice offers two cards.
                Assert.Equal(2, snapshot.State.CurrentChoice.Options.Count);
                Assert.Equal(PotionCatalog.All.Select(p => p.Xp), snapshot.State.Potions.Select(p => p.Xp));
                // The guest has no bonus yet, so its Health stat is 100.
                Assert.Equal(100d, snapshot.Stats[GuestKey].Health);
                // The host's own player got no XP and stays at level 1.
                Assert.Equal(1, Row(snapshot, Me).Level);
                // From then on the host keeps the guest in sync by itself.
                System.Threading.Thread.Sleep(800);
                host.Step();
                Assert.Contains(Sent(Guest), m => m.Kind == "snapshot");
            }
        }

        [Fact]
        public void Job1_AsClient_TheClientGreetsTheHostEvery3sAndShowsTheHostsStateForItself() {
            using (var c = new Client()) {
                var host = c.Host;
                // The first step sends exactly one hello. The ten steps right after send nothing,
                // because the next hello is only due 3 s later.
                host.Step();
                Assert.Equal(new[] { "hello" }, Sent(HostId).Select(m => m.Kind));
                host.Step(10);
                Assert.Empty(Sent(HostId));
                Assert.False(Shows(host, "4/17 XP"));
                Assert.True(Deliver(HostId, Snapshot("t1")));
                host.Step(2);
                Dump(host);
                // The HUD shows the level and XP from the snapshot. Tab opens the panel with the
                // stat and rarity details.
                Assert.True(Shows(host, "4/17 XP"));
                Assert.True(Shows(host, "3"));
                host.Press(KeyCode.Tab);
                Assert.True(Shows(host, "Niv. 3 · Vous"));
                Assert.True(Shows(host, "Niveau 3 · Bonus et malus appliqués"));
                Assert.True(Shows(host, "120 %"));
                Assert.True(Shows(host, "Rare  2"));
                // Once 3 s have passed, the next step sends exactly one more hello.
                System.Threading.Thread.Sleep(3000);
                host.Step();
                Assert.Equal(new[] { "hello" }, Sent(HostId).Select(m => m.Kind));
            }
        }

        [Fact]
        public void Job2_AsHost_AGuestsChoiceIsAppliedOnceAndItsRetryGetsTheSameReply() {
            using (var s = new Started()) {
                var host = s.Host;
                Join(host);
                // 23 XP: two levels, two cells ready in the train.
                Cheat(host, "xp \"Invité\" 23");
                host.Step(2);
                NetworkMessage snapshot = Hello(host);
                string choice = snapshot.State.CurrentChoice.Id;
                // OptionIndex 0 picks the first card. RequestId "r1" lets the host recognise a
                // retry of the same request.
                var choose = new NetworkMessage { Kind = "choose", SessionToken = snapshot.SessionToken, RequestId = "r1", ChoiceId = choice, OptionIndex = 0 };
                Assert.True(Deliver(Guest, choose));
                host.Step();
                NetworkMessage first = Sent(Guest).Single(m => m.Kind == "choice_result");
                Assert.True(first.ChoiceAck.Accepted);
                Assert.Equal(new[] { "r1", choice, "Cellule de Stats appliquée." }, new[] { first.ChoiceAck.RequestId, first.ChoiceAck.ChoiceId, first.ChoiceAck.Message });
                // Exactly one cell has been applied, and the next choice is now offered.
                Assert.Equal(1, Row(first, GuestKey).RarityCounts.Sum());
                string next = first.State.CurrentChoice.Id;
                Assert.NotEqual(choice, next);
                // The same request again: the same reply, and the second cell stays on offer.
                Assert.True(Deliver(Guest, choose));
                host.Step();
                NetworkMessage again = Sent(Guest).Single(m => m.Kind == "choice_result");
                // The stored ack comes back unchanged. The cell count and the offered choice show
                // nothing was applied twice.
                Assert.Equal(JsonConvert.SerializeObject(first.ChoiceAck), JsonConvert.SerializeObject(again.ChoiceAck));
                Assert.Equal(1, Row(again, GuestKey).RarityCounts.Sum());
                Assert.Equal(next, again.State.CurrentChoice.Id);
            }
        }

        [Fact]
        public void Job2_AsClient_PickingACardSendsTheChoiceAndTheHostsReplyEndsIt() {
            using (var c = new Client()) {
                var host = c.Host;
                host.Step();
                NetworkMessage offer = Snapshot("t1");
                offer.State.CanChooseRewards = true;
                offer.State.CurrentChoice = new RewardChoiceView { Id = "c1", Options = { new RewardOptionView { RarityIndex = 2, RarityText = "Rare", BonusText = "Vie +10 %" }, new RewardOptionView { BonusText = "Force +5 %" } } };
                Assert.True(Deliver(HostId, offer));
                // Sixty steps give the level-up panel time to appear.
                host.Step(60);
                Dump(host);
                Assert.True(Shows(host, "NIVEAU GAGNÉ"));
                SteamStandIn.TakeSent();
                // Alpha1 picks the first card, so OptionIndex 0 is sent along with the choice id
                // and the current token.
                host.Press(KeyCode.Alpha1);
                NetworkMessage choose = Sent(HostId).Single(m => m.Kind == "choose");
                Assert.Equal(new object[] { "c1", 0, "t1" }, new object[] { choose.ChoiceId, choose.OptionIndex, choose.SessionToken });
                // The host's reply: the cell applied, no choice left.
                NetworkMessage result = Snapshot("t1", 2, "choice_result");
                result.State.Players[0].RarityCounts[2] = 3;
                result.ChoiceAck = new ChoiceAckView { Accepted = true, RequestId = choose.RequestId, ChoiceId = "c1", Message = "Cellule de Stats appliquée." };
                Assert.True(Deliver(HostId, result));
                host.Step(2);
                // The accepted ack closes the level-up panel, and Tab then shows the new count.
                Assert.False(Shows(host, "NIVEAU GAGNÉ"));
                host.Press(KeyCode.Tab);
                Assert.True(Shows(host, "Rare  3"));
            }
        }

        /// <summary>The host, the local player and the guest move to the shop, whose room holds 500.</summary>
        static MaintenanceRoom EnterShop(Host host) {
            var manager = host.World.VRoomManager;
            // The session currency and the scene's CurrentCurrency are both set to 500, and the
            // shop room's Currency is what the purchase changes.
            manager.GetGameSessionInfo().Currency = 500;
            var shop = manager.InitMaintenenceRoom("test", 1, false);
            var scene = new GameObject("MaintenanceScene").AddComponent<MaintenanceScene>();
            Hub.Main = scene;
            scene.StartSceneLoading();
            foreach (var actor in host.Scene.GetAllPlayers()) {
                // Finds the VPlayer with the actor's Steam id and moves it from the train to the
                // shop room. The actor is then added to the scene, with the host's own avatar
                // flagged.
                VPlayer player = null; host.Train.IterateAllPlayer(p => { if (p.SteamID == actor.steamID) player = p; });
                host.Train.RemoveActor(player.ObjectID); shop.AddActor(player);
                scene.AddActor(player.ObjectID, actor, actor == host.Avatar);
            }
            scene.EndSceneLoading();
            scene.CurrentCurrency = 500;
            host.Step(30);
            return shop;
        }

        [Fact]
        public void Job3_AsHost_AGuestBuysAPotionWithTheRoomsCurrencyAndDrinksIt() {
            using (var s = new Started()) {
                var host = s.Host;
                Join(host);
                MaintenanceRoom shop = EnterShop(host);
                NetworkMessage snapshot = Hello(host);
                Assert.True(snapshot.State.Potions.Single(p => p.Xp == 5).CanBuy);
                Assert.True(Deliver(Guest, new NetworkMessage { Kind = "buy", PotionXp = 5, RequestId = "b1", SessionToken = snapshot.SessionToken }));
                host.Step(3);
                // Buying the 5 XP potion takes 50 from the room's currency: 500 becomes 450.
                Assert.Equal(450, shop.Currency);
                // A fresh hello fetches a snapshot that shows the bought potion.
                NetworkMessage bought = Hello(host);
                Assert.Equal(1, bought.State.Potions.Single(p => p.Xp == 5).Count);
                // The token from the first snapshot is still the session's, so the drink is
                // accepted.
                Assert.True(Deliver(Guest, new NetworkMessage { Kind = "drink", PotionXp = 5, RequestId = "d1", SessionToken = snapshot.SessionToken }));
                host.Step();
                NetworkMessage drunk = Sent(Guest).Last(m => m.Kind == "snapshot");
                Assert.Equal(0, drunk.State.Potions.Single(p => p.Xp == 5).Count);
                // Drinking gives the guest 5 XP, and the host's own player none.
                Assert.Equal(5, Row(drunk, GuestKey).XpInLevel);
                Assert.Equal(0, Row(drunk, Me).XpInLevel);
            }
        }

        [Fact]
        public void Job3_AsClient_BuyAndDrinkInTheShopGoToTheHost() {
            using (var c = new Client()) {
                var host = c.Host;
                var scene = new GameObject("MaintenanceScene").AddComponent<MaintenanceScene>();
                Hub.Main = scene;
                scene.StartSceneLoading();
                // The local avatar gets object id 1 and is flagged as the local actor. The host's
                // actor gets id 2.
                scene.AddActor(1, host.Avatar, true);
                scene.AddActor(2, host.Scene.GetAllPlayers().Single(a => a.IsHost));
                scene.EndSceneLoading();
                host.Step();
                NetworkMessage offer = Snapshot("t1");
                // IsInShop lets F6 open the potion panel on the client.
                offer.State.IsInShop = true;
                Assert.True(Deliver(HostId, offer));
                host.Step(2);
                host.Press(KeyCode.F6);
                Dump(host);
                Assert.True(Shows(host, "POTIONS D'XP"));
                Assert.True(Shows(host, "Boire (2)"));
                SteamStandIn.TakeSent();
                // Both clicks target the buttons on the "+5 XP" row.
                Click(host, "+5 XP", "Acheter");
                Click(host, "+5 XP", "Boire (2)");
                var sent = Sent(HostId).Where(m => m.Kind != "hello").ToList();
                // Each shop action carries the potion's XP and the current token, in click order.
                // Hellos are filtered out because one may fall due in between.
                Assert.Equal(new[] { "buy:5:t1", "drink:5:t1" }, sent.Select(m => m.Kind + ":" + m.PotionXp + ":" + m.SessionToken));
                // Each action gets its own RequestId, so the host does not treat the drink as a
                // retry of the buy.
                Assert.NotEqual(sent[0].RequestId, sent[1].RequestId);
            }
        }

        [Fact]
        public void Job4_AsHost_StrangersOtherSessionsOtherProtocolsAndOversizedMessagesAreDropped() {
            using (var s = new Started()) {
                var host = s.Host;
                VPlayer guest = Join(host);
                Cheat(host, "xp \"Invité\" 10");
                host.Step(2);
                SteamStandIn.TakeSent();
                // Not in the roster: no session, no reply.
                Assert.False(Deliver(Guest + 1, new NetworkMessage { Kind = "hello" }));
                // From the guest, with another protocol or over 256 KiB: no reply.
                Assert.True(Deliver(Guest, new NetworkMessage { Kind = "hello", Protocol = 6 }));
                // The padded ChoiceId pushes the JSON over 256 KiB.
                Assert.True(Deliver(Guest, new NetworkMessage { Kind = "hello", ChoiceId = new string('x', 256 * 1024) }));
                host.Step(2);
                // None of the three produced a packet of any kind.
                Assert.Empty(SteamStandIn.TakeSent());
                // Another session token: the choice is refused, and a snapshot with the current token is sent.
                NetworkMessage snapshot = Hello(host);
                // The choose carries a session token that is not the current one.
                Assert.True(Deliver(Guest, new NetworkMessage { Kind = "choose", SessionToken = "old", RequestId = "r1", ChoiceId = snapshot.State.CurrentChoice.Id }));
                host.Step();
                var replies = Sent(Guest);
                Assert.Equal(snapshot.SessionToken, replies.First(m => m.Kind == "snapshot").SessionToken);
                NetworkMessage refused = replies.Single(m => m.Kind == "choice_result");
                Assert.Equal("La session a changé. Réessaie après synchronisation.", refused.ChoiceAck.Message);
                Assert.False(refused.ChoiceAck.Accepted);
                // The refused choice applied no cell.
                Assert.Equal(0, Row(refused, GuestKey).RarityCounts.Sum());
                // Once the guest has left the game, its open session is no longer heard.
                host.Scene.RemoveActor(guest.ObjectID);
                host.Step(30);
                SteamStandIn.TakeSent();
                // Steam still delivers the hello, but the host no longer answers it.
                Assert.True(Deliver(Guest, new NetworkMessage { Kind = "hello" }));
                host.Step(2);
                Assert.Empty(SteamStandIn.TakeSent());
            }
        }

        [Fact]
        public void Job4_AsClient_SnapshotsFromStrangersOtherSessionsOtherProtocolsOrOversizedAreDropped() {
            using (var c = new Client()) {
                var host = c.Host;
                host.Step();
                // A packet from a stranger is not delivered at all.
                Assert.False(Deliver(HostId + 1, Snapshot("t1")));
                NetworkMessage other = Snapshot("t1"); other.Protocol = 6;
                Assert.True(Deliver(HostId, other));
                NetworkMessage big = Snapshot("t1"); big.State.Status = new string('x', 256 * 1024);
                Assert.True(Deliver(HostId, big));
                host.Step(2);
                // Neither the other-protocol snapshot nor the oversized one was shown.
                Assert.False(Shows(host, "4/17 XP"));
                Assert.True(Deliver(HostId, Snapshot("t1")));
                host.Step(2);
                Assert.True(Shows(host, "4/17 XP"));
                // A choice reply from another session changes nothing.
                NetworkMessage stale = Snapshot("t0", 5, "choice_result");
                stale.State.Players[0].XpInLevel = 9;
                stale.ChoiceAck = new ChoiceAckView { Accepted = true, RequestId = "r1", ChoiceId = "c1" };
                Assert.True(Deliver(HostId, stale));
                host.Step(2);
                Assert.True(Shows(host, "4/17 XP"));
            }
        }
    }
}
