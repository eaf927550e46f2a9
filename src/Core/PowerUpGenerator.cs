/*
 * Builds power-up offers by first drawing a rarity from catalog weights, or forcing legendary or
 * mythic at milestone levels, and then drawing a malus tier for that rarity. It then picks bonus
 * and malus stats and amounts from the catalog tier tables and applies the configured shame
 * policy. Every random value passes through Random, which checks its range. Pair methods reroll
 * the second card's values while it matches the first.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core {
    /// <summary>
    /// Draws power-up offers using weighted sampling.
    /// Random values [0,N) are sliced in table order.
    /// </summary>
    public sealed class PowerUpGenerator {
        public const int LegendaryMilestonePeriod = 10;
        readonly IRandomSource random;
        readonly CoreOptions options;
        public PowerUpGenerator(IRandomSource random, CoreOptions options) {
            if (random == null) throw new ArgumentNullException("random");
            if (options == null) throw new ArgumentNullException("options");
            this.random = random; this.options = options;
        }
        /// <summary>
        /// Throws when the source returns a value outside [0, maximum), so a faulty IRandomSource
        /// fails here instead of causing a wrong index later.
        /// </summary>
        int Random(int maximum) {
            int value = random.Next(maximum);
            if (value < 0 || value >= maximum) throw new InvalidOperationException("Random source returned an invalid value.");
            return value;
        }
        public int DrawWeighted(int[] weights) {
            if (weights == null || weights.Length == 0) throw new ArgumentException("weights");
            int total = 0;
            foreach (int weight in weights) {
                if (weight < 0) throw new ArgumentException("Negative draw weight.");
                // Checked arithmetic makes an overflowing weight sum throw OverflowException
                // instead of wrapping to a wrong total.
                total = checked(total + weight);
            }
            if (total == 0) throw new ArgumentException("All draw weights are zero.");
            int cursor = Random(total);
            for (int index = 0; index < weights.Length; index++) {
                // Weights {3,0,2} give a total of 5. A cursor of 3 passes index 0 and becomes 0,
                // passes the zero weight, then 0 < 2 returns index 2. A zero-weight entry is never
                // chosen.
                if (cursor < weights[index]) return index; cursor -= weights[index];
            }
            throw new InvalidOperationException("Invalid weight table.");
        }
        /// <summary>
        /// Candidates are the stats whose effect in this tier is non-zero, minus the excluded one.
        /// The filter keeps those whose effective delta on the current stats has the wanted sign.
        /// The filtered pool is used only when AvoidIneffectiveStats is set and the pool is
        /// non-empty.
        /// </summary>
        Stat PickStat(int[] effects, StatBlock stats, bool bonus, Stat? excluded) {
            var candidates = new List<Stat>();
            // Effect arrays are indexed by the stat's integer value, so each tier row must cover
            // every stat in StatRules.All.
            foreach (var stat in StatRules.All) if (effects[(int)stat] != 0 && (!excluded.HasValue || excluded.Value != stat)) {
                candidates.Add(stat);
            }
            var filtered = new List<Stat>();
            foreach (var stat in candidates) {
                double effective = StatRules.EffectiveDelta(stats, stat, effects[(int)stat]);
                if (bonus ? effective > 0 : effective < 0) filtered.Add(stat);
            }
            var pool = options.AvoidIneffectiveStats && filtered.Count > 0 ? filtered : candidates;
            if (pool.Count == 0) throw new InvalidOperationException("No eligible stat in the selected tier.");
            return pool[Random(pool.Count)];
        }
        public PowerUpOffer Generate(StatBlock stats, bool shame) { return GenerateWithRarity(stats, shame, null); }
        /// <summary>
        /// Levels 10, 20, 30 and so on are milestones, and a level below 1 throws.
        /// </summary>
        public static bool IsLegendaryMilestone(int grantedLevel) {if (grantedLevel < 1) throw new ArgumentOutOfRangeException("grantedLevel");return grantedLevel % LegendaryMilestonePeriod == 0;}
        /// <summary>Generates an offer, forcing a legendary or mythic rarity on milestone levels.</summary>
        public PowerUpOffer Generate(StatBlock stats, bool shame, int grantedLevel) {if(!IsLegendaryMilestone(grantedLevel))return GenerateWithRarity(stats,shame,null);return GenerateWithRarity(stats,shame,DrawMilestoneRarity());}
        PowerUpOffer GenerateWithRarity(StatBlock stats, bool shame, Rarity? forcedRarity) {
            // Shame offers require a configured policy, because each policy changes the tiers or
            // amounts below.
            if (stats == null) throw new ArgumentNullException("stats"); if (shame && options.ShamePolicy == ShamePolicy.Unresolved) throw new InvalidOperationException("The shame policy has not been configured.");
            Rarity rarity = forcedRarity.HasValue ? forcedRarity.Value : (Rarity)DrawWeighted(PowerUpCatalog.RarityWeights);
            // Mythic offers carry no malus. Other rarities draw a malus tier from the weight row
            // indexed by rarity.
            MalusTier malus = rarity == Rarity.Mythic ? MalusTier.None : (MalusTier)DrawWeighted(PowerUpCatalog.MalusWeights[(int)rarity]);
            int bonusTier = (int)rarity;
            // Rarity 2 with malus tier 1 becomes bonus tier 1 and malus tier 2. The bonus tier
            // floors at 0 and the malus tier caps at 4.
            if (shame && options.ShamePolicy == ShamePolicy.LowerBonusHigherMalus) { bonusTier = Math.Max(0, bonusTier - 1); malus = (MalusTier)Math.Min(4, (int)malus + 1); }
            return GenerateValues(stats, shame, rarity, malus, bonusTier);
        }
        PowerUpOffer GenerateValues(StatBlock stats, bool shame, Rarity rarity, MalusTier malus, int bonusTier) {
            Stat bonusStat = PickStat(PowerUpCatalog.Bonuses[bonusTier], stats, true, null);
            double bonus = PowerUpCatalog.Bonuses[bonusTier][(int)bonusStat];
            // For mythic offers, this fallback sets a malus stat different from the bonus stat,
            // with an amount of 0.
            Stat malusStat = bonusStat == Stat.Health ? Stat.Speed : Stat.Health;
            double malusAmount = 0;
            // The bonus stat is excluded so that the malus always lands on a different stat.
            if (rarity != Rarity.Mythic) { malusStat = PickStat(PowerUpCatalog.Maluses[(int)malus], stats, false, bonusStat); malusAmount = PowerUpCatalog.Maluses[(int)malus][(int)malusStat]; }
            // A discrete bonus of 3 becomes 1 after halving and flooring, and a malus of -2
            // becomes -4.
            if (shame && options.ShamePolicy == ShamePolicy.HalfBonusDoubleMalus) {
                bonus /= 2; if (!StatRules.IsPercentage(bonusStat)) bonus = Math.Floor(bonus); // do not create illegal .5 of a discrete stat.
                malusAmount *= 2;
            } else if (shame && options.ShamePolicy == ShamePolicy.SwapPercentageValues) {
                if (!StatRules.IsPercentage(bonusStat) || !StatRules.IsPercentage(malusStat)) throw new InvalidOperationException("Cannot swap percentage and discrete stat units.");
                // A bonus of 0.1 with a malus of -0.05 becomes a bonus of 0.05 and a malus of
                // -0.1.
                double previous = bonus; bonus = -malusAmount; malusAmount = -previous;
            }
            // Rolled amounts are kept as drawn, while BonusAmount and MalusAmount are the
            // effective deltas for the current stats.
            return new PowerUpOffer { Id = Guid.NewGuid().ToString("N"), Rarity = rarity, MalusTier = malus,
                BonusStat = bonusStat, BonusAmount = StatRules.EffectiveDelta(stats, bonusStat, bonus), MalusStat = malusStat, MalusAmount = StatRules.EffectiveDelta(stats, malusStat, malusAmount), RolledBonusAmount = bonus, RolledMalusAmount = malusAmount, IsShame = shame };
        }
        /// <summary>
        /// Comparison ignores Id, the rolled amounts and IsShame, and compares effective amounts
        /// with exact double equality.
        /// </summary>
        static bool Same(PowerUpOffer a, PowerUpOffer b) { return a.Rarity==b.Rarity && a.MalusTier==b.MalusTier && a.BonusStat==b.BonusStat && a.BonusAmount==b.BonusAmount && a.MalusStat==b.MalusStat && a.MalusAmount==b.MalusAmount; }
        public PowerUpOffer[] GeneratePair(StatBlock stats, bool shame) { return GeneratePairWithRarity(stats, shame, null); }
        /// <summary>Generates a two-card offer; on milestone levels each card draws a legendary or mythic rarity.</summary>
        public PowerUpOffer[] GeneratePair(StatBlock stats, bool shame, int grantedLevel) {
            if(!IsLegendaryMilestone(grantedLevel)) return GeneratePairWithRarity(stats,shame,null);
            PowerUpOffer first=GenerateWithRarity(stats,shame,DrawMilestoneRarity());
            PowerUpOffer second=GenerateWithRarity(stats,shame,DrawMilestoneRarity());
            // Offers do not store their bonus tier, so this recomputes it the same way
            // GenerateWithRarity did, and rerolls keep that tier.
            int secondBonusTier=(int)second.Rarity;
            if(shame&&options.ShamePolicy==ShamePolicy.LowerBonusHigherMalus)secondBonusTier=Math.Max(0,secondBonusTier-1);
            // Up to 32 rerolls keep the rarity and malus tier and redraw only stats and amounts,
            // so an identical pair can still be returned.
            for(int attempt=0;attempt<32&&Same(first,second);attempt++)second=GenerateValues(stats,shame,second.Rarity,second.MalusTier,secondBonusTier);
            return new[]{first,second};
        }
        /// <summary>
        /// Legendary and mythic are weighted 95 to 5, and each card draws its rarity separately, so
        /// a milestone pair can mix them.
        /// </summary>
        Rarity DrawMilestoneRarity(){return DrawWeighted(new[]{95,5})==0?Rarity.Legendary:Rarity.Mythic;}
        /// <summary>Generates two offers sharing one forced rarity; bonus and malus values are still rolled by tier.</summary>
        public PowerUpOffer[] GeneratePairForRarity(StatBlock stats, bool shame, Rarity rarity) {
            // Undefined enum values are rejected before they can index the catalog tables.
            if (!Enum.IsDefined(typeof(Rarity), rarity)) throw new ArgumentOutOfRangeException("rarity");
            return GeneratePairWithRarity(stats, shame, rarity);
        }
        PowerUpOffer[] GeneratePairWithRarity(StatBlock stats, bool shame, Rarity? forcedRarity) {
            // With a forced rarity both cards share it. With null, each card draws its own rarity
            // and malus tier.
            PowerUpOffer first = GenerateWithRarity(stats, shame, forcedRarity);
            PowerUpOffer second = GenerateWithRarity(stats, shame, forcedRarity);
            int secondBonusTier = (int)second.Rarity;
            if (shame && options.ShamePolicy == ShamePolicy.LowerBonusHigherMalus) secondBonusTier = Math.Max(0, secondBonusTier - 1);
            for(int attempt=0;attempt<32&&Same(first,second);attempt++) second=GenerateValues(stats,shame,second.Rarity,second.MalusTier,secondBonusTier);
            return new[] { first, second };
        }
    }
}
