/*
 * Turns item data into prop disguises. Build walks the item ids in ascending order, finds each
 * item's looting-object prefab, makes a temporary copy to measure it, records a definition with
 * its size, caches the prefab by item id and disposes the copy. Create returns a fresh copy from
 * the cached prefab, or looks the prefab up again. The cache is cleared whenever the looting table
 * instance changes. Each copy is a hidden, inactive tree of mesh renderers, moved so its bottom
 * centre sits at the root. The caller owns it and must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MimesisPowerUps.Integration
{
    /// <summary>
    /// Size fields hold the measured extents of the item's copied model, in the same units the
    /// hitbox size checks use.
    /// </summary>
    public sealed class PropHuntVisualDefinition { public int ItemId; public string Name = ""; public float SizeX, SizeY, SizeZ; }

    public static class PropHuntVisualCatalog
    {
        /// <summary>
        /// Build stops after this many definitions, even if more items qualify.
        /// </summary>
        private const int MaximumCandidates = 512;
        /// <summary>
        /// Maps item id to prefab. Filled by Build and Create and valid only for the table instance
        /// recorded in tableIdentity.
        /// </summary>
        private static readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();
        private static object tableIdentity;

        public static List<PropHuntVisualDefinition> Build()
        {
            var result = new List<PropHuntVisualDefinition>();
            DataManager data = Hub.s == null ? null : GameAdapter.Read(Hub.s, "dataman") as DataManager;
            var table = Table();
            if (data == null || data.ExcelDataManager == null || data.ExcelDataManager.ItemInfoDict == null || table == null) return result;
            // Comparing by reference detects a reloaded table, and cached prefabs from the old one
            // are dropped.
            if (!object.ReferenceEquals(tableIdentity, table)) { prefabs.Clear(); tableIdentity = table; }
            var names = new Dictionary<int, string>();
            // Display names from the item list. A repeated id keeps the last name seen.
            foreach (var item in CheatGameActions.GetItems()) if (item != null && item.Id > 0) names[item.Id] = item.Name;
            // Sorting fixes the order, so the same data always gives the same list and the same
            // cap cut-off.
            var ids = new List<int>(data.ExcelDataManager.ItemInfoDict.Keys); ids.Sort();
            // When several items share a prefab, only the lowest id is listed.
            var seen = new HashSet<GameObject>();
            foreach (var id in ids)
            {
                if (result.Count >= MaximumCandidates) break;
                var info = data.ExcelDataManager.GetItemInfo(id);
                if (info == null || info.MasterID != id || string.IsNullOrEmpty(info.LootingObjectID)) continue;
                var row = FindRow(table, info.LootingObjectID);
                if (row == null || row.prefab == null || !seen.Add(row.prefab)) continue;
                PropHuntVisual model = null;
                try
                {
                    model = CreateFromPrefab(row.prefab); string name;
                    // A missing or blank name falls back to "Objet " plus the id, for example
                    // "Objet 42".
                    result.Add(new PropHuntVisualDefinition { ItemId = id, Name = names.TryGetValue(id, out name) && !string.IsNullOrWhiteSpace(name) ? name : "Objet " + id.ToString(CultureInfo.InvariantCulture), SizeX = model.Size.x, SizeY = model.Size.y, SizeZ = model.Size.z });
                    prefabs[id] = row.prefab;
                }
                catch { }
                finally { if (model != null) model.Dispose(); }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the table, item data or row is missing. Errors from copying the model
        /// propagate, and a returned visual belongs to the caller.
        /// </summary>
        internal static PropHuntVisual Create(int itemId)
        {
            var table = Table();
            if (table == null || itemId <= 0) return null;
            if (!object.ReferenceEquals(tableIdentity, table)) { prefabs.Clear(); tableIdentity = table; }
            GameObject prefab;
            if (!prefabs.TryGetValue(itemId, out prefab) || prefab == null)
            {
                DataManager data = GameAdapter.Read(Hub.s, "dataman") as DataManager;
                var info = data == null || data.ExcelDataManager == null ? null : data.ExcelDataManager.GetItemInfo(itemId);
                if (info == null || info.MasterID != itemId || string.IsNullOrEmpty(info.LootingObjectID)) return null;
                var row = FindRow(table, info.LootingObjectID);
                if (row == null || row.prefab == null) return null; prefab = row.prefab; prefabs[itemId] = prefab;
            }
            return CreateFromPrefab(prefab);
        }

        private static MMLootingObjectTable Table() { return Hub.s == null ? null : GameAdapter.Read(GameAdapter.Read(Hub.s, "tableman"), "lootingObject") as MMLootingObjectTable; }
        private static MMLootingObjectTable.Row FindRow(MMLootingObjectTable table, string id)
        {
            var rows = GameAdapter.Read(table, "rows") as List<MMLootingObjectTable.Row>;
            // A row list over 4096 entries is treated as unavailable. Otherwise the first row with
            // a matching id wins.
            if (rows == null || rows.Count > 4096) return null;
            foreach (var row in rows) if (row != null && row.id == id) return row; return null;
        }

        /// <summary>
        /// The root stays inactive until the caller shows it. On any failure the partial copy is
        /// disposed before the exception is rethrown.
        /// </summary>
        private static PropHuntVisual CreateFromPrefab(GameObject prefab)
        {
            var result = new PropHuntVisual();
            try
            {
                result.Root = NewObject("MimesisPowerUps.PropHunt", null, prefab.layer); result.Root.SetActive(false);
                int nodes = 0; Transform copied = CopyVisual(prefab.transform, result.Root.transform, result, ref nodes, true);
                if (copied == null || result.Renderers.Count == 0) throw new InvalidOperationException("No native item model");
                var loot = prefab.GetComponent<LootingLevelObject>();
                var angleValue = loot == null ? null : GameAdapter.Read(loot, "_initializeXrotation");
                // Applies the loot object's initial X tilt when that field holds a finite float,
                // before the bounds are measured.
                if (angleValue is float && Finite((float)angleValue)) copied.localRotation = copied.localRotation * Quaternion.Euler((float)angleValue, 0f, 0f);
                var centered = VisualBounds(result.Renderers); var size = centered.size;
                if (!ValidSize(size)) throw new InvalidOperationException("Unsuitable native item dimensions");
                // The root is created unparented at the origin, so world bounds equal root-local
                // ones. Bounds centred at (0.2, y, −0.1) with min.y 0.5 shift the model by (−0.2,
                // −0.5, 0.1), which puts its bottom centre on the root.
                copied.localPosition -= new Vector3(centered.center.x, centered.min.y, centered.center.z);
                result.Size = size;
                return result;
            }
            catch { result.Dispose(); throw; }
        }

        /// <summary>
        /// Transforms all eight corners of each mesh's local bounds to world space and encloses
        /// them in one axis-aligned box. An empty list returns a zero-sized Bounds.
        /// </summary>
        private static Bounds VisualBounds(List<MeshRenderer> renderers)
        {
            Bounds result = new Bounds(); bool started = false;
            foreach (var renderer in renderers)
            {
                var bounds = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var point = renderer.transform.TransformPoint(new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z));
                    if (!started) { result = new Bounds(point, Vector3.zero); started = true; }
                    else result.Encapsulate(point);
                }
            }
            return result;
        }

        /// <summary>
        /// The node counter is shared across the whole recursion, limiting one model to 2048 nodes
        /// and 256 renderers. Inactive children and their subtrees are skipped, while the root is
        /// copied even if inactive and its position is zeroed.
        /// </summary>
        private static Transform CopyVisual(Transform source, Transform parent, PropHuntVisual visual, ref int nodes, bool root)
        {
            if (!root && !source.gameObject.activeSelf) return null;
            if (++nodes > 2048 || visual.Renderers.Count > 256) throw new InvalidOperationException("Item model exceeds visual bounds");
            var copy = NewObject(source.gameObject.name, parent, source.gameObject.layer);
            copy.transform.localPosition = root ? Vector3.zero : source.localPosition;
            copy.transform.localRotation = source.localRotation; copy.transform.localScale = source.localScale;
            Mesh mesh = null; Renderer renderer = null;
            var skinned = source.GetComponent<SkinnedMeshRenderer>(); var fixedMesh = source.GetComponent<MeshRenderer>();
            if (skinned != null && skinned.enabled && skinned.sharedMesh != null)
            {
                // Baked meshes are new objects owned by the visual and listed in Baked for
                // Dispose. Shared meshes from mesh filters are reused and not listed.
                var baked = new Mesh(); baked.hideFlags = HideFlags.HideAndDontSave; visual.Baked.Add(baked);
                skinned.BakeMesh(baked, false); mesh = baked; renderer = skinned;
            }
            else if (fixedMesh != null && fixedMesh.enabled)
            {
                var filter = source.GetComponent<MeshFilter>(); if (filter != null) { mesh = filter.sharedMesh; renderer = fixedMesh; }
            }
            if (mesh != null && mesh.vertexCount > 0 && renderer != null)
            {
                if (visual.Renderers.Count >= 256) throw new InvalidOperationException("Too many item renderers");
                var filter = copy.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
                // Materials are shared with the source renderer, not duplicated.
                var output = copy.AddComponent<MeshRenderer>(); output.sharedMaterials = renderer.sharedMaterials;
                output.shadowCastingMode = renderer.shadowCastingMode; output.receiveShadows = renderer.receiveShadows;
                output.lightProbeUsage = renderer.lightProbeUsage; output.reflectionProbeUsage = renderer.reflectionProbeUsage;
                visual.Renderers.Add(output);
            }
            for (int i = 0; i < source.childCount; i++) CopyVisual(source.GetChild(i), copy.transform, visual, ref nodes, false);
            return copy.transform;
        }

        private static GameObject NewObject(string name, Transform parent, int layer)
        {
            // HideAndDontSave keeps these objects out of the hierarchy view and out of saved
            // scenes.
            var result = new GameObject(name); result.hideFlags = HideFlags.HideAndDontSave; result.layer = layer;
            if (parent != null) result.transform.SetParent(parent, false); return result;
        }
        /// <summary>
        /// Each axis must be finite and lie within the PropHuntHitboxes minimum and maximum size.
        /// </summary>
        internal static bool ValidSize(Vector3 size) { return Finite(size.x) && Finite(size.y) && Finite(size.z) && size.x >= PropHuntHitboxes.MinimumSize && size.y >= PropHuntHitboxes.MinimumSize && size.z >= PropHuntHitboxes.MinimumSize && size.x <= PropHuntHitboxes.MaximumSize && size.y <= PropHuntHitboxes.MaximumSize && size.z <= PropHuntHitboxes.MaximumSize; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>
    /// Owns the copied root and any baked meshes. Renderers only points into the root's tree.
    /// </summary>
    internal sealed class PropHuntVisual : IDisposable
    {
        internal GameObject Root;
        internal Vector3 Size;
        internal readonly List<MeshRenderer> Renderers = new List<MeshRenderer>();
        internal readonly List<Mesh> Baked = new List<Mesh>();
        public void Dispose()
        {
            // The root is deactivated first because Destroy takes effect later. Clearing the
            // references makes a second Dispose do nothing.
            if (Root != null) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); Root = null; }
            foreach (var mesh in Baked) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            Baked.Clear(); Renderers.Clear();
        }
    }
}
