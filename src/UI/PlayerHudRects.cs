/*
 * Layout result for the player HUD: rectangles for stamina, experience and level, plus flags
 * choosing what to show.
 */
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public struct PlayerHudRects
    {
        public Rect StaminaLabel;
        public Rect StaminaRail;
        public Rect XpValue;
        public Rect XpRail;
        public Rect LevelLabel;
        public Rect LevelValue;
        public bool ShowStamina;
        public bool ShowLevel;
        public bool CompactLevel;
    }
}
