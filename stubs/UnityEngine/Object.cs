// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and RectTransform, with the engine's rule that a destroyed object equals null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj) { if (obj) PlayerLoop.Destroying.Add(obj); }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>
        /// The sort mode is ignored here, so results come in the order objects were created and
        /// their components added, whereas Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)Attach(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            PlayerLoop.Sync(this);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public void SetActive(bool value) { activeSelf = value; PlayerLoop.Sync(this); }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && !(found is Object o && !o)) return found;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if ((includeInactive || activeInHierarchy) && GetComponent<T>() is T found) return found;
            foreach (Transform child in transform.children)
                if (child.gameObject.GetComponentInChildren<T>(includeInactive) is T inner && inner != null) return inner;
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            activeSelf = false;
            if (wasActive) PlayerLoop.Sync(this);
            foreach (Component component in components.ToArray()) component.DestroyNow();
            transform.parent?.children.Remove(transform);
            All.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour behaviour) behaviour.Shutdown();
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, running;
        public bool enabled { get => isEnabled; set { isEnabled = value; PlayerLoop.Sync(gameObject); } }
        public bool isActiveAndEnabled => running;

        /// <summary>Runs Awake and OnEnable or OnDisable when the behaviour starts or stops taking part in the frame.</summary>
        internal void Sync()
        {
            bool live = isEnabled && !destroyed && gameObject.activeInHierarchy;
            // Awake waits here until the behaviour itself is enabled, unlike Unity, which calls
            // Awake on a disabled script of an active GameObject.
            if (live && !awoken) { awoken = true; PlayerLoop.Send(this, "Awake"); live = isEnabled && !destroyed && gameObject.activeInHierarchy; }
            if (live == running) return;
            running = live;
            PlayerLoop.Send(this, live ? "OnEnable" : "OnDisable");
        }

        internal void Shutdown()
        {
            if (running) { running = false; PlayerLoop.Send(this, "OnDisable"); }
            if (awoken) PlayerLoop.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Writes to standard output, whereas Unity's print goes through Debug.Log to the engine's
        /// log.
        /// </summary>
        public static void print(object message) => Console.WriteLine(message);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition = Vector3.zero, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Matrix4x4 world = localToWorldMatrix;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            // Only position and rotation are kept; localScale is left as it was, whereas Unity
            // also changes the local scale to keep the world scale.
            if (worldPositionStays)
            {
                localPosition = value ? value.worldToLocalMatrix.MultiplyPoint3x4(world.MultiplyPoint3x4(Vector3.zero)) : world.MultiplyPoint3x4(Vector3.zero);
                localRotation = value ? Quaternion.Inverse(value.rotation) * worldRotation : worldRotation;
            }
            PlayerLoop.Sync(gameObject);
        }

        public Matrix4x4 localToWorldMatrix => parent ? parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parent ? parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    /// <summary>The host's side of the engine: it steps the player loop one frame at a time.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> Destroying = new();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static void Send(Behaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = key.Item1; method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }

        internal static void Sync(GameObject root)
        {
            foreach (Behaviour behaviour in root.components.OfType<Behaviour>().ToArray()) behaviour.Sync();
            foreach (Transform child in root.transform.children.ToArray()) Sync(child.gameObject);
        }

        static void Each(string message)
        {
            foreach (GameObject g in GameObject.All.ToArray())
                foreach (Behaviour b in g.components.OfType<Behaviour>().ToArray())
                    if (b.running) Send(b, message);
        }

        /// <summary>Advances Time by seconds, runs Update, LateUpdate and OnGUI, then the frame's Destroy calls.</summary>
        public static void Step(float seconds = 1 / 60f)
        {
            Time.unscaledTimeAsDouble += seconds;
            Time.frameCount++;
            // No Start or FixedUpdate message is ever sent in this stub, unlike Unity, which calls
            // Start before a behaviour's first Update.
            Each("Update");
            Each("LateUpdate");
            GUI.Boxes.Clear();
            Each("OnGUI");
            // A Destroy called from OnDestroy is carried out in the same frame.
            for (Object[] batch; (batch = Destroying.ToArray()).Length > 0;)
            {
                Destroying.Clear();
                foreach (Object obj in batch) obj.DestroyNow();
            }
            Input.EndFrame();
        }

        /// <summary>Destroys every object, so a new scene starts empty.</summary>
        public static void Clear()
        {
            foreach (GameObject g in GameObject.All.ToArray()) if (!g.transform.parent) g.DestroyNow();
            Destroying.Clear();
            Input.Reset();
            GUI.Boxes.Clear();
            Application.isFocused = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }

    public static class Time
    {
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static int frameCount { get; internal set; }
    }
}
