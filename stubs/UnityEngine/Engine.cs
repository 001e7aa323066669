// Stands in for the game engine: the frame loop (time, Update, coroutines).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float time { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Stand-in only: advances one frame. Sets the time, calls Update on every active and
        /// enabled behaviour, then steps every running coroutine.
        /// </summary>
        public static void AdvanceFrame(float delta = 1f / 60f)
        {
            deltaTime = delta;
            time += delta;
            frameCount++;
            Engine.Tick();
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal int startFrame;
        internal Coroutine waitingOn;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public class YieldInstruction { }

    /// <summary>
    /// Yielded from a coroutine, it holds the coroutine while keepWaiting is true.
    /// </summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    internal static class Engine
    {
        private static readonly List<Behaviour> Behaviours = new();
        private static readonly List<Coroutine> Coroutines = new();

        public static void Register(Behaviour behaviour) => Behaviours.Add(behaviour);
        public static void Unregister(Behaviour behaviour)
        {
            Behaviours.Remove(behaviour);
            if (behaviour is MonoBehaviour mono) StopAll(mono);
        }

        public static void Tick()
        {
            // Only Update is sent each frame: this stub never sends Start, LateUpdate or
            // FixedUpdate, all of which Unity calls.
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour.isActiveAndEnabled) Messages.Send(behaviour, "Update");
            foreach (var routine in Coroutines.ToArray())
                if (routine.startFrame < Time.frameCount) Step(routine);
        }

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine) { startFrame = Time.frameCount };
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        public static void Stop(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            Coroutines.Remove(routine);
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (var routine in Coroutines.ToArray()) if (routine.owner == (object)owner) Stop(routine);
        }

        /// <summary>
        /// Runs a coroutine up to its next wait: null waits a frame, a yielded IEnumerator runs
        /// nested, a yielded Coroutine is waited for.
        /// </summary>
        private static void Step(Coroutine routine)
        {
            if (routine.done) return;
            if (!routine.owner.gameObject.activeInHierarchy || routine.owner.destroyed)
            {
                Stop(routine);
                return;
            }
            if (routine.waitingOn != null)
            {
                if (!routine.waitingOn.done) return;
                routine.waitingOn = null;
            }
            var stack = routine.stack;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case Coroutine other when !other.done:
                        routine.waitingOn = other;
                        return;
                    case Coroutine:
                        continue;
                    // Any other yielded value, including a YieldInstruction that is not a
                    // Coroutine, resumes the next frame here, whereas in Unity a WaitForSeconds,
                    // for one, waits out its time.
                    default:
                        return;
                }
            }
            Stop(routine);
        }
    }
}
