// Stands in for the engine's Addressables package: loads and instances over a catalogue the host fills.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        [SerializeField] private string m_AssetGUID;

        public AssetReference() { }
        public AssetReference(string guid) => m_AssetGUID = guid;

        public virtual object RuntimeKey => m_AssetGUID;
        /// <summary>
        /// Any non-empty string counts as valid here, whereas Unity also requires the key to parse
        /// as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
        public override string ToString() => $"[{m_AssetGUID}]";
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject() { }
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }

    public static class Addressables
    {
        /// <summary>
        /// Stand-in only: the catalogue of loadable assets by key, filled by the host.
        /// </summary>
        public static Dictionary<object, Object> Catalog { get; } = new();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            if (key != null && Catalog.TryGetValue(key, out var asset) && asset is T result)
                return new AsyncOperationHandle<T>(new Operation(result, true));
            Debug.LogError($"InvalidKeyException: No Location found for Key={key} of type {typeof(T).Name}");
            return new AsyncOperationHandle<T>(new Operation(null, false));
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false)
        {
            var load = LoadAssetAsync<GameObject>(key);
            var instance = load.Status == AsyncOperationStatus.Succeeded ? Object.Instantiate(load.Result, parent, instantiateInWorldSpace) : null;
            return new AsyncOperationHandle<GameObject>(new Operation(instance, instance != null));
        }

        /// <summary>
        /// This stub only marks the handle invalid, whereas Unity's Release also lowers the asset's
        /// reference count and can unload it.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> handle) => handle.Invalidate();

        public static bool ReleaseInstance(AsyncOperationHandle<GameObject> handle)
        {
            if (!handle.IsValid()) return false;
            Object.Destroy(handle.Result);
            handle.Invalidate();
            return true;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class Operation
    {
        public readonly object result;
        public readonly bool succeeded;
        public bool valid = true;

        public Operation(object result, bool succeeded) { this.result = result; this.succeeded = succeeded; }
    }

    /// <summary>
    /// Loads complete at once here, so a handle is done as soon as it is made.
    /// </summary>
    public struct AsyncOperationHandle<T>
    {
        private readonly Operation _operation;

        internal AsyncOperationHandle(Operation operation) => _operation = operation;

        public bool IsValid() => _operation != null && _operation.valid;
        /// <summary>
        /// Status and Result still answer for a released handle here, whereas Unity throws when
        /// either is read from an invalid handle.
        /// </summary>
        public AsyncOperationStatus Status => _operation == null ? AsyncOperationStatus.None : _operation.succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public T Result => _operation?.result is T result ? result : default;
        public T WaitForCompletion() => Result;

        internal void Invalidate()
        {
            if (_operation != null) _operation.valid = false;
        }
    }
}
