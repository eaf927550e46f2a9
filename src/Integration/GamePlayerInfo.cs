namespace MimesisPowerUps.Integration
{
    /// <summary>One immutable display row; callers must not retain native objects here.</summary>
    public sealed class GamePlayerInfo
    {
        /// <summary>
        /// Nothing here validates the fields, so Id and Name may be null.
        /// </summary>
        public string Id;
        public string Name;
        public bool Alive;
        public bool IsHost;
    }
}
