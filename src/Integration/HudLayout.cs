/*
 * Static helpers that read the local player's state and the vanilla HUD through Hub.Main and
 * GameAdapter; any exception during a read becomes a false result. TryGetLocalDeath and
 * TryGetStamina report the local avatar's death flag and its clamped stamina. SetStaminaReplaced
 * hides the game's stamina gauge with a CanvasGroup and saves the group's earlier state so
 * RestoreStaminaGauge can put it back; groups it had to add are tracked so Dispose can destroy
 * them. TryGetInventoryBounds caches the inventory, its canvas, the slot list and the reflected
 * slot fields until the inventory instance changes, then joins the screen corners of the visible
 * slots into one rectangle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    internal static class HudLayout
    {
        // Preallocated so querying the inventory bounds each frame stays
        // garbage-free.
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// CanvasGroups this class added itself. Dispose destroys only these; groups that already
        /// existed on the gauge are only restored.
        /// </summary>
        private static readonly List<CanvasGroup> ownedStaminaCanvasGroups = new List<CanvasGroup>();
        /// <summary>
        /// Cache for TryGetInventoryBounds, valid only for this inventory instance. The canvas,
        /// slot list and fields are reset whenever a different instance appears.
        /// </summary>
        private static UIPrefab_Inventory inventory;
        private static Canvas canvas;
        private static IList slots;
        /// <summary>
        /// Resolved from the first non-null slot and reused for every later slot.
        /// </summary>
        private static System.Reflection.FieldInfo rootField;
        private static System.Reflection.FieldInfo frameField;
        /// <summary>
        /// The gauge currently hidden, its group, and the group's enabled flag and alpha from
        /// before it was hidden.
        /// </summary>
        private static Transform replacedStaminaGauge;
        private static CanvasGroup staminaCanvasGroup;
        private static bool staminaCanvasGroupWasEnabled;
        private static float staminaCanvasGroupAlpha;

        /// <summary>
        /// False means no local avatar could be read. The value of dead is meaningful only when the
        /// method returns true.
        /// </summary>
        public static bool TryGetLocalDeath(out bool dead)
        {
            dead = false;
            try
            {
                GameMainBase main = Hub.Main;
                Mimic.Actors.ProtoActor avatar = main == null ? null : main.GetMyAvatar();
                if (avatar == null || !avatar.AmIAvatar())
                {
                    return false;
                }
                dead = avatar.dead;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryGetStamina(out float current, out float maximum)
        {
            current = 0f;
            maximum = 0f;
            try
            {
                GameMainBase main = Hub.Main;
                Mimic.Actors.ProtoActor avatar = main == null ? null : main.GetMyAvatar();
                // A dead avatar, or one without synced data, reports no stamina.
                if (avatar == null || !avatar.AmIAvatar() || avatar.dead || avatar.netSyncActorData == null)
                {
                    return false;
                }
                long max = avatar.netSyncActorData.maxStamina;
                long stamina = avatar.netSyncActorData.stamina;
                // Callers only ever receive a positive maximum.
                if (max <= 0L)
                {
                    return false;
                }
                maximum = max;
                // Clamped into the range 0 to max. For example, with max 100, a stamina of 130
                // gives 100 and a stamina of -5 gives 0.
                current = Math.Min(max, Math.Max(0L, stamina));
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Hides the vanilla stamina gauge through a canvas group whose previous
        // state is restored when the replacement ends.
        public static void SetStaminaReplaced(bool replaced)
        {
            // Passing false always restores, even when nothing is hidden.
            if (!replaced)
            {
                RestoreStaminaGauge();
                return;
            }
            try
            {
                GameMainBase main = Hub.Main;
                UIPrefab_InGame ingame = main == null
                    ? null : GameAdapter.Read(main, "ingameui") as UIPrefab_InGame;
                Transform gauge = ingame == null ? null : ingame.UE_StaminaGauge;
                // With no gauge to hide, any earlier target is restored and forgotten.
                if (gauge == null)
                {
                    RestoreStaminaGauge();
                    return;
                }
                // The state is captured only when the target changes or its group was lost.
                // Repeated per-frame calls therefore keep the original alpha instead of saving the
                // 0 set below.
                if (gauge != replacedStaminaGauge || staminaCanvasGroup == null)
                {
                    RestoreStaminaGauge();
                    // An existing group is reused. A new one is added and recorded as owned so
                    // Dispose can remove it.
                    CanvasGroup group = gauge.GetComponent<CanvasGroup>();
                    if (group == null)
                    {
                        group = gauge.gameObject.AddComponent<CanvasGroup>();
                        ownedStaminaCanvasGroups.Add(group);
                    }
                    replacedStaminaGauge = gauge;
                    staminaCanvasGroup = group;
                    staminaCanvasGroupWasEnabled = group.enabled;
                    staminaCanvasGroupAlpha = group.alpha;
                }
                // The group is enabled so that the zero alpha actually hides the gauge.
                staminaCanvasGroup.enabled = true;
                staminaCanvasGroup.alpha = 0f;
            }
            catch
            {
                // Any failure puts the gauge back to its saved state.
                RestoreStaminaGauge();
            }
        }

        /// <summary>
        /// Writes back the saved alpha and enabled flag if the group still exists, then forgets the
        /// target either way. The next SetStaminaReplaced(true) then captures fresh state. Owned
        /// groups stay attached until Dispose.
        /// </summary>
        private static void RestoreStaminaGauge()
        {
            if (staminaCanvasGroup != null)
            {
                staminaCanvasGroup.alpha = staminaCanvasGroupAlpha;
                staminaCanvasGroup.enabled = staminaCanvasGroupWasEnabled;
            }
            replacedStaminaGauge = null;
            staminaCanvasGroup = null;
        }

        /// <summary>
        /// Restores the gauge before destroying the owned groups, then drops the cached inventory
        /// references.
        /// </summary>
        public static void Dispose()
        {
            RestoreStaminaGauge();
            foreach (CanvasGroup group in ownedStaminaCanvasGroups)
            {
                if (group != null)
                {
                    UnityEngine.Object.Destroy(group);
                }
            }
            ownedStaminaCanvasGroups.Clear();
            inventory = null;
            canvas = null;
            slots = null;
            rootField = null;
            frameField = null;
        }

        // The vanilla bag's on-screen rectangle, read from its live visible
        // slots: the slot root, or the slot frame when the root has no usable
        // size. Screen rows are top-down, not Unity's bottom-up.
        public static bool TryGetInventoryBounds(out Rect bounds)
        {
            bounds = default(Rect);
            try
            {
                GameMainBase main = Hub.Main;
                UIPrefab_Inventory current = main == null
                    ? null : GameAdapter.Read(main, "inventoryui") as UIPrefab_Inventory;
                if (current == null || !current.gameObject.activeInHierarchy)
                {
                    return false;
                }
                // A new inventory instance resets the cache, so the fields are looked up again for
                // its slots.
                if (current != inventory)
                {
                    inventory = current;
                    canvas = inventory.GetComponentInParent<Canvas>();
                    slots = GameAdapter.Read(inventory, "inventorySlots") as IList;
                    rootField = null;
                    frameField = null;
                }
                if (slots == null || canvas == null)
                {
                    return false;
                }
                // Overlay canvases need no camera argument.
                Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null : canvas.worldCamera;
                bool any = false;
                for (int i = 0; i < slots.Count; i++)
                {
                    object slot = slots[i];
                    if (slot == null)
                    {
                        continue;
                    }
                    // Looked up while still null. A slot type without a root field means every
                    // later slot tries the lookup again.
                    if (rootField == null)
                    {
                        rootField = slot.GetType().GetField("root",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public);
                        frameField = slot.GetType().GetField("frame",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public);
                    }
                    // Inactive slots are skipped so hidden cells do not widen the rectangle.
                    GameObject rootObject = rootField == null ? null : rootField.GetValue(slot) as GameObject;
                    if (rootObject == null || !rootObject.activeInHierarchy)
                    {
                        continue;
                    }
                    RectTransform visual = rootObject.transform as RectTransform;
                    // A root smaller than one pixel on either side falls back to the slot's frame
                    // transform.
                    if (visual == null || visual.rect.width < 1f || visual.rect.height < 1f)
                    {
                        visual = frameField == null ? null : frameField.GetValue(slot) as RectTransform;
                    }
                    if (visual == null)
                    {
                        continue;
                    }
                    visual.GetWorldCorners(Corners);
                    for (int c = 0; c < Corners.Length; c++)
                    {
                        Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, Corners[c]);
                        float x = point.x;
                        // Flips to top-down rows. For example, with Screen.height at 1080, a
                        // point.y of 1000 becomes y 80.
                        float y = Screen.height - point.y;
                        if (float.IsNaN(x) || float.IsInfinity(x) ||
                            float.IsNaN(y) || float.IsInfinity(y))
                        {
                            // A non-finite corner is skipped, and the other corners still count.
                            continue;
                        }
                        if (!any)
                        {
                            // The first usable corner starts a zero-size rectangle, and each later
                            // corner widens it through MinMaxRect.
                            bounds = new Rect(x, y, 0f, 0f);
                            any = true;
                        }
                        else
                        {
                            bounds = Rect.MinMaxRect(
                                Mathf.Min(bounds.xMin, x), Mathf.Min(bounds.yMin, y),
                                Mathf.Max(bounds.xMax, x), Mathf.Max(bounds.yMax, y));
                        }
                    }
                }
                // Reject a degenerate union caused by a scene's temporary
                // transform state instead of drawing markers at a corner.
                return any && bounds.width > 1f && bounds.height > 1f &&
                       bounds.yMin > 0f && bounds.yMin < Screen.height &&
                       bounds.xMax > 0f && bounds.xMin < Screen.width;
            }
            catch
            {
                return false;
            }
        }
    }
}
