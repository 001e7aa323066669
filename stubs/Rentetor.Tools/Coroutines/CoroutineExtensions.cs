// Stands in for the studio's shared toolkit (coroutines): extensions starting, pacing and timing routines.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.Helpers.Coroutines
{
    public static class CoroutineExtensions
    {
        public static WaitForRentetorCoroutine StartCoroutine(this IEnumerator routine) => CoroutineHelper.StartCoroutine(routine);

        /// <summary>
        /// Normalized times over <paramref name="duration"/> seconds, one per frame, each frame adding
        /// <see cref="Time.deltaTime"/>: every value is below 1 (the caller applies the end state
        /// itself); nothing when the duration is not positive. <paramref name="includeStart"/>: the
        /// first value is 0 (the start state is shown for one frame); when false the first value
        /// already counts the current frame's delta time, for animations that start from the state
        /// already shown.
        /// </summary>
        public static IEnumerable<float> LerpDuration(this float duration, bool includeStart = true)
        {
            float elapsed = includeStart ? 0f : Time.deltaTime;
            while (elapsed < duration)
            {
                yield return elapsed / duration;
                elapsed += Time.deltaTime;
            }
        }
    }
}

namespace Rentetor.Tools
{
    public static class RoutinePacingExtensions
    {
        /// <summary>
        /// Runs the routine with each of its frames (a yielded null) lasting at least
        /// <paramref name="frameDuration"/> seconds of <see cref="Time.time"/>; anything else it yields
        /// (a nested routine, a yield instruction) is handed on as is.
        /// </summary>
        public static IEnumerator ForeachTime(this IEnumerator routine, float frameDuration)
        {
            if (routine == null) yield break;
            while (routine.MoveNext())
            {
                object current = routine.Current;
                if (current != null)
                {
                    yield return current;
                    continue;
                }
                float end = Time.time + frameDuration;
                do yield return null;
                while (Time.time + 1e-5f < end);
            }
        }
    }
}
