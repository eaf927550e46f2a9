/*
 * Holds the fixed progression numbers: the XP each level costs, the XP value and price of each
 * potion, and the XP each enemy grants. LevelCurve builds each level's cost from the one before it
 * and saturates at long.MaxValue instead of wrapping. PotionCatalog hands out copies of its
 * entries. EnemyCatalog fills two lookup tables once, in its static constructor, and resolves an
 * enemy by numeric id when one is given, and otherwise by a normalized name.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core
{
    public static class LevelCurve
    {
        /// <summary>
        /// Grows a cost by a quarter, rounded up. For 10 that is 10/4 = 2 plus 1 for the remainder,
        /// giving 13; 13 gives 3 + 1, so 17. Zero and negative inputs throw.
        /// </summary>
        public static long NextCost(long previous)
        {
            if (previous <= 0)
            {
                throw new ArgumentOutOfRangeException("previous");
            }
            var increment = previous / 4 + (previous % 4 == 0 ? 0 : 1);
            // When the sum would pass long.MaxValue, the cost stays pinned at long.MaxValue.
            return previous <= long.MaxValue - increment ? previous + increment : long.MaxValue;
        }

        /// <summary>
        /// Level 1 costs 10, and each further level applies NextCost once, so level 3 costs 17 and
        /// level 4 costs 22. The loop stops early once the cost saturates, because it can no longer
        /// grow.
        /// </summary>
        public static long CostForLevel(int level)
        {
            if (level < 1)
            {
                throw new ArgumentOutOfRangeException("level");
            }
            long cost = 10;
            for (var current = 1; current < level && cost != long.MaxValue; current++)
            {
                cost = NextCost(cost);
            }
            return cost;
        }

        public static long SaturatingAdd(long a, long b)
        {
            if (a < 0 || b < 0)
            {
                throw new ArgumentOutOfRangeException("XP must be nonnegative.");
            }
            // Adds without overflow and returns long.MaxValue when a + b would exceed it.
            return a <= long.MaxValue - b ? a + b : long.MaxValue;
        }
    }

    public static class PotionCatalog
    {
        public static readonly PotionDefinition[] All = {
            new PotionDefinition { Xp = 1, Price = 10 },
            new PotionDefinition { Xp = 5, Price = 50 },
            new PotionDefinition { Xp = 10, Price = 100 },
            new PotionDefinition { Xp = 20, Price = 200 },
            new PotionDefinition { Xp = 40, Price = 400 },
            new PotionDefinition { Xp = 75, Price = 750 },
            new PotionDefinition { Xp = 100, Price = 1000 }
        };

        /// <summary>
        /// Matches on the exact XP amount and returns a fresh copy, so a caller changing it does
        /// not alter All. An amount not in the table gives null.
        /// </summary>
        public static PotionDefinition Find(int xp)
        {
            foreach (var potion in All)
            {
                if (potion.Xp == xp)
                {
                    return new PotionDefinition { Xp = potion.Xp, Price = potion.Price };
                }
            }
            return null;
        }
    }

    public static class EnemyCatalog
    {
        private static readonly Dictionary<int, int> IdXp;
        private static readonly Dictionary<string, int> NameXp;

        static EnemyCatalog()
        {
            IdXp = new Dictionary<int, int>();
            NameXp = new Dictionary<string, int>(StringComparer.Ordinal);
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
            // These ids get no name aliases, so only a lookup by id finds them.
            IdXp[90000001] = 7;
            IdXp[90001001] = 7;
            IdXp[90001002] = 7;
            IdXp[90002001] = 7;
            IdXp[90002002] = 7;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "Brute Bunny" and "BruteBunny" both become
        /// "brutebunny" and share one key.
        /// </summary>
        private static string Normalize(string name)
        {
            if (name == null)
            {
                return "";
            }
            var result = new System.Text.StringBuilder();
            foreach (var character in name)
            {
                if (char.IsLetterOrDigit(character))
                {
                    result.Append(char.ToLowerInvariant(character));
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// A repeated id or normalized name overwrites the earlier entry instead of throwing.
        /// </summary>
        private static void Add(int id, int xp, params string[] names)
        {
            IdXp[id] = xp;
            foreach (var name in names)
            {
                NameXp[Normalize(name)] = xp;
            }
        }

        /// <summary>
        /// A positive masterId is looked up in the id table only, with no fallback to the name;
        /// otherwise the normalized name is used. Anything not found yields 0 XP.
        /// </summary>
        public static int GetXp(int masterId, string name)
        {
            int xp;
            if (masterId > 0)
            {
                return IdXp.TryGetValue(masterId, out xp) ? xp : 0;
            }
            return NameXp.TryGetValue(Normalize(name), out xp) ? xp : 0;
        }
    }
}
