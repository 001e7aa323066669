// Stands in for the studio's shared toolkit: static pools of plain objects and pooled collection handles.
using System;
using System.Collections.Generic;
using System.Text;

namespace Rentetor.Tools
{
    /// <summary>An object that is told when a pool hands it out and when it goes back.</summary>
    public interface IPoolable
    {
        void Prepare();
        void ResetElement();
    }

    /// <summary>One pool per type. Items are tracked by reference: freeing a free item does nothing.</summary>
    public static class StaticPooler<T> where T : class
    {
        private static readonly Stack<T> _free = new();
        private static readonly HashSet<T> _freeSet = new(ReferenceEqualityComparer.Instance);


        public static T Get()
        {
            T item;
            if (_free.Count > 0) _freeSet.Remove(item = _free.Pop());
            else item = Activator.CreateInstance<T>();
            (item as IPoolable)?.Prepare();
            return item;
        }

        /// <summary>False when the item is null or already free.</summary>
        public static bool Free(T item)
        {
            if (item == null || !_freeSet.Add(item)) return false;
            (item as IPoolable)?.ResetElement();
            _free.Push(item);
            return true;
        }
    }

    public static class StaticPooler
    {
        public static bool Free<T>(T item) where T : class => StaticPooler<T>.Free(item);
    }

    /// <summary>Handle on a pooled collection; Dispose clears it and gives it back (once).</summary>
    public abstract class PooledHandle<THandle, TItem> : IDisposable
        where THandle : PooledHandle<THandle, TItem>, new() where TItem : class
    {
        private TItem _item;

        protected abstract void Clear(TItem item);

        protected static THandle Take(out TItem item)
        {
            item = StaticPooler<TItem>.Get();
            var handle = new THandle();
            handle.Clear(item);
            ((PooledHandle<THandle, TItem>)handle)._item = item;
            return handle;
        }

        public void Dispose()
        {
            if (_item == null) return;
            Clear(_item);
            StaticPooler<TItem>.Free(_item);
            _item = null;
        }
    }

    public sealed class PoolableList<T> : PooledHandle<PoolableList<T>, List<T>>
    {
        public static PoolableList<T> Pool(out List<T> list) => Take(out list);

        public static PoolableList<T> Pool(IEnumerable<T> source, out List<T> list)
        {
            var handle = Pool(out list);
            if (source != null) list.AddRange(source);
            return handle;
        }

        protected override void Clear(List<T> list) => list.Clear();
    }

    public sealed class PoolableHashSet<T> : PooledHandle<PoolableHashSet<T>, HashSet<T>>
    {
        public static PoolableHashSet<T> Pool(out HashSet<T> set) => Take(out set);
        protected override void Clear(HashSet<T> set) => set.Clear();
    }

    public sealed class PoolableDictionary<K, V> : PooledHandle<PoolableDictionary<K, V>, Dictionary<K, V>>
    {
        public static PoolableDictionary<K, V> Pool(out Dictionary<K, V> dictionary) => Take(out dictionary);
        protected override void Clear(Dictionary<K, V> dictionary) => dictionary.Clear();
    }

    public sealed class PoolableStringBuilder : PooledHandle<PoolableStringBuilder, StringBuilder>
    {
        public static PoolableStringBuilder Pool(out StringBuilder builder) => Take(out builder);
        protected override void Clear(StringBuilder builder) => builder.Clear();
    }

    /// <summary>A pooled box around a value, so several holders can share it; freed with StaticPooler.Free.</summary>
    public sealed class PoolableWrapper<T> : IPoolable
    {
        public T value;

        public static PoolableWrapper<T> Pool() => StaticPooler<PoolableWrapper<T>>.Get();

        public void Prepare() { }
        public void ResetElement() => value = default;
    }

    public static class PoolExtensions
    {
        /// <summary>A pooled list holding a copy of the source.</summary>
        public static PoolableList<T> Pool<T>(this IEnumerable<T> source, out List<T> copy) => PoolableList<T>.Pool(source, out copy);

        /// <summary>A pooled dictionary holding a copy of the source.</summary>
        public static PoolableDictionary<K, V> Pool<K, V>(this IDictionary<K, V> source, out Dictionary<K, V> copy)
        {
            var handle = PoolableDictionary<K, V>.Pool(out copy);
            if (source != null)
                foreach (var pair in source) copy[pair.Key] = pair.Value;
            return handle;
        }

        /// <summary>Gives every item back to its static pool, then clears the collection.</summary>
        public static void FreeAndClear<T>(this ICollection<T> collection) where T : class
        {
            if (collection == null) return;
            foreach (var item in collection) StaticPooler<T>.Free(item);
            collection.Clear();
        }

        /// <summary>Gives every value back to its static pool, then clears the dictionary.</summary>
        public static void FreeValuesAndClear<K, V>(this IDictionary<K, V> dictionary) where V : class
        {
            if (dictionary == null) return;
            foreach (var value in dictionary.Values) StaticPooler<V>.Free(value);
            dictionary.Clear();
        }
    }
}
