/*
 * Drives the host's cheats window end to end through a running game. Each test steps frames,
 * presses keys, finds drawn GUI entries by the start of their text and clicks the centre of their
 * screen rectangle. The tests then check the window's French feedback and the game state it
 * changes: loot spawned in the train, XP, stats, cells, and a monster the host takes over and
 * gives back. Started owns the running host and each using block disposes it, while the client
 * test builds and tears down its own host and data folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Bifrost.Cooked;
using Mimic.Actors;
using Mimic.Audio;
using MimesisPowerUps.Integration;
using MimesisRunner;
using ReluProtocol;
using ReluProtocol.Enum;
using Steamworks;
using UnityEngine;
using Xunit;

namespace MimesisPowerUps.Tests {
    /// <summary>Issue 9: the host's cheats window (², Objets, Joueurs, Commandes, Monstres).</summary>
    public class CheatJobTests {
        const string Title = "TRICHES — HÔTE";

        /// <summary>
        /// Last with a predicate throws when nothing matches, so a label that was not drawn fails
        /// the test at this call. When several entries share the start, the last one is taken.
        /// </summary>
        static StandIn.GuiEntry Find(Started s, string start) {
            return s.Host.Drawn().Last(e => e.Text != null && e.Text.StartsWith(start, StringComparison.Ordinal));
        }

        static void Click(Started s, string start) { Rect r = Find(s, start).ScreenRect; s.Host.Click(r.center.x, r.center.y); }

        // Clicks the named field, clears it and types the text.
        static void Type(Started s, string field, string text) {
            Rect r = s.Host.Drawn().Last(e => e.ControlName == field).ScreenRect;
            s.Host.Click(r.center.x, r.center.y);
            // Forty backspaces clear up to forty characters already in the field; the single Step
            // then lets the window consume the queued keys and text.
            for (int i = 0; i < 40; i++) StandIn.QueueKey(KeyCode.Backspace);
            StandIn.QueueText(text);
            s.Host.Step();
        }

        /// <summary>
        /// The two extra frames give the request time to run before callers check its message.
        /// </summary>
        static void Command(Started s, string text) { Type(s, "cheat_command", text); Click(s, "Exécuter"); s.Host.Step(2); }

        /// <summary>
        /// The first Step lets the game draw once before ² is pressed; the caller disposes the
        /// returned Started.
        /// </summary>
        static Started Open() { var s = new Started(); s.Host.Step(); s.Host.Press(KeyCode.BackQuote); return s; }


        // One frame after the monster server's 100 ms pump interval, with a server tick for the actors.
        static void Tick(Host host, int frames = 1) {
            for (int i = 0; i < frames; i++) { Thread.Sleep(110); host.Step(); host.World.VRoomManager.SimulateActors(); }
        }

        /// <summary>
        /// ² toggles the window and Escape closes it, so two presses in a row leave it closed
        /// again.
        /// </summary>
        [Fact]
        public void BackquoteOpensTheWindowEscapeOrBackquoteClosesIt() {
            using (var s = new Started()) {
                s.Host.Step();
                Assert.False(s.Shows(Title));
                s.Host.Press(KeyCode.BackQuote);
                Assert.True(s.Shows(Title));
                Assert.True(s.Shows("² ou Échap pour fermer"));
                s.Host.Press(KeyCode.Escape);
                Assert.False(s.Shows(Title));
                s.Host.Press(KeyCode.BackQuote);
                s.Host.Press(KeyCode.BackQuote);
                Assert.False(s.Shows(Title));
                // A game still loading has no window.
                Hub.s.uiman.ui_sceneloading = new GameObject("SceneLoading").AddComponent<UIPrefabScript>();
                s.Host.Press(KeyCode.BackQuote);
                Assert.False(s.Shows(Title));
            }
        }

        [Fact]
        public void AClientGetsNoCheatsWindow() {
            // A unique folder keeps this client's data apart from other runs. It is deleted in
            // finally, and an IOException there is ignored so cleanup cannot fail the test.
            string data = Path.Combine(Path.GetTempPath(), "mimesis-tests-" + Guid.NewGuid().ToString("N"));
            // Steam state is reset before and after, so this client neither sees nor leaves state
            // from other tests.
            SteamStandIn.Reset();
            Host client = Host.StartClient(data, 76561198000000002UL);
            try {
                client.Step();
                client.Press(KeyCode.BackQuote);
                Assert.DoesNotContain(client.Drawn(), e => e.Text == Title);
            } finally {
                client.Quit();
                SteamStandIn.Reset();
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// The Objets list shows as soon as the window opens. The "gold" search keeps Gold Bar and
        /// hides the lamp, and the chosen item drops exactly at the host's position.
        /// </summary>
        [Fact]
        public void ObjetsSearchesTheItemsAndSpawnsOneAtTheHostsPosition() {
            using (var s = Open()) {
                Assert.True(s.Shows("Flash Light Big  ·  #5120"));
                Type(s, "cheat_search", "gold");
                Assert.True(s.Shows("Gold Bar  ·  #5122"));
                Assert.False(s.Shows("Flash Light Big  ·  #5120"));
                s.Host.Player.SetPosition(new PosWithRot { pos = new Vector3(3f, 0f, 4f) });
                Click(s, "Gold Bar");
                Click(s, "Faire apparaître à ma position");
                s.Host.Step(2);
                // Assert.Single also proves that only one drop was made.
                LootDrop drop = Assert.Single(s.Host.Train.SpawnedLoot);
                Assert.Equal(5122, drop.Item.ItemMasterID);
                Assert.Equal(new Vector3(3f, 0f, 4f), drop.Position.pos);
                Assert.True(s.Shows("Objet apparu à ta position : Gold Bar."));
                // A dead host is in no room the item could be made in.
                s.Host.Player.SetLifeCycle(VCreatureLifeCycle.Dead);
                Click(s, "Faire apparaître à ma position");
                s.Host.Step(2);
                // Still one drop: the dead host's click made nothing.
                Assert.Single(s.Host.Train.SpawnedLoot);
                Assert.True(s.Shows("Ton joueur n'est dans aucune zone chargée."));
            }
        }

        /// <summary>
        /// XP outside 1 to 1 000 000 is refused and leaves the bar at 0/10, while 5 moves it to
        /// 5/10. Speed refuses 151 and keeps its current 100 %, then accepts 120.
        /// </summary>
        [Fact]
        public void JoueursGivesXpSetsAStatAndOffersACellWithinTheirLimits() {
            using (var s = Open()) {
                Click(s, "Joueurs");
                Assert.True(s.Shows("Hôte · Vous"));
                Type(s, "cheat_xp", "1000001");
                Click(s, "Donner l'XP");
                s.Host.Step();
                Assert.True(s.Shows("Entre un nombre entier de 1 à 1 000 000 XP."));
                Assert.True(s.Shows("0/10 XP"));
                Type(s, "cheat_xp", "5");
                Click(s, "Donner l'XP");
                s.Host.Step();
                Assert.True(s.Shows("5 XP ajoutés à Hôte."));
                Assert.True(s.Shows("5/10 XP"));

                Click(s, "Vitesse");
                Type(s, "cheat_stat", "151");
                Click(s, "Appliquer");
                // The refusal shows with no Step after the click, while an applied value below
                // needs a Step before it appears.
                Assert.True(s.Shows("Valeur invalide. Vitesse : 50 à 150 % · bonus et malus du mod inclus"));
                Assert.True(s.Shows("Actuel : 100 %"));
                Type(s, "cheat_stat", "120");
                Click(s, "Appliquer");
                s.Host.Step();
                Assert.StartsWith("Vitesse de Hôte : 120", Find(s, "Vitesse de Hôte").Text);
                Assert.True(s.Shows("Actuel : 120 %"));

                // A rarity button selects the cell that the next click offers.
                Click(s, "Mythique");
                Click(s, "Offrir la cellule");
                Assert.StartsWith("Cellule Mythique offerte à Hôte", Find(s, "Cellule ").Text);
            }
        }

        /// <summary>
        /// Each command of the help runs from the Commandes tab. The host's Steam id works as a
        /// target as well as "moi" or a quoted name.
        /// </summary>
        [Fact]
        public void CommandesRunEveryCommandOfTheHelpAndShowTheParsersError() {
            using (var s = Open()) {
                Click(s, "Commandes");
                Command(s, "spawn 5120");
                // Equipment starts at its full durability and gauge.
                var lamp = Assert.IsType<EquipmentItemElement>(Assert.Single(s.Host.Train.SpawnedLoot).Item);
                Assert.Equal(5120, lamp.ItemMasterID);
                Assert.Equal(100, lamp.RemainDurability);
                Assert.Equal(100, lamp.RemainAmount);
                Assert.True(s.Shows("Objet apparu à ta position : Flash Light Big."));
                Command(s, "xp moi 12");
                Assert.True(s.Shows("12 XP ajoutés à Hôte."));
                Command(s, "stat " + Host.LocalSteamId + " radiation 125");
                Assert.StartsWith("Radiation", Find(s, "Radiation").Text);
                Assert.Contains("Hôte : 125", Find(s, "Radiation").Text);
                // The host checks the stat's own limits.
                Command(s, "stat moi vitesse 151");
                Assert.StartsWith("Vitesse : valeur entre 50 et 150", Find(s, "Vitesse :").Text);
                Command(s, "cellule \"Hôte\" mythique");
                Assert.StartsWith("Cellule Mythique offerte à Hôte", Find(s, "Cellule ").Text);
                // Stopping when no monster is controlled still reports the return to the player.
                Command(s, "monstre stop");
                Assert.True(s.Shows("Retour au joueur."));
                // In the train there is no building to spawn a monster in.
                Command(s, "monstre \"Brute Bunny\"");
                s.Host.Step(2);
                Assert.True(s.Shows("Entre dans une zone d'expédition pour contrôler un monstre."));
                // A parse error is shown in the window like any other result.
                Command(s, "xp moi beaucoup");
                Assert.True(s.Shows("Entre un nombre entier de 1 à 1 000 000 XP."));
            }
        }

        /// <summary>
        /// Plays Brute Bunny through a whole session. The monster appears at the dungeon's indoor
        /// marker, and the camera and audio follow it. Keyboard and mouse move it and use its
        /// skills, and the health display tracks damage. F10, or the window's button, then gives
        /// the body back.
        /// </summary>
        [Fact]
        public void MonstresPreviewsPlaysAMonsterAndGivesTheBodyBack() {
            using (var s = Open()) {
                Host h = s.Host;
                // The expedition: the host in a dungeon with one indoor monster marker, its scene, camera and listener.
                h.Train.OnRequestStartGame(1, 7, 1);
                h.Step();
                var dungeon = Assert.IsType<DungeonRoom>(h.Player.VRoom);
                // The marker at (10, 0, 10) is where the controlled monster must appear once Jouer
                // ce monstre is clicked.
                dungeon.AddSpawnedActorData(1, new SpawnedActorData { MarkerType = MapMarkerType.Monster, IsIndoor = true, Pos = new PosWithRot { pos = new Vector3(10f, 0f, 10f) }, MasterID = 20000004, Spawned = true });
                var scene = new GameObject("GamePlayScene").AddComponent<GamePlayScene>();
                Hub.Main = scene; scene.StartSceneLoading(); scene.AddActor(h.Player.ObjectID, h.Avatar, true); scene.EndSceneLoading();
                var camera = new GameObject("Main Camera") { tag = "MainCamera" };
                camera.AddComponent<Camera>();
                var listener = new GameObject("AudioListener").AddComponent<AudioListener>();
                var sound = new GameObject("Sound").AddComponent<SpatialAudioYAxisRolloffFilter>();
                h.Step();

                Click(s, "Monstres");
                Click(s, "Quakka Glider");
                // An unavailable monster lists its id and shows its reason for being unavailable.
                Assert.True(s.Shows("Quakka Glider  ·  #20000007  ·  indisponible"));
                Assert.True(s.Shows("Aucune attaque native pilotable."));
                Click(s, "Brute Bunny");
                h.Step();
                // Selecting a playable monster draws a RenderTexture preview named after it.
                Assert.Contains(h.Drawn(), e => e.Kind == "Texture" && e.Texture is RenderTexture && e.Texture.name == "MonsterPreview.BruteBunny");
                Assert.True(s.Shows("Modèle du jeu · aperçu 3D"));

                Click(s, "Jouer ce monstre");
                h.Step();
                VMonster monster = null;
                dungeon.IterateAllActor(a => { if (a is VMonster m) monster = m; });
                Assert.NotNull(monster);
                Assert.Equal(new Vector3(10f, 0f, 10f), monster.PositionVector);
                // The game's client gets the monster's actor.
                var puppet = new GameObject("BruteBunnyPuppet").AddComponent<ProtoActor>();
                puppet.ActorID = monster.ObjectID; puppet.ActorType = ActorType.EnemyMonster; puppet.monsterMasterID = 20000004;
                puppet.transform.position = monster.PositionVector;
                scene.AddActor(monster.ObjectID, puppet);
                // After three ticks the window has closed, the health display reads 100 %, and the
                // host's player is hidden and cannot be harmed. The camera is within 5 units of
                // the monster and the listener hangs from the camera, so sound is heard within 3
                // units of the monster.
                Tick(h, 3);
                Assert.False(s.Shows(Title));
                Assert.True(s.Shows("PV 100 %"));
                Assert.False(h.Player.Visible);
                Assert.True(h.Player.HarmBlocked);
                Assert.True(Vector3.Distance(camera.transform.position, monster.PositionVector) < 5f);
                Assert.Same(camera.transform, listener.transform.parent);
                Vector3 heard;
                Assert.True(sound.TryGetListenerPosition(out heard));
                Assert.True(Vector3.Distance(heard, monster.PositionVector) < 3f);

                // Holding W with Left Shift over three ticks runs the monster forward along +z,
                // past 12 from its start at 10.
                StandIn.PressKey(KeyCode.W); StandIn.PressKey(KeyCode.LeftShift);
                Tick(h, 3);
                StandIn.ReleaseKey(KeyCode.W); StandIn.ReleaseKey(KeyCode.LeftShift);
                Assert.True(monster.PositionVector.z > 12f);
                Assert.Equal(ActorMoveType.Run, monster.MovementControlUnit.MoveType);
                // A horizontal mouse delta of 100 turns the monster to a yaw of 12, checked to two
                // decimals.
                StandIn.SetMouseDelta(new Vector2(100f, 0f));
                Tick(h);
                Assert.Equal(12f, monster.MovementControlUnit.Yaw, 2);
                // Key 1 and then the right mouse button must use skills 3001 and 3002, in that
                // order.
                h.Press(KeyCode.Alpha1);
                Tick(h);
                StandIn.PressMouse(1); Tick(h); StandIn.ReleaseMouse(1);
                Tick(h);
                Assert.Equal(new[] { 3001, 3002 }, monster.SkillControlUnit.UsedSkills);
                // 25 damage takes the display from 100 % to 75 %.
                monster.StatControlUnit.ApplyDamage(new ApplyDamageArgs(null, monster, MutableStatChangeCause.Damage, 25, 0, 0, 0, HitType.NORMAL, ""));
                Tick(h);
                Assert.True(s.Shows("PV 75 %"));

                // F10 gives the body back. The player is visible and can be harmed again, the
                // monster leaves the dungeon, the listener is unparented, the health display goes
                // away, and the host's XP is unchanged at 0/10.
                h.Press(KeyCode.F10);
                Tick(h, 2);
                Assert.True(h.Player.Visible);
                Assert.False(h.Player.HarmBlocked);
                Assert.Null(dungeon.FindActorByObjectID(monster.ObjectID));
                Assert.Null(listener.transform.parent);
                Assert.True(s.Shows("0/10 XP"));
                Assert.False(s.Shows("PV 75 %"));

                // Once more, back through the window's button.
                h.Press(KeyCode.BackQuote);
                Click(s, "Jouer ce monstre");
                h.Step();
                VMonster second = null;
                dungeon.IterateAllActor(a => { if (a is VMonster m) second = m; });
                // The same client puppet is pointed at the second monster's object id, so the
                // scene maps the new monster to it.
                puppet.ActorID = second.ObjectID;
                scene.AddActor(second.ObjectID, puppet);
                Tick(h, 3);
                Assert.False(h.Player.Visible);
                h.Press(KeyCode.BackQuote);
                // The window's Revenir au joueur button ends control just as F10 did.
                Click(s, "Revenir au joueur");
                Tick(h, 2);
                Assert.True(h.Player.Visible);
                Assert.Null(dungeon.FindActorByObjectID(second.ObjectID));
            }
        }

        // A lease replaced on the same monster, once disposed, leaves that monster to the new lease.
        [Fact]
        public void AReplacedLeaseLeavesTheSameMonsterToTheNewOne() {
            using (var s = new Started()) {
                Host h = s.Host;
                VMonster monster = h.Train.CreateMonster(20000004, new PosWithRot { pos = new Vector3(30f, 0f, 30f) }, true, "", "", ReasonOfSpawn.StageSpawn);
                monster.VSpace.Remove(monster); // out of the host's own sight
                var old = new MonsterControlInterest(h.Mod.HarmonyInstance); old.Attach(h.Player, monster);
                var current = new MonsterControlInterest(h.Mod.HarmonyInstance); current.Attach(h.Player, monster);
                // Clearing Received leaves only the messages that the two disposals send.
                h.Player.Received.Clear();
                // Disposing the replaced interest must send no SightOutSig, since the current one
                // still holds the monster.
                old.Dispose();
                Assert.DoesNotContain(h.Player.Received, m => m is SightOutSig);
                current.Dispose();
                // Only the last disposal sends a SightOutSig, and it names just the monster.
                Assert.Equal(new[] { monster.ObjectID }, Assert.IsType<SightOutSig>(Assert.Single(h.Player.Received)).actorIDs);
            }
        }
    }
}
