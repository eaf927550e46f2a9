/*
 * Holds the numeric tables for progression: XP cost per level, potion prices, XP per enemy, and
 * the weights, stat amounts and labels for power-up rarities and malus tiers. LevelCurve saturates
 * at long.MaxValue instead of wrapping. EnemyCatalog fills its two dictionaries once, in its
 * static constructor.
 */
using System;

namespace MimesisPowerUps.Core
{
    public static class LevelCurve
    {
        /// <summary>
        /// Adds a quarter of previous, rounded up, so any positive input grows by at least 1. For
        /// 10 the step is 2 plus 1 for the remainder, giving 13, and 13 gives 17. Nonpositive input
        /// throws.
        /// </summary>
        public static long NextCost(long previous)
        {
            if (previous <= 0L) throw new ArgumentOutOfRangeException(nameof(previous));
            long increment = previous / 4L + (previous % 4L == 0L ? 0L : 1L);
            return previous > long.MaxValue - increment ? long.MaxValue : previous + increment;
        }
        /// <summary>
        /// Starts at 10 for level 1 and applies NextCost level-1 times, so level 3 costs 17. The
        /// loop stops once the cost saturates. Its work grows linearly with level.
        /// </summary>
        public static long CostForLevel(int level)
        {
            if (level < 1) throw new ArgumentOutOfRangeException(nameof(level));
            long cost = 10L;
            for (int current = 1; current < level && cost != long.MaxValue; current++) cost = NextCost(cost);
            return cost;
        }

        /// <summary>
        /// The a &gt; MaxValue - b test avoids overflow, and it holds only because negative inputs
        /// are rejected first.
        /// </summary>
        public static long SaturatingAdd(long a, long b)
        {
            if (a < 0L || b < 0L) throw new ArgumentOutOfRangeException("XP must be nonnegative.");
            return a > long.MaxValue - b ? long.MaxValue : a + b;
        }
    }

    public static class PotionCatalog
    {
        /// <summary>
        /// Each listed price is ten times its XP.
        /// </summary>
        public static readonly PotionDefinition[] All = new[]
        {
            new PotionDefinition { Xp = 1, Price = 10 },
            new PotionDefinition { Xp = 5, Price = 50 },
            new PotionDefinition { Xp = 10, Price = 100 },
            new PotionDefinition { Xp = 20, Price = 200 },
            new PotionDefinition { Xp = 40, Price = 400 },
            new PotionDefinition { Xp = 75, Price = 750 },
            new PotionDefinition { Xp = 100, Price = 1000 }
        };

        /// <summary>
        /// Returns a copy so callers cannot alter the shared, mutable entries in All. An unmatched
        /// XP value gives null.
        /// </summary>
        public static PotionDefinition Find(int xp)
        {
            foreach (PotionDefinition candidate in All)
                if (candidate.Xp == xp) return new PotionDefinition { Xp = candidate.Xp, Price = candidate.Price };
            return null;
        }
    }

    public static class EnemyCatalog
    {
        /// <summary>
        /// Static field initializers run before this body, so IdXp and NameXp already exist here
        /// even though they are declared below. The final entries register ids only.
        /// </summary>
        static EnemyCatalog()
        {
            Add(20000001, 7, "Mimesis", "mimic", "mimic_mk2");
            Add(20000004, 8, "Brute Bunny", "BruteBunny");
            Add(20000005, 3, "Mama Monkey", "MamaGorilla");
            Add(20000006, 12, "Standing Owl", "StandingOwl");
            Add(20000007, 2, "Quokka Glider", "QuakkaGlider");
            Add(20000008, 6, "Maegoostro");
            Add(20000009, 4, "Heavy D", "HeavyD");
            Add(20000010, 10, "Bombesis");
            Add(20000011, 13, "Ramblam");
            Add(20000012, 15, "Sentryper");
            Add(20000013, 5, "PowMoth");
            Add(20000014, 14, "Madame Croak", "MadameCroak");
            Add(20000015, 9, "TadaTeddy");
            Add(20000016, 4, "Gazellerina");
            Add(20000017, 1, "BabyRilla");
            Add(20000018, 3, "Cimim");
            Add(20000019, 2, "Janitor Otter", "JaniterOtter");
            Add(20000020, 11, "Stalker Puma", "StalkerPuma");
            Add(20000021, 5, "Stinger Fish", "StingerFish");
            IdXp[90000001] = 7; IdXp[90001001] = 7; IdXp[90001002] = 7;
            IdXp[90002001] = 7; IdXp[90002002] = 7;
        }

        private static readonly System.Collections.Generic.Dictionary<int, int> IdXp = new();
        private static readonly System.Collections.Generic.Dictionary<string, int> NameXp = new(StringComparer.Ordinal);

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly, so "Heavy D" and "HeavyD" both
        /// become "heavyd".
        /// </summary>
        private static string Normalize(string name)
        {
            if (name == null) return "";
            var builder = new System.Text.StringBuilder();
            foreach (char value in name) if (char.IsLetterOrDigit(value)) builder.Append(char.ToLowerInvariant(value));
            return builder.ToString();
        }
        private static void Add(int id, int xp, params string[] names)
        {
            IdXp[id] = xp;
            foreach (string name in names) NameXp[Normalize(name)] = xp;
        }
        public static int GetXp(int masterId, string name)
        {
            // A positive id decides alone: if it is unknown, the result is 0 and the name is
            // ignored. Only ids of zero or less fall back to the name.
            if (masterId > 0) return IdXp.TryGetValue(masterId, out int xp) ? xp : 0;
            return NameXp.TryGetValue(Normalize(name), out int byName) ? byName : 0;
        }
    }

    public static class PowerUpCatalog
    {
        /// <summary>
        /// The five weights sum to 100. Each MalusWeights row also sums to 100.
        /// </summary>
        public static readonly int[] RarityWeights = { 45, 30, 15, 9, 1 };
        public static readonly int[][] MalusWeights =
        {
            new[] {100, 0, 0, 0, 0}, new[] {0, 100, 0, 0, 0},
            new[] {0, 0, 75, 24, 1}, new[] {0, 0, 24, 75, 1}, new[] {0, 0, 1, 24, 75}
        };
        public static readonly int[][] Bonuses =
        {
            new[] {1,0,1,0,0,0}, new[] {2,1,2,0,0,0},
            new[] {4,2,4,0,1,0}, new[] {8,4,8,0,1,0}, new[] {12,8,12,5,2,1}
        };
        public static readonly int[][] Maluses =
        {
            new[] {-1,-1,-1,0,0,0}, new[] {-2,-2,-2,0,0,0},
            new[] {-4,-2,-4,0,-1,0}, new[] {-8,-4,-8,-5,-2,0}, new[] {-12,-8,-12,-5,-2,-1}
        };
        /// <summary>
        /// Indexes by the enum's integer value, so a value outside 0 to 4 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string RarityLabel(Rarity rarity) =>
            new[] { "Commune", "Peu Commune", "Rare", "Epic", "Légendaire" }[(int)rarity];
        public static string MalusLabel(MalusTier tier) =>
            new[] { "Hihihi", "Oulala", "Bahahahaha !", "LA HONTE !!!", "Tiens, un petit remontant !" }[(int)tier];
    }
}
