// Stand-in for the Unity engine: the frame loop that sends Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy, and Time.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Time moves only by the seconds handed to Engine.Step. Unity instead measures the real frame
    /// time.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Engine
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Advances time by one frame: Start for components not yet started, then Update, then LateUpdate.
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.frameCount++;
            foreach (var name in new[] { "Update", "LateUpdate" })
                foreach (var b in live.ToArray())
                {
                    if (!b || !b.isActiveAndEnabled) continue;
                    if (!b.started) { b.started = true; Send(b, "Start"); }
                    if (b) Send(b, name);
                }
        }

        // Destroys every live game object and sets the clock back to zero.
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) Object.Destroy(g);
            objects.Clear();
            live.Clear();
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        internal static T Attach<T>(GameObject g) where T : Component => (T)Attach(g, typeof(T));
        internal static Component Attach(GameObject g, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = g;
            g.components.Add(c);
            c.OnAttach();
            if (c is MonoBehaviour b)
            {
                live.Add(b);
                if (g.activeInHierarchy) Wake(b);
            }
            return c;
        }

        static void Wake(MonoBehaviour b)
        {
            if (!b.awake) { b.awake = true; Send(b, "Awake"); }
            if (b && b.enabled) Send(b, "OnEnable");
        }

        internal static void Activate(GameObject g, bool on)
        {
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour b && c)
                {
                    if (on) Wake(b);
                    else if (b.awake && b.enabled) Send(b, "OnDisable");
                }
            foreach (var t in g.transform.children.ToArray())
                if (t.gameObject.activeSelf) Activate(t.gameObject, on);
        }

        internal static void Detach(MonoBehaviour b)
        {
            if (b.awake && b.isActiveAndEnabled) Send(b, "OnDisable");
            if (b.awake) Send(b, "OnDestroy");
            live.Remove(b);
        }

        internal static void Send(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m is null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            // Only methods with no parameters are found, and each is simply invoked. A Start that
            // returns IEnumerator therefore only creates its iterator and its body never runs
            // here, unlike Unity, which runs it as a coroutine.
            m?.Invoke(b, null);
        }
    }
}
