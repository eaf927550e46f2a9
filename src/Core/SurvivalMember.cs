/*
 * Holds a member's id, name, alive and connected flags, hunter role and shotgun flag; Copy returns
 * a new instance with all six fields copied.
 */
namespace MimesisPowerUps.Core {
    public sealed class SurvivalMember {
        public string Id = "";
        public string Name = "";
        public bool Alive = true;
        public bool Connected = true;
        public bool IsHunter;
        public bool HasShotgun;

        public SurvivalMember Copy() {
            return new SurvivalMember { Id = Id, Name = Name, IsHunter = IsHunter, HasShotgun = HasShotgun, Alive = Alive, Connected = Connected };
        }
    }
}
