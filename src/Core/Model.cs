/*
 * Defines the serializable progression state: per-player level, XP, stats and reward queues, plus
 * expedition and encounter records gathered in ProgressionSnapshot. StatBlock.Set passes each
 * value through StatRules.Clamp, so values written that way stay within per-stat bounds, and item
 * capacity stays whole. Most types offer Clone, which copies nested lists and objects so a copy
 * can change without touching its source.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.Core
{
    [Serializable]
    public sealed class CoreOptions
    {
        public ShamePolicy ShamePolicy = ShamePolicy.HalfBonusDoubleMalus;
        public bool AvoidIneffectiveStats = true;
    }

    [Serializable]
    public sealed class StatBlock
    {
        public double Health = 100, Strength = 100, Stamina = 100,
            RadiationCapacity = 100, Speed = 100;
        public int ItemCapacity = 3;
        /// <summary>
        /// ItemCapacity is stored as an int and returned widened to double, so all stats share one
        /// numeric interface.
        /// </summary>
        public double Get(Stat stat) { switch (stat) {
            case Stat.Health: return Health; case Stat.Strength: return Strength;
            case Stat.Stamina: return Stamina; case Stat.RadiationCapacity: return RadiationCapacity;
            case Stat.Speed: return Speed; case Stat.ItemCapacity: return ItemCapacity;
            default: throw new ArgumentOutOfRangeException(nameof(stat)); } }
        /// <summary>
        /// Clamps before the switch, so Set(Health, 250) stores 200 and Set(ItemCapacity, 4.9)
        /// stores 4. NaN or infinity throws from Clamp and leaves the block unchanged.
        /// </summary>
        public void Set(Stat stat, double value) {
            value = StatRules.Clamp(stat, value); switch (stat) {
            case Stat.Health: Health = value; break;
            case Stat.Strength: Strength = value; break; case Stat.Stamina: Stamina = value; break;
            case Stat.RadiationCapacity: RadiationCapacity = value; break;
            case Stat.Speed: Speed = value; break;
            case Stat.ItemCapacity: ItemCapacity = (int)value; break;
            default: throw new ArgumentOutOfRangeException(nameof(stat)); } }
        public StatBlock Clone() => new StatBlock { Health = Health, Strength = Strength,
            Stamina = Stamina, RadiationCapacity = RadiationCapacity, Speed = Speed,
            ItemCapacity = ItemCapacity };

        /// <summary>
        /// Needed whenever the public fields were assigned directly, because such assignments
        /// bypass Set and its bounds.
        /// </summary>
        public void ClampAll()
        {
            foreach (Stat stat in StatRules.All) Set(stat, Get(stat));
        }
    }
    public static class StatRules
    {
        public static readonly Stat[] All = { Stat.Health, Stat.Strength, Stat.Stamina,
            Stat.RadiationCapacity, Stat.Speed, Stat.ItemCapacity };
        /// <summary>
        /// Percentage stats range from 50 to 150, except Health and Stamina, which reach 200.
        /// ItemCapacity ranges from 2 to 5.
        /// </summary>
        public static double Minimum(Stat stat) => stat == Stat.ItemCapacity ? 2 : 50;
        public static double Maximum(Stat stat) => stat == Stat.Health || stat == Stat.Stamina ? 200
            : stat == Stat.ItemCapacity ? 5 : 150;
        public static bool IsPercentage(Stat stat) => stat != Stat.ItemCapacity;
        /// <summary>
        /// Non-finite values throw rather than clamp. ItemCapacity is floored before bounding, so
        /// 1.9 becomes 1 and then 2, and 7 becomes 5.
        /// </summary>
        public static double Clamp(Stat stat, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentOutOfRangeException(nameof(value));
            if (!IsPercentage(stat)) value = Math.Floor(value);
            return Math.Max(Minimum(stat), Math.Min(Maximum(stat), value));
        }
        /// <summary>
        /// Returns the change that would actually land after clamping. Health at 190 with a desired
        /// +12 requests 202, clamps to 200 and yields 10. A result of 0 means the stat is already
        /// at its bound in that direction.
        /// </summary>
        public static double EffectiveDelta(StatBlock stats, Stat stat, double desiredDelta)
        {
            double requested = stats.Get(stat) + desiredDelta;
            return Clamp(stat, requested) - stats.Get(stat);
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
        /// Uses fr-FR, so the decimal separator is a comma and at most two decimals show: 12.5
        /// formats as "12,5 %". The percent suffix appears only for percentage stats.
        /// </summary>
        public static string Format(Stat stat, double value)
        {
            string number = value.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
            return number + (IsPercentage(stat) ? " %" : "");
        }
        /// <summary>
        /// Only positive deltas get an explicit plus sign. Negative deltas carry their minus from
        /// number formatting, and zero shows unsigned.
        /// </summary>
        public static string FormatDelta(Stat stat, double delta)
        {
            return (delta > 0 ? "+" : "") + Format(stat, delta);
        }
    }

    [Serializable]
    public sealed class PendingReward
    {
        public int GrantedLevel;
        public string ExpeditionId = "", GiftId = "";
        /// <summary>
        /// ForcedRarity defaults to -1, which lies outside the five rarity indices.
        /// </summary>
        public int ForcedRarity = -1; public bool Ready, IsShame;
        public PendingReward Clone() => new PendingReward { GrantedLevel = GrantedLevel,
            ExpeditionId = ExpeditionId, GiftId = GiftId, ForcedRarity = ForcedRarity,
            Ready = Ready, IsShame = IsShame };
    }

    [Serializable]
    public sealed class PowerUpOffer
    {
        public string Id = "";
        public Rarity Rarity;
        public MalusTier MalusTier;
        public Stat BonusStat, MalusStat;
        public double BonusAmount, MalusAmount, RolledBonusAmount, RolledMalusAmount;
        public bool IsShame;
        public PowerUpOffer Clone() => new PowerUpOffer { Id = Id, Rarity = Rarity,
            MalusTier = MalusTier, BonusStat = BonusStat, BonusAmount = BonusAmount,
            MalusStat = MalusStat, MalusAmount = MalusAmount,
            RolledBonusAmount = RolledBonusAmount, RolledMalusAmount = RolledMalusAmount,
            IsShame = IsShame };
    }

    [Serializable]
    public sealed class ChoiceSet
    {
        public string Id = "", ExpeditionId = "", GiftId = "";
        public int GrantedLevel; public bool IsShame;
        public PowerUpOffer[] Options = Array.Empty<PowerUpOffer>();
        /// <summary>
        /// Clones each offer as well as the array, so edits to the copy's options never reach the
        /// original.
        /// </summary>
        public ChoiceSet Clone()
        {
            var copy = new PowerUpOffer[Options.Length];
            for (int i = 0; i < copy.Length; i++) copy[i] = Options[i].Clone();
            return new ChoiceSet { Id = Id, GrantedLevel = GrantedLevel,
                ExpeditionId = ExpeditionId, GiftId = GiftId, IsShame = IsShame,
                Options = copy };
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
        /// Recomputed on every read by walking CostForLevel, so its cost grows with Level.
        /// </summary>
        public long XpRequired => LevelCurve.CostForLevel(Level);
        /// <summary>
        /// Floored at 0, so an XpInLevel above the requirement never reports a negative remainder.
        /// </summary>
        public long XpRemaining => Math.Max(0L, XpRequired - XpInLevel);
        public int PendingChoiceCount => PendingRewards.Count;
        /// <summary>
        /// Counts PendingRewards flagged Ready, not the entries in ReadyChoices; the two lists are
        /// separate.
        /// </summary>
        public int ReadyChoiceCount => PendingRewards.FindAll(reward => reward.Ready).Count;
        public StatBlock Stats = new StatBlock();
        public List<PendingReward> PendingRewards = new List<PendingReward>();
        public List<ChoiceSet> ReadyChoices = new List<ChoiceSet>();
        public List<PowerUpOffer> AppliedPowerUps = new List<PowerUpOffer>();
        /// <summary>
        /// Clones the stats and every pending reward, choice set and applied offer, so the copy
        /// shares no mutable object with the source.
        /// </summary>
        public PlayerProgress Clone()
        {
            var copy = new PlayerProgress { PlayerId = PlayerId, DisplayName = DisplayName,
                Level = Level, XpInLevel = XpInLevel, TotalXp = TotalXp, Stats = Stats.Clone() };
            foreach (var reward in PendingRewards) copy.PendingRewards.Add(reward.Clone());
            foreach (var choice in ReadyChoices) copy.ReadyChoices.Add(choice.Clone());
            foreach (var power in AppliedPowerUps) copy.AppliedPowerUps.Add(power.Clone());
            return copy;
        }
    }

    [Serializable]
    public sealed class ExpeditionState
    {
        public string Id = "";
        public List<string> DeadPlayers = new List<string>();
        public int Skulls, Coins;
        public bool IsSpecial;
        /// <summary>
        /// Copies DeadPlayers into a new list so the clone's list can change independently.
        /// </summary>
        public ExpeditionState Clone() => new ExpeditionState { Id = Id,
            DeadPlayers = new List<string>(DeadPlayers), Skulls = Skulls, Coins = Coins, IsSpecial = IsSpecial };
    }

    [Serializable]
    public sealed class EncounterState
    {
        public string MonsterId = "";
        public List<string> Participants = new List<string>();
        public bool Awarded;
        /// <summary>
        /// Participants is copied into a new list for the same reason.
        /// </summary>
        public EncounterState Clone() => new EncounterState { MonsterId = MonsterId,
            Participants = new List<string>(Participants), Awarded = Awarded };
    }

    [Serializable]
    public sealed class ProgressionSnapshot
    {
        public int SchemaVersion = 2;
        public List<PlayerProgress> Players = new List<PlayerProgress>();
        public ExpeditionState ActiveExpedition;
        public List<string> CompletedExpeditionIds = new List<string>();
        public List<EncounterState> Encounters = new List<EncounterState>();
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
}
