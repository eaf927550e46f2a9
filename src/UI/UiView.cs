/*
 * Serializable snapshots of the UI: connection and shop flags, money and a revision counter, one
 * row per player with level, XP and stat texts, the current reward choice with its option texts,
 * the potions on offer, and the acknowledgement of a submitted choice. No value is computed here;
 * the classes only hold data.
 */
using System;
using System.Collections.Generic;

namespace MimesisPowerUps.UI
{
    [Serializable]
    public sealed class ChoiceAckView
    {
        public bool Accepted;
        public string RequestId = "";
        public string ChoiceId = "";
        public string Message = "";
    }

    [Serializable]
    public sealed class UiState
    {
        public bool IsConnected;
        public bool IsInShop;
        public bool CanChooseRewards;
        public bool TrainDepartureBlocked;
        public long Money;
        public long Revision;
        public string LocalPlayerId = "";
        public string Status = "";
        public RewardChoiceView CurrentChoice;
        public ChoiceAckView ChoiceAck;
        public List<PlayerRow> Players = new List<PlayerRow>();
        public List<PotionView> Potions = new List<PotionView>();
        public List<string> PlayersAwaitingCells = new List<string>();
    }

    [Serializable]
    public sealed class PlayerRow
    {
        public string Id = "";
        public string Name = "Joueur";
        public int Level = 1;
        public long XpInLevel;
        /// <summary>
        /// Defaults to 10, the same value LevelCurve.CostForLevel(1) returns.
        /// </summary>
        public long XpToNextLevel = 10;
        public bool Alive;
        public List<StatRow> Stats = new List<StatRow>();
        /// <summary>
        /// Six slots, matching the six rarity labels and weights in PowerUpCatalog.
        /// </summary>
        public int[] RarityCounts = new int[6];
    }

    [Serializable]
    public sealed class StatRow
    {
        public string Name = "";
        public string Value = "";
    }

    [Serializable]
    public sealed class RewardChoiceView
    {
        public string Id = "";
        public bool IsGift;
        public bool IsShame;
        public List<RewardOptionView> Options = new List<RewardOptionView>();
    }

    [Serializable]
    public sealed class RewardOptionView
    {
        public int RarityIndex;
        /// <summary>
        /// Defaults to the first of PowerUpCatalog's rarity labels.
        /// </summary>
        public string RarityText = "Commune";
        public string BonusText = "";
        public string BonusName = "";
        public string BonusValue = "";
        public string MalusText = "";
        public string MalusName = "";
        public string MalusValue = "";
        public string MalusTitle = "";
        /// <summary>
        /// The suppressed flags sit beside the text fields, so a row can keep its bonus or malus
        /// text while marking it as suppressed.
        /// </summary>
        public bool BonusSuppressed;
        public bool MalusSuppressed;
    }

    [Serializable]
    public sealed class PotionView
    {
        public int Xp;
        public int Price;
        public int Count;
        public bool CanBuy;
        public bool CanDrink;
    }
}
