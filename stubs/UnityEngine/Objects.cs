// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, ScriptableObject):
// everything lives in memory; a registry of live objects answers FindObjectsOfType; Destroy marks an object dead at once
// (Unity waits for the frame's end), after which it compares equal to null. AddComponent on an active object runs the
// component's Awake, like Unity; no other message (Start, Update...) is sent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every Object joins one static list when constructed and leaves it when destroyed.
    /// FindObjectsOfType reads that list, and the physics and camera lookups go through it. A
    /// GameObject keeps its components in a list whose first entry is its Transform, and the
    /// parent/child links live on the Transforms.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        static int nextId = 1;
        readonly int instanceId;
        bool destroyed;
        string objectName = "";

        public Object() { lock (live) { instanceId = nextId++; live.Add(this); } }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        internal bool IsAlive => !destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) { if (!(obj is null)) obj.DestroyNow(); }
        internal virtual void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            lock (live) live.RemoveAt(live.FindIndex(o => ReferenceEquals(o, this)));
        }

        // Components count only while enabled on an active object, unless includeInactive.
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            Object[] all; lock (live) all = live.ToArray();
            return all.OfType<T>().Where(o => includeInactive || !(o is Component c) ||
                (c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled))).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfFlag = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManagement.SceneManager.GetActiveScene();
            var t = new Transform(); t.Attach(this); components.Add(t);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        // Camera.main looks for the tag "MainCamera".
        public string tag { get; set; } = "Untagged";
        // The scene that was active when the object was made.
        public SceneManagement.Scene scene { get; }
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here. Unity sends OnEnable and OnDisable to enabled behaviours,
        /// and sends Awake to components that were added while the object was inactive; such a
        /// component here never gets its Awake.
        /// </summary>
        public void SetActive(bool value) => activeSelfFlag = value;

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.Attach(this);
            if (c is Transform t) ReplaceTransform(t); else components.Add(c);
            if (activeInHierarchy) Call(c, "Awake");
            return c;
        }
        // A RectTransform takes the plain Transform's place, keeping its place in the hierarchy.
        void ReplaceTransform(Transform t)
        {
            var old = transform;
            t.TakeOver(old);
            components[0] = t;
            old.DestroyNow();
        }
        static void Call(Component c, string method)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // Unity logs an exception thrown by a message and carries on.
                try { m.Invoke(c, null); } catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }
        // A component made with `new` (not AddComponent) gets a GameObject of its own the first time it is asked for one.
        internal static void Adopt(Component c)
        {
            var go = new GameObject(c.GetType().Name);
            c.Attach(go);
            if (c is Transform t) go.ReplaceTransform(t); else go.components.Add(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Descend(includeInactive).SelectMany(g => g.components.Where(c => c).OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.components) if (c && c is T found) return found;
            return default;
        }
        IEnumerable<GameObject> Descend(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Descend(includeInactive)) yield return g;
        }

        internal override void DestroyNow()
        {
            if (!IsAlive) return;
            base.DestroyNow();
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.DetachFromParent();
            foreach (var c in components.ToArray()) c.DestroyNow();
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject { get { if (owner is null && IsAlive) GameObject.Adopt(this); return owner; } }
        public Transform transform => gameObject?.transform;
        public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal override void DestroyNow()
        {
            if (!IsAlive) return;
            base.DestroyNow();
            if (owner != null && owner.IsAlive) owner.components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain property in this stub. In Unity, changing enabled sends OnEnable or
        /// OnDisable to the behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also calls the new object's Awake
        /// and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentT;
        internal List<Transform> children = new List<Transform>();
        Vector3 localPos = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        protected internal Transform() { }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        internal Matrix4x4 LocalToWorld => parentT == null ? Matrix4x4.TRS(localPos, localRot, localScl) : parentT.LocalToWorld * Matrix4x4.TRS(localPos, localRot, localScl);

        public Vector3 TransformPoint(Vector3 p) => LocalToWorld.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => LocalToWorld.inverse.MultiplyPoint3x4(p);
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, Vector3.up); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p != null && p.IsChildOf(this)) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            DetachFromParent();
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
            }
        }
        internal void DetachFromParent() { parentT?.children.RemoveAll(c => ReferenceEquals(c, this)); parentT = null; }
        internal void TakeOver(Transform old)
        {
            localPos = old.localPos; localRot = old.localRot; localScl = old.localScl;
            parentT = old.parentT; children = old.children;
            if (parentT != null) parentT.children[parentT.children.FindIndex(c => ReferenceEquals(c, old))] = this;
            foreach (var c in children) c.parentT = this;
            old.children = new List<Transform>(); old.parentT = null;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }
}
