// Stands in for the studio's shared toolkit (coroutines): routines run on the engine's frame loop from anywhere.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.Helpers.Coroutines
{
    public static class CoroutineHelper
    {
        /// <summary>The hidden behaviour that owns the helper's coroutines, made on first use.</summary>
        private sealed class CoroutineHost : MonoBehaviour { }

        private static CoroutineHost _host;

        private static CoroutineHost Host
        {
            get
            {
                if (_host == null) _host = new GameObject("[CoroutineHelper]").AddComponent<CoroutineHost>();
                return _host;
            }
        }

        /// <summary>An empty routine (a new one each read).</summary>
        public static IEnumerator Null => Empty();

        /// <summary>Starts the routine on the frame loop; the result keeps waiting until it ends.</summary>
        public static WaitForRentetorCoroutine StartCoroutine(IEnumerator routine)
        {
            var wait = new WaitForRentetorCoroutine();
            Host.StartCoroutine(Track(routine, wait));
            return wait;
        }

        public static WaitForRentetorCoroutine StartAndAddRoutine(IEnumerator routine, List<WaitForRentetorCoroutine> routines)
        {
            WaitForRentetorCoroutine wait = StartCoroutine(routine);
            routines?.Add(wait);
            return wait;
        }

        /// <summary>Ends once every routine of the list has ended (at once when none runs).</summary>
        public static IEnumerator WaitForRoutines(List<WaitForRentetorCoroutine> routines)
        {
            if (routines == null) yield break;
            for (int i = 0; i < routines.Count; i++)
            {
                while (routines[i] != null && routines[i].keepWaiting) yield return null;
            }
        }

        private static IEnumerator Empty() { yield break; }

        // Steps the routine itself, so a routine that ends in its first step is done at once; what it
        // yields (null, a nested routine, a yield instruction) is left to the engine.
        private static IEnumerator Track(IEnumerator routine, WaitForRentetorCoroutine wait)
        {
            try
            {
                while (routine != null && routine.MoveNext()) yield return routine.Current;
            }
            finally
            {
                wait.IsRunning = false;
            }
        }
    }

    /// <summary>Yield instruction of a routine started by <see cref="CoroutineHelper"/>: waits while it runs.</summary>
    public class WaitForRentetorCoroutine : CustomYieldInstruction
    {
        public bool IsRunning { get; internal set; } = true;
        public override bool keepWaiting => IsRunning;
    }

    /// <summary>Waits the given seconds of <see cref="Time.time"/>, counted from its creation.</summary>
    public class RentetorWaitForSeconds : CustomYieldInstruction
    {
        private readonly float _end;
        public RentetorWaitForSeconds(float seconds) { _end = Time.time + seconds; }
        public override bool keepWaiting => Time.time < _end;
    }
}
