// Stand-in of the Unity engine parts that the add-on touches; not the real engine.
// Objects, components, a clock driven by ServerHost, invokes, coroutines and FixedUpdate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !IsDead(o);
        private static bool IsDead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsDead(a) || IsDead(b) ? IsDead(a) && IsDead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsDead(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once and runs OnDestroy immediately, whereas Unity defers destruction to the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyObject();
            else if (obj is Component c) c.gameObject.DestroyComponent(c);
        }

        /// <summary>
        /// Includes components on inactive objects, which Unity's default call leaves out.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.Objects.ToList().SelectMany(go => go.Components).OfType<T>().Where(c => c).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.Objects.Add(this);
        }

        /// <summary>
        /// Only sets the flag. No OnEnable or OnDisable is called, and behaviours on inactive
        /// objects still get FixedUpdate in Engine.Frame, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => c).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Also searches inactive objects, which Unity's default call skips.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyComponent(Component component)
        {
            component.destroyed = true;
            Components.Remove(component);
            Engine.Call(component, "OnDestroy");
        }

        internal void DestroyObject()
        {
            destroyed = true;
            Engine.Objects.Remove(this);
            foreach (var child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (var component in Components.ToList()) DestroyComponent(component);
            transform.SetParent(null);
        }

        public override string ToString() => name;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public class Transform : Component
    {
        /// <summary>
        /// A world position that does not follow the parent, so moving a parent leaves its children
        /// where they are, unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class Coroutine
    {
        internal IEnumerator Routine;
    }

    public class WaitForEndOfFrame { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Routine = routine };
            if (routine.MoveNext()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }

        /// <summary>
        /// Takes a delegate, where Unity's Invoke takes a method name. CancelInvoke then matches on
        /// that delegate's method name and owner.
        /// </summary>
        public void Invoke(Action action, float time) => Engine.Invokes.Add(new Engine.Pending(this, action, Time.time + time));

        public void CancelInvoke(string methodName) => Engine.Invokes.RemoveAll(p => p.Owner == this && p.Action.Method.Name == methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>The engine's state: live objects, pending invokes, running coroutines and the clock.</summary>
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        public static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Pending> Invokes = new List<Pending>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        public static float Now;
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal class Pending
        {
            public MonoBehaviour Owner; public Action Action; public float Due;
            public Pending(MonoBehaviour owner, Action action, float due) { Owner = owner; Action = action; Due = due; }
        }

        internal static void Call(Component component, string method)
        {
            var key = (component.GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var t = component.GetType(); t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = info;
            }
            try { info?.Invoke(component, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Runs one frame: due invokes, one step of each coroutine, FixedUpdate on behaviours that declare it.</summary>
        public static void Frame()
        {
            Now += FrameTime;
            foreach (var pending in Invokes.Where(p => p.Due <= Now).OrderBy(p => p.Due).ToList())
            {
                Invokes.Remove(pending);
                if (!pending.Owner) continue;
                try { pending.Action(); } catch (Exception e) { Debug.LogException(e); }
            }
            foreach (var coroutine in Coroutines.ToList())
            {
                bool more;
                try { more = coroutine.Routine.MoveNext(); } catch (Exception e) { Debug.LogException(e); more = false; }
                if (!more) Coroutines.Remove(coroutine);
            }
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (behaviour) Call(behaviour, "FixedUpdate");
        }

        public static void Reset()
        {
            Objects.Clear(); Invokes.Clear(); Coroutines.Clear(); Now = 0;
        }
    }

    public static class Time
    {
        public static float time => Engine.Now;
        /// <summary>
        /// The game clock here, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => Engine.Now;
    }

    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static void Write(string level, object message)
        {
            var line = $"[{level}] {message}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public static class Random
    {
        public static System.Random Source = new System.Random();
        /// <summary>
        /// Never returns max, while Unity's float Range can.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);
        /// <summary>The maximum is left out, as in the engine; equal bounds give the minimum.</summary>
        public static int Range(int min, int max) => min >= max ? min : Source.Next(min, max);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static bool operator ==(Vector3 a, Vector3 b) => Distance(a, b) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion Euler(float x, float y, float z)
        {
            double r = Math.PI / 360;
            double cx = Math.Cos(x * r), sx = Math.Sin(x * r), cy = Math.Cos(y * r), sy = Math.Sin(y * r), cz = Math.Cos(z * r), sz = Math.Sin(z * r);
            return new Quaternion((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz), (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Physics { }

    /// <summary>Files an object under a root object of that name.</summary>
    public static class GameObjectEx
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetHierarchyGroup(GameObject obj, string strRoot, bool groupActive = true, bool persistant = false)
        {
            var root = Engine.Objects.FirstOrDefault(o => o.name == strRoot && o.transform.parent == null) ?? new GameObject(strRoot);
            obj.transform.SetParent(root.transform);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }

    public static class SceneManager
    {
        /// <summary>
        /// Does nothing here; Unity moves the object into the scene.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}

