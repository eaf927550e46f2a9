namespace MimesisPowerUps.Core {
    /// <summary>
    /// One object a prop can look like: the game's item id, its name and the size of its box.
    /// </summary>
    public sealed class PropHuntObjectDefinition {
        public int ItemId;
        public string Name = "";
        public float SizeX;
        public float SizeY;
        public float SizeZ;

        /// <summary>
        /// The same rule as the session's prop checks: a positive id, a name of at most 512
        /// characters, and each side finite and between 0.06 and 4.
        /// </summary>
        public bool IsValid() {
            return ItemId > 0 && !string.IsNullOrWhiteSpace(Name) && Name.Length <= 512 && Side(SizeX) && Side(SizeY) && Side(SizeZ);
        }

        static bool Side(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= .06f && value <= 4f; }

        public PropHuntObjectDefinition Copy() {
            return new PropHuntObjectDefinition { ItemId = ItemId, Name = Name, SizeX = SizeX, SizeY = SizeY, SizeZ = SizeZ };
        }
    }
}
