/*
 * Copies audio files shipped beside the mod assembly into the player's persistent song folder, but
 * only for names that are not already there. Each file is checked for size and reparse-point
 * status, copied to a uniquely named temporary file in the destination folder, then hashed with
 * SHA-256 and compared against the expected hash at the same index. Only a matching copy is
 * renamed into place. A failure on one song is logged and skipped without stopping the others, and
 * any leftover staged file is deleted in the finally block.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace MimesisPowerUps.Integration
{
    public static class BundledGuitarSongs
    {
        /// <summary>
        /// Names and Hashes are parallel arrays: Hashes[i] is the expected uppercase hex SHA-256 of
        /// Names[i], so both must be edited together and kept the same length.
        /// </summary>
        private static readonly string[] Names =
        {
            "Primary Key Guitar.mp3",
            "Le bout du tunnel Guitar.mp3"
        };
        private static readonly string[] Hashes =
        {
            "46B3E395C50C7747D2D9FD322651D78FD09A4ED5AA08CBF04C67919D7ADD9C59",
            "603384832324A309345E37BFE99EF822712ED946F2BBBB20071C7AC42458828C"
        };
        /// <summary>
        /// This is 16 × 1024 × 1024 bytes (16 MiB); larger or empty sources are rejected before
        /// anything is copied.
        /// </summary>
        private const long MaximumBytes = 16777216L;

        /// <summary>
        /// Installe les morceaux transportés par le mod qui manquent au joueur.
        /// Les fichiers personnels existants restent prioritaires et ne sont jamais écrasés.
        /// Un import incomplet n'est jamais conservé : il est vérifié dans un fichier temporaire.
        /// </summary>
        public static int Install(string assemblyDirectory, string persistentDataRoot, Action<string> logger)
        {
            int imported = 0;
            try
            {
                // Blank paths return 0 silently, without logging.
                if (string.IsNullOrWhiteSpace(assemblyDirectory)
                    || string.IsNullOrWhiteSpace(persistentDataRoot)) return 0;
                var source = Path.Combine(Path.GetFullPath(assemblyDirectory), "GuitarMusic", "Songs");
                if (!Directory.Exists(source)) return 0;
                var root = Path.GetFullPath(persistentDataRoot);
                var songs = Path.Combine(root, "GuitarMusic", "Songs");
                for (int i = 0; i < Names.Length; i++)
                {
                    string staged = null;
                    try
                    {
                        var destination = Path.Combine(songs, Names[i]);
                        // An existing destination always wins, so a player's own file with the
                        // same name is never overwritten.
                        if (File.Exists(destination)) continue;
                        var input = Path.Combine(source, Names[i]);
                        if (!File.Exists(input)) continue;
                        var info = new FileInfo(input);
                        // Reparse points such as symbolic links and junctions are refused so that
                        // only a real regular file is copied.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0
                            || info.Length <= 0L || info.Length > MaximumBytes)
                            throw new InvalidDataException("Ressource audio invalide.");

                        Directory.CreateDirectory(songs);
                        // Staging in the destination folder makes the final File.Move a rename
                        // within one directory; the leading dot and random GUID keep it from
                        // clashing with real song names.
                        staged = Path.Combine(songs, ".bundled-song-" + Guid.NewGuid().ToString("N") + ".tmp");
                        File.Copy(input, staged, false);
                        using (var stream = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var sha = SHA256.Create())
                        {
                            // BitConverter yields "AB-CD-…" in uppercase, so removing the dashes
                            // gives the same 64-character format as the Hashes entries and allows
                            // an ordinal comparison.
                            string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                            if (!string.Equals(hash, Hashes[i], StringComparison.Ordinal))
                                throw new InvalidDataException("Empreinte audio incorrecte.");
                        }
                        // File.Move fails if the destination appeared in the meantime; the staged
                        // copy is then removed in finally.
                        File.Move(staged, destination);
                        // Clearing staged stops the finally block from deleting the file that was
                        // just moved.
                        staged = null;
                        imported++;
                    }
                    catch (Exception ex)
                    {
                        Log(logger, "Guitare : import du morceau fourni ignoré : " + Names[i]
                            + " (" + ex.GetType().Name + ").");
                    }
                    finally
                    {
                        if (staged != null) { try { File.Delete(staged); } catch { } }
                    }
                }
                if (imported > 0) Log(logger, "Guitare : " + imported + " morceau(x) fourni(s) installé(s).");
            }
            catch (Exception ex)
            {
                Log(logger, "Guitare : ressources fournies indisponibles (" + ex.GetType().Name + ").");
            }
            // Returns the number of newly installed songs, which is 0 when all songs are already
            // present or the source folder is missing.
            return imported;
        }

        private static void Log(Action<string> logger, string text)
        {
            if (logger == null) return;
            // Exceptions thrown by the logger are swallowed so that logging can never abort the
            // install.
            try { logger(text); } catch { }
        }
    }
}
