// Stands in for the studio's shared toolkit (FSM): enters a state on its own when its checks allow.
using UnityEngine;

namespace Rentetor.Tools.FSM
{
    public class StateActivator : MonoBehaviour
    {
        [SerializeField] StateController _state;

        private bool _initialized;


        /// <summary>Called once, before the first check.</summary>
        protected virtual void Init() { }

        /// <summary>Whether the activator tries each frame on its own.</summary>
        protected virtual bool TryAutomaticActivation() => false;

        protected virtual bool AdditionalCheckForCanBeActivated() => _state != null && !_state.IsActive;

        protected virtual void AfterActivation(bool success) { }

        /// <summary>Enters the state when the checks allow; false when refused.</summary>
        public bool TryActivate()
        {
            EnsureInit();
            if (!AdditionalCheckForCanBeActivated()) return false;
            _state.Enter();
            bool success = _state.IsActive;
            AfterActivation(success);
            return success;
        }

        protected virtual void Update()
        {
            EnsureInit();
            if (TryAutomaticActivation()) TryActivate();
        }

        private void EnsureInit()
        {
            if (_initialized) return;
            _initialized = true;
            Init();
        }
    }
}
