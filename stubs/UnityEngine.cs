// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, Unity.Profiling): only the members
// that ShadowTrim and the example host call. Nothing is drawn; a frame is stepped by Engine.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private static int s_nextId;
        /// <summary>
        /// Ids count up from 1 in order of creation; Unity's instance ids follow no such order and
        /// may be negative.
        /// </summary>
        private readonly int _id = ++s_nextId;
        private bool _destroyed;

        protected Object() { s_live.Add(this); }

        public int GetInstanceID() { return _id; }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed, bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull == bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return _id; }

        // Destroys it at once (Unity waits for the end of the frame), sending OnDestroy.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.Components.ToArray()) Destroy(c);
                go.transform.parent = null;
            }
            else
            {
                Engine.Send(obj, "OnDestroy");
                ((Component)obj).gameObject.Components.Remove((Component)obj);
            }
            obj._destroyed = true;
            s_live.Remove(obj);
        }

        /// <summary>
        /// The sort mode is ignored and results come in order of creation, whereas Unity sorts by
        /// instance id for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in s_live)
            {
                Component c = o as Component;
                if (o is T && (c == null || c.gameObject.activeInHierarchy)) found.Add((T)o);
            }
            return found.ToArray();
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public string name;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        /// <summary>
        /// With no SetActive here, an object is active until it is destroyed; Unity also takes its
        /// own and every parent's active flag into account.
        /// </summary>
        public bool activeInHierarchy { get { return this != null; } }

        // Unity sends Awake as soon as a component is added.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            Components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in Components) if (c is T) return c as T;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) where T : class
        {
            result.Clear();
            AddInChildren(gameObject, result);
        }

        private static void AddInChildren<T>(GameObject go, List<T> result) where T : class
        {
            foreach (Component c in go.Components) if (c is T) result.Add(c as T);
            foreach (Transform child in go.transform.Children) AddInChildren(child.gameObject, result);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        /// <summary>
        /// A plain field: moving a parent does not move its children here, unlike Unity, where a
        /// child's world position follows its parent.
        /// </summary>
        public Vector3 position;

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null) _parent.Children.Remove(this);
                _parent = value;
                if (value != null) value.Children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        // Runs to its first yield now, then one step a frame, as Unity's coroutines do.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.Coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(this, routine));
        }
    }

    public class Camera : Component
    {
        // The first live camera stands for the one tagged MainCamera.
        public static Camera main
        {
            get
            {
                Camera[] all = FindObjectsByType<Camera>(FindObjectsSortMode.None);
                return all.Length > 0 ? all[0] : null;
            }
        }
    }

    public class Light : Component
    {
        private float[] _cull = new float[32];

        // Per layer: 0 is the shadow distance of QualitySettings. Copied in and out as a whole, as in Unity.
        public float[] layerShadowCullDistances
        {
            get { return (float[])_cull.Clone(); }
            set { _cull = (float[])value.Clone(); }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Bounds bounds;   // in world space, set by the host
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }

    // A table of the game's layers.
    public static class LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            s_names[0] = "Default"; s_names[9] = "character"; s_names[10] = "piece"; s_names[11] = "terrain";
            s_names[12] = "item"; s_names[15] = "static_solid"; s_names[16] = "piece_nonsolid"; s_names[20] = "Default_small";
        }

        public static int NameToLayer(string name) { return Array.IndexOf(s_names, name); }
        public static string LayerToName(int layer) { return layer >= 0 && layer < 32 ? s_names[layer] ?? "" : ""; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = new Vector3(size.x / 2, size.y / 2, size.z / 2);
        }

        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public void Encapsulate(Bounds b)
        {
            Vector3 lo = new Vector3(Math.Min(min.x, b.min.x), Math.Min(min.y, b.min.y), Math.Min(min.z, b.min.z));
            Vector3 hi = new Vector3(Math.Max(max.x, b.max.x), Math.Max(max.y, b.max.y), Math.Max(max.z, b.max.z));
            this = new Bounds(new Vector3((lo.x + hi.x) / 2, (lo.y + hi.y) / 2, (lo.z + hi.z) / 2), hi - lo);
        }
    }

    // Stand-in only: the engine's frame, which the host steps.
    public static class Engine
    {
        internal static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> Coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        internal static long ShadowCasters;

        // Time moves on, Update goes to every live MonoBehaviour, then each coroutine steps once, then
        // the shadow casters that the frame would draw are counted.
        public static void Frame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b != null) Send(b, "Update");
            foreach (KeyValuePair<MonoBehaviour, IEnumerator> co in Coroutines.ToArray())
                if (co.Key == null || !co.Value.MoveNext()) Coroutines.Remove(co);
            ShadowCasters = CountShadowCasters();
        }

        // Renderers casting a shadow from the sun (the first light) that reach the camera's shadow range.
        private static long CountShadowCasters()
        {
            Camera cam = Camera.main;
            Light[] lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            if (cam == null || lights.Length == 0) return 0;
            float[] cull = lights[0].layerShadowCullDistances;
            long n = 0;
            foreach (Renderer r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || r.shadowCastingMode == ShadowCastingMode.Off) continue;
                float reach = QualitySettings.shadowDistance, layer = cull[r.gameObject.layer];
                if (layer > 0 && layer < reach) reach = layer;
                // Only the distance from the camera to the bounds' centre is tested, with none of
                // the frustum culling against the view and light that Unity's renderer does.
                if (Vector3.Distance(cam.transform.position, r.bounds.center) <= reach) n++;
            }
            return n;
        }

        // Unity's messages (Awake, Update, OnDestroy) go to the MonoBehaviours that have such a method.
        internal static void Send(Object target, string message)
        {
            if (!(target is MonoBehaviour)) return;
            MethodInfo m = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(target, null);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory { Render }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, SumAllSamplesInFrame = 16, WrapAroundWhenCapacityReached = 32 }

    // Reads the counts of the stand-in's frame; it keeps only the shadow casters.
    public struct ProfilerRecorder
    {
        public bool Valid { get; private set; }
        public long LastValue { get { return UnityEngine.Engine.ShadowCasters; } }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options)
        {
            // Only the "Shadow Casters Count" stat gives a valid recorder, and LastValue always
            // reports the frame's count whatever the category, capacity or options; Unity records
            // the named stat itself.
            return new ProfilerRecorder { Valid = statName == "Shadow Casters Count" };
        }

        public void Dispose() { Valid = false; }
    }
}
