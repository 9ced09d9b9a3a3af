// Stand-in for the Unity engine and its Input System: plain objects, a transform tree without
// rotation, text bundles, and a frame driver for the host. Not Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using JigglePhysics;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Component> live = new List<Component>();
        internal bool destroyed;
        public virtual string name { get; set; }

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once here. Unity delays Destroy until the end of the current
        /// frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!Alive(o)) return;
            o.destroyed = true;
            if (o is GameObject go)
            {
                go.transform.SetParent(null);
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                live.Remove(c);
            }
        }

        /// <summary>
        /// Does nothing here, since there are no scenes. Unity keeps the object across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            live.Add(c);
            // Only Awake is called. Unity also calls OnEnable at once and Start before the
            // component's first Update.
            Frames.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored because objects have no active state here. Unity leaves
        /// inactive objects out when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // The object itself first, then its children depth first, as in Unity.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>(gameObject.components.OfType<T>());
            foreach (var child in transform.children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }
    public class Camera : Behaviour { public float depth; }
    public class ScriptableObject : Object { }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius;
        public Vector3 center;
    }

    // Position and scale only; rotation is not modelled.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void LookAt(Vector3 worldPosition) { }   // rotation is not modelled
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    // Runs frames for the host: Update, then LateUpdate, on live enabled behaviours in the order
    // they were added, by name as Unity does.
    public static class Frames
    {
        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                foreach (var step in new[] { "Update", "LateUpdate" })
                    foreach (var c in Object.live.ToArray())
                        if (!c.destroyed && c is Behaviour b && b.enabled) Call(c, step);
                InputSystem.Keyboard.current.pressed.Clear();
            }
        }

        internal static void Call(Component c, string method)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }

    // Text bundles: "name parent x y z" a line (parent "-" for the root, the first line) and
    // "jiggle rootBone preset radius"; '#' starts a comment.
    public class AssetBundle : Object
    {
        private string path;

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { path = path } : null;

        public T LoadAsset<T>(string name) where T : Object
        {
            var made = new Dictionary<string, GameObject>();
            GameObject root = null;
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            foreach (var raw in File.ReadAllLines(path))
            {
                var f = raw.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                if (f[0] == "jiggle")
                {
                    var rig = root.AddComponent<JiggleRigBuilder>();
                    rig.rootBone = made[f[1]].transform;
                    rig.jiggleSettings = new JiggleSettingsBase { name = f[2], radius = F(f[3]) };
                    continue;
                }
                // The objects made below are live at once, so their components already get Update
                // and LateUpdate. Unity's LoadAsset gives a prefab that is not in the scene until
                // it is instantiated.
                if (root == null && f[0] != name) return null;
                var go = new GameObject(f[0]);
                if (root == null) root = go;
                else go.transform.SetParent(made[f[1]].transform, false);
                go.transform.localPosition = new Vector3(F(f[2]), F(f[3]), F(f[4]));
                made[f[0]] = go;
            }
            return root as T;
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { F6, F7, F8, F10, F11 }

    public class KeyControl
    {
        public bool wasPressedThisFrame;
    }

    // The host presses a key; it counts for the next frame only.
    public class Keyboard
    {
        internal readonly HashSet<Key> pressed = new HashSet<Key>();
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = pressed.Contains(key) };
        public static void Press(Key key) => current.pressed.Add(key);
    }
}
