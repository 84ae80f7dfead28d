// Stand-in for the Unity engine: objects, game objects, components and transforms.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = --nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object b ? this == b : o is null && destroyed;
        public override int GetHashCode() => id;
        /// <summary>
        /// ToString gives the bare name here, while Unity's adds the type in parentheses after it.
        /// </summary>
        public override string ToString() => name;
        // Takes effect immediately.
        public static void Destroy(Object o)
        {
            // Destroy acts at once here, where Unity defers it to the end of the current frame. A
            // Transform passed here is unhooked from its parent and marked destroyed while its
            // game object lives on, where Unity refuses to destroy a Transform and logs an error.
            if (!o) return;
            if (o is GameObject g) g.Kill();
            else if (o is Component c) c.Kill();
            else o.destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = Engine.Attach<Transform>(this); }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.Activate(this, activeInHierarchy);
        }
        public T AddComponent<T>() where T : Component => Engine.Attach<T>(this);
        public T GetComponent<T>() { foreach (var c in components) if (c is T t && c) return t; return default; }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in components) if (c is T t && c) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                l.AddRange(t.gameObject.GetComponents<T>());
                foreach (var c in t.children) Walk(c);
            }
            Walk(transform);
            return l.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal void Kill()
        {
            foreach (var c in transform.children.ToArray()) c.gameObject.Kill();
            foreach (var c in components.ToArray()) if (c is not Transform) c.Kill();
            transform.Kill();
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public new string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        internal virtual void OnAttach() { }
        internal void Kill()
        {
            if (destroyed) return;
            if (this is Transform t && t.parent is not null) t.parent.children.Remove(t);
            if (this is MonoBehaviour b) Engine.Detach(b);
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour b && owner.activeInHierarchy && b.awake) Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform above;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => above; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            above?.children.Remove(this);
            bool was = gameObject.activeInHierarchy;
            above = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (was != gameObject.activeInHierarchy) Engine.Activate(gameObject, !was);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if ((t = next) is null) return null;
            }
            return t;
        }
        Vector3 Local(Vector3 p) => localRotation * Vector3.Scale(localScale, p);
        Vector3 Unlocal(Vector3 p) { Vector3 q = Quaternion.Inverse(localRotation) * p; return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 TransformPoint(Vector3 p) { p = Local(p) + localPosition; return above is null ? p : above.TransformPoint(p); }
        public Vector3 InverseTransformPoint(Vector3 p) => Unlocal((above is null ? p : above.InverseTransformPoint(p)) - localPosition);
        public Vector3 TransformVector(Vector3 v) { v = Local(v); return above is null ? v : above.TransformVector(v); }
        public Vector3 InverseTransformVector(Vector3 v) => Unlocal(above is null ? v : above.InverseTransformVector(v));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 position
        {
            get => above is null ? localPosition : above.TransformPoint(localPosition);
            set => localPosition = above is null ? value : above.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => above is null ? localRotation : above.rotation * localRotation;
            set => localRotation = above is null ? value : Quaternion.Inverse(above.rotation) * value;
        }
        public Vector3 lossyScale => above is null ? localScale : Vector3.Scale(above.lossyScale, localScale);
        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(localPosition, localRotation, localScale); return above is null ? m : above.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScale;
                var m = Matrix4x4.Scale(new Vector3(1 / s.x, 1 / s.y, 1 / s.z)) * Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition);
                return above is null ? m : m * above.worldToLocalMatrix;
            }
        }
    }
}
