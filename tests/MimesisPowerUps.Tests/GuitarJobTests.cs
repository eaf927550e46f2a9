using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DarkTonic.MasterAudio;
using Mimic;
using Mimic.Actors;
using MimesisPowerUps.Integration;
using MimesisRunner;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using Xunit;

namespace MimesisPowerUps.Tests {
    /// <summary>Issue 8: guitar music (bundled and own songs, playing on the guitar, reload, sync).</summary>
    public class GuitarJobTests {
        const string GuitarGroup = "Sound_Item_Miscellnary_Guitar_Playing";
        const ulong PeerA = 76561198000000002UL, PeerB = 76561198000000003UL;

        /// <summary>The mod started as the runner starts it, in a fresh data folder prepared first.</summary>
        sealed class Mod : IDisposable {
            public readonly Host Host;
            public readonly string Data, Root, Songs;
            public Mod(Action<string> prepareSongs = null, string settings = null) {
                Data = Path.Combine(Path.GetTempPath(), "mimesis-guitar-" + Guid.NewGuid().ToString("N"));
                Root = Path.Combine(Data, "MimesisPowerUps");
                Songs = Path.Combine(Root, "GuitarMusic", "Songs");
                Directory.CreateDirectory(Songs);
                if (prepareSongs != null) prepareSongs(Songs);
                if (settings != null) File.WriteAllText(Path.Combine(Root, "GuitarMusic", "settings.json"), settings);
                SteamStandIn.Reset();
                Host = Host.Start(Data);
            }
            public bool Logged(string line) { return Host.Logger.Lines.Contains(line); }
            public void Dispose() {
                Host.Quit();
                SteamStandIn.Reset();
                try { Directory.Delete(Data, true); } catch (IOException) { }
            }
        }

        /// <summary>A 16-bit mono PCM WAV of 0.1 s at 8 kHz; the seed makes its content distinct.</summary>
        static byte[] Wav(int seed) {
            const int frames = 800;
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + frames * 2); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(frames * 2);
            w.Write((short)seed);
            for (int i = 1; i < frames; i++) w.Write((short)(i * 37 % 20000));
            w.Flush();
            return data.ToArray();
        }

        static string Sha(byte[] bytes) { return string.Concat(SHA256.HashData(bytes).Select(b => b.ToString("x2"))); }

        /// <summary>The game's guitar sound group: variations at volume 0.8 on a bus at 0.5, 3D at up to 30 m.</summary>
        static GroupBus GuitarSound() {
            var bus = new GroupBus { busName = "Music", volume = 0.5f, mixerChannel = new UnityEngine.Audio.AudioMixerGroup() };
            var group = MasterAudio.CreateGroup(GuitarGroup, bus, 0.8f, 0.8f);
            foreach (var variation in group.Variations) { variation.VarAudio.spatialBlend = 1f; variation.VarAudio.maxDistance = 30f; }
            return bus;
        }

        /// <summary>The guitar item (master id 5120) held by owner, as the game's scrap motion object.</summary>
        static ScrapMotionScrap Guitar(ProtoActor owner, long itemId) {
            var guitar = new GameObject("Guitar").AddComponent<ScrapMotionScrap>();
            guitar.sfxGroup = GuitarGroup;
            guitar.Setup(new InventoryItem(5120, itemId, guitar.transform), owner);
            return guitar;
        }

        static bool NativePlaying(ScrapMotionScrap guitar) {
            return MasterAudio.GetAllPlayingVariationsOfTransform(guitar.transform).Any(v => v.SoundGroupName == GuitarGroup);
        }

        static AudioSource Music(ScrapMotionScrap guitar) {
            return guitar.GetComponentsInChildren<AudioSource>().FirstOrDefault(s => s.name == "MimesisPowerUps_GuitarMusic");
        }

        static void Deliver(ulong from, NetworkMessage message) {
            Assert.True(SteamStandIn.Deliver(from, 77, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message))));
        }

        static List<(ulong Peer, NetworkMessage Message)> Sent(string kind) {
            return SteamStandIn.TakeSent().Select(p => (p.Peer, JsonConvert.DeserializeObject<NetworkMessage>(Encoding.UTF8.GetString(p.Data))))
                .Where(p => p.Item2.Kind == kind).ToList();
        }

        static GuitarMusicMessage Play(long item, string track, long sequence, string eventId = null, string stream = null) {
            return new GuitarMusicMessage { EventId = eventId ?? Guid.NewGuid().ToString("N"), StreamId = stream ?? Guid.NewGuid().ToString("N"), ItemId = item, TrackId = track, Playing = true, Sequence = sequence };
        }

        /// <summary>Puts remote players A and B in the train scene and has both greet the host; answers the session token.</summary>
        static string JoinPeers(Mod mod, out ProtoActor a) {
            a = new GameObject("PeerA").AddComponent<ProtoActor>(); a.steamID = PeerA; a.nickName = "A";
            var b = new GameObject("PeerB").AddComponent<ProtoActor>(); b.steamID = PeerB; b.nickName = "B";
            mod.Host.Scene.AddActor(9002, a); mod.Host.Scene.AddActor(9003, b);
            mod.Host.Step(2);
            Deliver(PeerA, new NetworkMessage { Kind = "hello" });
            Deliver(PeerB, new NetworkMessage { Kind = "hello" });
            mod.Host.Step();
            var snapshots = Sent("snapshot");
            Assert.Contains(snapshots, s => s.Peer == PeerA);
            Assert.Contains(snapshots, s => s.Peer == PeerB);
            return snapshots.Last(s => s.Peer == PeerA).Message.SessionToken;
        }

        // Job 1: nothing is shipped; a shipped file that fails the size/SHA-256 list is refused and
        // logged; a player's own file of a bundled name is left as it is.
        [Fact]
        public void BundledSongsAreRefusedUnlessVerifiedAndNeverOverwriteThePlayersFile() {
            var own = Wav(7);
            using (var mod = new Mod(songs => File.WriteAllBytes(Path.Combine(songs, "Le bout du tunnel Guitar.mp3"), own))) {
                // The mod's own start found no songs beside its assembly: none are shipped.
                string assemblyDir = Path.GetDirectoryName(typeof(ModEntry).Assembly.Location);
                Assert.False(Directory.Exists(Path.Combine(assemblyDir, "GuitarMusic")));
                Assert.DoesNotContain(mod.Host.Logger.Lines, line => line.Contains("morceau fourni") || line.Contains("fourni(s) installé"));

                string shipped = Path.Combine(Path.GetTempPath(), "mimesis-shipped-" + Guid.NewGuid().ToString("N"));
                try {
                    Directory.CreateDirectory(Path.Combine(shipped, "GuitarMusic", "Songs"));
                    File.WriteAllBytes(Path.Combine(shipped, "GuitarMusic", "Songs", "Primary Key Guitar.mp3"), Wav(1));
                    File.WriteAllBytes(Path.Combine(shipped, "GuitarMusic", "Songs", "Le bout du tunnel Guitar.mp3"), Wav(2));
                    var lines = new List<string>();
                    Assert.Equal(0, BundledGuitarSongs.Install(shipped, mod.Root, lines.Add));
                    Assert.Equal(new[] { "Guitare : import du morceau fourni ignoré : Primary Key Guitar.mp3 (InvalidDataException)." }, lines);
                    // Only the player's file is there, unchanged; no staged copy is left behind.
                    Assert.Equal(new[] { "Le bout du tunnel Guitar.mp3" }, Directory.GetFiles(mod.Songs).Select(Path.GetFileName));
                    Assert.Equal(own, File.ReadAllBytes(Path.Combine(mod.Songs, "Le bout du tunnel Guitar.mp3")));
                } finally { Directory.Delete(shipped, true); }
            }
        }

        // Job 2: own songs catalogued by content (a copy counts once; other files and empty ones
        // are skipped), settings.json created, F8 reloads the folder.
        [Fact]
        public void OwnSongsAreCataloguedAndF8ReloadsThem() {
            using (var mod = new Mod(songs => {
                File.WriteAllBytes(Path.Combine(songs, "solo.wav"), Wav(1));
                File.WriteAllBytes(Path.Combine(songs, "solo copie.wav"), Wav(1));
                File.WriteAllText(Path.Combine(songs, "paroles.txt"), "la la");
                File.WriteAllBytes(Path.Combine(songs, "vide.ogg"), new byte[0]);
            })) {
                Assert.True(mod.Logged("Guitare : fichier vide ou supérieur à 128 Mo ignoré : vide.ogg"));
                Assert.True(mod.Logged("Guitare : 1 morceau(x) local(aux) disponible(s)."));
                var settings = JsonConvert.DeserializeObject<GuitarMusicSettings>(File.ReadAllText(Path.Combine(mod.Root, "GuitarMusic", "settings.json")));
                Assert.True(settings.Enabled);
                Assert.Equal(1f, settings.VolumeMultiplier);

                File.WriteAllBytes(Path.Combine(mod.Songs, "riff.mp3"), new byte[] { 0xFF, 0xFB, 0x90, 0x00 });
                mod.Host.Step();
                Assert.False(mod.Logged("Guitare : bibliothèque rechargée, 2 morceau(x)."));
                mod.Host.Press(KeyCode.F8);
                Assert.True(mod.Logged("Guitare : bibliothèque rechargée, 2 morceau(x)."));
            }
        }

        // The catalogue's cap: 128 tracks; the files past it are not examined.
        [Fact]
        public void TheCatalogueStopsAt128Tracks() {
            using (var mod = new Mod(songs => { for (int i = 0; i < 130; i++) File.WriteAllBytes(Path.Combine(songs, "t" + i.ToString("000") + ".wav"), Wav(i)); })) {
                Assert.True(mod.Logged("Guitare : limite de 128 morceaux atteinte."));
                Assert.True(mod.Logged("Guitare : 128 morceau(x) local(aux) disponible(s)."));
            }
        }

        // Job 3 (with job 2's VolumeMultiplier): the local player's looping guitar motion plays an own
        // song through a source set up like the game's guitar variation, instead of the native loop,
        // and the song stops when the loop stops.
        [Fact]
        public void PlayingTheGuitarReplacesTheNativeLoopWithAnOwnSongUntilTheLoopStops() {
            var song = Wav(3);
            using (var mod = new Mod(songs => File.WriteAllBytes(Path.Combine(songs, "solo.wav"), song), "{ \"Enabled\": true, \"VolumeMultiplier\": 0.5 }")) {
                var bus = GuitarSound();
                var guitar = Guitar(mod.Host.Avatar, 42);
                guitar.StartScrapMotion(0, true);
                mod.Host.Step(20);

                AudioSource music = Music(guitar);
                Assert.NotNull(music);
                Assert.True(music.isPlaying);
                Assert.True(music.loop);
                Assert.Equal("MimesisPowerUps.Guitar." + Sha(song), music.clip.name);
                Assert.False(NativePlaying(guitar));
                // Like the game's variation: 3D, 30 m, the Music bus; 0.8 × bus 0.5 × settings 0.5.
                Assert.Equal(1f, music.spatialBlend);
                Assert.Equal(30f, music.maxDistance);
                Assert.Same(bus.mixerChannel, music.outputAudioMixerGroup);
                Assert.Equal(0.2f, music.volume, 3);
                Assert.True(mod.Logged("Guitare : solo"));

                guitar.StopLoopingSfx();
                Assert.False(music.isPlaying);
                mod.Host.Step(5);
                Assert.Null(Music(guitar));
                Assert.False(NativePlaying(guitar));
            }
        }

        // Enabled = false in settings.json leaves the game's own guitar sound and F8 alone; a one-shot
        // motion is never replaced.
        [Fact]
        public void DisabledSettingsAndOneShotMotionsKeepTheNativeSound() {
            using (var mod = new Mod(songs => File.WriteAllBytes(Path.Combine(songs, "solo.wav"), Wav(4)), "{ \"Enabled\": false }")) {
                GuitarSound();
                var guitar = Guitar(mod.Host.Avatar, 42);
                guitar.StartScrapMotion(0, true);
                mod.Host.Press(KeyCode.F8);
                mod.Host.Step(20);
                Assert.True(NativePlaying(guitar));
                Assert.Null(Music(guitar));
                Assert.DoesNotContain(mod.Host.Logger.Lines, line => line.StartsWith("Guitare : bibliothèque rechargée", StringComparison.Ordinal));
            }
            using (var mod = new Mod(songs => File.WriteAllBytes(Path.Combine(songs, "solo.wav"), Wav(4)))) {
                GuitarSound();
                var guitar = Guitar(mod.Host.Avatar, 42);
                guitar.StartScrapMotion(0, false);
                mod.Host.Step(20);
                Assert.True(NativePlaying(guitar));
                Assert.Null(Music(guitar));
            }
        }

        // Job 4, the mod hosting: its own guitar's messages go to both mod peers; peer A's message
        // is relayed to B only, and the host, which has the same file, plays A's guitar with the
        // same track, until A's stop.
        [Fact]
        public void TheHostRelaysGuitarMessagesAndPlaysTheSameTrackForAPeer() {
            var song = Wav(5);
            using (var mod = new Mod(songs => File.WriteAllBytes(Path.Combine(songs, "solo.wav"), song))) {
                GuitarSound();
                ProtoActor a;
                string token = JoinPeers(mod, out a);

                var mine = Guitar(mod.Host.Avatar, 42);
                mine.StartScrapMotion(0, true);
                mod.Host.Step();
                var announced = Sent("guitar");
                Assert.Equal(new[] { PeerA, PeerB }, announced.Select(s => s.Peer).OrderBy(p => p));
                Assert.All(announced, s => {
                    Assert.Equal(Host.LocalSteamId.ToString(), s.Message.GuitarOwner);
                    Assert.Equal(Sha(song), s.Message.Guitar.TrackId);
                    Assert.True(s.Message.Guitar.Playing);
                });
                mine.StopLoopingSfx();

                // A's guitar, as the host's game shows it, starts before A's message arrives.
                var theirs = Guitar(a, 7);
                theirs.StartScrapMotion(0, true);
                mod.Host.Step(3);
                Assert.True(NativePlaying(theirs));
                Assert.Null(Music(theirs));

                var play = Play(7, Sha(song), 1);
                SteamStandIn.TakeSent();
                Deliver(PeerA, new NetworkMessage { Kind = "guitar", SessionToken = token, Guitar = play });
                mod.Host.Step(20);
                var relayed = Assert.Single(Sent("guitar"));
                Assert.Equal(PeerB, relayed.Peer);
                Assert.Equal(PeerA.ToString(), relayed.Message.GuitarOwner);
                Assert.Equal(play.EventId, relayed.Message.Guitar.EventId);
                AudioSource music = Music(theirs);
                Assert.True(music.isPlaying);
                Assert.Equal("MimesisPowerUps.Guitar." + Sha(song), music.clip.name);
                Assert.False(NativePlaying(theirs));

                var stop = play.Copy(); stop.Playing = false; stop.Sequence = 2;
                Deliver(PeerA, new NetworkMessage { Kind = "guitar", SessionToken = token, Guitar = stop });
                mod.Host.Step();
                Assert.False(music.isPlaying);
                Assert.Null(Music(theirs));
                var relayedStop = Assert.Single(Sent("guitar"));
                Assert.Equal(PeerB, relayedStop.Peer);
                Assert.False(relayedStop.Message.Guitar.Playing);
            }
        }

        // The relay's guards: a stale session token is dropped; one owner gets 8 messages a second;
        // a track the host lacks keeps the native sound, with a warning.
        [Fact]
        public void TheRelayDropsStaleTokensAndFloodsAndAMissingTrackKeepsTheNativeSound() {
            using (var mod = new Mod(songs => File.WriteAllBytes(Path.Combine(songs, "solo.wav"), Wav(6)))) {
                GuitarSound();
                ProtoActor a;
                string token = JoinPeers(mod, out a);
                var theirs = Guitar(a, 7);
                theirs.StartScrapMotion(0, true);
                mod.Host.Step();
                SteamStandIn.TakeSent();

                string absent = Sha(Wav(99)), stream = Guid.NewGuid().ToString("N");
                Deliver(PeerA, new NetworkMessage { Kind = "guitar", SessionToken = Guid.NewGuid().ToString("N"), Guitar = Play(7, absent, 1, null, stream) });
                for (int i = 1; i <= 10; i++)
                    Deliver(PeerA, new NetworkMessage { Kind = "guitar", SessionToken = token, Guitar = Play(7, absent, i, null, stream) });
                mod.Host.Step(20);
                Assert.Equal(8, Sent("guitar").Count(s => s.Peer == PeerB));
                Assert.True(mod.Logged("Guitare : un joueur utilise un morceau absent de ce PC. Son original conservé ; installez le même pack musical."));
                Assert.True(NativePlaying(theirs));
                Assert.Null(Music(theirs));
            }
        }
    }
}
