// Stands in for the studio's shared toolkit: object references, navigation, tables, addressables and drawer attributes.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Rentetor.Tools.References
{
    /// <summary>An asset pointing at one object, shared between the scenes and assets that hold it.</summary>
    public class Reference<T> : RentetorScriptableObject
    {
        [SerializeField] private T _object;

        /// <summary>Raised after SetObject with the new object.</summary>
        public event Action<T> OnObjectChanged;

        public T Object => _object;

        public void SetObject(T obj)
        {
            _object = obj;
            OnObjectChanged?.Invoke(obj);
        }
    }
}

namespace Rentetor.Tools
{
    public static class ReferenceExtensions
    {
        public static void SafeSetObject<T>(this References.Reference<T> reference, T obj)
        {
            if (reference != null) reference.SetObject(obj);
        }
    }
}

namespace Rentetor.Tools.Navigation
{
    /// <summary>A component that navigation can select.</summary>
    public interface INavigable { }

    /// <summary>A group that picks which of its navigables is selected.</summary>
    public interface INavigableGroupSelected
    {
        bool TryGetSelected(NavigationContext context, ref INavigable selected);
    }

    public class NavigationContext
    {
        /// <summary>The first INavigable component on the live GameObject.</summary>
        public bool TryGetNavigable(GameObject gameObject, out INavigable navigable)
        {
            navigable = gameObject == null ? null : gameObject.GetComponent<INavigable>();
            return navigable != null;
        }
    }
}

namespace Rentetor.Tools.Tables
{
    /// <summary>A table asset from keys to asset references.</summary>
    public abstract class AssetReferenceTable<K, R> : RentetorScriptableObject
    {
        protected abstract IDictionary<K, R> Dictionary { get; }

        /// <summary>False for a null key or a key the table lacks.</summary>
        public bool TryGetValue(K key, out R value)
        {
            var dictionary = Dictionary;
            if (key == null || dictionary == null) { value = default; return false; }
            return dictionary.TryGetValue(key, out value);
        }
    }
}

namespace Rentetor.Tools.AddressableAssets
{
    public static class AddressableAssetsExtensions
    {
        /// <summary>
        /// Starts <c>Addressables.InstantiateAsync(reference.RuntimeKey, parent)</c> into op, optionally
        /// waits for it, and sets component from the instance's GetComponent&lt;T&gt;. False when the
        /// reference is invalid or the load failed (no instance).
        /// </summary>
        public static bool TryInstantiateAsPrefabAsync<T>(this AssetReferenceGameObject reference, Transform parent,
            ref AsyncOperationHandle<GameObject> op, ref T component, bool waitForCompletion)
        {
            if (reference == null || !reference.RuntimeKeyIsValid()) return false;
            op = Addressables.InstantiateAsync(reference.RuntimeKey, parent);
            if (waitForCompletion) op.WaitForCompletion();
            GameObject instance = op.Result;
            if (instance == null) return false;
            component = instance.GetComponent<T>();
            return true;
        }
    }
}

namespace Rentetor.Attributes.Drawers
{
    /// <summary>Editor hint: draw the named child property in place of the whole struct.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class DrawChildProperty : Attribute
    {
        public string PropertyName { get; }
        public DrawChildProperty(string propertyName) => PropertyName = propertyName;
    }
}
