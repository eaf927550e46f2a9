/*
 * Defines the power-up data model: labels and weight tables per rarity and malus tier, a stat
 * block whose writes are clamped by StatRules, and serializable records for players, pending
 * rewards, offered choice sets, expeditions and encounters, gathered in ProgressionSnapshot. The
 * stat block, reward, offer, choice, player, expedition and encounter records each offer a Clone
 * that copies their lists and child records, so PlayerProgress.Clone yields a copy sharing no
 * mutable object with its source. XpRequired ties levels back to LevelCurve, and
 * SeededRandomSource puts System.Random behind IRandomSource.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core
{
    public static class PowerUpCatalog
    {
        private static readonly string[] RarityLabels; private static readonly string[] MalusLabels;
        static PowerUpCatalog() {
            RarityLabels = new[] { "Commune", "Peu Commune", "Rare", "Epic", "Légendaire", "Mythique" };
            MalusLabels = new[] { "Malus Faible", "Malus Moyen", "Malus élevé", "Malus Très élevé", "Malus Extrême", "Aucun malus" };
        }
        /// <summary>
        /// Indexes the label array by the enum's integer value, so a value beyond the six labels
        /// throws IndexOutOfRangeException.
        /// </summary>
        public static string RarityLabel(Rarity rarity) { return RarityLabels[(int)rarity]; }
        public static string MalusLabel(MalusTier tier) { return MalusLabels[(int)tier]; }
        /// <summary>
        /// Six entries, one for each rarity label, in the same order.
        /// </summary>
        public static readonly int[] RarityWeights = {
            9000,
            7500,
            4000,
            1500,
            50,
            1
        };
        /// <summary>
        /// One row per rarity, five columns each; the sixth row is all zeros.
        /// </summary>
        public static readonly int[][] MalusWeights = {
            new[] { 100, 0, 0, 0, 0 },
            new[] { 0, 100, 0, 0, 0 },
            new[] { 0, 0, 75, 24, 1 },
            new[] { 0, 0, 24, 75, 1 },
            new[] { 0, 0, 1, 24, 75 },
            new int[5]
        };
        /// <summary>
        /// Six rows of six nonnegative values, while Maluses below has five rows of nonpositive
        /// values.
        /// </summary>
        public static readonly int[][] Bonuses = {
            new[] { 1, 0, 1, 0, 0, 0 }, new[] { 2, 1, 2, 0, 0, 0 },
            new[] { 4, 2, 4, 0, 1, 0 }, new[] { 8, 4, 8, 2, 1, 0 },
            new[] { 12, 8, 12, 5, 2, 1 }, new[] { 18, 12, 18, 10, 4, 1 }
        };
        public static readonly int[][] Maluses = {
            new[] { -1, -1, -1, 0, 0, 0 }, new[] { -2, -2, -2, 0, 0, 0 },
            new[] { -4, -2, -4, -1, -1, 0 }, new[] { -8, -4, -8, -5, -2, 0 },
            new[] { -12, -8, -12, -5, -2, -1 }
        };
    }

    public sealed class ItemReturnLedger
    {
        /// <summary>
        /// Remembers every id already rewarded, for as long as the ledger lives.
        /// </summary>
        private readonly HashSet<long> rewarded = new HashSet<long>();

        /// <summary>
        /// True only the first time a given positive id is seen, because HashSet.Add returns false
        /// for a repeat; zero and negative ids are refused before the set is touched.
        /// </summary>
        public bool TryReward(long itemId)
        {
            return itemId > 0 && rewarded.Add(itemId);
        }
    }

    [Serializable]
    public sealed class CoreOptions
    {
        public ShamePolicy ShamePolicy = ShamePolicy.HalfBonusDoubleMalus;
        public bool AvoidIneffectiveStats = true;
    }

    [Serializable]
    public sealed class StatBlock
    {
        public double Health = 100d;
        public double Strength = 100d;
        public double Stamina = 100d;
        public double RadiationCapacity = 100d;
        public double Speed = 100d;
        public int ItemCapacity = 3;

        public double Get(Stat stat)
        {
            switch (stat)
            {
                case Stat.Health: return Health;
                case Stat.Strength: return Strength;
                case Stat.Stamina: return Stamina;
                case Stat.RadiationCapacity: return RadiationCapacity;
                case Stat.Speed: return Speed;
                case Stat.ItemCapacity: return ItemCapacity;
                default: throw new ArgumentOutOfRangeException("stat");
            }
        }

        /// <summary>
        /// Clamps through StatRules before storing, so nothing written here leaves its stat's
        /// range; ItemCapacity is floored by Clamp and then cast to int.
        /// </summary>
        public void Set(Stat stat, double value)
        {
            value = StatRules.Clamp(stat, value);
            switch (stat)
            {
                case Stat.Health: Health = value; break;
                case Stat.Strength: Strength = value; break;
                case Stat.Stamina: Stamina = value; break;
                case Stat.RadiationCapacity: RadiationCapacity = value; break;
                case Stat.Speed: Speed = value; break;
                case Stat.ItemCapacity: ItemCapacity = (int)value; break;
                default: throw new ArgumentOutOfRangeException("stat");
            }
        }

        public StatBlock Clone()
        {
            return new StatBlock { Health = Health, Strength = Strength, Stamina = Stamina, RadiationCapacity = RadiationCapacity, Speed = Speed, ItemCapacity = ItemCapacity };
        }

        /// <summary>
        /// Reapplies the clamp to every stat, which pulls values written straight to the public
        /// fields back into range.
        /// </summary>
        public void ClampAll()
        {
            foreach (var stat in StatRules.All) Set(stat, Get(stat));
        }
    }

    public static class StatRules
    {
        public static readonly Stat[] All = { Stat.Health, Stat.Strength, Stat.Stamina, Stat.RadiationCapacity, Stat.Speed, Stat.ItemCapacity };
        /// <summary>
        /// Percentage stats have a floor of 50, and ItemCapacity has a floor of 2.
        /// </summary>
        public static double Minimum(Stat stat) { return stat == Stat.ItemCapacity ? 2d : 50d; }
        /// <summary>
        /// Health and Stamina cap at 200, ItemCapacity at 5, and the remaining stats at 150.
        /// </summary>
        public static double Maximum(Stat stat) { return stat == Stat.Health || stat == Stat.Stamina ? 200d : stat == Stat.ItemCapacity ? 5d : 150d; }
        public static bool IsPercentage(Stat stat) { return stat != Stat.ItemCapacity; }

        /// <summary>
        /// NaN and infinities throw instead of being clamped. ItemCapacity is floored first, so 4.7
        /// becomes 4. Percentage stats keep their fraction, so Health 230 becomes 200 and 49.5
        /// becomes 50.
        /// </summary>
        public static double Clamp(Stat stat, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException("value");
            if (!IsPercentage(stat)) value = Math.Floor(value);
            return Math.Max(Minimum(stat), Math.Min(Maximum(stat), value));
        }

        /// <summary>
        /// Reports how far a change would really move the stat after clamping, without changing the
        /// block. For example, Health 190 with +20 clamps to 200 and gives 10; a stat already at
        /// its cap gives 0.
        /// </summary>
        public static double EffectiveDelta(StatBlock stats, Stat stat, double desiredDelta)
        {
            var before = stats.Get(stat);
            var after = Clamp(stat, before + desiredDelta);
            return after - before;
        }

        public static string Label(Stat stat)
        {
            switch (stat)
            {
                case Stat.Health: return "Vie";
                case Stat.Strength: return "Force";
                case Stat.Stamina: return "Endurance";
                case Stat.RadiationCapacity: return "Radiation maximale";
                case Stat.Speed: return "Vitesse";
                case Stat.ItemCapacity: return "Capacité d'objets";
                default: return stat.ToString();
            }
        }

        /// <summary>
        /// Uses French number formatting with at most two decimals, so Health 12.5 reads "12,5 %"
        /// and ItemCapacity 3 reads "3".
        /// </summary>
        public static string Format(Stat stat, double value)
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            return value.ToString("0.##", culture) + (IsPercentage(stat) ? " %" : "");
        }

        public static string FormatDelta(Stat stat, double delta)
        {
            // Only positive deltas get a "+". Negatives already carry their minus sign from
            // formatting, and zero gets no sign.
            return (delta > 0 ? "+" : "") + Format(stat, delta);
        }
    }

    [Serializable]
    public sealed class PendingReward
    {
        public int GrantedLevel;
        public string ExpeditionId = "";
        public string GiftId = "";
        public int ForcedRarity = -1;
        public bool Ready;
        public bool IsShame;

        public PendingReward Clone()
        {
            return new PendingReward { GrantedLevel = GrantedLevel, ExpeditionId = ExpeditionId, GiftId = GiftId, ForcedRarity = ForcedRarity, Ready = Ready, IsShame = IsShame };
        }
    }

    [Serializable]
    public sealed class PowerUpOffer
    {
        public string Id = "";
        public Rarity Rarity;
        public MalusTier MalusTier;
        public Stat BonusStat;
        public double BonusAmount;
        public Stat MalusStat;
        public double MalusAmount;
        public double RolledBonusAmount;
        public double RolledMalusAmount;
        public bool IsShame;

        public PowerUpOffer Clone()
        {
            return new PowerUpOffer { Id = Id, Rarity = Rarity, MalusTier = MalusTier, BonusStat = BonusStat, BonusAmount = BonusAmount, MalusStat = MalusStat, MalusAmount = MalusAmount, RolledBonusAmount = RolledBonusAmount, RolledMalusAmount = RolledMalusAmount, IsShame = IsShame };
        }
    }

    [Serializable]
    public sealed class ChoiceSet
    {
        public string Id = "";
        public int GrantedLevel;
        public string ExpeditionId = "";
        public string GiftId = "";
        public PowerUpOffer[] Options = new PowerUpOffer[0];
        public bool IsShame;

        public ChoiceSet Clone()
        {
            var options = new PowerUpOffer[Options.Length];
            for (var i = 0; i < options.Length; i++) options[i] = Options[i].Clone();
            return new ChoiceSet { Id = Id, GrantedLevel = GrantedLevel, ExpeditionId = ExpeditionId, GiftId = GiftId, IsShame = IsShame, Options = options };
        }
    }

    [Serializable]
    public sealed class PlayerProgress
    {
        public string PlayerId = "";
        public string DisplayName = "";
        public int Level = 1;
        public long XpInLevel;
        public long TotalXp;
        /// <summary>
        /// Recomputed from Level on every read, through Level - 1 steps of CostForLevel's loop.
        /// </summary>
        public long XpRequired { get { return LevelCurve.CostForLevel(Level); } }
        /// <summary>
        /// Never negative, even when XpInLevel exceeds the requirement.
        /// </summary>
        public long XpRemaining { get { return Math.Max(0, XpRequired - XpInLevel); } }
        public StatBlock Stats = new StatBlock();
        public List<PendingReward> PendingRewards = new List<PendingReward>();
        public List<ChoiceSet> ReadyChoices = new List<ChoiceSet>();
        public List<PowerUpOffer> AppliedPowerUps = new List<PowerUpOffer>();
        /// <summary>
        /// Counts every pending reward, ready or not; ReadyChoiceCount counts only the ready ones.
        /// </summary>
        public int PendingChoiceCount { get { return PendingRewards.Count; } }

        public int ReadyChoiceCount {
            get {
                var count = 0;
                foreach (var reward in PendingRewards) if (reward.Ready) count++;
                return count;
            }
        }

        /// <summary>
        /// Deep copy: the stat block, each pending reward, each choice set with its options, and
        /// each applied power-up are cloned, so editing the copy leaves the source untouched.
        /// </summary>
        public PlayerProgress Clone()
        {
            var copy = new PlayerProgress { PlayerId = PlayerId, DisplayName = DisplayName, Level = Level, XpInLevel = XpInLevel, TotalXp = TotalXp, Stats = Stats.Clone() };
            foreach (var reward in PendingRewards) copy.PendingRewards.Add(reward.Clone());
            foreach (var choice in ReadyChoices) copy.ReadyChoices.Add(choice.Clone());
            foreach (var powerup in AppliedPowerUps) copy.AppliedPowerUps.Add(powerup.Clone());
            return copy;
        }
    }

    [Serializable]
    public sealed class ExpeditionState
    {
        public string Id = "";
        public int Skulls;
        public int Coins;
        public bool IsSpecial;
        public List<string> DeadPlayers = new List<string>();

        public ExpeditionState Clone()
        {
            // The dead-player list goes into a new list, so the clone and the source do not share
            // it.
            return new ExpeditionState { Id = Id, Skulls = Skulls, Coins = Coins, IsSpecial = IsSpecial, DeadPlayers = new List<string>(DeadPlayers) };
        }
    }

    [Serializable]
    public sealed class EncounterState
    {
        public string MonsterId = "";
        public List<string> Participants = new List<string>();
        public bool Awarded;

        public EncounterState Clone()
        {
            return new EncounterState { MonsterId = MonsterId, Participants = new List<string>(Participants), Awarded = Awarded };
        }
    }

    [Serializable]
    public sealed class ProgressionSnapshot
    {
        public int SchemaVersion = 2;
        public List<PlayerProgress> Players = new List<PlayerProgress>();
        public List<string> CompletedExpeditionIds = new List<string>();
        public List<EncounterState> Encounters = new List<EncounterState>();
        /// <summary>
        /// Null until an expedition is assigned.
        /// </summary>
        public ExpeditionState ActiveExpedition;
    }

    [Serializable]
    public sealed class XpGrant
    {
        public string PlayerId = "";
        public int Xp;
    }

    [Serializable]
    public sealed class PotionDefinition
    {
        public int Xp;
        public int Price;
    }

    /// <summary>
    /// Built with a seed, it yields a repeatable sequence from System.Random; the parameterless
    /// constructor gives no such repeatability.
    /// </summary>
    public sealed class SeededRandomSource : IRandomSource
    {
        private readonly Random random;
        public SeededRandomSource(int seed) { random = new Random(seed); }
        public SeededRandomSource() { random = new Random(); }
        /// <summary>
        /// Returns a value from 0 to exclusiveUpperBound - 1, and 0 when the bound is 0.
        /// </summary>
        public int Next(int exclusiveUpperBound) { return random.Next(exclusiveUpperBound); }
    }
}
