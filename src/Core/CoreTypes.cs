/*
 * Declares the shared enums for stats, rarities, malus tiers, shame policies and reward sources,
 * plus an interface for drawing a random integer below a given bound.
 */
namespace MimesisPowerUps.Core {
    public enum Stat { Health, Strength, Stamina, RadiationCapacity, Speed, ItemCapacity }
    public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic }
    public enum MalusTier { Common, Uncommon, Bahaha, Shame, PickMeUp, None }
    public enum ShamePolicy { Unresolved, LowerBonusHigherMalus, SwapPercentageValues, HalfBonusDoubleMalus, DeferUntilReconnect }
    public enum RewardSource { Combat, Survival, Potion, ItemReturn }

    public interface IRandomSource {
        int Next(int exclusiveUpperBound);
    }
}
