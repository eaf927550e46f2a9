/*
 * Produces small 3D preview images of monster models for the UI. Select and GetView create cache
 * entries keyed by master id and queue them. Update renders at most one queued entry per call: it
 * looks up the game prefab, clones the prefab's visible meshes into a hidden object on layer 31,
 * and draws them with a temporary camera into a RenderTexture. At most three entries are kept; the
 * least recently used one is evicted and its texture destroyed. A change of Hub.Main clears the
 * cache, and after Dispose every call returns an empty view.
 */
using System;
using System.Collections.Generic;
using Bifrost.Cooked;
using MimesisPowerUps.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MimesisPowerUps.Integration {
public sealed class MonsterPreviewRenderer : IDisposable {
    /// <summary>
    /// Cache slot for one master id. Used is a clock stamp for eviction, and Pending stays true
    /// from queuing until Update has tried to render the entry.
    /// </summary>
    sealed class Entry {
        public int Id;
        public long Used;
        public bool Pending;
        public RenderTexture Texture;
        public string Status;
    }
    /// <summary>
    /// Cache size, the layer shared by the clone, camera and lights, and the square texture size in
    /// pixels.
    /// </summary>
    const int Capacity = 3, PreviewLayer = 31, ImageSize = 384;
    /// <summary>
    /// Clone position far from the origin; the camera and lights are then placed relative to the
    /// clone's bounds.
    /// </summary>
    static readonly Vector3 PreviewPosition = new Vector3(100000f, -100000f, 100000f);
    readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
    /// <summary>
    /// FIFO of ids awaiting a render; Update takes ids from the front.
    /// </summary>
    readonly List<int> _pending = new List<int>();
    int _selected;
    /// <summary>
    /// Counter stamped into Entry.Used on each read or request.
    /// </summary>
    long _clock;
    /// <summary>
    /// Hub.Main captured at the first request; Update clears everything once Hub.Main differs.
    /// </summary>
    object _scene;
    bool _hasScene, _disposed;

    /// <summary>
    /// Makes the id current and makes sure it is queued. An entry with no texture that is no longer
    /// pending, which is what a failed render leaves, is queued again, so selecting it again
    /// retries.
    /// </summary>
    public void Select(int masterId) {
        if (_disposed || masterId <= 0) return;
        var entry = Request(masterId);
        _selected = masterId;
        if (entry.Texture == null && !entry.Pending) {
            entry.Pending = true;
            entry.Status = "Préparation de l'aperçu…";
            _pending.Add(masterId);
        }
    }
    public MonsterPreviewView GetView() { return Read(_selected, false); }
    public MonsterPreviewView GetView(int masterId) { return Read(masterId, true); }
    /// <summary>
    /// With request false, an unknown id yields a view carrying only the id and creates no entry;
    /// with request true, the entry is created and queued. A found entry has its Used stamp
    /// refreshed.
    /// </summary>
    MonsterPreviewView Read(int masterId, bool request) {
        if (_disposed || masterId <= 0) return new MonsterPreviewView();
        Entry entry;
        if (!_entries.TryGetValue(masterId, out entry)) {
            if (!request) return new MonsterPreviewView { MasterId = masterId };
            entry = Request(masterId);
        }
        entry.Used = ++_clock;
        return new MonsterPreviewView {
            MasterId = entry.Id, Texture = entry.Texture, IsLoading = entry.Pending,
            Status = entry.Status ?? ""
        };
    }
    /// <summary>
    /// Returns an existing entry after refreshing its stamp; otherwise makes room and adds a new
    /// pending entry to the queue.
    /// </summary>
    Entry Request(int masterId) {
        Entry entry;
        if (_entries.TryGetValue(masterId, out entry)) { entry.Used = ++_clock; return entry; }
        if (!_hasScene) { _scene = Hub.Main; _hasScene = true; }
        // Least-recently-used eviction: with entries stamped 4, 7 and 9, the one stamped 4 loses
        // its texture and its queue slot before the new id is added.
        if (_entries.Count >= Capacity) {
            Entry oldest = null;
            foreach (var value in _entries.Values) if (oldest == null || value.Used < oldest.Used) oldest = value;
            if (oldest != null) { Release(oldest); _entries.Remove(oldest.Id); _pending.Remove(oldest.Id); }
        }
        entry = new Entry { Id = masterId, Used = ++_clock, Pending = true, Status = "Préparation de l'aperçu…" };
        _entries.Add(masterId, entry);
        _pending.Add(masterId);
        return entry;
    }
    /// <summary>
    /// A scene change clears the cache instead of rendering; otherwise one queued id is processed
    /// per call.
    /// </summary>
    public void Update() {
        if (_disposed) return;
        if (_hasScene && _scene != Hub.Main) { Clear(); return; }
        if (_pending.Count == 0) return;
        var masterId = _pending[0]; _pending.RemoveAt(0);
        Entry entry;
        // Ids evicted after queuing are no longer in _entries and are skipped.
        if (!_entries.TryGetValue(masterId, out entry) || !entry.Pending) return;
        try {
            var prefab = FindPrefab(masterId);
            // The finally block still clears Pending, so a missing prefab leaves a non-pending
            // entry with no texture, which Select will queue again.
            if (prefab == null) { entry.Status = "Modèle natif indisponible. Reclique pour réessayer."; return; }
            // Any exception from Render is caught below and changes only the status; the entry
            // keeps no texture.
            entry.Texture = Render(prefab);
            entry.Status = "Modèle du jeu · aperçu 3D";
        } catch { entry.Status = "Aperçu indisponible pour ce modèle. Reclique pour réessayer."; }
        finally { entry.Pending = false; }
    }
    /// <summary>
    /// Follows the creature AI info for the id to its puppet name, then to that row of the puppet
    /// table; any missing link returns null.
    /// </summary>
    static GameObject FindPrefab(int masterId) {
        var data = GameAdapter.Read(Hub.s, "dataman") as DataManager;
        var puppets = GameAdapter.Read(GameAdapter.Read(Hub.s, "tableman"), "monsterPuppet") as MMPuppetTable;
        if (data == null || data.ExcelDataManager == null || puppets == null) return null;
        var ai = data.ExcelDataManager.GetCreatureAIInfo(masterId);
        if (ai == null || string.IsNullOrEmpty(ai.PuppetName)) return null;
        var puppet = puppets.FindRow(ai.PuppetName);
        return puppet != null ? puppet.prefab : null;
    }
    /// <summary>
    /// Builds the clone, renders one frame and tears everything down in finally, returning only the
    /// texture. On an exception, the texture is destroyed too and the exception propagates to
    /// Update.
    /// </summary>
    static RenderTexture Render(GameObject prefab) {
        GameObject root = null; Camera camera = null; RenderTexture output = null;
        // Saved so the previously active render target is put back whatever happens.
        var previousTarget = RenderTexture.active;
        var bakedMeshes = new List<Mesh>();
        try {
            root = NewObject("MimesisPowerUps.MonsterPreview", null);
            root.transform.position = PreviewPosition;
            var renderers = new List<MeshRenderer>();
            // The prefab root is copied even when inactive; nodes counts every copied object
            // across the recursion.
            var nodes = 0; CopyVisual(prefab.transform, root.transform, renderers, bakedMeshes, ref nodes, true);
            if (renderers.Count == 0) throw new InvalidOperationException("No native visual geometry");
            var bounds = renderers[0].bounds;
            for (var i = 1; i < renderers.Count; i++) bounds.Encapsulate(renderers[i].bounds);
            // Half the diagonal of the combined bounds, used to frame the model. A radius of 2
            // gives an orthographic half-height of 2.24 and a far plane at 26, with the camera
            // about 6.4 units from the centre.
            var radius = bounds.extents.magnitude;
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0.001f || radius > 500f)
                throw new InvalidOperationException("Invalid native visual bounds");

            camera = NewObject("PreviewCamera", root.transform).AddComponent<Camera>();
            // Kept disabled so it draws only when rendered explicitly below.
            camera.enabled = false; camera.orthographic = true;
            camera.orthographicSize = radius * 1.12f; camera.aspect = 1f;
            camera.nearClipPlane = .01f; camera.farClipPlane = radius * 8f + 10f;
            // Sees only objects on the preview layer.
            camera.cullingMask = 1 << PreviewLayer; camera.useOcclusionCulling = false;
            camera.allowHDR = false; camera.allowMSAA = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.04f, .065f, .08f, 1f);
            // Offset along +x, +y and +z from the centre, then aimed at it, giving an angled view.
            camera.transform.position = bounds.center + new Vector3(radius * 1.15f, radius * .23f, radius * 3f);
            camera.transform.LookAt(bounds.center);
            // URP camera data with post-processing, volumes and shadows switched off.
            var data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            data.renderPostProcessing = false; data.volumeLayerMask = 0; data.renderShadows = false;
            // A white key light plus a weaker bluish light from the opposite side.
            AddLight(root.transform, bounds.center + new Vector3(radius, radius, radius * 2f), radius, 4f, Color.white);
            AddLight(root.transform, bounds.center + new Vector3(-radius, radius * .4f, -radius), radius, 2f, new Color(.55f, .75f, 1f, 1f));

            output = new RenderTexture(ImageSize, ImageSize, 24, RenderTextureFormat.ARGB32) {
                name = "MonsterPreview." + prefab.name,
                hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // A false return from Create counts as failure; the finally block then destroys the
            // texture.
            if (!output.Create()) throw new InvalidOperationException("Preview target unavailable");
            camera.targetTexture = output;
            // Without a scriptable pipeline, the built-in Camera.Render is used; otherwise a
            // standard render request targeting the texture is submitted, and a pipeline that
            // rejects it counts as failure.
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline == null) camera.Render();
            else {
                var request = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = output };
                if (!UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(camera, request))
                    throw new InvalidOperationException("Preview request unsupported");
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera, request);
            }
            // Clearing output first keeps the finally block from destroying the texture being
            // returned.
            var texture = output; output = null; return texture;
        } finally {
            if (camera != null) camera.targetTexture = null;
            RenderTexture.active = previousTarget;
            // Deactivated before Destroy because Destroy takes effect later in the frame; this
            // keeps the clone and its lights from acting in the meantime.
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            // Baked pose meshes belong to this method and are destroyed; meshes shared from prefab
            // filters are not in this list.
            foreach (var mesh in bakedMeshes)
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (output != null) { output.Release(); UnityEngine.Object.Destroy(output); }
        }
    }
    /// <summary>
    /// Recursively mirrors the transform hierarchy, adding only MeshFilter and MeshRenderer
    /// components. Inactive children and their subtrees are skipped; disabled renderers contribute
    /// no mesh, but their children are still visited. Exceeding 2048 nodes or 256 renderers aborts
    /// the render.
    /// </summary>
    static void CopyVisual(Transform source, Transform parent, List<MeshRenderer> renderers,
        List<Mesh> baked, ref int nodes, bool root) {
        if (!root && !source.gameObject.activeSelf) return;
        if (++nodes > 2048 || renderers.Count > 256) throw new InvalidOperationException("Preview geometry limit");
        var clone = NewObject(source.gameObject.name, parent);
        clone.transform.localPosition = source.localPosition;
        clone.transform.localRotation = source.localRotation;
        clone.transform.localScale = source.localScale;
        Mesh mesh = null; Renderer renderer = null;
        var skinned = source.GetComponent<SkinnedMeshRenderer>();
        var meshRenderer = source.GetComponent<MeshRenderer>();
        if (skinned != null && skinned.enabled && skinned.sharedMesh != null) {
            // Bake the current native pose once; no runtime/particle/audio component is carried over.
            var pose = new Mesh { hideFlags = HideFlags.HideAndDontSave };
            // Listed before baking, so the mesh is destroyed even if BakeMesh throws.
            baked.Add(pose);
            skinned.BakeMesh(pose, false);
            mesh = pose; renderer = skinned;
        } else if (meshRenderer != null && meshRenderer.enabled) {
            var filter = source.GetComponent<MeshFilter>();
            if (filter != null) { mesh = filter.sharedMesh; renderer = meshRenderer; }
        }
        // Empty meshes add no renderer; the cloned object is still kept as a parent for its
        // children.
        if (mesh != null && mesh.vertexCount > 0 && renderer != null) {
            clone.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Materials are shared with the source, not copied; shadows and probes are turned off.
            var output = clone.AddComponent<MeshRenderer>(); output.sharedMaterials = renderer.sharedMaterials;
            output.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            output.receiveShadows = false;
            output.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            output.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderers.Add(output);
        }
        for (var i = 0; i < source.childCount; i++) CopyVisual(source.GetChild(i), clone.transform, renderers, baked, ref nodes, false);
    }
    /// <summary>
    /// Every helper object is hidden, not saved, and placed on the preview layer; SetParent with
    /// false keeps the local transform values instead of the world position.
    /// </summary>
    static GameObject NewObject(string name, Transform parent) {
        var value = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = PreviewLayer };
        if (parent != null) value.transform.SetParent(parent, false);
        return value;
    }
    static void AddLight(Transform parent, Vector3 position, float radius, float intensity, Color color) {
        var light = NewObject("PreviewLight", parent).AddComponent<Light>();
        // A range of 8 radii plus 1 covers the whole model from a light placed about 2.45 radii
        // from its centre.
        light.type = LightType.Point; light.range = radius * 8f + 1f;
        light.intensity = intensity; light.color = color;
        light.cullingMask = 1 << PreviewLayer;
        light.shadows = LightShadows.None;
        light.transform.position = position;
    }
    /// <summary>
    /// Releases the GPU memory and destroys the texture, leaving the entry without one.
    /// </summary>
    static void Release(Entry value) { if (value.Texture != null) { value.Texture.Release(); UnityEngine.Object.Destroy(value.Texture); value.Texture = null; } }
    /// <summary>
    /// Drops all entries and forgets the scene, so the next request captures the current Hub.Main.
    /// </summary>
    public void Clear() {
        foreach (var entry in _entries.Values) Release(entry);
        _entries.Clear(); _pending.Clear(); _selected = 0;
        _scene = null; _hasScene = false;
    }
    /// <summary>
    /// Repeated calls do nothing; afterwards, Select does nothing and GetView returns empty views.
    /// </summary>
    public void Dispose() { if (_disposed) return; Clear(); _disposed = true; }
}

}
