// Stands in for the studio's shared toolkit: null-safe object, collection and GameObject helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rentetor.Tools
{
    /// <summary>Something a list lookup can find by its own id (e.g. a transition view).</summary>
    public interface IIdentifiable
    {
        string Id { get; }
    }

    public static class ObjectExtensions
    {
        /// <summary>True for null and for a destroyed engine object.</summary>
        public static bool IsNull<T>(this T obj) => obj is Object o ? o == null : obj == null;
        public static bool IsNotNull<T>(this T obj) => !obj.IsNull();
        public static bool SafeIsUnityNull<T>(this T obj) => obj.IsNull();
        /// <summary>The object, or null when it is null or destroyed (for ?. chains).</summary>
        public static T Safe<T>(this T obj) where T : class => obj.IsNull() ? null : obj;

        /// <summary>Editor-only dirty mark: nothing to do at run time.</summary>
        public static void RentetorSetDirty(this Object obj, bool recordUndo = true) { }

        public static Color SetAlpha(this Color color, float alpha) { color.a = alpha; return color; }

        /// <summary>The GameObject of a live GameObject or component, else null.</summary>
        public static GameObject SafeGO<T>(this T obj) => obj.IsNull() ? null : obj switch
        {
            GameObject go => go,
            Component c => c.gameObject,
            _ => null,
        };

        /// <summary>A live behaviour that is active and enabled, or a live object whose GameObject is active in the hierarchy.</summary>
        public static bool SafeIsActive<T>(this T obj)
        {
            if (obj.IsNull()) return false;
            if (obj is Behaviour b) return b.isActiveAndEnabled;
            var go = obj.SafeGO();
            return go != null && go.activeInHierarchy;
        }

        public static void SafeSetGameobjectActive(this Component component, bool active)
        {
            if (component != null) component.gameObject.SetActive(active);
        }

        public static bool SafeGetGameobjectActiveSelf(this Component component) => component != null && component.gameObject.activeSelf;

        public static void SafeDestroyGO(this Component component)
        {
            if (component != null) Object.Destroy(component.gameObject);
        }

        public static bool TryGetComponentInParent<T>(this GameObject go, bool includeInactive, out T component)
        {
            component = go == null ? default : go.GetComponentInParent<T>(includeInactive);
            return !component.IsNull();
        }

        public static bool TryGetComponentInParent<T>(this Component self, bool includeInactive, out T component)
            => (self == null ? null : self.gameObject).TryGetComponentInParent(includeInactive, out component);

        /// <summary>The first live item whose id equals the given id.</summary>
        public static bool TryGetComponentById<T>(this IEnumerable<T> items, string id, out T component,
            StringComparison comparison = StringComparison.Ordinal) where T : IIdentifiable
        {
            if (items != null)
                foreach (var item in items)
                    if (!item.IsNull() && string.Equals(item.Id, id, comparison)) { component = item; return true; }
            component = default;
            return false;
        }

        /// <summary>Bounds around the positions of the live components; empty bounds when there is none.</summary>
        public static Bounds GetBounds<T>(this IEnumerable<T> components) where T : Component
        {
            Bounds bounds = default;
            bool first = true;
            if (components != null)
                foreach (var c in components)
                {
                    if (c == null) continue;
                    if (first) { bounds = new Bounds(c.transform.position, Vector3.zero); first = false; }
                    else bounds.Encapsulate(c.transform.position);
                }
            return bounds;
        }
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items switch
        {
            null => true,
            ICollection<T> c => c.Count == 0,
            IReadOnlyCollection<T> c => c.Count == 0,
            ICollection c => c.Count == 0,
            _ => !items.GetEnumerator().MoveNext(),
        };

        public static int SafeCount<T>(this ICollection<T> items) => items?.Count ?? 0;

        /// <summary>The item at index, or default when the list is null or the index is out of range.</summary>
        public static T SafeGet<T>(this IList<T> list, int index) => SafeGetWithDefault(list, index);

        public static T SafeGetWithDefault<T>(this IList<T> list, int index, T defaultValue = default)
            => list != null && index >= 0 && index < list.Count ? list[index] : defaultValue;

        /// <summary>The first item, or default on a null or empty list (beats LINQ's version on lists).</summary>
        public static T First<T>(this IList<T> list) => list.SafeGet(0);
        /// <summary>The last item, or default on a null or empty list (beats LINQ's version on lists).</summary>
        public static T Last<T>(this IList<T> list) => list == null ? default : list.SafeGet(list.Count - 1);

        /// <summary>Adds a live item not already there; returns whether it was added.</summary>
        public static bool AddNotNullNoDuplicate<T>(this ICollection<T> collection, T item)
        {
            if (collection == null || item.IsNull() || collection.Contains(item)) return false;
            collection.Add(item);
            return true;
        }

        public static void AddRangeNotNull<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (collection == null || items == null) return;
            foreach (var item in items)
                if (!item.IsNull()) collection.Add(item);
        }

        public static void AddRangeNotNullNoDuplicate<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items == null) return;
            foreach (var item in items) collection.AddNotNullNoDuplicate(item);
        }

        /// <summary>Removes every occurrence of each given item.</summary>
        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (collection == null || items == null) return;
            if (collection is List<T> list && items is ICollection<T> set) { list.RemoveAll(set.Contains); return; }
            foreach (var item in items)
                while (collection.Remove(item)) { }
        }

        /// <summary>Makes the collection hold exactly the source's items, in its order.</summary>
        public static void Synchronize<T>(this ICollection<T> collection, IEnumerable<T> source)
        {
            if (collection == null || ReferenceEquals(collection, source)) return;
            collection.Clear();
            if (source != null)
                foreach (var item in source) collection.Add(item);
        }

        /// <summary>Adds amount to the key's count (0 when missing); returns the new count.</summary>
        public static int AddInt<K>(this IDictionary<K, int> dictionary, K key, int amount)
        {
            dictionary.TryGetValue(key, out int count);
            return dictionary[key] = count + amount;
        }

        /// <summary>The value of the first pair with that key.</summary>
        public static bool TryGetValue<K, V>(this IEnumerable<IPair<K, V>> pairs, K key, out V value)
        {
            if (pairs != null)
                foreach (var pair in pairs)
                    if (pair != null && EqualityComparer<K>.Default.Equals(pair.Key, key)) { value = pair.Value; return true; }
            value = default;
            return false;
        }

        /// <summary>The value with the flag set (toggle true) or cleared.</summary>
        public static T SetFlag<T>(this T value, T flag, bool toggle) where T : struct, Enum
        {
            long v = Convert.ToInt64(value), f = Convert.ToInt64(flag);
            return (T)Enum.ToObject(typeof(T), toggle ? v | f : v & ~f);
        }
    }
}

namespace Rentetor.Tools.Extensions
{
    public static class ToolsExtensions
    {
        /// <summary>Same as Rentetor.Tools' IsNull, for files that import only this namespace.</summary>
        public static bool IsNull(this Object obj) => obj == null;

        public static string Join<T>(this IEnumerable<T> items, string separator) => items == null ? string.Empty : string.Join(separator, items);

        public static void SetPosition(this Transform transform, Vector3 position)
        {
            if (transform != null) transform.position = position;
        }
    }
}

namespace Rentetor.Extensions.StringExt
{
    public static class StringExtensions
    {
        /// <summary>The string cut to at most length characters (null gives an empty string).</summary>
        public static string Clamp(this string s, int length)
        {
            if (s == null) return string.Empty;
            return s.Length <= length ? s : s.Substring(0, Math.Max(0, length));
        }
    }
}
