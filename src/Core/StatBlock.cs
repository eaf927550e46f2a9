/*
 * Declares the enumerations the core shares: rarity grades, shame and malus options, the six
 * player stats, and reward sources.
 */
namespace MimesisPowerUps.Core
{
    public enum Rarity { Common, Uncommon, Rare, Epic, Legendary }
    public enum ShamePolicy { Unresolved, LowerBonusHigherMalus, SwapPercentageValues, HalfBonusDoubleMalus }
    public enum MalusTier { Common, Uncommon, Bahaha, Shame, PickMeUp }
    public enum Stat { Health, Strength, Stamina, RadiationCapacity, Speed, ItemCapacity }
    public enum RewardSource { Combat, Survival, Potion }
}
