/*
 * Host contract the survival screens use: read the view and map list, configure a round or solo
 * test, confirm it by token, then cancel or return.
 */
using System.Collections.Generic;

namespace MimesisPowerUps.UI
{
    public interface ISurvivalUiHost
    {
        SurvivalView GetSurvivalView();
        List<SurvivalMapView> GetSurvivalMaps();
        void ConfigureSurvival(string mapId, bool randomRoles, List<string> hunterPlayerIds);
        void ConfigureSurvivalTest(string mapId);
        void RequestSurvivalConfirmation();
        void ConfirmSurvivalStart(string confirmationToken);
        void CancelSurvivalSetup();
        void ReturnFromSurvival();
    }
}
