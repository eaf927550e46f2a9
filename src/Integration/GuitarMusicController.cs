/*
 * Replaces the sound of one kind of scrap-motion instrument with randomly chosen local audio
 * files, and keeps other players' copies in step over the network. Harmony hooks on
 * StartScrapMotion and StopLoopingSfx lead into Start and Stop. The local owner picks a track and
 * announces it through the send delegate. Other players get it through Receive, which buffers
 * messages per owner and item. Update must be called regularly: it retries playback, re-announces,
 * ends dead playbacks and prunes stale buffers, while stream IDs and sequence numbers decide which
 * messages are newer or already used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Mimic;
using Mimic.Actors;
using Newtonsoft.Json;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    public sealed class GuitarMusicController : IDisposable
    {
        /// <summary>
        /// Set by the constructor and cleared by Dispose only while it still points at this
        /// controller; the static Harmony callbacks reach the controller only through it.
        /// </summary>
        public static GuitarMusicController Instance { get; private set; }

        private readonly GuitarTrackLibrary library;
        private readonly GuitarMusicSettings settings;
        private readonly Action<string> log;
        private readonly Func<GuitarMusicMessage, bool> send;
        private readonly System.Random random = new System.Random(Guid.NewGuid().GetHashCode());
        /// <summary>
        /// Identifies this controller's messages; receivers compare sequence numbers only between
        /// messages of the same stream, so a message from a different stream always counts as new.
        /// </summary>
        private readonly string streamId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// One entry per instrument currently taken over, local or remote; only Stop removes
        /// entries.
        /// </summary>
        private readonly Dictionary<ScrapMotionScrap, Playback> active = new Dictionary<ScrapMotionScrap, Playback>();
        /// <summary>
        /// Latest message per "owner:item" key, kept so a remote instrument that starts after its
        /// announcement arrived can still use it within 12 seconds.
        /// </summary>
        private readonly Dictionary<string, Inbox> inbox = new Dictionary<string, Inbox>(StringComparer.Ordinal);
        /// <summary>
        /// Per key, the newest stream and sequence already applied or ended, so re-sent
        /// announcements are not selected a second time.
        /// </summary>
        private readonly Dictionary<string, Consumed> consumed = new Dictionary<string, Consumed>(StringComparer.Ordinal);
        /// <summary>
        /// Last track picked per owner steam ID, passed to PickRandom so the same track is not
        /// picked twice in a row.
        /// </summary>
        private readonly Dictionary<ulong, string> previousTracks = new Dictionary<ulong, string>();
        private readonly HashSet<string> notices = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Snapshot buffer shared by Receive, Update and Dispose, needed because Stop removes
        /// entries from active, which cannot change while it is being enumerated.
        /// </summary>
        private readonly List<Playback> scratch = new List<Playback>();
        private long sequence;
        /// <summary>
        /// True only while TryPlay calls StopLoopingSfx itself, so the Stopped prefix ignores that
        /// call instead of ending the playback that was just started.
        /// </summary>
        private bool stoppingOriginal;
        private bool disposed;
        private float nextCleanup;

        /// <summary>
        /// Creates a GuitarMusic folder under dataRoot holding settings.json and a Songs folder; a
        /// null logger becomes a no-op and a null sender a no-op that reports false.
        /// </summary>
        public GuitarMusicController(string dataRoot, Action<string> logger, Func<GuitarMusicMessage, bool> sender)
        {
            log = logger ?? delegate { };
            send = sender ?? delegate { return false; };
            string root = Path.Combine(dataRoot, "GuitarMusic");
            Directory.CreateDirectory(root);
            settings = ReadSettings(Path.Combine(root, "settings.json"));
            library = new GuitarTrackLibrary(Path.Combine(root, "Songs"), log);
            if (settings.Enabled)
                for (int i = 0; i < Math.Min(3, library.Tracks.Count); i++) library.Request(library.Tracks[i].Id);
            Instance = this;
        }

        public void Install(Harmony harmony)
        {
            // StartScrapMotion gets a postfix, so Start runs after the game's own start;
            // StopLoopingSfx gets a prefix that returns nothing, so Stop runs first and the
            // original method still runs afterwards.
            harmony.Patch(
                AccessTools.Method(typeof(ScrapMotionScrap), "StartScrapMotion"),
                postfix: new HarmonyMethod(typeof(GuitarMusicController), "Started"));
            harmony.Patch(
                AccessTools.Method(typeof(ScrapMotionScrap), "StopLoopingSfx"),
                prefix: new HarmonyMethod(typeof(GuitarMusicController), "Stopped"));
            log("Guitare Suno : remplacement ciblé de la guitare, choix aléatoire à chaque utilisation. F8 : recharger les morceaux.");
        }

        /// <summary>
        /// Harmony passes the patched object as __instance and the original method's second
        /// argument as __1, used here as the loop flag. Exceptions are caught so the game's call is
        /// not disturbed, and the warning is logged once.
        /// </summary>
        private static void Started(ScrapMotionScrap __instance, bool __1)
        {
            if (Instance == null) return;
            try { Instance.Start(__instance, __1); }
            catch (Exception e)
            {
                Instance.Warn("start", "Guitare : son original conservé (" + e.GetType().Name + ").");
            }
        }

        private static void Stopped(ScrapMotionScrap __instance)
        {
            if (Instance == null || Instance.stoppingOriginal) return;
            try { Instance.Stop(__instance, true); }
            catch (Exception e)
            {
                Instance.Warn("stop", "Guitare : arrêt personnalisé incomplet (" + e.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Only looping starts of an item with ItemMasterID 5120, a positive ItemID and an owner
        /// with a nonzero steamID are taken over; anything else keeps the original sound.
        /// </summary>
        private void Start(ScrapMotionScrap instrument, bool isLoop)
        {
            if (disposed || !settings.Enabled || !isLoop || instrument == null || library.Tracks.Count == 0) return;
            InventoryItem item = GameAdapter.Read(instrument, "item") as InventoryItem;
            ProtoActor owner = GameAdapter.Read(instrument, "owner") as ProtoActor;
            if (item == null || item.ItemMasterID != 5120 || item.ItemID <= 0
                || owner == null || owner.steamID == 0) return;

            // Ends any earlier playback on the same instrument first, announcing its stop, so each
            // instrument has at most one Playback.
            Stop(instrument, true);
            Playback playing = new Playback
            {
                Instrument = instrument,
                Owner = owner.steamID,
                Item = item.ItemID,
                Local = owner.AmIAvatar(),
                Profile = GuitarAudioProfile.Capture(instrument),
                NextProfileCapture = Time.unscaledTime + 0.25f
            };
            active[instrument] = playing;

            if (playing.Local)
            {
                string previous;
                previousTracks.TryGetValue(playing.Owner, out previous);
                // A null result leaves the playback registered but with nothing selected or
                // pinned, so the original sound keeps playing.
                string track = library.PickRandom(previous, random);
                if (track == null) return;
                previousTracks[playing.Owner] = track;
                GuitarMusicMessage message = new GuitarMusicMessage
                {
                    EventId = Guid.NewGuid().ToString("N"),
                    StreamId = streamId,
                    ItemId = playing.Item,
                    TrackId = track,
                    Playing = true,
                    Sequence = NextSequence()
                };
                Select(playing, message);
                Announce(playing);
            }
            else
            {
                // A remote player's instrument uses a buffered announcement only if it is a play
                // message, at most 12 seconds old and not yet consumed for this key; otherwise
                // Receive can still select it later.
                string key = Key(playing.Owner, playing.Item);
                Inbox pending;
                if (inbox.TryGetValue(key, out pending) && pending.Message.Playing
                    && Time.unscaledTime - pending.ReceivedAt <= 12f
                    && IsFresh(key, pending.Message)) Select(playing, pending.Message);
            }
            TryPlay(playing);
        }

        /// <summary>
        /// Messages older than the buffered one from the same stream are dropped, and once 256 keys
        /// are buffered, messages for new keys are dropped too.
        /// </summary>
        public void Receive(ulong owner, GuitarMusicMessage message)
        {
            if (disposed || !settings.Enabled || owner == 0 || !GuitarMusicMessage.IsValid(message)) return;
            string key = Key(owner, message.ItemId);
            Inbox existing;
            if (inbox.TryGetValue(key, out existing) && existing.Message.StreamId == message.StreamId
                && existing.Message.Sequence > message.Sequence) return;
            if (inbox.Count >= 256 && !inbox.ContainsKey(key)) return;
            inbox[key] = new Inbox { Message = message.Copy(), ReceivedAt = Time.unscaledTime };

            // Matching remote playbacks are collected first because Stop below removes entries
            // from active.
            scratch.Clear();
            foreach (Playback playing in active.Values)
                if (!playing.Local && playing.Owner == owner && playing.Item == message.ItemId) scratch.Add(playing);
            foreach (Playback playing in scratch)
            {
                // A stop message ends only the playback whose selection has the same event and
                // stream ID, but is remembered either way, so the earlier play message for this
                // key is no longer fresh.
                if (!message.Playing)
                {
                    if (playing.Selection != null && playing.Selection.EventId == message.EventId
                        && playing.Selection.StreamId == message.StreamId) Stop(playing.Instrument, false);
                    Remember(key, message);
                }
                else if (playing.Selection == null && IsFresh(key, message))
                {
                    Select(playing, message);
                    TryPlay(playing);
                }
            }
        }

        /// <summary>
        /// The selection is kept even when the track is missing here, so later announcements are
        /// not selected again; Pinned then stays null and TryPlay leaves the original sound. Pinned
        /// is set only when the library's Pin returns true.
        /// </summary>
        private void Select(Playback playing, GuitarMusicMessage message)
        {
            playing.Selection = message.Copy();
            if (library.Find(message.TrackId) == null)
            {
                // The warning key includes the track ID, so each missing track is reported once.
                Warn("missing:" + message.TrackId,
                    "Guitare : un joueur utilise un morceau absent de ce PC. Son original conservé ; installez le même pack musical.");
                return;
            }
            if (library.Pin(message.TrackId)) playing.Pinned = message.TrackId;
        }

        public void Update()
        {
            if (disposed || !settings.Enabled) return;
            library.Tick();
            if (GameAdapter.UiKeyDown(KeyCode.F8))
            {
                library.Refresh();
                log("Guitare : bibliothèque rechargée, " + library.Tracks.Count + " morceau(x).");
            }

            scratch.Clear();
            scratch.AddRange(active.Values);
            foreach (Playback playing in scratch)
            {
                ScrapMotionScrap instrument = playing.Instrument;
                // A disabled or destroyed instrument ends its playback, with a stop announcement
                // if it was local.
                if (instrument == null || !instrument.isActiveAndEnabled || !instrument.gameObject.activeInHierarchy)
                    { Stop(instrument, true); continue; }
                // Once playback has started, losing the created AudioSource also ends it; before
                // that, a null Source only means TryPlay has not yet succeeded.
                if (playing.HasStarted && (playing.Source == null || !playing.Source.isActiveAndEnabled
                    || !playing.Source.gameObject.activeInHierarchy)) { Stop(instrument, true); continue; }
                // The local owner re-sends its selection every 3 seconds, so receivers that missed
                // an announcement get it again.
                if (playing.Local && playing.Selection != null && Time.unscaledTime >= playing.AnnounceAt)
                    Announce(playing);
                TryPlay(playing);
                // The third argument rises linearly from 0 to 1 over 0.18 seconds after playback
                // starts; 0.09 s in it is 0.5, and later it stays at 1.
                if (playing.Source != null && playing.Profile != null)
                    playing.Profile.Update(playing.Source, settings.VolumeMultiplier,
                        Mathf.Clamp01((Time.unscaledTime - playing.FadeStarted) / 0.18f));
            }

            // Every 10 seconds, inbox entries older than 30 seconds are dropped along with their
            // consumed records, and consumed is emptied entirely once it holds more than 512 keys.
            if (Time.unscaledTime >= nextCleanup)
            {
                nextCleanup = Time.unscaledTime + 10f;
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, Inbox> pair in inbox)
                    if (Time.unscaledTime - pair.Value.ReceivedAt > 30f) stale.Add(pair.Key);
                foreach (string key in stale) { inbox.Remove(key); consumed.Remove(key); }
                if (consumed.Count > 512) consumed.Clear();
            }
        }

        /// <summary>
        /// Does nothing once a source exists, when no track is pinned or when the instrument is
        /// gone; Start, Receive and Update call it again until the profile and clip are both
        /// available.
        /// </summary>
        private void TryPlay(Playback playing)
        {
            if (playing.Source != null || playing.Pinned == null || playing.Instrument == null) return;
            if (playing.Profile == null && Time.unscaledTime >= playing.NextProfileCapture)
            {
                playing.NextProfileCapture = Time.unscaledTime + 0.25f;
                try { playing.Profile = GuitarAudioProfile.Capture(playing.Instrument); }
                catch (Exception e)
                {
                    Warn("profile", "Guitare : profil audio en attente (" + e.GetType().Name + ").");
                }
            }
            if (playing.Profile == null) return;
            // A null clip returns without changes, so the next call tries again.
            AudioClip clip = library.GetClip(playing.Pinned);
            if (clip == null) return;

            AudioSource source = null;
            try
            {
                source = playing.Profile.CreateSource(playing.Instrument.transform, clip, settings.VolumeMultiplier);
                if (source == null) return;
                playing.Profile.Update(source, settings.VolumeMultiplier, 0f);
                // The custom source starts before the original loop is stopped; stoppingOriginal
                // wraps StopLoopingSfx and is reset in finally, so the Stopped prefix skips this
                // call even if it throws.
                source.Play();
                stoppingOriginal = true;
                try { playing.Instrument.StopLoopingSfx(); }
                finally { stoppingOriginal = false; }
                // Source and HasStarted are set only after the original loop was stopped without
                // error; the fade ramp starts from this moment.
                playing.Source = source;
                playing.HasStarted = true;
                playing.FadeStarted = Time.unscaledTime;
                GuitarTrack track = library.Find(playing.Pinned);
                if (playing.Local) log("Guitare : " + (track == null ? "morceau personnalisé" : track.DisplayName));
            }
            catch (Exception e)
            {
                // On any failure the new source is destroyed and the track unpinned; clearing
                // Pinned makes TryPlay return early from now on for this playback.
                if (source != null) UnityEngine.Object.Destroy(source.gameObject);
                playing.Source = null;
                if (playing.Pinned != null) { library.Unpin(playing.Pinned); playing.Pinned = null; }
                Warn("play", "Guitare : lecture personnalisée indisponible (" + e.GetType().Name + ").");
            }
        }

        private void Stop(ScrapMotionScrap instrument, bool announce)
        {
            // The object cast bypasses Unity's overloaded null check, so an instrument Unity
            // reports as destroyed still finds and removes its entry; only a true null reference
            // returns here.
            if ((object)instrument == null) return;
            Playback playing;
            if (!active.TryGetValue(instrument, out playing)) return;
            active.Remove(instrument);

            if (playing.Selection != null)
            {
                // A local owner sends a copy of its selection marked as stopped with a new
                // sequence number; a failed send is logged once and the stop is still remembered.
                // Otherwise the selection itself is remembered, so a buffered copy of it is not
                // picked up again.
                if (playing.Local && announce)
                {
                    GuitarMusicMessage stop = playing.Selection.Copy();
                    stop.Playing = false;
                    stop.Sequence = NextSequence();
                    try { send(stop); }
                    catch (Exception e)
                    {
                        Warn("send-stop", "Guitare : annonce d'arrêt indisponible (" + e.GetType().Name + ").");
                    }
                    Remember(Key(playing.Owner, playing.Item), stop);
                }
                else Remember(Key(playing.Owner, playing.Item), playing.Selection);
            }

            // The created source is stopped and its object destroyed, then the pinned track is
            // released in the library.
            if (playing.Source != null)
            {
                playing.Source.Stop();
                playing.Source.clip = null;
                UnityEngine.Object.Destroy(playing.Source.gameObject);
            }
            if (playing.Pinned != null) library.Unpin(playing.Pinned);
        }

        private void Announce(Playback playing)
        {
            // Schedules the next re-announcement 3 seconds later; the result of send is ignored.
            playing.AnnounceAt = Time.unscaledTime + 3f;
            send(playing.Selection.Copy());
        }
        /// <summary>
        /// Counts 1, 2, 3 and so on up to MaxSequence, then wraps back to 1; sequence starts at 0,
        /// so the first value is 1.
        /// </summary>
        private long NextSequence() { return sequence = sequence < GuitarMusicMessage.MaxSequence ? sequence + 1 : 1; }
        /// <summary>
        /// With stream S consumed at sequence 5, messages S/5 and S/4 are stale, while S/6 or any
        /// message from another stream is fresh.
        /// </summary>
        private bool IsFresh(string key, GuitarMusicMessage message)
        {
            Consumed previous;
            return !consumed.TryGetValue(key, out previous)
                || previous.Stream != message.StreamId || previous.Sequence < message.Sequence;
        }
        /// <summary>
        /// Only moves forward: the record is replaced when there is none, the stream differs or the
        /// sequence is higher.
        /// </summary>
        private void Remember(string key, GuitarMusicMessage message)
        {
            Consumed previous;
            if (!consumed.TryGetValue(key, out previous) || previous.Stream != message.StreamId
                || previous.Sequence < message.Sequence)
                consumed[key] = new Consumed { Stream = message.StreamId, Sequence = message.Sequence };
        }
        /// <summary>
        /// Owner 42 and item 7 give "42:7", formatted the same under any culture.
        /// </summary>
        private static string Key(ulong owner, long item) { return owner.ToString(CultureInfo.InvariantCulture) + ":" + item.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Each key is logged at most once for the life of this controller.
        /// </summary>
        private void Warn(string key, string message) { if (notices.Add(key)) log(message); }

        /// <summary>
        /// A missing file is created with the defaults as indented JSON; JSON that reads as null
        /// keeps the defaults, and any exception logs a line and keeps them too.
        /// </summary>
        private GuitarMusicSettings ReadSettings(string path)
        {
            GuitarMusicSettings value = new GuitarMusicSettings();
            try
            {
                if (File.Exists(path)) value = JsonConvert.DeserializeObject<GuitarMusicSettings>(File.ReadAllText(path)) ?? value;
                else File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
            }
            catch (Exception e) { log("Réglages de guitare : valeurs par défaut (" + e.GetType().Name + ")."); }
            // A NaN or infinite volume becomes 1; anything else is clamped to 0–2, so 3.5 becomes
            // 2 and -1 becomes 0.
            value.VolumeMultiplier = float.IsNaN(value.VolumeMultiplier) || float.IsInfinity(value.VolumeMultiplier)
                ? 1f : Mathf.Clamp(value.VolumeMultiplier, 0f, 2f);
            return value;
        }

        /// <summary>
        /// Repeat calls do nothing. Stops every playback without announcing, disposes the library,
        /// empties the buffers and clears Instance only if it still refers to this controller.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            scratch.Clear(); scratch.AddRange(active.Values);
            foreach (Playback playing in scratch) Stop(playing.Instrument, false);
            library.Dispose();
            inbox.Clear(); consumed.Clear(); previousTracks.Clear();
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// State of one taken-over instrument: Selection is the message it follows, Pinned the
        /// track ID it holds in the library, Source the AudioSource created for it.
        /// </summary>
        private sealed class Playback
        {
            public ScrapMotionScrap Instrument;
            public ulong Owner;
            public long Item;
            public bool Local;
            public GuitarAudioProfile Profile;
            public float NextProfileCapture;
            public AudioSource Source;
            public bool HasStarted;
            public GuitarMusicMessage Selection;
            public string Pinned;
            public float FadeStarted;
            public float AnnounceAt;
        }
        private sealed class Inbox { public GuitarMusicMessage Message; public float ReceivedAt; }
        private sealed class Consumed { public string Stream; public long Sequence; }
    }
}
