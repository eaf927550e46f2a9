/*
 * Small host contracts for submitting a power-up choice against a request, reading inventory
 * bounds for layout, and toggling inventory centring.
 */
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public interface IChoiceRequestHost
    {
        void SubmitPowerUpChoice(string requestId, string choiceId, int optionIndex);
    }

    public interface IUiLayoutHost
    {
        bool TryGetInventoryBounds(out Rect bounds);
    }

    public interface IInventoryAlignmentHost
    {
        void SetInventoryCentered(bool centered);
    }
}
