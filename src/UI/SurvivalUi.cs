/*
 * Holds the data shapes and host contract for the survival-mode UI: precomputed rectangles with
 * visibility flags for the player HUD and spectator roster, the stage enum, and the calls the UI
 * makes to configure, confirm, cancel or leave a match. Stage values rise from Inactive through
 * Configuring, Confirming and Loading to Playing and Finished.
 */
using System.Collections.Generic;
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

    public struct SpectatorRosterRects
    {
        public Rect Panel;
        public Rect Header;
        public Rect View;
        public float RowHeight;
        public float ContentHeight;
        public int FontSize;
        public bool Visible;
    }

    public enum SurvivalStage
    {
        Inactive = 0,
        Configuring = 1,
        Confirming = 2,
        Loading = 3,
        PreparingHunters = 4,
        /// <summary>
        /// SelectingMonsters shares the value 4 with PreparingHunters, so a switch cannot have
        /// separate cases for both and ToString on 4 may return either name.
        /// </summary>
        SelectingMonsters = PreparingHunters,
        Playing = 5,
        Finished = 6,
    }

    public interface ISurvivalUiHost
    {
        SurvivalView GetSurvivalView();
        List<SurvivalMapView> GetSurvivalMaps();
        void ConfigureSurvival(string mapId, bool randomRoles, List<string> hunterPlayerIds);
        void ConfigureSurvivalTest(string mapId);
        void RequestSurvivalConfirmation();
        /// <summary>
        /// Requires a token string, while RequestSurvivalConfirmation takes none and returns void,
        /// so the UI must obtain the token from another host call before confirming.
        /// </summary>
        void ConfirmSurvivalStart(string confirmationToken);
        void CancelSurvivalSetup();
        void ReturnFromSurvival();
    }
}
