using System.Collections.Generic;
using MimesisPowerUps.Core;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// The JSON sent between the host and the clients. Kind says which fields are meant:
    /// hello, snapshot, choose, choice_result, buy, drink, guitar, survival_snapshot,
    /// survival_prop_change.
    /// </summary>
    public sealed class NetworkMessage
    {
        /// <summary>Messages with another protocol number are dropped.</summary>
        public int Protocol = 7;
        public string Kind;
        public string SessionToken;
        public string RequestId;
        public string ChoiceId;
        public int OptionIndex;
        public int PotionXp;
        public UI.UiState State;
        public Dictionary<string, StatBlock> Stats;
        public UI.ChoiceAckView ChoiceAck;
        public long MonsterBodyGeneration;
        public int MonsterHiddenBodyActorId;
        public string GuitarOwner;
        public GuitarMusicMessage Guitar;
        public long Sequence;
        public UI.SurvivalView Survival;
        public string PropRoundId;
    }
}
