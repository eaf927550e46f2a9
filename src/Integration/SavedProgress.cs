using System.Collections.Generic;
using MimesisPowerUps.Core;
using Newtonsoft.Json;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// One progress-*.json file: the progression of one save slot and run, and each player's
    /// potions (player id → potion XP → count).
    /// </summary>
    public sealed class SavedProgress
    {
        public int Version = 1;
        public ProgressionSnapshot Progress;
        public Dictionary<string, Dictionary<int, int>> Potions = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>Set on reading a schema 1 file, so the migrated form is written back; never saved.</summary>
        [JsonIgnore]
        public bool NeedsMigration;
    }
}
