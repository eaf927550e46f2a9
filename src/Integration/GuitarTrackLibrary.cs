/*
 * Turns entries of a GuitarTrackCatalog into decoded AudioClips on demand. Request and Pin put an
 * id in a first-in-first-out waiting queue. Tick, called each frame, moves finished
 * UnityWebRequests into the clip cache, starts new decodes while fewer than two are in flight, and
 * then trims the cache. Ids that fail a check go into the failed set and are refused until Refresh
 * rescans the catalog. Pins are reference counts that keep a clip from eviction, and unpinned
 * clips beyond three are destroyed in least-recently-used order, using a counter that GetClip and
 * each finished decode advance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace MimesisPowerUps.Integration
{
    // Decodes at most two bounded local files at a time and keeps a small,
    // pinnable cache of decoded clips.
    public sealed class GuitarTrackLibrary : IDisposable
    {
        private readonly GuitarTrackCatalog catalog;
        private readonly Action<string> log;
        /// <summary>
        /// Ids waiting for a decode slot in arrival order. The queued set mirrors this queue so
        /// Request can test membership without scanning it; Tick removes an id from both when it
        /// dequeues it.
        /// </summary>
        private readonly Queue<string> waiting = new Queue<string>();
        private readonly HashSet<string> queued = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Ids whose file check, request or decode failed. Request refuses them and Tick skips them
        /// until Refresh clears the set.
        /// </summary>
        private readonly HashSet<string> failed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// In-flight decodes keyed by track id, never more than MaximumRequests. Each request is
        /// disposed either when Tick takes it out or in Dispose.
        /// </summary>
        private readonly Dictionary<string, UnityWebRequest> requests =
            new Dictionary<string, UnityWebRequest>(StringComparer.Ordinal);
        private readonly Dictionary<string, AudioClip> clips =
            new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        /// <summary>
        /// Pin reference counts. Any id present here is skipped by EvictUnused, and an entry can
        /// exist before its clip has finished loading.
        /// </summary>
        private readonly Dictionary<string, int> pins =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Value of access at the last GetClip or completed load. A smaller stamp means older use;
        /// a missing stamp counts as 0.
        /// </summary>
        private readonly Dictionary<string, long> lastUse =
            new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Reused list of finished ids, so requests is not changed while it is being enumerated.
        /// </summary>
        private readonly List<string> scratch = new List<string>();
        private long access;
        private bool disposed;

        public const float MaximumDurationSeconds = 30f * 60f;
        private const int MaximumRequests = 2;
        private const int MaximumCachedClips = 3;
        private const long MaximumFileBytes = GuitarTrackCatalog.MaximumFileBytes;

        public GuitarTrackLibrary(string songsDirectory, Action<string> logger)
        {
            // A null logger becomes a no-op, so every log call below can skip a null check.
            log = logger ?? delegate { };
            catalog = new GuitarTrackCatalog(songsDirectory, log);
            log("Guitare : " + catalog.Tracks.Count + " morceau(x) local(aux) disponible(s).");
        }

        public string DirectoryPath { get { return catalog.DirectoryPath; } }
        public IList<GuitarTrack> Tracks { get { return catalog.Tracks; } }
        public GuitarTrack Find(string id) { return catalog.Find(id); }
        public string PickRandom(string previousId, System.Random random)
        { return disposed ? null : catalog.PickRandom(previousId, random); }
        public bool HasFailed(string id) { return id != null && failed.Contains(id); }

        /// <summary>
        /// Returns the cached clip and marks it as most recently used. A clip that has been
        /// destroyed compares equal to null under Unity's equality, so it reads as missing.
        /// </summary>
        public AudioClip GetClip(string id)
        {
            if (disposed || id == null || !clips.TryGetValue(id, out AudioClip clip) ||
                clip == null)
            {
                return null;
            }
            // For example, with access at 7, this lookup stamps the id with 8, which places it
            // last in line for eviction.
            lastUse[id] = ++access;
            return clip;
        }

        // Queues a track for decoding unless it is already cached, loading or queued.
        public bool Request(string id)
        {
            // False means the library is disposed, the id is not in the catalog, or the id has
            // failed before.
            if (disposed || catalog.Find(id) == null || failed.Contains(id))
            {
                return false;
            }
            // True without queueing again, so repeated requests for the same id never add
            // duplicate entries.
            if (GetClip(id) != null || requests.ContainsKey(id) || queued.Contains(id))
            {
                return true;
            }
            waiting.Enqueue(id);
            queued.Add(id);
            return true;
        }

        /// <summary>
        /// Goes through Request first, so a pin is only counted for a known track that has not
        /// failed. Two Pin calls need two Unpin calls.
        /// </summary>
        public bool Pin(string id)
        {
            if (!Request(id))
            {
                return false;
            }
            // TryGetValue leaves count at 0 for a new id, so the first pin stores 1.
            pins.TryGetValue(id, out int count);
            pins[id] = count + 1;
            return true;
        }

        public void Unpin(string id)
        {
            if (id == null || !pins.TryGetValue(id, out int count))
            {
                return;
            }
            // A count of 2 becomes 1. A count of 1 removes the entry, and the EvictUnused call
            // below may then destroy the clip at once if the cache is over its limit.
            if (count <= 1)
            {
                pins.Remove(id);
            }
            else
            {
                pins[id] = count - 1;
            }
            EvictUnused();
        }

        /// <summary>
        /// Rescans the catalog and clears past failures so those tracks can be requested again.
        /// Cached clips and in-flight requests are left as they are.
        /// </summary>
        public void Refresh()
        {
            if (disposed) return;
            catalog.Refresh();
            failed.Clear();
        }

        // Call once per frame, on the Unity thread.
        public void Tick()
        {
            if (disposed)
            {
                return;
            }

            // Finished ids are collected first because removing entries from requests inside this
            // foreach would invalidate its enumerator.
            scratch.Clear();
            foreach (KeyValuePair<string, UnityWebRequest> active in requests)
            {
                if (active.Value.isDone)
                {
                    scratch.Add(active.Key);
                }
            }

            foreach (string id in scratch)
            {
                UnityWebRequest request = requests[id];
                requests.Remove(id);
                AudioClip clip = null;
                try
                {
                    // A non-success result is turned into an exception, so request errors and
                    // decode errors share the catch below: destroy any clip, mark the id failed
                    // and log it.
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        throw new InvalidDataException(request.error ?? "décodage refusé");
                    }
                    clip = DownloadHandlerAudioClip.GetContent(request);
                    // Rejects clips that failed to load, are empty, or are longer than 1800
                    // seconds. For example, a 1801-second track is rejected.
                    if (clip == null || clip.loadState == AudioDataLoadState.Failed ||
                        clip.length <= 0f || clip.length > MaximumDurationSeconds)
                    {
                        throw new InvalidDataException("format non décodable ou durée hors limite (30 minutes)");
                    }
                    // The track left the catalog during decoding, for example after a Refresh. The
                    // clip is discarded without marking a failure, and the finally block still
                    // disposes the request.
                    if (catalog.Find(id) == null)
                    {
                        UnityEngine.Object.Destroy(clip);
                        clip = null;
                        continue;
                    }
                    clip.name = "MimesisPowerUps.Guitar." + id;
                    clips[id] = clip;
                    lastUse[id] = ++access;
                    // Clearing the local means the clip the cache now owns can never be destroyed
                    // by the catch block.
                    clip = null;
                    continue;
                }
                catch (Exception ex)
                {
                    if (clip != null)
                    {
                        UnityEngine.Object.Destroy(clip);
                    }
                    Fail(id, ex.Message);
                    continue;
                }
                finally
                {
                    // Runs on every path, including each continue, so each harvested request is
                    // disposed exactly once.
                    request.Dispose();
                }
            }

            // Fills the free slots. Ids whose state changed while they waited (removed from the
            // catalog, failed, or already cached) are dropped without a request.
            while (requests.Count < MaximumRequests && waiting.Count > 0)
            {
                string id = waiting.Dequeue();
                queued.Remove(id);
                GuitarTrack track = catalog.Find(id);
                if (track == null || failed.Contains(id) || clips.ContainsKey(id))
                {
                    continue;
                }
                UnityWebRequest request = null;
                try
                {
                    // A file whose size differs from the catalog's recorded ByteLength is treated
                    // as changed since the scan and fails until Refresh clears the failure.
                    FileInfo info = new FileInfo(track.FullPath);
                    if (!info.Exists || info.Length != track.ByteLength || info.Length > MaximumFileBytes)
                    {
                        throw new IOException("fichier supprimé ou modifié ; recharge la bibliothèque");
                    }
                    // The codec type is passed explicitly rather than inferred
                    // from the file URI.
                    AudioType type = track.Extension == ".wav"
                        ? AudioType.WAV
                        : track.Extension == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
                    // Extensions other than .wav and .ogg are decoded as MPEG.
                    request = UnityWebRequestMultimedia.GetAudioClip(
                        GuitarTrackCatalog.FileUri(track.FullPath), type);
                    // Timeout in seconds. A request that times out finishes with a non-success
                    // result, so the next Tick marks the id failed.
                    request.timeout = 30;
                    DownloadHandlerAudioClip handler = request.downloadHandler as DownloadHandlerAudioClip;
                    if (handler != null)
                    {
                        // Keeps the decoded data compressed in memory and loads the whole file
                        // rather than streaming it.
                        handler.compressed = true;
                        handler.streamAudio = false;
                    }
                    // The request is added only after SendWebRequest returns. If anything before
                    // this point throws, the catch disposes the request and it is never tracked.
                    request.SendWebRequest();
                    requests.Add(id, request);
                }
                catch (Exception ex)
                {
                    if (request != null) request.Dispose();
                    Fail(id, ex.Message);
                }
            }
            // Trims after new clips have arrived in this frame.
            EvictUnused();
        }

        /// <summary>
        /// Records the failure and logs the track's display name, or a generic phrase when the id
        /// is no longer in the catalog.
        /// </summary>
        private void Fail(string id, string reason)
        {
            failed.Add(id);
            GuitarTrack track = catalog.Find(id);
            log("Guitare : impossible de lire " + (track == null ? "ce morceau" : track.DisplayName) +
                " (" + reason + "). Le son original reste disponible.");
        }

        /// <summary>
        /// While more than three clips are cached, destroys the unpinned clip with the smallest
        /// stamp. For example, with A=5, B=7 (pinned), C=9 and D=12, A goes. If every clip is
        /// pinned, the loop stops and the cache stays over the limit.
        /// </summary>
        private void EvictUnused()
        {
            while (clips.Count > MaximumCachedClips)
            {
                string victim = null;
                long oldest = long.MaxValue;
                foreach (string id in clips.Keys)
                {
                    if (pins.ContainsKey(id)) continue;
                    if (!lastUse.TryGetValue(id, out long stamp)) stamp = 0;
                    if (stamp < oldest)
                    {
                        oldest = stamp;
                        victim = id;
                    }
                }
                if (victim == null) break;
                AudioClip clip = clips[victim];
                clips.Remove(victim);
                lastUse.Remove(victim);
                if (clip != null) UnityEngine.Object.Destroy(clip);
            }
        }

        /// <summary>
        /// Can be called more than once. It aborts and disposes in-flight requests and destroys
        /// every cached clip. The failed set is kept. Afterwards GetClip, Request, Pin and
        /// PickRandom return null or false, and Tick and Refresh do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (UnityWebRequest request in requests.Values)
            {
                request.Abort();
                request.Dispose();
            }
            requests.Clear();
            waiting.Clear();
            queued.Clear();
            foreach (AudioClip clip in clips.Values)
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
            }
            clips.Clear();
            pins.Clear();
            lastUse.Clear();
        }
    }
}
