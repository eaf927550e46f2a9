/*
 * Computes on-screen rectangles for the HUD: a spectator roster panel along the left edge, and an
 * XP bar with a stamina meter and level readout placed relative to the inventory. Screen sizes and
 * inventory bounds arrive in physical pixels and are divided by the UI scale. Non-finite scale and
 * offsets are caught through Finite and replaced by fallbacks. PlayerHud lays out the whole stack,
 * while XpRect places the XP bar alone, with its own rule for when the inventory leaves room above
 * it.
 */
using UnityEngine;

namespace MimesisPowerUps.UI
{
    public static class UiLayout
    {
        /// <summary>
        /// Maximum width of the XP bar; narrower screens shrink it to width - 24.
        /// </summary>
        public const float XpWidth = 360f;
        public const float XpHeight = 38f;
        /// <summary>
        /// Serves both as the margin to the screen edges and as the spacing between stacked
        /// elements.
        /// </summary>
        public const float XpGap = 12f;
        /// <summary>
        /// Default vertical offset. Any offset beyond it becomes extra space between the XP bar and
        /// a measured inventory.
        /// </summary>
        public const float DefaultXpOffsetY = 200f;

        /// <summary>
        /// Returns the default struct, with Visible false, when there are no players, a size is not
        /// finite, or the area is under 144 by 100. The font shrinks as the roster grows: 16 for up
        /// to 8 players, 14 for up to 24, 12 beyond that. Each row is the font size plus 12. With
        /// 10 players on an 800 by 600 area, rows are 26 high, content is 260, and the panel is 250
        /// by 310 at x 18, y 145.
        /// </summary>
        public static SpectatorRosterRects SpectatorRoster(
            float width,
            float height,
            int players)
        {
            var result = default(SpectatorRosterRects);
            if (players <= 0 || !Finite(width) || !Finite(height) ||
                width < 144f ||
                height < 100f)
            {
                return result;
            }

            var font = players <= 8
                ? 16
                : players <= 24
                    ? 14
                    : 12;
            result.FontSize = font;
            result.RowHeight = font + XpGap;
            result.ContentHeight = players * result.RowHeight;
            var panelWidth = Mathf.Min(
                250f,
                width - 36f);
            // The panel grows with its content but keeps 20 units clear at the top and bottom.
            // With 30 players in a 600-high area, content is 720 while the panel caps at 560,
            // which leaves a 510-high view.
            var panelHeight = Mathf.Min(
                50f + result.ContentHeight,
                height - 40f);
            result.Panel = new Rect(
                18f,
                (height - panelHeight) * 0.5f,
                panelWidth,
                panelHeight);
            result.Header = new Rect(
                result.Panel.x + XpGap,
                result.Panel.y + 10f,
                panelWidth - 24f,
                23f);
            result.View = new Rect(
                result.Panel.x + XpGap,
                result.Panel.y + 40f,
                panelWidth - 24f,
                panelHeight - 50f);
            result.Visible = true;
            return result;
        }

        /// <summary>
        /// Converts the screen to logical units by dividing by the scale, with a floor of 32 by 64.
        /// From topY upward it stacks the XP rail, the XP value, the stamina rail and the stamina
        /// label, and it puts the level readout below the inventory. An unmeasured inventory falls
        /// back to a 72-high box near the bottom.
        /// </summary>
        public static PlayerHudRects PlayerHud(
            float screenWidth,
            float screenHeight,
            float scale,
            bool hasInventory,
            Rect physicalBounds,
            float offsetX,
            float offsetY)
        {
            var safeScale = Finite(scale) && scale > 0f ? scale : 1f;
            var width = Finite(screenWidth) ? Mathf.Max(32f, screenWidth / safeScale) : 32f;
            var height = Finite(screenHeight) ? Mathf.Max(64f, screenHeight / safeScale) : 64f;
            var xpWidth = Mathf.Min(XpWidth, width - 24f);
            offsetX = Finite(offsetX) ? offsetX : 0f;
            offsetY = Finite(offsetY) ? offsetY : DefaultXpOffsetY;
            // The measured bounds count only when they are finite, larger than 1 pixel each way,
            // and overlap the screen. The test uses physical pixels, before the division by scale.
            var anchored = hasInventory && Finite(physicalBounds.x) &&
                Finite(physicalBounds.y) && Finite(physicalBounds.width) &&
                Finite(physicalBounds.height) && physicalBounds.width > 1f &&
                physicalBounds.height > 1f && physicalBounds.yMin >= 0f &&
                physicalBounds.yMin < screenHeight && physicalBounds.xMax > 0f &&
                physicalBounds.xMin < screenWidth;
            var inventoryRect = anchored
                ? new Rect(
                    physicalBounds.x / safeScale,
                    physicalBounds.y / safeScale,
                    physicalBounds.width / safeScale,
                    physicalBounds.height / safeScale)
                : new Rect(
                    (width - xpWidth) * 0.5f,
                    Mathf.Max(XpGap, height - 105f),
                    xpWidth,
                    72f);
            // Keeps the XP bar at least 12 units from each side, whatever offsetX asks for.
            var centerX = Mathf.Clamp(
                width * 0.5f + offsetX,
                xpWidth * 0.5f + XpGap,
                width - (xpWidth * 0.5f) - XpGap);
            var inventoryTopGap = hasInventory
                ? Mathf.Max(0f, offsetY - DefaultXpOffsetY)
                : 0f;
            var stackBottom = anchored
                ? inventoryRect.yMin - XpGap
                : height - XpGap;
            // Without an anchor, the bar's bottom is measured up from the screen bottom: height
            // 1080 with offsetY 200 gives 918. With an anchor, it sits 12 units above the
            // inventory, raised further by any offsetY beyond 200.
            var xpBottom = anchored
                ? stackBottom - inventoryTopGap
                : height - offsetY + XpHeight;
            // Never below stackBottom, and kept between 70 and 12 units above the bottom of the
            // screen.
            var topY = Mathf.Min(
                stackBottom,
                Mathf.Clamp(xpBottom, 70f, height - XpGap));
            var result = default(PlayerHudRects);
            result.XpRail = new Rect(
                centerX - (xpWidth * 0.5f),
                topY - 4f,
                xpWidth,
                4f);
            result.XpValue = new Rect(
                centerX - (xpWidth * 0.5f),
                topY - 26f,
                xpWidth,
                19f);
            var meterWidth = xpWidth * 0.6f;
            result.StaminaRail = new Rect(
                centerX - (meterWidth * 0.5f),
                topY - 42f,
                meterWidth,
                6f);
            result.StaminaLabel = new Rect(
                centerX - (meterWidth * 0.5f),
                topY - 58f,
                meterWidth,
                13f);
            // The stamina meter is hidden when its label would come within 12 units of the top.
            result.ShowStamina = result.StaminaLabel.yMin >= XpGap;
            const float LevelHeight = 32f;
            var levelTop = inventoryRect.yMax + 4f;
            var availableHeight = height - 4f - levelTop;
            // Example with no measured inventory at height 1080: the fallback box spans 975 to
            // 1047, so levelTop is 1051 and 25 units remain. The level shows, is not compact, and
            // gets a 9-high label over a 16-high value.
            result.ShowLevel = availableHeight >= 18f;
            var levelWidth = Mathf.Min(180f, width - 24f);
            var levelCenter = width * 0.5f;
            if (result.ShowLevel)
            {
                var boundedHeight = Mathf.Min(LevelHeight, availableHeight);
                // Below 23 units the label is dropped and the value takes the whole height.
                result.CompactLevel = boundedHeight < 23f;
                var labelHeight = result.CompactLevel
                    ? 0f
                    : boundedHeight >= 30f ? 11f : 9f;
                result.LevelLabel = new Rect(
                    levelCenter - (levelWidth * 0.5f),
                    levelTop,
                    levelWidth,
                    labelHeight);
                result.LevelValue = new Rect(
                    levelCenter - (levelWidth * 0.5f),
                    levelTop + labelHeight,
                    levelWidth,
                    boundedHeight - labelHeight);
            }
            return result;
        }

        /// <summary>
        /// Places the XP bar alone. By default its top sits offsetY above the bottom of the screen.
        /// When the measured inventory's top lies at least 62 logical units down, which is the bar
        /// height plus two gaps, the bar instead sits 12 units above the inventory, raised by any
        /// offsetY beyond 200; an inventory top at 900 gives y 850. The result is clamped to keep
        /// 12-unit margins.
        /// </summary>
        public static Rect XpRect(
            float screenWidth,
            float screenHeight,
            float scale,
            bool hasInventory,
            Rect physicalBounds,
            float offsetX,
            float offsetY)
        {
            var safeScale = Finite(scale) && scale > 0f ? scale : 1f;
            var width = Mathf.Max(32f, screenWidth / safeScale);
            var height = Mathf.Max(64f, screenHeight / safeScale);
            var xpWidth = Mathf.Min(XpWidth, width - 24f);
            var xpHeight = Mathf.Min(XpHeight, height - 24f);
            float x, y;
            offsetX = Finite(offsetX) ? offsetX : 0f;
            offsetY = Finite(offsetY) ? offsetY : DefaultXpOffsetY;
            var hasMeasuredInventory = hasInventory && Finite(physicalBounds.x) &&
                Finite(physicalBounds.y) && Finite(physicalBounds.width) &&
                Finite(physicalBounds.height) && physicalBounds.width > 1f &&
                physicalBounds.height > 1f;
            var hasSpaceAboveInventory = hasMeasuredInventory &&
                physicalBounds.yMin / safeScale >= xpHeight + XpGap + XpGap;
            x = width * 0.5f;
            y = height - offsetY;
            if (hasSpaceAboveInventory)
            {
                var measuredInventoryTopGap = Mathf.Max(
                    0f,
                    offsetY - DefaultXpOffsetY);
                y = physicalBounds.yMin / safeScale - XpGap - xpHeight -
                    measuredInventoryTopGap;
            }
            return new Rect(
                Mathf.Clamp(
                    x - (xpWidth * 0.5f) + offsetX,
                    XpGap,
                    width - xpWidth - XpGap),
                Mathf.Clamp(y, XpGap, height - xpHeight - XpGap),
                xpWidth,
                xpHeight);
        }

        /// <summary>
        /// False for NaN and for both infinities.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
