/*
 * Declares plain data classes for the UI: survival round state with minimap geometry, reward
 * choices, player rows, potions and acknowledgements. UiLayout computes screen rectangles for the
 * spectator roster and the XP, stamina and level HUD. It works from screen size, UI scale, an
 * optional inventory rectangle in physical pixels, and user offsets. Its functions are pure: they
 * replace non-finite or nonpositive inputs and convert to scaled units before placing anything.
 */
using System;
using System.Collections.Generic;
using MimesisPowerUps.Core;

namespace MimesisPowerUps.UI
{
    [Serializable]
    public sealed class SurvivalView
    {
        public SurvivalStage Stage;
        public bool IsHost;
        public bool CanConfigure;
        public bool IsHunter;
        public bool HasShotgun;
        public bool CanReturn;
        public bool TestMode;
        public bool RandomRoles = true;
        public string LocalPlayerId = "";
        public long ConfigurationRevision;
        public string RoundId = "";
        public string MapId = "";
        public string MapName = "";
        public int RequiredHunters;
        public int SecondsRemaining;
        public string Notice = "";
        public string ConfirmationToken = "";
        public string ResultText = "";
        public SurvivalMinimapView Minimap;
        public List<SurvivalPlayerView> Players = new List<SurvivalPlayerView>();
    }

    [Serializable]
    public sealed class SurvivalPlayerView
    {
        public string Id = "";
        public string Name = "Joueur";
        public bool Alive = true;
        public bool IsHunter;
        public bool HasShotgun;
    }

    [Serializable]
    public sealed class SurvivalMapView
    {
        public string Id = "";
        public string Name = "";
        public bool Available = true;
        public string UnavailableReason = "";
    }

    [Serializable]
    public sealed class SurvivalMinimapView
    {
        public float MinX;
        public float MaxX;
        public float MinZ;
        public float MaxZ;
        public List<SurvivalWallSegment> Walls = new List<SurvivalWallSegment>();
        public List<SurvivalMapMarker> Markers = new List<SurvivalMapMarker>();
    }

    [Serializable]
    public sealed class SurvivalWallSegment
    {
        public float X1;
        public float Z1;
        public float X2;
        public float Z2;
    }

    [Serializable]
    public sealed class SurvivalMapMarker
    {
        public string PlayerId = "";
        public bool IsHunter;
        public bool Alive = true;
        public float X;
        public float Z;
    }

    public sealed class MonsterPreviewView
    {
        public int MasterId;
        public object Texture;
        public bool IsLoading;
        public string Status = "";
    }

    public static class UiLayout
    {
        public const float XpWidth = 360f;
        public const float XpHeight = 38f;
        public const float XpGap = 12f;
        public const float DefaultXpOffsetY = 200f;

        /// <summary>
        /// Returns an invisible default for zero players, non-finite sizes, or screens below 144 by
        /// 100, which keeps panel and view sizes positive. Font size steps down with crowding: 16
        /// up to 8 players, 14 up to 24, else 12. Each row adds the 12-unit gap. With 10 players on
        /// 1920 by 1080, rows are 26 and content 260, and the panel is 250 wide and 310 tall,
        /// centred at y 385.
        /// </summary>
        public static SpectatorRosterRects SpectatorRoster(float width, float height, int players)
        {
            var result = new SpectatorRosterRects();
            if (players <= 0 || !Finite(width) || !Finite(height) || width < 144f || height < 100f)
                return result;

            result.FontSize = players <= 8 ? 16 : players <= 24 ? 14 : 12;
            result.RowHeight = result.FontSize + XpGap;
            result.ContentHeight = players * result.RowHeight;
            float panelWidth = Math.Min(250f, width - 36f);
            // Tall content is not squeezed: the panel stops 40 short of the screen height, and
            // ContentHeight can then exceed the view height.
            float panelHeight = Math.Min(50f + result.ContentHeight, height - 40f);
            result.Panel = new UnityEngine.Rect(18f, (height - panelHeight) * 0.5f, panelWidth, panelHeight);
            result.Header = new UnityEngine.Rect(result.Panel.x + XpGap, result.Panel.y + 10f, panelWidth - XpGap * 2f, 23f);
            result.View = new UnityEngine.Rect(result.Panel.x + XpGap, result.Panel.y + 40f, panelWidth - XpGap * 2f, panelHeight - 50f);
            result.Visible = true;
            return result;
        }

        /// <summary>
        /// Works in scaled units: screen size is divided by scale, with floors of 32 by 64. The
        /// code treats y as growing downward, so yMin is a top edge.
        /// </summary>
        public static PlayerHudRects PlayerHud(float screenWidth, float screenHeight, float scale, bool hasInventory,
            UnityEngine.Rect physicalBounds, float offsetX, float offsetY)
        {
            scale = Finite(scale) && scale > 0f ? scale : 1f;
            float width = Finite(screenWidth) ? Math.Max(32f, screenWidth / scale) : 32f;
            float height = Finite(screenHeight) ? Math.Max(64f, screenHeight / scale) : 64f;
            float barWidth = Math.Min(XpWidth, width - 24f);
            offsetX = Finite(offsetX) ? offsetX : 0f;
            offsetY = Finite(offsetY) ? offsetY : DefaultXpOffsetY;
            // The inventory counts only if its bounds are finite, larger than one pixel each way,
            // have their top on screen and overlap the screen horizontally. These checks use
            // unscaled screen sizes because the bounds are still physical. Otherwise a
            // 72-unit-tall fallback rectangle centred near the bottom is used.
            bool inventoryValid = hasInventory &&
                                  Finite(physicalBounds.x) && Finite(physicalBounds.y) &&
                                  Finite(physicalBounds.width) && Finite(physicalBounds.height) &&
                                  physicalBounds.width > 1f && physicalBounds.height > 1f &&
                                  physicalBounds.yMin >= 0f && physicalBounds.yMin < screenHeight &&
                                  physicalBounds.xMax > 0f && physicalBounds.xMin < screenWidth;
            var inventory = inventoryValid
                ? new UnityEngine.Rect(physicalBounds.x / scale, physicalBounds.y / scale,
                    physicalBounds.width / scale, physicalBounds.height / scale)
                : new UnityEngine.Rect((width - barWidth) * 0.5f, Math.Max(XpGap, height - 105f), barWidth, 72f);
            // Clamps the bar centre so the bar keeps the 12-unit gap from both sides, whatever
            // offsetX is.
            float centerX = Math.Max(barWidth * 0.5f + XpGap,
                Math.Min(width - barWidth * 0.5f - XpGap, width * 0.5f + offsetX));

            float xpY = inventoryValid ? inventory.yMin - XpGap : height - XpGap;
            float safeXpY = inventoryValid
                ? xpY - Math.Max(0f, offsetY - DefaultXpOffsetY)
                : height - offsetY + XpHeight;
            // The bar never drops below the inventory top minus the gap, and offsets can only
            // raise it. Without inventory, at height 1080 with offsetY 200, xpY is 1068 and
            // safeXpY is 918, so firstY is 918. The clamp keeps safeXpY between 70 and height
            // minus 12.
            float firstY = Math.Min(xpY, UnityEngine.Mathf.Clamp(safeXpY, 70f, height - XpGap));
            var result = new PlayerHudRects();
            result.XpRail = new UnityEngine.Rect(centerX - barWidth * 0.5f, firstY - 4f, barWidth, 4f);
            result.XpValue = new UnityEngine.Rect(centerX - barWidth * 0.5f, firstY - 26f, barWidth, 19f);

            // Stamina takes 60 percent of the bar width and stacks above the XP value text. It is
            // hidden when its label would start less than 12 units from the top.
            float staminaWidth = barWidth * 0.60f;
            result.StaminaRail = new UnityEngine.Rect(centerX - staminaWidth * 0.5f, firstY - 42f, staminaWidth, 6f);
            result.StaminaLabel = new UnityEngine.Rect(centerX - staminaWidth * 0.5f, firstY - 58f, staminaWidth, 13f);
            result.ShowStamina = result.StaminaLabel.yMin >= XpGap;

            // The level block sits 4 units under the inventory, centred on the screen rather than
            // on the offset bar, and shows only with at least 18 units to spare. With the fallback
            // inventory at height 1080, it starts at 1051 with 25 available, so it is not compact
            // and gets a 9-unit label and a 16-unit value.
            float levelTop = inventory.yMax + 4f;
            float available = height - 4f - levelTop;
            result.ShowLevel = available >= 18f;
            float levelWidth = Math.Min(180f, width - 24f);
            float levelCenterX = width * 0.5f;
            if (result.ShowLevel)
            {
                float levelHeight = Math.Min(32f, available);
                result.CompactLevel = levelHeight < 23f;
                float labelHeight = result.CompactLevel ? 0f : levelHeight >= 30f ? 11f : 9f;
                result.LevelLabel = new UnityEngine.Rect(levelCenterX - levelWidth * 0.5f, levelTop, levelWidth, labelHeight);
                result.LevelValue = new UnityEngine.Rect(levelCenterX - levelWidth * 0.5f, levelTop + labelHeight,
                    levelWidth, levelHeight - labelHeight);
            }
            return result;
        }

        /// <summary>
        /// Places a single XP bar by rules that differ from PlayerHud. Screen sizes are not checked
        /// for finiteness, bar height is capped at 38, and the inventory counts only when its
        /// scaled top leaves room for the bar plus two gaps. Without inventory, the bar's top sits
        /// offsetY above the bottom edge.
        /// </summary>
        public static UnityEngine.Rect XpRect(float screenWidth, float screenHeight, float scale, bool hasInventory,
            UnityEngine.Rect physicalBounds, float offsetX, float offsetY)
        {
            scale = Finite(scale) && scale > 0f ? scale : 1f;

            float width = Math.Max(32f, screenWidth / scale);
            float height = Math.Max(64f, screenHeight / scale);
            float barWidth = Math.Min(XpWidth, width - 24f);
            float barHeight = Math.Min(XpHeight, height - 24f);
            offsetX = Finite(offsetX) ? offsetX : 0f;
            offsetY = Finite(offsetY) ? offsetY : DefaultXpOffsetY;
            bool inventoryValid = hasInventory &&
                                  Finite(physicalBounds.x) && Finite(physicalBounds.y) &&
                                  Finite(physicalBounds.width) && Finite(physicalBounds.height) &&
                                  physicalBounds.width > 1f && physicalBounds.height > 1f &&
                                  physicalBounds.yMin / scale >= barHeight + XpGap + XpGap;

            float centerX = width * 0.5f;
            float y = height - offsetY;
            if (inventoryValid)
            {
                // Keep its landing pad clear even when the player moves the XP bar.
                float inventoryTop = physicalBounds.yMin / scale;
                y = inventoryTop - XpGap - barHeight - Math.Max(0f, offsetY - DefaultXpOffsetY);
            }

            // The final clamps keep the bar 12 units from each edge. At scale 1 with width 1920
            // and offsetX 0, x is 960 minus 180, which is 780.
            return new UnityEngine.Rect(Math.Max(XpGap, Math.Min(width - barWidth - XpGap, centerX - barWidth * 0.5f + offsetX)),
                Math.Max(XpGap, Math.Min(height - barHeight - XpGap, y)),
                barWidth, barHeight);
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    [Serializable]
    public sealed class ChoiceAckView
    {
        public bool Accepted;
        public string RequestId = "";
        public string ChoiceId = "";
        public string Message = "";
    }

    [Serializable]
    public sealed class UiState
    {
        public bool IsConnected;
        public bool IsInShop;
        public bool CanChooseRewards;
        public bool TrainDepartureBlocked;
        public long Money;
        public long Revision;
        public RewardChoiceView CurrentChoice;
        public ChoiceAckView ChoiceAck;
        public List<string> PlayersAwaitingCells = new List<string>();
        public string LocalPlayerId = "";
        public string Status = string.Empty;
        public List<PlayerRow> Players = new List<PlayerRow>();
        public List<PotionView> Potions = new List<PotionView>();
    }

    [Serializable]
    public sealed class PlayerRow
    {
        public string Id = string.Empty;
        public string Name = "Joueur";
        public int Level = 1;
        public long XpInLevel;
        /// <summary>
        /// Defaults to 10, the cost LevelCurve gives level 1, which matches Level's default.
        /// </summary>
        public long XpToNextLevel = 10;
        public bool Alive;
        public List<StatRow> Stats = new List<StatRow>();
    }

    [Serializable]
    public sealed class StatRow
    {
        public string Name = string.Empty;
        public string Value = string.Empty;
    }

    [Serializable]
    public sealed class RewardChoiceView
    {
        public string Id = string.Empty;
        public bool IsGift;
        public bool IsShame;
        public List<RewardOptionView> Options = new List<RewardOptionView>();
    }

    [Serializable]
    public sealed class RewardOptionView
    {
        public int RarityIndex;
        /// <summary>
        /// Defaults to the label RarityLabel returns for index 0, which matches RarityIndex's
        /// default.
        /// </summary>
        public string RarityText = "Commune";
        public string BonusText = string.Empty;
        public string BonusName = string.Empty;
        public string BonusValue = string.Empty;
        public string MalusText = string.Empty;
        public string MalusName = string.Empty;
        public string MalusValue = string.Empty;
        public string MalusTitle = string.Empty;
        public bool BonusSuppressed;
    }

    [Serializable]
    public sealed class PotionView
    {
        public int Xp;
        public int Price;
        public int Count;
        public bool CanBuy;
        public bool CanDrink;
    }
}
