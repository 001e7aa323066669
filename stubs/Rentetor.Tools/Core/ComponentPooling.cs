// Stands in for the studio's shared toolkit: pools of scene components instantiated from a prefab.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rentetor.Tools
{
    public abstract class Pooler<T> where T : Component
    {
        /// <summary>A live, active instance: a freed one when there is one, else a new one.</summary>
        public abstract T Get();
        /// <summary>Deactivates the item and keeps it for a later Get.</summary>
        public abstract void Free(T item);
        /// <summary>Frees every instance handed out by Get.</summary>
        public abstract void FreeAll();
        /// <summary>Brings the list to exactly count live instances, getting or freeing from its end.</summary>
        public abstract void FreeOrGetCount(List<T> list, int count = 0);
    }

    [Serializable]
    public class BehaviourPooler<T> : Pooler<T> where T : Component
    {
        [SerializeField] private T _prefab;
        [SerializeField] private Transform _root;

        // Runtime state only; built lazily since the engine may create this object without a constructor.
        [NonSerialized] private List<T> _used;
        [NonSerialized] private List<T> _free;
        private List<T> Used => _used ??= new List<T>();
        private List<T> FreeItems => _free ??= new List<T>();

        protected BehaviourPooler(int initialCount) { }

        public T Prefab { get => _prefab; set => _prefab = value; }
        public Transform Root { get => _root; set => _root = value; }

        public override T Get()
        {
            FreeItems.RemoveAll(i => i == null);
            T item;
            if (FreeItems.Count > 0)
            {
                item = FreeItems[FreeItems.Count - 1];
                FreeItems.RemoveAt(FreeItems.Count - 1);
            }
            else
            {
                if (_prefab == null)
                {
                    Debug.LogError($"{GetType().Name} has no prefab");
                    return null;
                }
                item = Object.Instantiate(_prefab, _root);
            }
            item.gameObject.SetActive(true);
            Used.Add(item);
            return item;
        }

        public override void Free(T item)
        {
            if (item == null) return;
            Used.Remove(item);
            if (!FreeItems.Contains(item)) FreeItems.Add(item);
            item.gameObject.SetActive(false);
        }

        public override void FreeAll()
        {
            for (int i = Used.Count - 1; i >= 0; i--) Free(Used[i]);
            Used.Clear();
        }

        public override void FreeOrGetCount(List<T> list, int count = 0)
        {
            if (list == null) return;
            list.RemoveAll(i => i == null);
            if (count < 0) count = 0;
            while (list.Count > count)
            {
                Free(list[list.Count - 1]);
                list.RemoveAt(list.Count - 1);
            }
            foreach (var item in list)
            {
                if (!Used.Contains(item)) Used.Add(item);
                FreeItems.Remove(item);
                item.gameObject.SetActive(true);
            }
            while (list.Count < count)
            {
                var item = Get();
                if (item == null) return;
                list.Add(item);
            }
        }
    }

    /// <summary>A pooled plain transform, e.g. a list separator.</summary>
    public class PoolableTransform : MonoBehaviour { }

    [Serializable]
    public class TransformPooler : BehaviourPooler<PoolableTransform>
    {
        public TransformPooler(int initialCount) : base(initialCount) { }
    }
}
