/*
 * Host contract for the main panel: read state, pick a power-up option, buy or drink potions by
 * xp, and capture input.
 */
using UnityEngine.EventSystems;
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;

namespace MimesisPowerUps.UI
{
    public interface IUiHost
    {
        UiState GetState();
        void ChoosePowerUp(string choiceId, int optionIndex);
        void BuyPotion(int xp);
        void DrinkPotion(int xp);
        void SetInputCaptured(bool captured);
    }
}
