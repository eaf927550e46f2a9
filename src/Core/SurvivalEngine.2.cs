/*
 * Runs one hunters-versus-survivors round as a phase machine keyed by a token. PrepareTeams picks
 * hunters and one shotgun holder without touching engine state. BeginPrepared validates those
 * roles and moves Inactive to Loading. WorldReady, EquipmentReady and Observe then advance the
 * round through PreparingHunters and Playing to Finished, and Returning and Reset close it out.
 * Token-gated calls with a stale token or the wrong phase do nothing. Revision rises on phase,
 * status and member changes, and the seeded Random drives both shuffling and the shotgun choice.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core
{
    /// <summary>
    /// Phases follow declaration order during a round. Only Inactive makes Active false, so
    /// Finished and Returning still count as active.
    /// </summary>
    public enum SurvivalPhase { Inactive, Loading, PreparingHunters, Playing, Finished, Returning }
    /// <summary>
    /// Cancelled ends a round with no winner: an explicit cancel, a solo test ending, or hunters
    /// and survivors both gone at once.
    /// </summary>
    public enum SurvivalWinner { None, Survivors, Hunters, Cancelled }

    public interface IRandomSource { int Next(int exclusiveUpperBound); }

    public sealed class SurvivalEngine
    {
        /// <summary>
        /// Round length on the caller's now clock; 900 seconds is the 15 minutes named in the
        /// Playing status.
        /// </summary>
        public const int DurationSeconds = 900;
        /// <summary>
        /// Current round's members by Id with ordinal comparison, filled only by BeginPrepared and
        /// emptied by Reset.
        /// </summary>
        private readonly Dictionary<string, SurvivalMember> members = new Dictionary<string, SurvivalMember>(StringComparer.Ordinal);
        private readonly Random random;
        /// <summary>
        /// Absolute time on the now clock at which a non-test Playing round ends; 0 until
        /// EquipmentReady.
        /// </summary>
        private double deadline;
        /// <summary>
        /// Largest now accepted since BeginPrepared, so a clock stepping backwards cannot lengthen
        /// the round.
        /// </summary>
        private double lastNow;

        public SurvivalEngine(int seed)
        {
            // The same seed and the same sequence of calls reproduce the same shuffles and shotgun
            // picks.
            random = new Random(seed);
            Token = String.Empty;
            Status = String.Empty;
        }

        public SurvivalPhase Phase { get; private set; }
        public SurvivalWinner Winner { get; private set; }
        public bool TestMode { get; private set; }
        public bool Active { get { return Phase != SurvivalPhase.Inactive; } }
        public string Token { get; private set; }
        public string Status { get; private set; }
        public int DungeonId { get; private set; }
        public int MapId { get; private set; }
        /// <summary>
        /// Bumped on phase, status and member changes and never reset, so it keeps rising across
        /// rounds.
        /// </summary>
        public long Revision { get; private set; }

        /// <summary>
        /// Maps player count to hunters: 2–6 give 1, 7–10 give 2, 11–18 give 3. For example, 8
        /// players give 2. Counts outside 2–18 throw.
        /// </summary>
        public static int HunterCount(int players)
        {
            if (players < 2 || players > 18) throw new ArgumentOutOfRangeException("players");
            return players <= 6 ? 1 : (players <= 10 ? 2 : 3);
        }

        /// <summary>
        /// Builds a new list on each read, passing every member through Copy.
        /// </summary>
        public List<SurvivalMember> Members
        {
            get
            {
                List<SurvivalMember> result = new List<SurvivalMember>();
                foreach (SurvivalMember member in members.Values) result.Add(member.Copy());
                return result;
            }
        }

        /// <summary>
        /// Returns null for a null or unknown id.
        /// </summary>
        public SurvivalMember Find(string id)
        {
            SurvivalMember member;
            return id != null && members.TryGetValue(id, out member) ? member.Copy() : null;
        }

        /// <summary>
        /// Works on fresh members built by ValidateRoster, so neither the engine nor the caller's
        /// roster changes. The result carries the IsHunter and HasShotgun flags that BeginPrepared
        /// checks.
        /// </summary>
        public List<SurvivalMember> PrepareTeams(IList<SurvivalMember> roster, bool randomRoles, IList<string> chosenHunters, bool testMode)
        {
            Dictionary<string, SurvivalMember> copy = ValidateRoster(roster);
            // Test mode fixes one hunter and skips HunterCount, which would reject a single
            // player.
            int hunters = testMode ? 1 : HunterCount(copy.Count);
            if (testMode && copy.Count != 1) throw new ArgumentException("Le test solo exige un seul joueur.");
            List<string> ids = new List<string>(copy.Keys);
            HashSet<string> selected = new HashSet<string>(StringComparer.Ordinal);
            if (testMode)
            {
                selected.Add(ids[0]);
            }
            else if (randomRoles)
            {
                // The shuffled copy's first hunters ids take the role; for example, 12 players put
                // the first 3 in.
                Shuffle(ids);
                for (int i = 0; i < hunters; i++) selected.Add(ids[i]);
            }
            else
            {
                // Manual picks must name exactly the required number of distinct roster ids. A
                // duplicate fails because selected.Add returns false.
                if (chosenHunters == null || chosenHunters.Count != hunters) throw new ArgumentException("Nombre de chasseurs incorrect.");
                foreach (string id in chosenHunters)
                {
                    if (id == null || !copy.ContainsKey(id) || !selected.Add(id)) throw new ArgumentException("Équipes invalides.");
                }
            }
            List<string> hunterIds = new List<string>(selected);
            // The shotgun goes to one hunter chosen by the seeded Random. selected is never empty
            // here, since every branch adds at least one id.
            string shotgunId = hunterIds[random.Next(hunterIds.Count)];
            List<SurvivalMember> result = new List<SurvivalMember>();
            foreach (SurvivalMember member in copy.Values)
            {
                member.IsHunter = selected.Contains(member.Id);
                member.HasShotgun = member.Id == shotgunId;
                result.Add(member);
            }
            return result;
        }

        /// <summary>
        /// Refused while any round is active, including Finished and Returning, so Reset must run
        /// first. All checks finish before members are replaced, so a throw leaves the engine as it
        /// was.
        /// </summary>
        public void BeginPrepared(int dungeon, int map, IList<SurvivalMember> teams, bool testMode, string token, double now)
        {
            if (Active) throw new InvalidOperationException("Une manche est déjà en cours.");
            // Token must be 1–64 characters, and now must be finite because it seeds lastNow.
            if (dungeon <= 0 || map <= 0 || String.IsNullOrEmpty(token) || token.Length > 64 || !Finite(now)) throw new ArgumentException("Configuration invalide.");
            Dictionary<string, SurvivalMember> copy = ValidateRoster(teams);
            int hunters = testMode ? 1 : HunterCount(copy.Count);
            if (testMode && copy.Count != 1) throw new ArgumentException("Le test solo exige un seul joueur.");
            int huntersSeen = 0, shotgun = 0;
            // ValidateRoster kept only Id and Name, so the role flags are copied over from teams
            // here.
            foreach (SurvivalMember member in teams)
            {
                SurvivalMember existing = copy[member.Id]; existing.IsHunter = member.IsHunter; existing.HasShotgun = member.HasShotgun;
                if (existing.IsHunter) huntersSeen++;
                if (existing.HasShotgun) { if (!existing.IsHunter) throw new ArgumentException("Le fusil doit appartenir à un chasseur."); shotgun++; }
            }
            // For example, 11 players need exactly 3 hunter flags and one shotgun held by one of
            // them.
            if (huntersSeen != hunters || shotgun != 1) throw new ArgumentException("Une équipe doit avoir ses chasseurs et un seul fusil à pompe.");
            members.Clear();
            foreach (KeyValuePair<string, SurvivalMember> item in copy) members.Add(item.Key, item.Value);
            // deadline stays 0 until EquipmentReady starts the clock.
            TestMode = testMode; Token = token; DungeonId = dungeon; MapId = map; lastNow = now; deadline = 0.0;
            Phase = SurvivalPhase.Loading; Winner = SurvivalWinner.None; Status = "Départ vers le bâtiment…"; ++Revision;
        }

        /// <summary>
        /// Moves Loading to PreparingHunters. A stale token or any other phase returns false and
        /// changes nothing.
        /// </summary>
        public bool WorldReady(string token)
        {
            if (token != Token || Phase != SurvivalPhase.Loading) return false;
            Phase = SurvivalPhase.PreparingHunters;
            Status = "Préparation des équipes et des équipements…";
            ++Revision;
            return true;
        }

        /// <summary>
        /// Starts play with lastNow only moving forward. With lastNow 100 and now 90, deadline
        /// becomes 100 + 900 = 1000. Test rounds get no deadline.
        /// </summary>
        public bool EquipmentReady(string token, double now)
        {
            if (token != Token || Phase != SurvivalPhase.PreparingHunters || !Finite(now)) return false;
            lastNow = Math.Max(lastNow, now);
            deadline = TestMode ? 0.0 : lastNow + DurationSeconds;
            Phase = SurvivalPhase.Playing;
            Status = TestMode ? "Test solo libre. F10 ou ² pour revenir au train." : "Survivez 15 minutes aux chasseurs.";
            ++Revision;
            return true;
        }

        /// <summary>
        /// Ignored unless the token matches and the phase is Loading, PreparingHunters or Playing.
        /// Null lists count as empty, so a null connected list marks every member disconnected.
        /// </summary>
        public void Observe(string token, IEnumerable<string> connected, IEnumerable<string> living, double now)
        {
            if (token != Token || !Active || Phase == SurvivalPhase.Finished || Phase == SurvivalPhase.Returning || !Finite(now)) return;
            HashSet<string> online = new HashSet<string>(connected ?? new string[0], StringComparer.Ordinal);
            HashSet<string> alive = new HashSet<string>(living ?? new string[0], StringComparer.Ordinal);
            int hunter = 0, survivor = 0;
            foreach (SurvivalMember member in members.Values)
            {
                // Leaving is permanent: a dropped member is also marked dead, and nothing in this
                // class reconnects them.
                if (member.Connected && !online.Contains(member.Id)) { member.Connected = false; member.Alive = false; ++Revision; }
                // Absence from living kills only during Playing, so members are not eliminated
                // this way during the loading and equipping phases.
                if (Phase == SurvivalPhase.Playing && member.Alive && !alive.Contains(member.Id)) { member.Alive = false; ++Revision; }
                if (member.Connected && member.Alive) { if (member.IsHunter) hunter++; else survivor++; }
            }
            // A solo test has only the hunter, so it ends only when that player is gone and
            // ignores the timer.
            if (TestMode)
            {
                if (hunter == 0) Finish(SurvivalWinner.Cancelled, "Le test est terminé : le chasseur est mort ou déconnecté.");
                return;
            }
            // Hunters are checked first, so losing both sides at once ends as Cancelled. These
            // endings apply before Playing too.
            if (hunter == 0) { Finish(survivor > 0 ? SurvivalWinner.Survivors : SurvivalWinner.Cancelled, "Tous les chasseurs ont été éliminés ou ont quitté la manche."); return; }
            if (survivor == 0) { Finish(SurvivalWinner.Hunters, "Les chasseurs ont éliminé tous les survivants."); return; }
            if (Phase == SurvivalPhase.Playing)
            {
                // For example, with deadline 1000, now 999 keeps playing and now 1000 gives the
                // survivors the win.
                lastNow = Math.Max(lastNow, now);
                if (lastNow >= deadline) Finish(SurvivalWinner.Survivors, "Les survivants ont tenu 15 minutes !");
            }
        }

        /// <summary>
        /// Read-only countdown: 0 for test, Finished or Returning, and the full 900 before Playing.
        /// It rounds up from the larger of now and lastNow, so deadline 1000 and now 999.2 give 1.
        /// The result is clamped to 0–900.
        /// </summary>
        public int SecondsRemaining(double now)
        {
            if (TestMode || Phase == SurvivalPhase.Finished || Phase == SurvivalPhase.Returning) return 0;
            if (Phase != SurvivalPhase.Playing) return DurationSeconds;
            if (!Finite(now)) now = lastNow;
            return Math.Max(0, Math.Min(DurationSeconds, (int)Math.Ceiling(deadline - Math.Max(now, lastNow))));
        }

        /// <summary>
        /// Lists connected, living members on the same side as id, self included. A null or unknown
        /// id gives an empty list.
        /// </summary>
        public List<SurvivalMember> VisibleTeam(string id)
        {
            List<SurvivalMember> team = new List<SurvivalMember>();
            SurvivalMember self;
            if (id == null || !members.TryGetValue(id, out self)) return team;
            foreach (SurvivalMember member in members.Values)
            {
                if (member.IsHunter == self.IsHunter && member.Connected && member.Alive) team.Add(member.Copy());
            }
            return team;
        }

        /// <summary>
        /// Active covers Finished and Returning, so a cancel then rewrites the winner to Cancelled
        /// and the phase to Finished.
        /// </summary>
        public void Cancel(string reason)
        {
            if (Active) Finish(SurvivalWinner.Cancelled, reason ?? "Manche annulée.");
        }

        /// <summary>
        /// Has no guard of its own; callers decide when a round may end.
        /// </summary>
        private void Finish(SurvivalWinner winner, string status)
        {
            Winner = winner; Status = status; Phase = SurvivalPhase.Finished; ++Revision;
        }

        /// <summary>
        /// Checks no token and moves any active phase, Loading included, to Returning.
        /// </summary>
        public void Returning()
        {
            if (Active) { Phase = SurvivalPhase.Returning; ++Revision; }
        }

        /// <summary>
        /// Leaves DungeonId, MapId, deadline and lastNow as they were, since BeginPrepared sets
        /// them again. Revision still rises.
        /// </summary>
        public void Reset()
        {
            members.Clear(); Token = String.Empty; Status = String.Empty;
            Phase = SurvivalPhase.Inactive; Winner = SurvivalWinner.None; TestMode = false; ++Revision;
        }

        /// <summary>
        /// Rejects a null roster, null members, ids that are empty or over 32 characters, and
        /// ordinal duplicates. Each entry is rebuilt with only Id and Name, a null name becoming
        /// "Joueur", so other input fields are dropped.
        /// </summary>
        private static Dictionary<string, SurvivalMember> ValidateRoster(IList<SurvivalMember> roster)
        {
            if (roster == null) throw new ArgumentNullException("roster");
            Dictionary<string, SurvivalMember> result = new Dictionary<string, SurvivalMember>(StringComparer.Ordinal);
            foreach (SurvivalMember member in roster)
            {
                if (member == null || String.IsNullOrEmpty(member.Id) || member.Id.Length > 32 || result.ContainsKey(member.Id)) throw new ArgumentException("Liste des joueurs invalide.");
                result.Add(member.Id, new SurvivalMember { Id = member.Id, Name = member.Name ?? "Joueur" });
            }
            return result;
        }

        private void Shuffle<T>(IList<T> values)
        {
            // Fisher–Yates: each slot i, from last down to 1, swaps with a random j in 0..i drawn
            // from the seeded Random.
            for (int i = values.Count - 1; i > 0; --i) { int j = random.Next(i + 1); T value = values[i]; values[i] = values[j]; values[j] = value; }
        }

        /// <summary>
        /// True unless the value is NaN or an infinity.
        /// </summary>
        private static bool Finite(double v) { return !Double.IsNaN(v) && !Double.IsInfinity(v); }
    }
}
