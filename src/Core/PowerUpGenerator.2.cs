/*
 * Builds power-up offers: a rarity is drawn from weighted tables or forced, a malus tier is drawn
 * for that rarity, and a bonus stat plus a different malus stat are picked from catalog rows. The
 * rolled values are then converted to effective deltas against the player's current stats. When
 * shame is requested, the configured ShamePolicy lowers tiers, halves and doubles values, or swaps
 * them. Pair generation rerolls the second offer's values while it matches the first. A separate
 * static helper splits combat XP evenly among distinct participants.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core
{
    /// <summary>Creates power-up offers.</summary>
    public sealed class PowerUpGenerator
    {
        /// <summary>
        /// Granted levels 15, 30, 45 and so on force Legendary rarity through IsLegendaryMilestone.
        /// </summary>
        public const int LegendaryMilestonePeriod = 15;
        private readonly IRandomSource random;
        private readonly CoreOptions options;
        public PowerUpGenerator(IRandomSource random, CoreOptions options)
        {
            if (random == null) throw new ArgumentNullException("random");
            if (options == null) throw new ArgumentNullException("options");
            this.random = random; this.options = options;
        }
        /// <summary>
        /// Rejects any value outside [0, maximum) from the injected source, so callers can index
        /// lists and weight tables with the result without a range check.
        /// </summary>
        private int Random(int maximum)
        {
            int value = this.random.Next(maximum);
            if (value < 0 || value >= maximum) throw new InvalidOperationException("Random source returned an invalid value.");
            return value;
        }
        /// <summary>
        /// Walks the cumulative weights. For example, weights {5,3,2} give a total of 10, and a
        /// roll of 6 passes index 0 (6≥5, leaving 1) and stops at index 1 (1&lt;3). Zero-weight
        /// entries are never returned, and an overflowing total throws OverflowException from the
        /// checked addition.
        /// </summary>
        public int DrawWeighted(int[] weights)
        {
            if (weights == null || weights.Length == 0) throw new ArgumentException("weights");
            int total = 0; foreach (int weight in weights) { if (weight < 0) throw new ArgumentException("Negative draw weight."); total = checked(total + weight); }
            if (total == 0) throw new ArgumentException("All draw weights are zero.");
            int roll = Random(total);
            for (int i = 0; i < weights.Length; i++) { if (roll < weights[i]) return i; roll -= weights[i]; }
            throw new InvalidOperationException("Invalid weight table.");
        }
        /// <summary>
        /// The effects row is indexed by the stat's integer value, so it must cover every stat in
        /// StatRules.All. A stat counts as useful when its effective delta has the wanted sign:
        /// positive for a bonus, negative for a malus.
        /// </summary>
        private Stat PickStat(int[] effects, StatBlock stats, bool bonus, Stat? excluded)
        {
            var candidates = new List<Stat>(); var useful = new List<Stat>();
            foreach (Stat stat in StatRules.All)
            {
                if (effects[(int)stat] == 0 || (excluded.HasValue && excluded.Value == stat)) continue;
                candidates.Add(stat); double effect = StatRules.EffectiveDelta(stats, stat, effects[(int)stat]);
                if (bonus ? effect > 0 : effect < 0) useful.Add(stat);
            }
            // If no stat is useful, or the option is off, any nonzero entry can still be drawn, so
            // an offer may contain a stat that has no effect.
            List<Stat> eligible = options.AvoidIneffectiveStats && useful.Count > 0 ? useful : candidates;
            if (eligible.Count == 0) throw new InvalidOperationException("No eligible stat in the selected tier.");
            return eligible[Random(eligible.Count)];
        }
        /// <summary>Generates an offer without forcing a rarity.</summary>
        public PowerUpOffer Generate(StatBlock stats, bool shame) { return GenerateWithRarity(stats, shame, null); }

        /// <summary>Returns whether a newly granted cumulative level is a Legendary milestone.</summary>
        public static bool IsLegendaryMilestone(int grantedLevel)
        { if (grantedLevel < 1) throw new ArgumentOutOfRangeException("grantedLevel"); return grantedLevel % LegendaryMilestonePeriod == 0; }
        /// <summary>Generates an offer; every granted level that is a multiple of fifteen forces Legendary rarity.</summary>
        public PowerUpOffer Generate(StatBlock stats, bool shame, int grantedLevel) { return GenerateWithRarity(stats, shame, IsLegendaryMilestone(grantedLevel) ? Rarity.Legendary : (Rarity?)null); }
        /// <summary>
        /// Rarity and malus tier are fixed before any shame adjustment, so the offer keeps the
        /// drawn rarity even when its bonus tier is lowered.
        /// </summary>
        private PowerUpOffer GenerateWithRarity(StatBlock stats, bool shame, Rarity? forcedRarity)
        {
            if (stats == null) throw new ArgumentNullException("stats");
            if (shame && this.options.ShamePolicy == ShamePolicy.NotConfigured) throw new InvalidOperationException("The shame policy has not been configured.");
            Rarity rarity = forcedRarity ?? (Rarity)DrawWeighted(PowerUpCatalog.RarityWeights); MalusTier malus = (MalusTier)DrawWeighted(PowerUpCatalog.MalusWeights[(int)rarity]);
            int bonusTier = (int)rarity;
            // For example, rarity index 2 with malus tier 4 becomes bonus tier 1 with malus tier
            // 4, because the malus is clamped at 4.
            if (shame && this.options.ShamePolicy == ShamePolicy.LowerBonusHigherMalus)
            {
                // normal powers stay at tier zero: there is no lower tier, so only the malus is worsened.
                bonusTier = Math.Max(0, bonusTier - 1); malus = (MalusTier)Math.Min(4, (int)malus + 1);
            }
            return GenerateValues(stats, shame, rarity, malus, bonusTier);
        }
        private PowerUpOffer GenerateValues(StatBlock stats, bool shame, Rarity rarity, MalusTier malus, int bonusTier)
        {
            // The bonus stat is excluded from the malus pick, so the two stats always differ. A
            // malus row whose only nonzero entry is the bonus stat throws.
            Stat bonusStat = PickStat(PowerUpCatalog.Bonuses[bonusTier], stats, true, null);
            Stat malusStat = PickStat(PowerUpCatalog.Maluses[(int)malus], stats, false, bonusStat);
            double bonus = PowerUpCatalog.Bonuses[bonusTier][(int)bonusStat]; double malusValue = PowerUpCatalog.Maluses[(int)malus][(int)malusStat];
            // For example, a discrete bonus of 5 halves to 2.5 and is floored to 2, while a
            // percentage bonus keeps 2.5. The malus is doubled without rounding.
            if (shame && this.options.ShamePolicy == ShamePolicy.HalfBonusDoubleMalus) { bonus /= 2.0; if (!StatRules.IsPercentage(bonusStat)) bonus = Math.Floor(bonus); malusValue *= 2.0; }
            else if (shame && this.options.ShamePolicy == ShamePolicy.SwapPercentageValues)
            {
                if (!StatRules.IsPercentage(bonusStat) || !StatRules.IsPercentage(malusStat)) throw new InvalidOperationException("Cannot swap percentage and discrete stat units.");
                // Each side takes the other's negated value. For example, a bonus of 10 with a
                // malus of -4 becomes a bonus of 4 with a malus of -10.
                double old = bonus; bonus = -malusValue; malusValue = -old;
            }
            // Amounts are recomputed against the given stats, while the rolled fields keep the
            // catalog values after shame scaling. Each call yields a fresh 32-hex-digit Id.
            return new PowerUpOffer { Id = Guid.NewGuid().ToString("N"), Rarity = rarity, MalusTier = malus,
                BonusStat = bonusStat, BonusAmount = StatRules.EffectiveDelta(stats, bonusStat, bonus),
                MalusStat = malusStat, MalusAmount = StatRules.EffectiveDelta(stats, malusStat, malusValue),
                RolledBonusAmount = bonus, RolledMalusAmount = malusValue, IsShame = shame };
        }
        /// <summary>
        /// Compares effective amounts by exact double equality and ignores Id, the rolled amounts
        /// and IsShame.
        /// </summary>
        private static bool Same(PowerUpOffer a, PowerUpOffer b) {
            return a.Rarity == b.Rarity && a.MalusTier == b.MalusTier && a.BonusStat == b.BonusStat && a.BonusAmount == b.BonusAmount && a.MalusStat == b.MalusStat && a.MalusAmount == b.MalusAmount;
        }
        /// <summary>Creates twin offers and gives the second a different result when the settings permit one.</summary>
        public PowerUpOffer[] GeneratePair(StatBlock stats, bool shame) { return GeneratePairWithRarity(stats, shame, null); }
        /// <summary>Creates twin offers, applying the Legendary milestone to the will-be-granted level.</summary>
        public PowerUpOffer[] GeneratePair(StatBlock stats, bool shame, int grantedLevel) { return GeneratePairWithRarity(stats, shame, IsLegendaryMilestone(grantedLevel) ? Rarity.Legendary : (Rarity?)null); }
        /// <summary>Generates twin offers with an explicit, validated rarity.</summary>
        public PowerUpOffer[] GeneratePairForRarity(StatBlock stats, bool shame, Rarity rarity)
        { if (!Enum.IsDefined(typeof(Rarity), rarity)) throw new ArgumentOutOfRangeException("rarity"); return GeneratePairWithRarity(stats, shame, rarity); }
        /// <summary>
        /// Without a forced rarity, the second offer may draw a different rarity and then differs
        /// anyway. The retries reuse the second offer's rarity and malus tier and reroll only stats
        /// and values. After 32 attempts, the pair may still be identical.
        /// </summary>
        private PowerUpOffer[] GeneratePairWithRarity(StatBlock stats, bool shame, Rarity? forcedRarity)
        {
            PowerUpOffer original = GenerateWithRarity(stats, shame, forcedRarity); PowerUpOffer second = GenerateWithRarity(stats, shame, forcedRarity);
            int secondTier = (int)second.Rarity;
            // keep the bonus tier lowered when shame lowers the second one
            if (shame && this.options.ShamePolicy == ShamePolicy.LowerBonusHigherMalus) secondTier = Math.Max(0, secondTier - 1);
            // retry only within the same rarity so power and malus still match
            for (int i = 0; i < 32 && Same(original, second); i++) second = GenerateValues(stats, shame, second.Rarity, second.MalusTier, secondTier);
            return new[] { original, second };
        }
    }

    /// <summary>Splits combat experience among participants.</summary>
    public static class CombatShares
    {
        /// <summary>Splits non-negative XP into whole shares, sorting ids ordinally and granting any remainder to the killer.</summary>
        public static System.Collections.Generic.List<XpGrant> Split(int xp, System.Collections.Generic.IEnumerable<string> participants, string killerId)
        {
            if (xp < 0) throw new ArgumentOutOfRangeException("xp");
            var grants = new System.Collections.Generic.List<XpGrant>();
            // A zero amount or a missing killer produces an empty list rather than zero-XP grants.
            if (xp == 0 || string.IsNullOrEmpty(killerId)) return grants;
            // Ordinal set semantics drop duplicate ids, empty ids are skipped, and the killer is
            // always added, so the count is at least one.
            var ids = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            if (participants != null) foreach (string id in participants) if (!string.IsNullOrEmpty(id)) ids.Add(id);
            ids.Add(killerId);
            var ordered = new System.Collections.Generic.List<string>(ids); ordered.Sort(System.StringComparer.Ordinal);
            // For example, 10 XP among 3 ids gives each a share of 3, and the killer also receives
            // the remainder of 1 for 4. Ordinal sorting keeps the grant order deterministic.
            int share = xp / ordered.Count, remainder = xp % ordered.Count;
            foreach (string id in ordered) grants.Add(new XpGrant { PlayerId = id, Xp = share + (id == killerId ? remainder : 0) });
            return grants;
        }
    }
}
