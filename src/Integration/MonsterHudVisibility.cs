/*
 * Hides the game's gameplay HUD while control is on and puts it back afterwards. SetControlled
 * subscribes to Canvas.willRenderCanvases, so Apply re-asserts the hide just before every canvas
 * render. For each gameplay root, Apply zeroes CanvasGroup alpha, disables Graphics and culls
 * CanvasRenderers, recording the prior values in the three lease maps. Leases for objects that
 * have left the roots are restored on the next pass, and a change of Hub.Main or any exception
 * restores everything. Dispose turns control off and destroys the CanvasGroups that Apply added.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MimesisPowerUps.Integration {
internal static partial class MonsterHudVisibility {
    /// <summary>
    /// Names passed to KnownGameplayRoot to find each HUD root on the current scene object; a name
    /// that resolves to null is skipped.
    /// </summary>
    static readonly string[] GameplayFields = {
        "ingameui", "inventoryui", "crosshairui", "gametipsui", "playerEnterInfoUI", "gameStatusUI"
    };
    /// <summary>
    /// The alpha and enabled state a CanvasGroup had before hiding, written back by
    /// Restore(CanvasGroup).
    /// </summary>
    sealed class Lease {
        public CanvasGroup Group;
        public float Alpha;
        public bool Enabled;
    }
    sealed class GraphicLease {
        public bool Enabled;
    }
    sealed class RendererLease {
        public bool Cull;
    }
    /// <summary>
    /// An entry exists from a group's first Hide until its Restore.
    /// </summary>
    static readonly Dictionary<CanvasGroup, Lease> leases = new Dictionary<CanvasGroup, Lease>();
    /// <summary>
    /// CanvasGroups that Apply created itself, kept so that Dispose can remove them.
    /// </summary>
    static readonly List<CanvasGroup> ownedGroups = new List<CanvasGroup>();
    static readonly Dictionary<Graphic, GraphicLease> graphics = new Dictionary<Graphic, GraphicLease>();
    static readonly Dictionary<CanvasRenderer, RendererLease> renderers = new Dictionary<CanvasRenderer, RendererLease>();
    /// <summary>
    /// Hub.Main as seen by the last Apply; a different value means a new scene, whose leases start
    /// fresh.
    /// </summary>
    static GameMainBase scene;
    static bool controlled;
    static bool subscribed;
    /// <summary>
    /// Re-entrancy guard: a nested Apply returns at once.
    /// </summary>
    static bool applying;
    /// <summary>
    /// Unsubscribes before restoring, so no later canvas callback re-hides what Restore has just
    /// put back.
    /// </summary>
    public static void SetControlled(bool controlled) {
        MonsterHudVisibility.controlled = controlled;
        if (!controlled) {
            if (subscribed) { Canvas.willRenderCanvases -= BeforeCanvasRender; subscribed = false; }
            Restore();
            return;
        }
        // Subscribes at most once however often this is called; the immediate Apply hides the HUD
        // without waiting for the next canvas render.
        if (!subscribed) { Canvas.willRenderCanvases += BeforeCanvasRender; subscribed = true; }
        Apply();
    }
    static void BeforeCanvasRender() { if (controlled) Apply(); }

    static void Apply() {
        if (applying) return;
        applying = true;
        try {
            var current = Hub.Main;
            // Leases from the previous scene are restored and cleared before anything new is
            // recorded; when Hub.Main is null, this leaves everything restored.
            if (current != scene) Restore();
            if (current == null) return;
            scene = current;
        // Sets of what should be hidden on this pass; anything leased but absent from them is
        // restored below.
        var desired = new HashSet<CanvasGroup>();
        var roots = new HashSet<Component>();
        var desiredGraphics = new HashSet<Graphic>();
        var desiredRenderers = new HashSet<CanvasRenderer>();
        foreach (var field in GameplayFields) {
            var root = KnownGameplayRoot(current, field);
            // The roots set skips a root that two field names resolve to.
            if (root == null || !roots.Add(root)) continue;
            var rootGroup = root.GetComponent<CanvasGroup>();
            // A root with no CanvasGroup gets one, because zero alpha on the root is what hides
            // its whole subtree.
            if (rootGroup == null) {
                rootGroup = root.gameObject.AddComponent<CanvasGroup>();
                ownedGroups.Add(rootGroup);
            }
            Hide(rootGroup, desired);
            var childGroups = root.GetComponentsInChildren<CanvasGroup>(true);
            foreach (var child in childGroups) {
                // Groups with ignoreParentGroups do not inherit the root's zero alpha, so each one
                // is hidden on its own.
                if (child != null && child != rootGroup && child.ignoreParentGroups)
                    Hide(child, desired);
            }
            var subtreeGraphics = root.GetComponentsInChildren<Graphic>(true);
            foreach (var graphic in subtreeGraphics) {
                if (graphic == null || !desiredGraphics.Add(graphic)) continue;
                GraphicLease graphicLease;
                // The first sighting records the original state; on later passes, a Graphic found
                // enabled was turned back on by the game, so enabled becomes the state to restore.
                if (!graphics.TryGetValue(graphic, out graphicLease)) {
                    graphicLease = new GraphicLease { Enabled = graphic.enabled };
                    graphics.Add(graphic, graphicLease);
                } else if (graphic.enabled) graphicLease.Enabled = true;
                if (graphic.enabled) graphic.enabled = false;
            }
            var subtreeRenderers = root.GetComponentsInChildren<CanvasRenderer>(true);
            foreach (var graphicRenderer in subtreeRenderers) {
                if (graphicRenderer == null || !desiredRenderers.Add(graphicRenderer)) continue;
                RendererLease rendererLease;
                // Same recording rule as for Graphics: a renderer found unculled on a later pass
                // will be restored as unculled.
                if (!renderers.TryGetValue(graphicRenderer, out rendererLease)) {
                    rendererLease = new RendererLease { Cull = graphicRenderer.cull };
                    renderers.Add(graphicRenderer, rendererLease);
                } else if (!graphicRenderer.cull) rendererLease.Cull = false;
                if (!graphicRenderer.cull) graphicRenderer.cull = true;
            }
        }
        // Copies of the keys are iterated because the restore helpers remove entries; destroyed
        // objects compare equal to null and are dropped here.
        foreach (var key in new List<CanvasGroup>(leases.Keys)) if (key == null || !desired.Contains(key)) Restore(key);
        foreach (var key in new List<Graphic>(graphics.Keys)) if (key == null || !desiredGraphics.Contains(key)) RestoreGraphic(key);
        foreach (var key in new List<CanvasRenderer>(renderers.Keys)) if (key == null || !desiredRenderers.Contains(key)) RestoreRenderer(key);
        ownedGroups.RemoveAll(group => group == null);
        } catch { Restore(); }
        finally { applying = false; }
    }
    /// <summary>
    /// Adds the group to this pass's set and forces alpha to 0; a group already handled in this
    /// pass is left alone. On later passes, a non-zero alpha or a disabled group means the game
    /// changed it, so the lease takes the new value.
    /// </summary>
    static void Hide(CanvasGroup group, HashSet<CanvasGroup> desired) {
        if (group == null || !desired.Add(group)) return;
        Lease lease;
        if (!leases.TryGetValue(group, out lease)) {
            lease = new Lease { Group = group, Alpha = group.alpha, Enabled = group.enabled };
            leases.Add(group, lease);
        } else {
            if (group.alpha != 0f) lease.Alpha = group.alpha;
            if (!group.enabled) lease.Enabled = false;
        }
        // A disabled CanvasGroup has no effect, so it is enabled for its zero alpha to take hold.
        if (!group.enabled) group.enabled = true;
        if (group.alpha != 0f) group.alpha = 0f;
    }
    /// <summary>
    /// Writes alpha back only if it is still 0, and enabled only if it is still on, so a value the
    /// game set in the meantime wins; destroyed groups just lose their lease.
    /// </summary>
    static void Restore(CanvasGroup group) {
        Lease lease;
        if (!leases.TryGetValue(group, out lease)) return;
        if (group != null) {
            if (group.alpha == 0f) group.alpha = lease.Alpha;
            if (group.enabled) group.enabled = lease.Enabled;
        }
        leases.Remove(group);
    }
    /// <summary>
    /// Restores every lease and forgets the scene, so the next Apply treats Hub.Main as new.
    /// </summary>
    static void Restore() {
        foreach (var key in new List<Graphic>(graphics.Keys)) RestoreGraphic(key);
        foreach (var key in new List<CanvasRenderer>(renderers.Keys)) RestoreRenderer(key);
        foreach (var key in new List<CanvasGroup>(leases.Keys)) Restore(key);
        scene = null;
    }
    /// <summary>
    /// The saved flag is written back only while the Graphic is still disabled.
    /// </summary>
    static void RestoreGraphic(Graphic graphic) {
        GraphicLease lease;
        if (!graphics.TryGetValue(graphic, out lease)) return;
        if (graphic != null && !graphic.enabled) graphic.enabled = lease.Enabled;
        graphics.Remove(graphic);
    }
    /// <summary>
    /// The saved cull flag is written back only while the renderer is still culled.
    /// </summary>
    static void RestoreRenderer(CanvasRenderer renderer) {
        RendererLease lease;
        if (!renderers.TryGetValue(renderer, out lease)) return;
        if (renderer != null && renderer.cull) renderer.cull = lease.Cull;
        renderers.Remove(renderer);
    }
    /// <summary>
    /// Added groups are destroyed only while they still match a new CanvasGroup's defaults (alpha
    /// 1, enabled, interactable, blocking raycasts, not ignoring parents); a group in any other
    /// state is kept.
    /// </summary>
    public static void Dispose() {
        SetControlled(false);
        foreach (var group in ownedGroups)
            if (group != null && group.alpha == 1f && group.enabled && !group.ignoreParentGroups && group.interactable
                && group.blocksRaycasts)
                Object.Destroy(group);
        ownedGroups.Clear();
    }
}

}
