// Stand-in for Unity's object model, written for this project from what its code calls: object
// lifetime (a destroyed object tests false and == null), GameObject/Transform hierarchies, active
// state, components, behaviour messages, Instantiate and Resources.FindObjectsOfTypeAll. The host
// (example/, tests) drives frames through StandIns.Host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new();
        private bool destroyed;
        public virtual string name { get; set; } = "";

        public Object() { live.Add(this); }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a || b ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object o)
        {
            if (!o) return;
            o.OnDestroying();
            // The object is marked destroyed within this call, so it tests false and == null at
            // once. Unity's Destroy leaves the object in place until the end of the current frame.
            o.destroyed = true;
        }

        internal virtual void OnDestroying() { }

        internal static T[] FindAll<T>()
        {
            live.RemoveAll(o => o.destroyed);
            return live.OfType<T>().ToArray();
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object o in map.Values) o.Remap(map);
            copy.transform.parentTransform = null;
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            copy.Sync();
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source) { name = source.name, layer = source.layer };
            map[source] = copy;
            foreach (Component c in source.components)
            {
                var clone = (Component)c.MemberwiseClone();
                clone.Renew(copy);
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                Transform t = Clone(child.gameObject, map).transform;
                t.parentTransform = copy.transform;
                copy.transform.children.Add(t);
            }
            return copy;
        }

        // A copy made by Instantiate is a new live object with its own collections.
        internal virtual void Renew(GameObject owner) { destroyed = false; live.Add(this); }

        // References to objects inside the copied hierarchy are pointed at their copies.
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                           BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(this, mapped);
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object item && map.TryGetValue(item, out Object m)) copy.SetValue(m, i);
                        field.SetValue(this, copy);
                    }
                }
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();
        private bool active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Type first = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AddComponent(first);
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal GameObject(GameObject source) { active = source.active; }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Sync();
        }

        // Sends Awake, OnEnable and OnDisable to the behaviours below whose state changed.
        internal void Sync()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) b.Sync();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.owner = this;
            components.Add(c);
            (c as MonoBehaviour)?.Sync();
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.components.Where(c => c).OfType<T>());
                foreach (Transform child in g.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        internal override void OnDestroying()
        {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.parentTransform?.children.Remove(transform);
            foreach (Component c in components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        internal override void Renew(GameObject o) { base.Renew(o); owner = o; }

        internal override void OnDestroying()
        {
            if (owner is null || this is Transform && owner) return;
            owner.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        private Vector3 position3;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public virtual Vector3 localPosition { get => position3; set => position3 = value; }

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(p) : p) - localPosition);
            return new(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = value ? value : null;
            parentTransform?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                Vector3 ps = parent ? parent.lossyScale : Vector3.one;
                localScale = new(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
            if (owner) owner.Sync();
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t; t = t.parent) if (t == other) return true;
            return false;
        }

        internal override void Renew(GameObject o) { base.Renew(o); children = new(); }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new(100, 100);

        // A canvas with no RectTransform above it covers the screen.
        private bool CanvasRoot => parent is not RectTransform && GetComponent<Canvas>();
        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                // Any canvas with no RectTransform parent fills the screen, whatever its
                // renderMode. In Unity only screen-space canvases are sized to the screen, and a
                // world-space canvas keeps the size set on it.
                if (CanvasRoot) return new(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Vector2 size = sizeDelta + Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
                return new(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (CanvasRoot) return new(Screen.width / 2f, Screen.height / 2f, 0);
                Rect p = ParentRect;
                return new Vector2(p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y)) + anchoredPosition;
            }
            set => anchoredPosition += (Vector2)(value - localPosition);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set { enabledSelf = value; (this as MonoBehaviour)?.Sync(); }
        }
        public bool isActiveAndEnabled => this && enabledSelf && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        private bool awoken, running;

        internal void Sync()
        {
            if (!this) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken) { awoken = true; Send("Awake"); }
            bool run = isActiveAndEnabled;
            if (run == running) return;
            running = run;
            Send(run ? "OnEnable" : "OnDisable");
        }

        // Calls the behaviour's own message method, as the engine does, logging what it throws.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                  BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException error) { Console.Error.WriteLine(error.InnerException); }
        }

        internal override void Renew(GameObject o) { base.Renew(o); awoken = running = false; }

        internal override void OnDestroying()
        {
            if (running) { running = false; Send("OnDisable"); }
            if (awoken) Send("OnDestroy");
            base.OnDestroying();
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public static class Time
    {
        /// <summary>
        /// Both time values change only when the host sets them, and a frame counts as 1/60 s by
        /// default. Unity's are read-only and follow the real clock.
        /// </summary>
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; } = 1 / 60f;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed unless the host sets it, whereas Unity reports the real window
        /// size. The rect of a canvas root is computed from these values.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string version { get; set; } = "";
        /// <summary>
        /// Stays true unless the host sets it; Unity follows the focus of the player window.
        /// </summary>
        public static bool isFocused { get; set; } = true;
    }
}
