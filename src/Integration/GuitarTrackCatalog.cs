/*
 * Builds a list of audio tracks from the top level of one folder, naming each by the SHA-256 hash
 * of its contents. Refresh rebuilds the list and the ID lookup together; Find looks tracks up by
 * ID, and PickRandom chooses one at random while avoiding a given previous ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Properties can be set only inside this assembly; Refresh fills them in.
    /// </summary>
    public sealed class GuitarTrack
    {
        public string Id { get; internal set; }
        public string DisplayName { get; internal set; }
        public string FullPath { get; internal set; }
        public long ByteLength { get; internal set; }
        public string Extension { get; internal set; }
    }

    public sealed class GuitarTrackCatalog
    {
        public const int MaximumTracks = 128;
        public const long MaximumFileBytes = 128L * 1024L * 1024L;

        private readonly string directory;
        private readonly Action<string> log;
        private readonly List<GuitarTrack> tracks = new List<GuitarTrack>();
        private readonly Dictionary<string, GuitarTrack> byId = new Dictionary<string, GuitarTrack>(StringComparer.Ordinal);
        /// <summary>
        /// Read-only view over tracks, so callers see each Refresh's result but cannot change the
        /// list.
        /// </summary>
        private readonly ReadOnlyCollection<GuitarTrack> publicTracks;

        public GuitarTrackCatalog(string songsDirectory, Action<string> logger)
        {
            // Throws on a null or empty path; the path is made absolute and the folder is scanned
            // at once.
            if (string.IsNullOrEmpty(songsDirectory)) throw new ArgumentException("songsDirectory");
            directory = Path.GetFullPath(songsDirectory);
            log = logger ?? delegate { };
            publicTracks = tracks.AsReadOnly();
            Refresh();
        }

        public string DirectoryPath { get { return directory; } }
        public IList<GuitarTrack> Tracks { get { return publicTracks; } }
        public GuitarTrack Find(string id)
        {
            GuitarTrack track; return id != null && byId.TryGetValue(id, out track) ? track : null;
        }

        public void Refresh()
        {
            // Both collections are cleared first, so a failure leaves the catalog empty or partly
            // filled, never holding the old list.
            tracks.Clear(); byId.Clear();
            try
            {
                Directory.CreateDirectory(directory);
                string[] paths = Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly);
                // Sorted case-insensitively so track order, and with it the indexes PickRandom
                // uses, does not depend on the file system's listing order.
                Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
                foreach (string path in paths)
                {
                    // Only accepted tracks count toward the limit, since it is checked before the
                    // extension filter.
                    if (tracks.Count >= MaximumTracks) { log("Guitare : limite de 128 morceaux atteinte."); break; }
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    if (extension != ".mp3" && extension != ".wav" && extension != ".ogg") continue;
                    try
                    {
                        FileInfo info = new FileInfo(path);
                        // Reparse points are skipped, as are empty files and files over 128 MiB.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        if (info.Length == 0 || info.Length > MaximumFileBytes)
                        {
                            log("Guitare : fichier vide ou supérieur à 128 Mo ignoré : " + info.Name);
                            continue;
                        }
                        string id;
                        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (SHA256 sha = SHA256.Create())
                            id = Hex(sha.ComputeHash(stream));
                        // Files with identical contents share an ID, so only the first in sorted
                        // order is kept.
                        if (byId.ContainsKey(id)) continue;
                        GuitarTrack track = new GuitarTrack
                        {
                            Id = id,
                            FullPath = info.FullName,
                            DisplayName = Path.GetFileNameWithoutExtension(info.Name),
                            ByteLength = info.Length,
                            Extension = extension
                        };
                        tracks.Add(track);
                        byId.Add(id, track);
                    }
                    catch (Exception e)
                    {
                        log("Guitare : morceau inaccessible ignoré : " + Path.GetFileName(path) + " (" + e.GetType().Name + ").");
                    }
                }
            }
            catch (Exception e)
            {
                log("Guitare : bibliothèque locale indisponible (" + e.GetType().Name + "). Le son original reste disponible.");
            }
        }

        /// <summary>
        /// With four tracks and previousId at index 1, it draws from 0–2 and shifts 1 and 2 up by
        /// one, giving 0, 2 or 3 with equal chance. A single track is returned even if it was the
        /// previous one; an unknown previousId draws from all tracks.
        /// </summary>
        public string PickRandom(string previousId, Random random)
        {
            if (random == null) throw new ArgumentNullException("random");
            if (tracks.Count == 0) return null;
            if (tracks.Count == 1) return tracks[0].Id;
            int previous = -1;
            for (int i = 0; i < tracks.Count; i++)
                if (tracks[i].Id == previousId) { previous = i; break; }
            int value = random.Next(tracks.Count - (previous >= 0 ? 1 : 0));
            if (previous >= 0 && value >= previous) value++;
            return tracks[value].Id;
        }

        public static string FileUri(string path) { return new Uri(Path.GetFullPath(path)).AbsoluteUri; }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 hash gives 64 characters.
        /// </summary>
        private static string Hex(byte[] hash)
        {
            StringBuilder text = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }
}
