using System;
using System.Collections.Generic;

namespace MimesisPowerUps.UI
{
    [Serializable]
    public sealed class CheatItemView
    {
        public int Id;
        public string Name = "";
    }

    /// <summary>
    /// UnavailableReason says why CanControl is false; it stays empty for a controllable monster.
    /// </summary>
    [Serializable]
    public sealed class CheatMonsterView
    {
        public int Id;
        public string Name = "";
        public bool CanControl;
        public string UnavailableReason = "";
    }

    /// <summary>
    /// One host action. Kind says which fields are read: ItemId for SpawnItem, MonsterId for
    /// ControlMonster, PlayerId with Xp, StatIndex and StatValue, or RarityIndex for the player
    /// actions. StatIndex follows StatRules.All and RarityIndex the six rarities, Commune first.
    /// </summary>
    [Serializable]
    public sealed class CheatRequest
    {
        public CheatCommandKind Kind;
        public int ItemId;
        public string PlayerId = "";
        public long Xp;
        public int StatIndex;
        public double StatValue;
        public int RarityIndex;
        public int MonsterId;
    }

    /// <summary>
    /// The local monster control as the overlay shows it. IsStarting covers the spawn before
    /// control begins; Skills lists the skill names in key order (1 to 9).
    /// </summary>
    [Serializable]
    public sealed class MonsterControlView
    {
        public bool Active;
        public bool IsStarting;
        public string Name = "";
        public long Health;
        public long MaxHealth;
        public string Status = "";
        public List<string> Skills = new List<string>();
    }
}
