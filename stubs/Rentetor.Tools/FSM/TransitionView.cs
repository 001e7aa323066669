// Stands in for the studio's shared toolkit (FSM): a view played as a routine between two states.
using System.Collections;
using Rentetor.Helpers.Coroutines;
using UnityEngine;

namespace Rentetor.Tools.FSM
{
    public abstract class TransitionView : MonoBehaviour, IIdentifiable
    {
        [SerializeField] string _id;

        /// <summary>The id <c>TryGetComponentById</c> matches.</summary>
        public string Id { get => _id; set => _id = value; }

        protected abstract IEnumerator GetRun();

        /// <summary>The transition's routine, to yield or start; never null.</summary>
        public IEnumerator Run() => GetRun() ?? CoroutineHelper.Null;
    }

    public abstract class ResetableTransitionView : TransitionView
    {
        /// <summary>Puts the view back in its state before any run.</summary>
        public virtual void ResetTransition() { }
    }
}
