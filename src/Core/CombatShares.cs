/*
 * Divides one kill's XP evenly among the distinct, non-empty participant IDs plus the killer,
 * returning grants in ordinal ID order. Zero XP or a null or empty killer gives an empty list, and
 * negative XP throws.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core {
    /// <summary>Splits one kill reward across distinct participant identifiers.</summary>
    public static class CombatShares {
        /// <summary>Shares floor XP; the remainder goes to the killer.</summary>
        public static List<XpGrant> Split(int xp, IEnumerable<string> participants,
                string killerId) {
            if (xp < 0) throw new ArgumentOutOfRangeException("xp");
            var result = new List<XpGrant>();
            if (xp == 0 || string.IsNullOrEmpty(killerId)) return result;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (participants != null) foreach (string id in participants)
                if (!string.IsNullOrEmpty(id)) ids.Add(id);
            ids.Add(killerId);
            var ordered = new List<string>(ids);
            ordered.Sort(StringComparer.Ordinal);
            // For 10 XP over three IDs, each ID gets 3 and the killer also gets the remainder of
            // 1, for 4.
            int equalShare = xp / ordered.Count;
            int remainder = xp % ordered.Count;
            foreach (string id in ordered) result.Add(new XpGrant { PlayerId = id,
                Xp = equalShare + (id == killerId ? remainder : 0) });
            return result;
        }
    }
}
