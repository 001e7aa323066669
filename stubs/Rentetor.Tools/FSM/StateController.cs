// Stands in for the studio's shared toolkit (FSM): a state entered, updated each frame, left through its transitions.
using System.Collections;
using System.Collections.Generic;
using Rentetor.Helpers.Coroutines;
using UnityEngine;

namespace Rentetor.Tools.FSM
{
    /// <summary>
    /// A state of a flow: <see cref="Enter"/> activates it, the engine's Update drives
    /// <see cref="UpdateController"/> while it is active, and <see cref="TryRequestNextState"/> leaves it,
    /// plays its transition views one after another on the frame loop, then enters <c>_nextState</c>.
    /// </summary>
    public abstract class StateController : MonoBehaviour
    {
        [SerializeField] StateController _nextState;
        [SerializeField] List<TransitionView> _transitions;

        private bool _isActive;
        private bool _isTransitioning;

        public bool IsActive => _isActive;
        /// <summary>True from a granted <see cref="TryRequestNextState"/> until the next state is entered.</summary>
        public bool IsTransitioning => _isTransitioning;

        protected abstract void Activate();
        protected abstract void Deactivate();
        protected abstract void CleanUp();
        protected abstract void UpdateController();

        /// <summary>Enters this state; does nothing when it is already active.</summary>
        public void Enter()
        {
            if (_isActive) return;
            _isActive = true;
            Activate();
        }

        /// <summary>Leaves this state without playing transitions; does nothing when it is not active.</summary>
        public void Exit()
        {
            if (!_isActive) return;
            _isActive = false;
            Deactivate();
            CleanUp();
        }

        /// <summary>
        /// Leaves the active state and starts the transitions towards the next state. Refused (false)
        /// while the state is not active or a transition of this state still runs.
        /// </summary>
        public bool TryRequestNextState()
        {
            if (!_isActive || IsTransitioning) return false;
            Exit();
            // Run on the helper's host so the transition survives this state's object being disabled.
            _isTransitioning = true;
            CoroutineHelper.StartCoroutine(PlayTransitions());
            return true;
        }

        private IEnumerator PlayTransitions()
        {
            if (_transitions != null)
            {
                for (int i = 0; i < _transitions.Count; i++)
                {
                    TransitionView view = _transitions[i];
                    if (view != null) yield return view.Run();
                }
            }
            _isTransitioning = false;
            if (_nextState != null) _nextState.Enter();
        }

        protected virtual void Update()
        {
            if (_isActive) UpdateController();
        }
    }
}
