// Stands in for the game engine: game objects, components and the messages the engine sends them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _activeSelf = true;
        private bool _wasActive;


        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            AttachComponent(rect ? new RectTransform() : new Transform());
            _wasActive = true;
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        internal List<Component> Components => _components;

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshActivation();
        }

        internal void PrepareClone(bool activeSelf)
        {
            _activeSelf = activeSelf;
            _wasActive = false;
        }

        /// <summary>
        /// Sends Awake/OnEnable or OnDisable down the hierarchy where the activity changed.
        /// </summary>
        internal void RefreshActivation()
        {
            bool active = activeInHierarchy;
            if (active != _wasActive)
            {
                _wasActive = active;
                foreach (var component in _components.ToArray())
                {
                    if (destroyed) return;
                    if (active) component.OnActivated();
                    else component.OnDeactivated();
                }
            }
            foreach (var child in transform.Children.ToArray()) child.gameObject.RefreshActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent attributes are ignored here, whereas
        /// Unity adds the required components first and refuses a second component of a disallowed
        /// type.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = AddComponentSilently(type);
            if (activeInHierarchy) component.OnActivated();
            return component;
        }

        internal Component AddComponentSilently(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform))
                {
                    var rect = new RectTransform();
                    rect.CopyHierarchy(transform);
                    rect.gameObject = this;
                    _components[0] = rect;
                }
                return transform;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            SerializedFields.FillNullFields(component);
            return component;
        }

        private void AttachComponent(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        internal void DestroyHierarchy()
        {
            transform.SetParent(null, true);
            DestroyRecursive();
        }

        private void DestroyRecursive()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyRecursive();
            bool active = activeInHierarchy;
            foreach (var component in _components.ToArray())
            {
                if (active) component.OnDeactivated();
                component.SendDestroy();
            }
            destroyed = true;
        }

        public T GetComponent<T>() => _components.Find(c => c is T) is T t ? t : default;

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);

            static void Collect(GameObject go, bool includeInactive, List<T> results)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                foreach (var c in go._components) if (c is T t) results.Add(t);
                foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, results);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);

        internal virtual void OnActivated() { }
        internal virtual void OnDeactivated() { }
        internal virtual void SendDestroy() => destroyed = true;

        internal void DestroyComponent()
        {
            // A Transform is silently kept here, whereas Unity also keeps it but logs an error.
            if (this is Transform) return;
            if (gameObject.activeInHierarchy) OnDeactivated();
            SendDestroy();
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        private bool _awoken;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!gameObject.activeInHierarchy) return;
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject.activeInHierarchy;

        internal override void OnActivated()
        {
            if (!_awoken)
            {
                _awoken = true;
                Engine.Register(this);
                Messages.Send(this, "Awake");
            }
            if (_enabled && !destroyed) Messages.Send(this, "OnEnable");
        }

        internal override void OnDeactivated()
        {
            if (_enabled) Messages.Send(this, "OnDisable");
        }

        internal override void SendDestroy()
        {
            if (_awoken) Messages.Send(this, "OnDestroy");
            destroyed = true;
            Engine.Unregister(this);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!", this);
                return null;
            }
            return Engine.Start(this, routine);
        }

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var asset = (ScriptableObject)Activator.CreateInstance(type, true);
            asset.name = string.Empty;
            SerializedFields.FillNullFields(asset);
            asset.Wake();
            return asset;
        }

        internal void Wake()
        {
            Messages.Send(this, "Awake");
            Messages.Send(this, "OnEnable");
        }

        internal void DestroyAsset()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            destroyed = true;
        }
    }

    /// <summary>
    /// Calls the engine's messages (Awake, OnEnable, Update...) by reflection.
    /// </summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new();

        public static MethodInfo Find(Type type, string message)
        {
            if (Cache.TryGetValue((type, message), out var method)) return method;
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, message)] = method;
        }

        public static void Send(Object target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method == null) return;
            // The method's own exception is rethrown to whatever caused the message, such as
            // SetActive, AddComponent or AdvanceFrame, whereas Unity logs exceptions from its
            // messages and carries on.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
