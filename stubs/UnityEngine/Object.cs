// Stand-in for the Unity engine: objects, game objects, components, transforms and the frame loop.
// Nothing is drawn; one call of Engine.Frame runs one frame for the behaviours in the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        private string _name = string.Empty;
        internal bool Destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull == bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject copy = ((GameObject)(Object)original).Copy();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            // Here Awake runs on every copied behaviour, even on inactive objects, and no OnEnable
            // follows. Unity wakes only behaviours whose object is active in the hierarchy, and
            // then calls OnEnable on the enabled ones.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                behaviour.Call("Awake");
            return (T)(Object)copy;
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here: OnDisable and OnDestroy run, and the object
            // compares equal to null, before Destroy returns. Unity delays the destruction and
            // those calls until the end of the current frame.
            if (obj == null)
                return;
            GameObject? root = obj as GameObject;
            List<Object> doomed = root == null ? new List<Object> { obj } : root.GetComponentsInChildren<Transform>(true)
                .SelectMany(t => t.gameObject.Components.Prepend<Object>(t.gameObject)).ToList();
            List<MonoBehaviour> behaviours = doomed.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b.Running).ToList())
                behaviour.Call("OnDisable");
            foreach (MonoBehaviour behaviour in behaviours)
                behaviour.Call("OnDestroy");
            foreach (Object dead in doomed)
            {
                dead.Destroyed = true;
                Live.Remove(dead);
            }
            if (root != null)
                root.transform.SetParent(null, false);
            else if (obj is Component component)
                component.gameObject.Components.Remove(component);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // No scene is ever unloaded here, so every object already survives.
        }

        public static T? FindObjectOfType<T>() where T : Object
        {
            return Live.OfType<T>().FirstOrDefault(o => o is not Component c || c.gameObject.InScene);
        }
    }

    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool IsAsset;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Add(typeof(Transform));
        }

        public Transform transform => (Transform)Components[0];
        public Scene scene => new(!IsAsset);
        public bool activeSelf => _active;
        internal bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => activeInHierarchy && !IsAsset;

        public void SetActive(bool value)
        {
            // Activating calls neither Awake nor OnEnable here, unlike Unity, which runs them for
            // behaviours that become active.
            List<MonoBehaviour> running = value ? new() : GetComponentsInChildren<MonoBehaviour>(false).Where(b => b.enabled).ToList();
            _active = value;
            foreach (MonoBehaviour behaviour in running)
                behaviour.Call("OnDisable");
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Add(typeof(T));
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        internal Component Add(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        public T? GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children)
                child.gameObject.Collect(found, includeInactive);
        }

        // Deep copy of the hierarchy and its components, in the scene, at the original's local values.
        internal GameObject Copy()
        {
            GameObject copy = new(name) { _active = activeSelf };
            Transform source = transform;
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;
            foreach (Component component in Components.Skip(1))
                copy.Components.Add(component.CopyTo(copy));
            foreach (Transform child in source.Children)
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T? GetComponent<T>() => gameObject.Components.OfType<T>().FirstOrDefault();
        public T? GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal Component CopyTo(GameObject target)
        {
            // MemberwiseClone leaves every reference field pointing at the originals. Unity's
            // Instantiate redirects references to objects inside the copied hierarchy to their
            // copies.
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = target;
            Live.Add(copy);
            copy.Copied();
            return copy;
        }

        internal virtual void Copied()
        {
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only flips the flag; Unity also calls OnEnable or OnDisable on a
        /// behaviour whose object is active.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        internal bool Running => !Destroyed && enabled && gameObject.InScene;

        internal override void Copied() => Started = false;

        // Unity finds the lifecycle methods by name, private ones included.
        internal void Call(string method)
        {
            if (!Destroyed)
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform? _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform? parent { get => _parent; set => SetParent(value, true); }
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        internal Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value : Vector3.Divide(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.lossyScale);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public void SetParent(Transform? p, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            _parent?.Children.Add(this);
            if (!worldPositionStays)
                return;
            position = worldPosition;
            rotation = worldRotation;
            localScale = _parent == null ? worldScale : Vector3.Divide(worldScale, _parent.lossyScale);
        }

        public bool IsChildOf(Transform p) => this == p || (_parent != null && _parent.IsChildOf(p));
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Any live camera in the scene is returned, whether tagged or enabled or not; Unity's
        /// Camera.main gives the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera? main => Object.FindObjectOfType<Camera>();
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }

        internal static void Advance(float step)
        {
            deltaTime = step;
            unscaledTime += step;
        }
    }

    public enum KeyCode
    {
        None = 0,
        V = 118
    }

    public static class Input
    {
        private static KeyCode[] _keysDown = Array.Empty<KeyCode>();
        private static float _scrollWheel;

        public static bool GetKeyDown(KeyCode key) => Array.IndexOf(_keysDown, key) >= 0;
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? _scrollWheel : 0f;

        internal static void Set(float scrollWheel, KeyCode[] keysDown)
        {
            _scrollWheel = scrollWheel;
            _keysDown = keysDown;
        }
    }

    // The host's side of the engine: one call runs one frame.
    public static class Engine
    {
        public static void Frame(float deltaTime, float scrollWheel = 0f, params KeyCode[] keysDown)
        {
            Time.Advance(deltaTime);
            Input.Set(scrollWheel, keysDown);
            Run("Start");
            Run("Update");
            Run("LateUpdate");
        }

        private static void Run(string method)
        {
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                // Start runs once, before a behaviour's first Update or LateUpdate.
                if (!behaviour.Running || behaviour.Started == (method == "Start"))
                    continue;
                behaviour.Started = true;
                behaviour.Call(method);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid() => _valid;
    }
}
