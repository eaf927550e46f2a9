using System.Collections.Generic;

// Pure survival/presence contracts.
namespace MimesisPowerUps.Integration
{
    /// <summary>A host-curated authoritative monster master.</summary>
    public sealed class MonsterTypeEntry
    {
        public int MasterId;
        public string Name = "";
        /// <summary>
        /// Entries are controllable unless the host marks them otherwise.
        /// </summary>
        public bool CanControl = true;
        public string UnavailableReason = "";
    }
    public sealed class MonsterControlSkill
    {
        public int MasterId;
        public string Name = "";
    }

    /// <summary>Opaque authoritative status for one registered player.</summary>
    public sealed class MonsterControlSnapshot
    {
        public bool Survival, TestMode, FirstPerson, DarkVision;
        public bool Active, Pending;
        public long Generation;
        public int ActorObjectId, MonsterMasterId, HiddenBodyActorId;
        public long Health, MaxHealth;
        public bool HasServerPosition;
        public float PositionX, PositionY, PositionZ;
        /// <summary>
        /// String fields default to "" and Skills to an empty list, so a fresh snapshot has no null
        /// members.
        /// </summary>
        public string OwnerPlayerId = "";
        public string SurvivalToken = "";
        public string MonsterName = "";
        public string Status = "";
        public List<MonsterControlSkill> Skills = new List<MonsterControlSkill>();
    }

    /// <summary>Server-committed body relation or finite monster lease.</summary>
    public sealed class MonsterBodyAssignment
    {
        public int BodyActorId;
        public long Generation;
        public string PlayerId = "";
    }

    /// <summary>Local navigation and verified prefab intent; never authority over another body.</summary>
    public sealed class MonsterControlInput
    {
        public long Generation;
        public float MoveX, MoveZ, Yaw;
        public bool Sprint;
        public float AimX, AimY, AimZ;
        public bool Exit;
        /// <summary>
        /// Defaults to -1, which lies outside any list index range.
        /// </summary>
        public int SkillIndex = -1;
    }
}
