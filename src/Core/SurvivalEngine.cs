/*
 * Runs a timed round between hunters and players counted as objects, and turns walkable level
 * triangles into per-floor occupancy grids. SurvivalEngine is driven in order: PrepareTeams
 * assigns hunters, BeginPrepared stores a validated roster and enters Loading, then WorldReady and
 * EquipmentReady advance to Playing under the same token. Observe ends the round from connection
 * and life reports or the 15-minute deadline, and Returning and Reset wind it down. Every state
 * change bumps Revision, and callers only receive copies of members. SurvivalMapRaster groups flat
 * triangles into height levels, builds a bounds tree per level, and fills each grid through
 * repeated budgeted Step calls until Complete.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core {
    /// <summary>
    /// Phases advance through Inactive, Loading, PreparingHunters, Playing, then Finished and
    /// Returning; only Reset leads back to Inactive.
    /// </summary>
    public enum SurvivalPhase { Inactive, Loading, PreparingHunters, Playing, Finished, Returning }
    /// <summary>
    /// Cancelled also covers a round in which hunters and objects run out at the same moment, not
    /// only explicit Cancel calls.
    /// </summary>
    public enum SurvivalWinner { None, Survivors, Hunters, Cancelled }
    public sealed class SurvivalEngine {
        /// <summary>
        /// Round length of 900 seconds; EquipmentReady adds it to the clock value to set the
        /// deadline.
        /// </summary>
        public const int DurationSeconds = 15 * 60;
        /// <summary>
        /// Seeded once, so the same seed replays the same role shuffles in PrepareTeams.
        /// </summary>
        private readonly Random random;
        /// <summary>
        /// Stored members keyed by Id under ordinal comparison; only copies leave through Members,
        /// Find and VisibleTeam.
        /// </summary>
        private readonly Dictionary<string, SurvivalMember> members = new Dictionary<string, SurvivalMember>(StringComparer.Ordinal);
        /// <summary>
        /// Clock value at which Playing ends; it is zero before EquipmentReady and stays zero in
        /// test mode.
        /// </summary>
        private double deadline;
        /// <summary>
        /// Highest clock value seen so far, so a late or smaller now never moves the deadline
        /// earlier or the countdown backward.
        /// </summary>
        private double lastNow;
        /// <summary>
        /// Token starts empty and BeginPrepared demands a non-empty one, so no token-checked call
        /// can match before a round begins.
        /// </summary>
        public SurvivalEngine(int seed) { random = new Random(seed); Token = ""; Status = ""; }
        public bool Active { get { return Phase != SurvivalPhase.Inactive; } }
        public SurvivalPhase Phase { get; private set; }
        public SurvivalWinner Winner { get; private set; }
        public bool TestMode { get; private set; }
        public string Token { get; private set; }
        public string Status { get; private set; }
        public int DungeonId { get; private set; }
        public int MapId { get; private set; }
        /// <summary>
        /// Increases on each state change, Reset included, and is never cleared, so callers can
        /// compare it to detect updates across rounds.
        /// </summary>
        public long Revision { get; private set; }
        /// <summary>
        /// Allowed range is 2 to 18 players: 2–6 get one hunter, 7–10 two, 11–18 three; for example
        /// 8 players gives 2.
        /// </summary>
        public static int HunterCount(int players) {
            if (players < 2 || players > 18) throw new ArgumentOutOfRangeException("players");
            return players > 10 ? 3 : (players > 6 ? 2 : 1);
        }
        /// <summary>
        /// Builds a fresh list of copies on each call, so editing the result never changes the
        /// stored roster.
        /// </summary>
        public List<SurvivalMember> Members { get { var list = new List<SurvivalMember>(); foreach (var m in members.Values) list.Add(m.Copy()); return list; } }
        /// <summary>
        /// A null or unknown id gives null rather than throwing.
        /// </summary>
        public SurvivalMember Find(string id) { SurvivalMember member; return id != null && members.TryGetValue(id, out member) ? member.Copy() : null; }
        /// <summary>
        /// Returns new members with roles assigned and leaves engine state untouched apart from the
        /// shuffle's random draws; the caller passes the result to BeginPrepared.
        /// </summary>
        public List<SurvivalMember> PrepareTeams(IList<SurvivalMember> roster, bool randomRoles, IList<string> chosenHunters, bool testMode) {
            var copy = ValidateRoster(roster);
            // Evaluated before the test-mode check, so outside test mode a roster size outside 2
            // to 18 throws ArgumentOutOfRangeException first; test mode skips HunterCount and
            // needs no hunter.
            int hunters = testMode ? 0 : HunterCount(copy.Count);
            if (testMode && copy.Count != 1) throw new ArgumentException("Le test solo exige un seul joueur.");
            var ids = new List<string>(copy.Keys); var chosen = new HashSet<string>(StringComparer.Ordinal);
            if (!testMode) {
                // After the shuffle, the first ids in the shuffled list become hunters, e.g. the
                // first two of 8 players.
                if (randomRoles) { Shuffle(ids); for (int i = 0; i < hunters; i++) chosen.Add(ids[i]); }
                else {
                    // A manual choice must name exactly the required number of distinct roster
                    // ids; a null, unknown or repeated id fails, the last through chosen.Add
                    // returning false.
                    if (chosenHunters == null || chosenHunters.Count != hunters) throw new ArgumentException("Nombre de chasseurs incorrect.");
                    foreach (var id in chosenHunters) if (id == null || !copy.ContainsKey(id) || !chosen.Add(id)) throw new ArgumentException("Équipes invalides.");
                }
            }
            var result = new List<SurvivalMember>();
            // Every hunter gets a shotgun and no object does, which is the pairing BeginPrepared
            // later insists on.
            foreach (var member in copy.Values) { member.IsHunter = chosen.Contains(member.Id); member.HasShotgun = member.IsHunter; result.Add(member); }
            return result;
        }
        /// <summary>
        /// Finished and Returning still count as Active, so Reset is required between rounds; the
        /// token must be 1 to 64 characters, and all checks run before members.Clear, so a rejected
        /// call leaves the stored roster in place.
        /// </summary>
        public void BeginPrepared(int dungeon, int map, IList<SurvivalMember> teams, bool testMode, string token, double now) {
            if (Active) throw new InvalidOperationException("Une manche est déjà en cours.");
            if (dungeon <= 0 || map <= 0 || string.IsNullOrEmpty(token) || token.Length > 64 || !Finite(now)) throw new ArgumentException("Configuration invalide.");
            // The roster is rebuilt from scratch, so Connected and Alive come from SurvivalMember
            // defaults rather than from the caller's objects.
            var copy = ValidateRoster(teams); int expected = testMode ? 0 : HunterCount(copy.Count);
            if (testMode && copy.Count != 1) throw new ArgumentException("Le test solo exige un seul joueur.");
            int hunterCount = 0, shotgunCount = 0;
            // Iterates the caller's list to copy only the role flags onto the validated copies;
            // ValidateRoster already proved the ids unique, so copy[member.Id] always resolves.
            foreach (var member in teams) {
                var existing = copy[member.Id]; existing.IsHunter = member.IsHunter; existing.HasShotgun = member.HasShotgun;
                if (existing.IsHunter) hunterCount++;
                if (existing.HasShotgun) { if (!existing.IsHunter) throw new ArgumentException("Le fusil doit appartenir à un chasseur."); shotgunCount++; }
            }
            // Both counts must equal the expected hunter count, which together with the check
            // above means one shotgun per hunter; test mode expects zero of each.
            if (hunterCount != expected || shotgunCount != expected) throw new ArgumentException("Chaque chasseur doit avoir son fusil à pompe ; les objets n'ont pas d'arme.");
            members.Clear(); foreach (var item in copy) members.Add(item.Key, item.Value);
            // The deadline is cleared here and set only by EquipmentReady; lastNow restarts from
            // this call's now.
            TestMode = testMode; Token = token; DungeonId = dungeon; MapId = map; lastNow = now; deadline = 0; Phase = SurvivalPhase.Loading; Winner = SurvivalWinner.None;
            Status = "Départ vers le bâtiment…"; Revision++;
        }
        /// <summary>
        /// Moves Loading to PreparingHunters only for the current token; a stale token or a
        /// repeated call returns false and changes nothing.
        /// </summary>
        public bool WorldReady(string token) {
            if (token != Token || Phase != SurvivalPhase.Loading) return false;
            Phase = SurvivalPhase.PreparingHunters; Status = "Préparation des équipes et des équipements…"; Revision++; return true;
        }
        public bool EquipmentReady(string token, double now) {
            if (token != Token || Phase != SurvivalPhase.PreparingHunters || !Finite(now)) return false;
            // Example: lastNow 100 and a late now of 90 still give a deadline of 100 + 900 = 1000;
            // test mode keeps the deadline at zero because it has no timer.
            lastNow = Math.Max(lastNow, now); deadline = TestMode ? 0 : lastNow + DurationSeconds; Phase = SurvivalPhase.Playing;
            Status = TestMode ? "Test solo en objet. R : changer d'objet ; TAB : carte ; F10 : retour au train." : "Cachez-vous parmi les objets pendant 15 minutes."; Revision++;
            return true;
        }
        /// <summary>
        /// Applies one report of who is connected and alive, then decides whether the round ends;
        /// stale tokens, finished or returning rounds and non-finite times are ignored.
        /// </summary>
        public void Observe(string token, IEnumerable<string> connected, IEnumerable<string> living, double now) {
            if (token != Token || !Active || Phase == SurvivalPhase.Finished || Phase == SurvivalPhase.Returning || !Finite(now)) return;
            // A null list counts as empty, so a null connected list disconnects every member.
            var present = new HashSet<string>(connected ?? new string[0], StringComparer.Ordinal); var alive = new HashSet<string>(living ?? new string[0], StringComparer.Ordinal);
            int hunters = 0, objects = 0;
            foreach (var member in members.Values) {
                // Disconnection is permanent within a round: the member is also marked dead, and
                // nothing here sets Connected back.
                if (member.Connected && !present.Contains(member.Id)) { member.Connected = false; member.Alive = false; Revision++; }
                // Absence from the living list kills a member only during Playing; in Loading and
                // PreparingHunters only disconnection matters.
                if (Phase == SurvivalPhase.Playing && member.Alive && !alive.Contains(member.Id)) { member.Alive = false; Revision++; }
                if (member.Connected && member.Alive) { if (member.IsHunter) hunters++; else objects++; }
            }
            // Test mode ends only when its single member is gone; it never reaches the hunter,
            // object or timer checks.
            if (TestMode) { if (hunters + objects == 0) Finish(SurvivalWinner.Cancelled, "Le test est terminé : le joueur est mort ou déconnecté."); return; }
            // These checks also run during Loading and PreparingHunters; because the hunter check
            // comes first, losing both sides at once yields Cancelled rather than a Hunters win.
            if (hunters == 0) { Finish(objects > 0 ? SurvivalWinner.Survivors : SurvivalWinner.Cancelled, "Tous les chasseurs ont été éliminés ou ont quitté la manche."); return; }
            if (objects == 0) { Finish(SurvivalWinner.Hunters, "Les chasseurs ont trouvé tous les joueurs déguisés."); return; }
            // The timer is checked only during Playing; with a deadline of 1000, a report at now
            // 1000 ends the round for the survivors.
            if (Phase == SurvivalPhase.Playing) { lastNow = Math.Max(lastNow, now); if (lastNow >= deadline) Finish(SurvivalWinner.Survivors, "Les objets ont tenu 15 minutes !"); }
        }
        /// <summary>
        /// Before Playing it reports the full 900 seconds; afterwards it rounds up, so deadline
        /// 1000 and now 100.2 give ceil(899.8) = 900, clamped to 0..900. It reads lastNow but never
        /// updates it.
        /// </summary>
        public int SecondsRemaining(double now) { if (TestMode || Phase == SurvivalPhase.Finished || Phase == SurvivalPhase.Returning) return 0; if (Phase != SurvivalPhase.Playing) return DurationSeconds; if (!Finite(now)) now = lastNow; return Math.Max(0, Math.Min(DurationSeconds, (int)Math.Ceiling(deadline - Math.Max(now, lastNow)))); }
        /// <summary>
        /// Returns copies of the connected, living members on the caller's side, the caller
        /// included while alive; an unknown id gives an empty list.
        /// </summary>
        public List<SurvivalMember> VisibleTeam(string id) {
            var result = new List<SurvivalMember>(); SurvivalMember self;
            if (id == null || !members.TryGetValue(id, out self)) return result;
            foreach (var member in members.Values) if (member.IsHunter == self.IsHunter && member.Connected && member.Alive) result.Add(member.Copy());
            return result;
        }
        /// <summary>
        /// Works in any active phase, including Finished and Returning, where it overwrites Winner
        /// with Cancelled and sets Phase back to Finished.
        /// </summary>
        public void Cancel(string reason) { if (Active) Finish(SurvivalWinner.Cancelled, reason ?? "Manche annulée."); }
        /// <summary>
        /// Does no token or phase checks itself; the callers above decide when a round ends.
        /// </summary>
        private void Finish(SurvivalWinner winner, string status) { Winner = winner; Status = status; Phase = SurvivalPhase.Finished; Revision++; }
        /// <summary>
        /// Allowed from any active phase, Loading included; Observe ignores the round afterwards.
        /// </summary>
        public void Returning() { if (Active) { Phase = SurvivalPhase.Returning; Revision++; } }
        /// <summary>
        /// Leaves DungeonId and MapId as they were; Revision still increments so watchers see the
        /// reset.
        /// </summary>
        public void Reset() { members.Clear(); Token = ""; Status = ""; Phase = SurvivalPhase.Inactive; Winner = SurvivalWinner.None; TestMode = false; Revision++; }
        /// <summary>
        /// Builds fresh members that carry only Id and Name, rejecting null entries, empty or
        /// over-32-character ids and ordinal duplicates; a missing name becomes "Joueur".
        /// </summary>
        private static Dictionary<string, SurvivalMember> ValidateRoster(IList<SurvivalMember> roster) {
            if (roster == null) throw new ArgumentNullException("roster");
            var result = new Dictionary<string, SurvivalMember>(StringComparer.Ordinal);
            foreach (var item in roster) { if (item == null || string.IsNullOrEmpty(item.Id) || item.Id.Length > 32 || result.ContainsKey(item.Id)) throw new ArgumentException("Liste des joueurs invalide."); result.Add(item.Id, new SurvivalMember { Id = item.Id, Name = item.Name ?? "Joueur" }); }
            return result;
        }
        /// <summary>
        /// Fisher–Yates shuffle in place: each position i swaps with a random index from 0 to i.
        /// </summary>
        private void Shuffle<T>(IList<T> values) { for (int i = values.Count - 1; i > 0; i--) { int j = random.Next(i + 1); T value = values[i]; values[i] = values[j]; values[j] = value; } }
        /// <summary>
        /// Rejects NaN and both infinities so clock values stay comparable.
        /// </summary>
        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    }
    /// <summary>
    /// Three world-space vertices; x and z form the map plane and y is height.
    /// </summary>
    public sealed class SurvivalMapTriangle {
        public float Ax; public float Ay; public float Az;
        public float Bx; public float By; public float Bz;
        public float Cx; public float Cy; public float Cz;
        /// <summary>
        /// Mean vertex height, used to sort and group triangles into floors.
        /// </summary>
        public float CenterY { get { return (Ay + By + Cy) / 3f; } }
        /// <summary>
        /// Area of the projection onto the x–z plane, half the absolute cross product: A(0,0),
        /// B(2,0), C(0,2) in x,z give |2·2 − 0·0|·0.5 = 2. Vertical faces project to zero.
        /// </summary>
        public float Area { get { return Math.Abs((Bx - Ax) * (Cz - Az) - (Bz - Az) * (Cx - Ax)) * .5f; } }
    }

    /// <summary>
    /// One output level: its height and its cells as Base64 of a bitset, one bit per cell in
    /// row-major order, lowest bit first in each byte.
    /// </summary>
    public sealed class SurvivalMapFloorRaster {
        public float Y;
        public string Cells = "";
    }

    /// <summary>
    /// Rasterizes walkable triangles into at most eight per-floor grids of up to 128 cells per
    /// side, filling them in budgeted slices through Step.
    /// </summary>
    public sealed class SurvivalMapRaster {
        public const int MaximumDimension = 128, MaximumFloors = 8;
        /// <summary>
        /// Accumulates one height group; Y is the area-weighted mean height, so larger triangles
        /// pull it more.
        /// </summary>
        private sealed class Level {
            public double WeightedY, Area;
            public float Y { get { return (float)(WeightedY / Area); } }
        }
        /// <summary>
        /// Orders triangles by the sum of their three vertex coordinates on one axis, which gives
        /// the same order as their centroids; X picks x over z.
        /// </summary>
        private sealed class CenterComparer : IComparer<SurvivalMapTriangle> {
            public bool X;
            public int Compare(SurvivalMapTriangle a, SurvivalMapTriangle b) {
                float left = X ? a.Ax + a.Bx + a.Cx : a.Az + a.Bz + a.Cz;
                return left.CompareTo(X ? b.Ax + b.Bx + b.Cx : b.Az + b.Bz + b.Cz);
            }
        }

        /// <summary>
        /// Exact coordinate equality in vertex order, so the same triangle listed with rotated
        /// vertices is not treated as a duplicate.
        /// </summary>
        private sealed class TriangleComparer : IEqualityComparer<SurvivalMapTriangle> {
            public bool Equals(SurvivalMapTriangle a, SurvivalMapTriangle b) {
                return a.Ax == b.Ax && a.Ay == b.Ay && a.Az == b.Az &&
                    a.Bx == b.Bx && a.By == b.By && a.Bz == b.Bz &&
                    a.Cx == b.Cx && a.Cy == b.Cy && a.Cz == b.Cz;
            }
            public int GetHashCode(SurvivalMapTriangle t) {
                unchecked {
                    int h = t.Ax.GetHashCode(); h = h * 31 + t.Ay.GetHashCode(); h = h * 31 + t.Az.GetHashCode();
                    h = h * 31 + t.Bx.GetHashCode(); h = h * 31 + t.By.GetHashCode(); h = h * 31 + t.Bz.GetHashCode();
                    h = h * 31 + t.Cx.GetHashCode(); h = h * 31 + t.Cy.GetHashCode(); h = h * 31 + t.Cz.GetHashCode();
                    return h;
                }
            }
        }

        /// <summary>
        /// A bounds-tree node covering Items from Start to Start + Count − 1, with its x–z box;
        /// Left and Right stay -1 on leaves.
        /// </summary>
        private sealed class Node {
            public float MinX, MaxX, MinZ, MaxZ;
            public int Start, Count, Left = -1, Right = -1;
        }
        /// <summary>
        /// Per-floor tree: BuildNode reorders Items so each node's triangles are contiguous, and
        /// the root is Nodes[0].
        /// </summary>
        private sealed class FloorIndex {
            public readonly List<SurvivalMapTriangle> Items = new List<SurvivalMapTriangle>();
            public readonly List<Node> Nodes = new List<Node>();
        }

        private readonly List<SurvivalMapTriangle> triangles;
        private readonly List<SurvivalMapFloorRaster> floors = new List<SurvivalMapFloorRaster>();
        /// <summary>
        /// Called with a world point on a triangle; a null predicate becomes one that accepts every
        /// point.
        /// </summary>
        private readonly Func<float, float, float, bool> indoor;
        /// <summary>
        /// One index per floor, kept aligned by position even when a floor has no triangles.
        /// </summary>
        private readonly List<FloorIndex> indexes = new List<FloorIndex>();
        /// <summary>
        /// Node indices still to visit for the current cell, so traversal can stop mid-cell and
        /// resume on the next Step.
        /// </summary>
        private readonly Stack<int> pending = new Stack<int>();
        /// <summary>
        /// Bitset for the floor being filled; each later floor gets a fresh array.
        /// </summary>
        private byte[] bits;
        /// <summary>
        /// Resume cursor: the floor and cell under test, the leaf being scanned (-1 if none) and
        /// the next item inside that leaf.
        /// </summary>
        private int floor, cell, leaf = -1, leafItem;
        private bool started;
        private float left, right, bottom, top;
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;
        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool Complete { get; private set; }
        /// <summary>
        /// Running total of node and triangle tests over all Step calls.
        /// </summary>
        public int CellTests { get; private set; }
        /// <summary>
        /// Read-only view whose contents change while Step runs; floors left empty are removed at
        /// the end.
        /// </summary>
        public IList<SurvivalMapFloorRaster> Floors { get { return floors.AsReadOnly(); } }

        /// <summary>
        /// Throws on empty input, when no valid triangle remains, or when the footprint is under
        /// 0.01 on either axis; floors and indexes are built here, and only grid filling waits for
        /// Step.
        /// </summary>
        public SurvivalMapRaster(List<SurvivalMapTriangle> source, Func<float, float, float, bool> isIndoor) {
            if (source == null || source.Count == 0) throw new ArgumentException("No walkable indoor geometry.");
            indoor = isIndoor ?? ((a, b, c) => true); triangles = new List<SurvivalMapTriangle>();
            var unique = new HashSet<SurvivalMapTriangle>(new TriangleComparer());
            bool first = true;
            foreach (var item in source) {
                // Invalid triangles and exact duplicates are skipped before they affect the
                // bounds.
                if (!Valid(item) || !unique.Add(item)) continue;
                triangles.Add(item); float minX = Math.Min(item.Ax, Math.Min(item.Bx, item.Cx)), maxX = Math.Max(item.Ax, Math.Max(item.Bx, item.Cx));
                float minZ = Math.Min(item.Az, Math.Min(item.Bz, item.Cz)), maxZ = Math.Max(item.Az, Math.Max(item.Bz, item.Cz));
                if (first) { MinX = minX; MaxX = maxX; MinZ = minZ; MaxZ = maxZ; first = false; }
                else { MinX = Math.Min(MinX, minX); MaxX = Math.Max(MaxX, maxX); MinZ = Math.Min(MinZ, minZ); MaxZ = Math.Max(MaxZ, maxZ); }
            }
            if (first || MaxX - MinX < .01f || MaxZ - MinZ < .01f) throw new ArgumentException("No planar indoor geometry.");
            // The longer axis gets 128 cells and the other scales to match: spans of 50 by 20 give
            // Width 128 and Height ceil(128·20/50) = 52, so cells stay close to square.
            float span = Math.Max(MaxX - MinX, MaxZ - MinZ);
            Width = Math.Max(1, Math.Min(MaximumDimension, (int)Math.Ceiling(MaximumDimension * (MaxX - MinX) / span)));
            Height = Math.Max(1, Math.Min(MaximumDimension, (int)Math.Ceiling(MaximumDimension * (MaxZ - MinZ) / span)));
            // BuildFloors must run before BuildIndexes, which needs the floor heights; the bitset
            // holds one bit per cell, so 128·52 cells need 832 bytes.
            BuildFloors(); BuildIndexes(); bits = new byte[(Width * Height + 7) / 8];
        }
        private void BuildIndexes() {
            for (int level = 0; level < floors.Count; level++) {
                var tree = new FloorIndex();
                // A steep triangle can land in more than one floor's index; see OnFloor.
                foreach (var item in triangles) if (OnFloor(item, level)) tree.Items.Add(item);
                if (tree.Items.Count > 0) BuildNode(tree, 0, tree.Items.Count); indexes.Add(tree);
            }
        }
        /// <summary>
        /// Returns the new node's index; nodes are appended parent first, so the first call's node
        /// sits at index 0.
        /// </summary>
        private static int BuildNode(FloorIndex tree, int start, int count) {
            var node = new Node { Start = start, Count = count, MinX = float.MaxValue, MinZ = float.MaxValue, MaxX = float.MinValue, MaxZ = float.MinValue };
            for (int i = start; i < start + count; i++) { var t = tree.Items[i]; node.MinX = Math.Min(node.MinX, Math.Min(t.Ax, Math.Min(t.Bx, t.Cx))); node.MaxX = Math.Max(node.MaxX, Math.Max(t.Ax, Math.Max(t.Bx, t.Cx))); node.MinZ = Math.Min(node.MinZ, Math.Min(t.Az, Math.Min(t.Bz, t.Cz))); node.MaxZ = Math.Max(node.MaxZ, Math.Max(t.Az, Math.Max(t.Bz, t.Cz))); }
            int index = tree.Nodes.Count; tree.Nodes.Add(node);
            // Ranges over 8 are sorted along the wider side of the box and split in half, e.g. 20
            // into 10 and 10 or 9 into 4 and 5; leaves hold at most 8.
            if (count > 8) { tree.Items.Sort(start, count, new CenterComparer { X = node.MaxX - node.MinX >= node.MaxZ - node.MinZ }); int half = count / 2; node.Left = BuildNode(tree, start, half); node.Right = BuildNode(tree, start + half, count - half); }
            return index;
        }

        /// <summary>
        /// Finds floor heights from triangles with at most 0.8 of vertical spread; if none qualify,
        /// every triangle is used.
        /// </summary>
        private void BuildFloors() {
            var usable = new List<SurvivalMapTriangle>();
            foreach (var item in triangles) {
                float lowY = Math.Min(item.Ay, Math.Min(item.By, item.Cy)), highY = Math.Max(item.Ay, Math.Max(item.By, item.Cy));
                if (highY - lowY <= .8f) usable.Add(item);
            }
            if (usable.Count == 0) usable.AddRange(triangles);
            usable.Sort(delegate(SurvivalMapTriangle a, SurvivalMapTriangle b) { return a.CenterY.CompareTo(b.CenterY); });
            var levels = new List<Level>(); double total = 0;
            foreach (var item in usable) {
                double area = item.Area; total += area; Level level = levels.Count == 0 ? null : levels[levels.Count - 1];
                // Sorted triangles start a new level when more than 1.25 from the current level's
                // weighted mean: with equal areas, centers 0, 0.5 and 2.0 give levels at 0.25 and
                // 2.0.
                if (level == null || Math.Abs(item.CenterY - level.Y) > 1.25f) { level = new Level(); levels.Add(level); }
                level.Area += area; level.WeightedY += item.CenterY * area;
            }
            // Remove only incidental collider/prop levels far too small for a
            // real player floor.
            levels.RemoveAll(delegate(Level item) { return item.Area < Math.Max(1.0, total * .001); });
            // If every level was dropped, a single fallback level sits at the first kept
            // triangle's height.
            if (levels.Count == 0) levels.Add(new Level { Area = 1, WeightedY = triangles[0].CenterY });
            if (levels.Count > MaximumFloors) throw new ArgumentException("Too many distinct walkable floors.");
            // levels were grouped in centroid order, not area-average order.
            levels.Sort(delegate(Level a, Level b) { return a.Y.CompareTo(b.Y); });
            foreach (var level in levels) floors.Add(new SurvivalMapFloorRaster { Y = level.Y });
        }

        // Returns the number of tests performed during this bounded slice.
        public int Step(int maximumCellTests) {
            // Progress lives in fields between calls, so each call continues where the last
            // stopped; each node visit and triangle test costs one unit, so the result never
            // exceeds the budget, and it is 0 once Complete.
            if (maximumCellTests < 1) throw new ArgumentOutOfRangeException("maximumCellTests");
            int tested = 0;
            while (!Complete && tested < maximumCellTests) {
                // A floor is done once every cell has been tested or when its index has no nodes,
                // which leaves an all-zero grid.
                if (cell >= Width * Height || indexes[floor].Nodes.Count == 0) {
                    floors[floor].Cells = Convert.ToBase64String(bits); floor++; cell = 0; started = false; leaf = -1; pending.Clear();
                    // Empty floors are removed only after the last floor is filled, because
                    // indexes must stay aligned with floors while filling runs.
                    if (floor >= floors.Count) {
                        // Floors that ended up without any cell are dropped.
                        floors.RemoveAll(delegate(SurvivalMapFloorRaster value) {
                            foreach (byte b in Convert.FromBase64String(value.Cells)) if (b != 0) return false;
                            return true;
                        });
                        Complete = true; break;
                    }
                    bits = new byte[(Width * Height + 7) / 8]; continue;
                }
                var level = indexes[floor];
                if (!started) {
                    // Row-major cell order: with Width 128, cell 300 is column 44, row 2.
                    int x = cell % Width, z = cell / Width;
                    // Bounds are fractions of the full extent: with MinX 0, MaxX 64 and Width 128,
                    // column 10 spans 5 to 5.5.
                    left = MinX + x * (MaxX - MinX) / Width; right = MinX + (x + 1) * (MaxX - MinX) / Width;
                    // Pushing the root once per cell starts a fresh depth-first walk.
                    bottom = MinZ + z * (MaxZ - MinZ) / Height; top = MinZ + (z + 1) * (MaxZ - MinZ) / Height; pending.Push(0); started = true;
                }
                // Resume an interior bounds tree without recursion or FIFO queues.
                if (leaf >= 0) {
                    // A leaf is scanned one triangle per iteration, so the budget can stop in the
                    // middle of a leaf.
                    var leafNode = level.Nodes[leaf];
                    if (leafItem >= leafNode.Start + leafNode.Count) { leaf = -1; continue; }
                    var item = level.Items[leafItem++]; ++tested; ++CellTests; float ix, iy, iz;
                    // A cell is marked when a triangle overlaps it and the indoor test accepts the
                    // overlap point; the first hit ends the cell, and cell 300 sets bit 4 of byte
                    // 37.
                    if (Overlap(item, left, right, bottom, top, out ix, out iy, out iz) && indoor(ix, iy, iz)) { bits[cell >> 3] |= (byte)(1 << (cell & 7)); AdvanceCell(); }
                    continue;
                }
                // An empty stack without a hit leaves the cell's bit clear.
                if (pending.Count == 0) { AdvanceCell(); continue; }
                int index = pending.Pop(); var node = level.Nodes[index]; ++tested; ++CellTests;
                // A box that misses the cell prunes its whole subtree; the visit still counts
                // against the budget.
                if (node.MaxX < left || node.MinX > right || node.MaxZ < bottom || node.MinZ > top) continue;
                // Right is pushed before Left so the left child is popped first.
                if (node.Left < 0) { leaf = index; leafItem = node.Start; } else { pending.Push(node.Right); pending.Push(node.Left); }
            }
            return tested;
        }
        private void AdvanceCell() { cell++; started = false; leaf = -1; pending.Clear(); }
        /// <summary>
        /// Flat triangles belong only to the floor nearest their mean height; steeper ones join
        /// every floor within 1.25 of their height range, e.g. a spread from 0 to 3 reaches floors
        /// at 0 and 3.5.
        /// </summary>
        private bool OnFloor(SurvivalMapTriangle item, int index) {
            float low = Math.Min(item.Ay, Math.Min(item.By, item.Cy)), high = Math.Max(item.Ay, Math.Max(item.By, item.Cy));
            if (high - low <= .8f) return NearestFloor(floors, item.CenterY) == index;
            return floors[index].Y >= low - 1.25f && floors[index].Y <= high + 1.25f;
        }
        /// <summary>
        /// Linear scan; ties keep the lower index, and a null or empty list or a NaN height yields
        /// 0.
        /// </summary>
        public static int NearestFloor(IList<SurvivalMapFloorRaster> values, float y) {
            int floorIndex = 0; float distance = float.MaxValue;
            if (values != null) for (int i = 0; i < values.Count; i++) { float probe = Math.Abs(values[i].Y - y); if (probe < distance) { distance = probe; floorIndex = i; } }
            return floorIndex;
        }
        /// <summary>
        /// Also rejects magnitudes of 1e7 or more.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 1e7f; }
        /// <summary>
        /// The area check uses the x–z projection, so vertical faces are rejected, and it keeps
        /// InTriangle's denominator, twice that area, away from zero.
        /// </summary>
        public static bool Valid(SurvivalMapTriangle item) { return item != null && Finite(item.Ax) && Finite(item.Ay) && Finite(item.Az) && Finite(item.Bx) && Finite(item.By) && Finite(item.Bz) && Finite(item.Cx) && Finite(item.Cy) && Finite(item.Cz) && Finite(item.Area) && item.Area > .0001f; }

        // Intersection between a triangle and the world-aligned cell: center
        // point, cell corners, triangle vertices, then the three triangle edges.
        private static bool Overlap(SurvivalMapTriangle item, float left, float right, float bottom, float top, out float ox, out float oy, out float oz) {
            // The out point is where the triangle meets the cell, with y taken on the triangle,
            // and it is the point the indoor predicate receives.
            ox = (left + right) * .5f; oz = (bottom + top) * .5f;
            if (InTriangle(item, ox, oz, out oy)) return true;
            if (InTriangle(item, left, bottom, out oy)) { ox = left; oz = bottom; return true; }
            if (InTriangle(item, right, bottom, out oy)) { ox = right; oz = bottom; return true; }
            if (InTriangle(item, left, top, out oy)) { ox = left; oz = top; return true; }
            if (InTriangle(item, right, top, out oy)) { ox = right; oz = top; return true; }
            if (InRect(item.Ax, item.Az, left, right, bottom, top)) { ox = item.Ax; oy = item.Ay; oz = item.Az; return true; }
            if (InRect(item.Bx, item.Bz, left, right, bottom, top)) { ox = item.Bx; oy = item.By; oz = item.Bz; return true; }
            if (InRect(item.Cx, item.Cz, left, right, bottom, top)) { ox = item.Cx; oy = item.Cy; oz = item.Cz; return true; }
            if (Edge(item.Ax, item.Ay, item.Az, item.Bx, item.By, item.Bz, left, right, bottom, top, out ox, out oy, out oz)) return true;
            if (Edge(item.Bx, item.By, item.Bz, item.Cx, item.Cy, item.Cz, left, right, bottom, top, out ox, out oy, out oz)) return true;
            return Edge(item.Cx, item.Cy, item.Cz, item.Ax, item.Ay, item.Az, left, right, bottom, top, out ox, out oy, out oz);
        }
        private static bool InRect(float x, float z, float left, float right, float bottom, float top) { return x >= left && x <= right && z >= bottom && z <= top; }
        private static bool InTriangle(SurvivalMapTriangle item, float x, float z, out float y) {
            float den = (item.Bz - item.Cz) * (item.Ax - item.Cx) + (item.Cx - item.Bx) * (item.Az - item.Cz);
            // Barycentric weights of the point in the x–z plane; the small negative tolerance
            // counts points on an edge as inside.
            float a = ((item.Bz - item.Cz) * (x - item.Cx) + (item.Cx - item.Bx) * (z - item.Cz)) / den;
            float b = ((item.Cz - item.Az) * (x - item.Cx) + (item.Ax - item.Cx) * (z - item.Cz)) / den;
            // Height is interpolated with the same weights, so it lies on the triangle's plane.
            float c = 1 - a - b; y = a * item.Ay + b * item.By + c * item.Cy;
            return a >= -.00001f && b >= -.00001f && c >= -.00001f;
        }
        /// <summary>
        /// Liang–Barsky clipping of the edge to the cell in x–z; on a hit it returns the midpoint
        /// of the clipped part, e.g. x from -1 to 3 against 0..2 clips to t 0.25..0.75 and returns
        /// x = 1.
        /// </summary>
        private static bool Edge(float ax, float ay, float az, float bx, float by, float bz, float left, float right, float bottom, float top, out float x, out float y, out float z) {
            x = y = z = 0; float t0 = 0, t1 = 1, dx = bx - ax, dz = bz - az;
            if (!Clip(-dx, ax - left, ref t0, ref t1) || !Clip(dx, right - ax, ref t0, ref t1) || !Clip(-dz, az - bottom, ref t0, ref t1) || !Clip(dz, top - az, ref t0, ref t1)) return false;
            float t = (t0 + t1) * .5f; x = ax + dx * t; y = ay + (by - ay) * t; z = az + dz * t; return true;
        }
        /// <summary>
        /// Handles one clip boundary: p near zero means the edge is parallel and is kept only when
        /// q ≥ 0; negative p raises the entry parameter, positive p lowers the exit, and an empty
        /// interval rejects the edge.
        /// </summary>
        private static bool Clip(float p, float q, ref float start, ref float end) {
            if (Math.Abs(p) < .000001f) return q >= 0;
            float clip = q / p;
            if (p < 0) { if (clip > end) return false; if (clip > start) start = clip; }
            else { if (clip < start) return false; if (clip < end) end = clip; }
            return true;
        }
    }
}
