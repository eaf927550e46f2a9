/*
 * Host contracts the UI controller queries: whether mod UI may render, the local player's death
 * state, and stamina values plus a switch for replacing the stamina display.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using MimesisPowerUps.Core;
using MimesisPowerUps.Integration;

namespace MimesisPowerUps.UI
{
    public interface IUiVisibilityHost
    {
        bool CanRenderModUi { get; }
    }

    public interface ILocalLifeHost
    {
        bool TryGetLocalDeath(out bool dead);
    }

    public interface IPlayerHudHost
    {
        bool TryGetStamina(out float current, out float maximum);
        void SetStaminaReplaced(bool replaced);
    }
}
