// Stands in for the studio's shared toolkit: pairs, serialized dictionaries, logs, saves and update locks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Rentetor
{
    /// <summary>The studio's base for every asset type.</summary>
    public class RentetorScriptableObject : ScriptableObject { }
}

namespace Rentetor.Tools
{
    public interface IPair<out K, out V>
    {
        K Key { get; }
        V Value { get; }
    }

    [Serializable]
    public class Pair<K, V> : IPair<K, V>
    {
        [SerializeField] private K _key;
        [SerializeField] private V _value;

        public Pair() { }

        public K Key { get => _key; set => _key = value; }
        public V Value { get => _value; set => _value = value; }
    }

    /// <summary>A dictionary the engine can serialize.</summary>
    [Serializable]
    public class SerializedDictionary<K, V> : Dictionary<K, V>
    {
        public SerializedDictionary() { }
        public SerializedDictionary(IDictionary<K, V> dictionary) : base(dictionary) { }
        public SerializedDictionary(IEqualityComparer<K> comparer) : base(comparer) { }
        public SerializedDictionary(int capacity) : base(capacity) { }
        public SerializedDictionary(IEnumerable<(K, V)> items) : this(items, null) { }
        public SerializedDictionary(IDictionary<K, V> dictionary, IEqualityComparer<K> comparer) : base(dictionary, comparer) { }
        public SerializedDictionary(int capacity, IEqualityComparer<K> comparer) : base(capacity, comparer) { }
        public SerializedDictionary(IEnumerable<(K, V)> items, IEqualityComparer<K> comparer) : base(comparer)
        {
            if (items != null)
                foreach (var (key, value) in items) this[key] = value;
        }
    }

    /// <summary>A dictionary kept as a serialized list of pairs (first pair wins on a duplicate key).</summary>
    [Serializable]
    public class SerializedDictionary<K, V, TPair> : IDictionary<K, V> where TPair : Pair<K, V>, new()
    {
        [SerializeField] private List<TPair> _pairs = new();

        private List<TPair> Pairs => _pairs ??= new List<TPair>();

        private int IndexOf(K key)
        {
            var pairs = Pairs;
            for (int i = 0; i < pairs.Count; i++)
                if (pairs[i] != null && EqualityComparer<K>.Default.Equals(pairs[i].Key, key)) return i;
            return -1;
        }

        public V this[K key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"{key}");
            set
            {
                int i = IndexOf(key);
                if (i >= 0) Pairs[i].Value = value;
                else Pairs.Add(new TPair { Key = key, Value = value });
            }
        }

        public ICollection<K> Keys { get { var keys = new List<K>(); foreach (var p in this) keys.Add(p.Key); return keys; } }
        public ICollection<V> Values { get { var values = new List<V>(); foreach (var p in this) values.Add(p.Value); return values; } }
        public int Count { get { int n = 0; foreach (var _ in this) n++; return n; } }
        public bool IsReadOnly => false;

        public void Add(K key, V value)
        {
            if (IndexOf(key) >= 0) throw new ArgumentException($"An item with the same key has already been added: {key}");
            Pairs.Add(new TPair { Key = key, Value = value });
        }

        public void Add(KeyValuePair<K, V> item) => Add(item.Key, item.Value);
        public void Clear() => Pairs.Clear();
        public bool Contains(KeyValuePair<K, V> item) => TryGetValue(item.Key, out var v) && EqualityComparer<V>.Default.Equals(v, item.Value);
        public bool ContainsKey(K key) => IndexOf(key) >= 0;

        public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex)
        {
            foreach (var pair in this) array[arrayIndex++] = pair;
        }

        public bool Remove(K key)
        {
            int i = IndexOf(key);
            if (i < 0) return false;
            Pairs.RemoveAt(i);
            return true;
        }

        public bool Remove(KeyValuePair<K, V> item) => Contains(item) && Remove(item.Key);

        public bool TryGetValue(K key, out V value)
        {
            int i = key == null ? -1 : IndexOf(key);
            value = i >= 0 ? Pairs[i].Value : default;
            return i >= 0;
        }

        /// <summary>Each key once, with its first pair's value.</summary>
        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            var pairs = Pairs;
            for (int i = 0; i < pairs.Count; i++)
                if (pairs[i] != null && IndexOf(pairs[i].Key) == i)
                    yield return new KeyValuePair<K, V>(pairs[i].Key, pairs[i].Value);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A text log; each open scope indents the lines appended inside it.</summary>
    public class LogString
    {
        private readonly StringBuilder _builder = new();
        private int _depth;


        public readonly struct Scope : IDisposable
        {
            private readonly LogString _log;
            internal Scope(LogString log) { _log = log; log._depth++; }
            public void Dispose() { if (_log != null && _log._depth > 0) _log._depth--; }
        }

        public Scope GetScope() => new Scope(this);

        public void Clear() => _builder.Clear();
        public override string ToString() => _builder.ToString();
    }

    public interface ISaveable
    {
        string Serialize();
        void Deserialize(string json);
    }

    /// <summary>Something whose update callback can be held back while updates are locked.</summary>
    public interface ILockableUpdateable
    {
        void CallUpdateCallback();
    }

    public static class LockableUpdateableExtensions
    {
        /// <summary>Calls the update callback now: nothing in this module locks updates, so none is delayed.</summary>
        public static void TryCallUpdateCallbackOrDelay(this ILockableUpdateable updateable) => updateable?.CallUpdateCallback();
    }

    public static class Tick
    {
        /// <summary>The duration of one frame at the engine's default rate, in seconds.</summary>
        public static float FrameDuration => 1f / 60f;
    }

    /// <summary>
    /// Optionally skips the time of a routine: when enabled, <see cref="Skip"/> runs the routine to its
    /// end at once (nested routines included; waits that never end are cut after MaxSteps) and returns
    /// an empty routine; when disabled the routine is returned unchanged.
    /// </summary>
    [Serializable]
    public class SkipTime
    {
        public const int MaxSteps = 100000;
        [SerializeField] private bool _enabled;


        public IEnumerator Skip(IEnumerator routine)
        {
            if (!_enabled || routine == null) return routine;
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            for (int steps = 0; stack.Count > 0 && steps < MaxSteps; steps++)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
            }
            return Empty();
        }

        private static IEnumerator Empty() { yield break; }
    }
}
