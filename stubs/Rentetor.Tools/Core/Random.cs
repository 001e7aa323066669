// Stands in for the studio's shared toolkit: seeded random scopes, int ranges and random list picks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.Tools
{
    /// <summary>
    /// Seeds the engine's random generator for its lifetime: the constructor saves
    /// <c>UnityEngine.Random.state</c> and calls <c>InitState(seed)</c>, Dispose puts the saved state back.
    /// </summary>
    [Serializable]
    public class RandomScope : IDisposable
    {
        [SerializeField] private int _seed;
        [NonSerialized] private UnityEngine.Random.State _previous;
        [NonSerialized] private bool _active;

        public int Seed => _seed;

        private RandomScope() { }

        public RandomScope(int seed)
        {
            _seed = seed;
            _previous = UnityEngine.Random.state;
            _active = true;
            UnityEngine.Random.InitState(seed);
        }

        public void Dispose()
        {
            if (!_active) return;
            _active = false;
            UnityEngine.Random.state = _previous;
        }

        public override string ToString() => _seed.ToString();
    }

    /// <summary>An int range with both bounds inclusive.</summary>
    [Serializable]
    public struct IntRange
    {
        [SerializeField] private int _min;
        [SerializeField] private int _max;

        public IntRange(int min, int max) { _min = min; _max = max; }


        /// <summary>A draw in [Min, Max] through the engine's generator; Min when the range is empty.</summary>
        public int Random() => _max <= _min ? _min : UnityEngine.Random.Range(_min, _max + 1);

        /// <summary>The range with both bounds clamped into [min, max].</summary>
        public IntRange Clamp(int min, int max) => new IntRange(Math.Clamp(_min, min, Math.Max(min, max)), Math.Clamp(_max, min, Math.Max(min, max)));

        public override string ToString() => $"[{_min}..{_max}]";
    }

    public static class ListExtensions
    {
        /// <summary>Unity's int draw: min inclusive, max exclusive (min when max &lt;= min).</summary>
        public static int RandomRange(int min, int max) => UnityEngine.Random.Range(min, max);

        /// <summary>
        /// Draws an item, weighted by getWeight (negative weights count as 0; null getWeight is uniform).
        /// False on a null or empty list or a zero total weight.
        /// </summary>
        public static bool TryRandom<T>(this IList<T> list, Func<T, int> getWeight, out T item, out int index)
        {
            item = default;
            index = -1;
            if (list == null || list.Count == 0) return false;
            if (getWeight == null)
            {
                index = UnityEngine.Random.Range(0, list.Count);
                item = list[index];
                return true;
            }

            long total = 0;
            for (int i = 0; i < list.Count; i++) total += Math.Max(0, getWeight(list[i]));
            if (total <= 0) return false;

            long draw = total <= int.MaxValue ? UnityEngine.Random.Range(0, (int)total) : (long)(UnityEngine.Random.value * (total - 1));
            for (int i = 0; i < list.Count; i++)
            {
                draw -= Math.Max(0, getWeight(list[i]));
                if (draw < 0) { index = i; item = list[i]; return true; }
            }
            return false;
        }

        /// <summary>Draws an item uniformly and removes it from the list.</summary>
        public static bool TryRandomPop<T>(this IList<T> list, out T item)
        {
            if (!list.TryRandom(null, out item, out int index)) return false;
            list.RemoveAt(index);
            return true;
        }

        /// <summary>A uniform draw, or default on a null or empty list.</summary>
        public static T Random<T>(this IReadOnlyList<T> list)
            => list == null || list.Count == 0 ? default : list[UnityEngine.Random.Range(0, list.Count)];
    }
}
