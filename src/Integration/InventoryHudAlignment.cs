/*
 * SetCentered(true) is meant to be called repeatedly. Each call measures the visible slots in
 * screen space, converts the slots' center and the screen's center into the parent's local space
 * at the same height, and moves the root's anchoredPosition.x by the difference. The first
 * successful call saves the root's position. Later calls fold in any move the game made by
 * comparing the root against the last position written. Every failed check ends in Restore.
 */
using System;
using System.Collections;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    // Shifts the vanilla bag's visible column horizontally so its center line
    // matches the screen's exact vertical centerline, while preserving its baked
    // vertical layout. The root position is restored when closed/disabled/
    // invalid, making the change transient and double-count-free.
    internal static class InventoryHudAlignment
    {
        // Reused per-slot visual corners; filled in place each layout pass.
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// The inventory and root being adjusted. originalPosition is the game's own position and
        /// appliedPosition is the last position written or seen; both are valid only while
        /// ownsPosition is true.
        /// </summary>
        private static UIPrefab_Inventory inventory;
        private static RectTransform inventoryRoot;
        private static Vector2 originalPosition;
        private static Vector2 appliedPosition;
        private static bool ownsPosition;

        public static void SetCentered(bool centered)
        {
            if (centered)
            {
                try
                {
                    GameMainBase main = Hub.Main;
                    UIPrefab_Inventory current = main == null
                        ? null : GameAdapter.Read(main, "inventoryui") as UIPrefab_Inventory;
                    RectTransform currentRoot = current == null ? null : current.transform as RectTransform;
                    // A different instance or root puts the previous one back before the new one
                    // is adopted.
                    if (current != inventory || currentRoot != inventoryRoot)
                    {
                        Restore();
                    }
                    if (current == null || currentRoot == null || !current.gameObject.activeInHierarchy)
                    {
                        Restore();
                        return;
                    }

                    RectTransform parent = currentRoot.parent as RectTransform;
                    Canvas canvas = current.GetComponentInParent<Canvas>();
                    IList slots = GameAdapter.Read(current, "inventorySlots") as IList;
                    // Any missing piece, or a zero-width screen, cancels the shift.
                    if (parent == null || canvas == null || slots == null || Screen.width <= 0)
                    {
                        Restore();
                        return;
                    }

                    Camera cameraForSlots = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                        ? null : canvas.worldCamera;
                    Rect bounds;
                    if (!TryGetVisibleBounds(slots, cameraForSlots, out bounds))
                    {
                        Restore();
                        return;
                    }

                    // Both points use this same height, so after conversion only their x values
                    // differ.
                    float visualVerticalCenter = bounds.y + bounds.height * 0.5f;
                    Camera parentCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                        ? null : canvas.worldCamera;
                    Vector2 visualCenter;
                    Vector2 screenCenter;
                    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                            parent, new Vector2(bounds.x + bounds.width * 0.5f, visualVerticalCenter),
                            parentCamera, out visualCenter) ||
                        !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                            parent, new Vector2(Screen.width * 0.5f, visualVerticalCenter),
                            parentCamera, out screenCenter) ||
                        !Finite(visualCenter.x) || !Finite(screenCenter.x))
                    {
                        Restore();
                        return;
                    }

                    Vector2 rootPosition = currentRoot.anchoredPosition;
                    // The first successful pass takes the root's current position as the game's
                    // base.
                    if (!ownsPosition)
                    {
                        inventory = current;
                        inventoryRoot = currentRoot;
                        originalPosition = rootPosition;
                        appliedPosition = rootPosition;
                        ownsPosition = true;
                    }
                    else
                    {
                        // Only accept the game's own position changes made after
                        // open. Our horizontal shift is added separately and must
                        // never become its new base.
                        if (rootPosition.x != appliedPosition.x) originalPosition.x = rootPosition.x;
                        // This class never changes y, so any difference here is a move the game
                        // made between passes.
                        if (rootPosition.y != appliedPosition.y) originalPosition.y = rootPosition.y;
                    }

                    // For example, with root x 40, the slots' local center at -120 and the
                    // screen's local center at 0, appliedX is 40 + 0 - (-120) = 160. Once the bag
                    // is centered the two centers match and appliedX equals the current x.
                    float appliedX = rootPosition.x + screenCenter.x - visualCenter.x;
                    if (!Finite(appliedX))
                    {
                        Restore();
                        return;
                    }
                    appliedPosition = new Vector2(appliedX, rootPosition.y);
                    // The position is written only when it would change, so an already-centered
                    // bag is left alone.
                    if (rootPosition.x != appliedX) currentRoot.anchoredPosition = appliedPosition;
                }
                catch
                {
                    Restore();
                }
                return;
            }
            Restore();
        }

        /// <summary>
        /// Similar to HudLayout's bounds pass, but the fields are looked up again whenever the slot
        /// type changes. The rectangle stays in Unity's bottom-up screen coordinates, and a single
        /// non-finite corner rejects the whole measurement.
        /// </summary>
        private static bool TryGetVisibleBounds(IList slots, Camera camera, out Rect bounds)
        {
            bounds = default(Rect);
            bool any = false;
            Type slotType = null;
            System.Reflection.FieldInfo rootField = null;
            System.Reflection.FieldInfo frameField = null;
            for (int i = 0; i < slots.Count; i++)
            {
                object slot = slots[i];
                if (slot == null)
                {
                    continue;
                }
                Type nextSlotType = slot.GetType();
                if (nextSlotType != slotType)
                {
                    slotType = nextSlotType;
                    rootField = nextSlotType.GetField("root",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public);
                    frameField = nextSlotType.GetField("frame",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public);
                }
                GameObject rootObject = rootField == null ? null : rootField.GetValue(slot) as GameObject;
                if (rootObject == null || !rootObject.activeInHierarchy)
                {
                    continue;
                }
                RectTransform visual = rootObject.transform as RectTransform;
                if (visual == null || visual.rect.width < 1f || visual.rect.height < 1f)
                {
                    visual = frameField == null ? null : frameField.GetValue(slot) as RectTransform;
                }
                // Even after falling back to the frame, the visual must be active and at least one
                // pixel on each side.
                if (visual == null || !visual.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (visual.rect.width < 1f || visual.rect.height < 1f)
                {
                    continue;
                }
                visual.GetWorldCorners(Corners);
                for (int c = 0; c < Corners.Length; c++)
                {
                    Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, Corners[c]);
                    if (!Finite(point.x) || !Finite(point.y))
                    {
                        return false;
                    }
                    if (!any)
                    {
                        bounds = new Rect(point.x, point.y, 0f, 0f);
                        any = true;
                    }
                    else
                    {
                        bounds = Rect.MinMaxRect(
                            Mathf.Min(bounds.xMin, point.x), Mathf.Min(bounds.yMin, point.y),
                            Mathf.Max(bounds.xMax, point.x), Mathf.Max(bounds.yMax, point.y));
                    }
                }
            }
            // A union no larger than one pixel in either direction counts as no measurement.
            return any && bounds.width > 1f && bounds.height > 1f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Puts x back only while it still equals the value written, so a move the game made is
        /// kept. y is restored only together with x. For example, applied (160, 20) with original
        /// (40, 20) turns (160, 20) into (40, 20). Ownership is always released.
        /// </summary>
        private static void Restore()
        {
            if (ownsPosition && inventoryRoot != null)
            {
                Vector2 current = inventoryRoot.anchoredPosition;
                if (current.x == appliedPosition.x)
                {
                    current.x = originalPosition.x;
                    if (current.y == appliedPosition.y) current.y = originalPosition.y;
                    inventoryRoot.anchoredPosition = current;
                }
            }
            ownsPosition = false;
            inventory = null;
            inventoryRoot = null;
        }

        public static void Dispose()
        {
            Restore();
        }
    }
}
