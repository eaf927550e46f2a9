/*
 * Defines small host interfaces, one per capability, that the overlay UI calls instead of reaching
 * into the game directly: choice submission, inventory bounds and centering, local death, monster
 * previews, stamina HUD, potion and power-up actions with input capture, and a render flag. Each
 * Try method returns a bool saying whether its out value is usable.
 */
using MimesisPowerUps.Core;
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public interface IChoiceRequestHost
    {
        /// <summary>
        /// Unlike IUiHost.ChoosePowerUp, this also carries a requestId alongside the choice and
        /// option index.
        /// </summary>
        void SubmitPowerUpChoice(string requestId, string choiceId, int optionIndex);
    }

    public interface IInventoryAlignmentHost
    {
        void SetInventoryCentered(bool centered);
    }

    public interface ILocalLifeHost
    {
        bool TryGetLocalDeath(out bool dead);
    }

    public interface IMonsterPreviewCacheHost
    {
        MonsterPreviewView GetMonsterPreview(int masterId);
    }

    /// <summary>
    /// The parameterless GetMonsterPreview takes no id, so it can only return what the
    /// implementation tracks from earlier Select and Clear calls, whereas IMonsterPreviewCacheHost
    /// looks up by id on each call.
    /// </summary>
    public interface IMonsterPreviewHost
    {
        void SelectMonsterPreview(int masterId);
        MonsterPreviewView GetMonsterPreview();
        void ClearMonsterPreview();
    }

    public interface IPlayerHudHost
    {
        bool TryGetStamina(out float current, out float maximum);
        void SetStaminaReplaced(bool replaced);
    }

    public interface IUiHost
    {
        UiState GetState();
        void ChoosePowerUp(string choiceId, int optionIndex);
        void BuyPotion(int xp);
        void DrinkPotion(int xp);
        void SetInputCaptured(bool captured);
    }

    public interface IUiLayoutHost
    {
        bool TryGetInventoryBounds(out Rect bounds);
    }

    public interface IUiVisibilityHost
    {
        bool CanRenderModUi { get; }
    }
}
