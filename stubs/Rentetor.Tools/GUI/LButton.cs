// Stands in for the studio's shared toolkit (GUI): a button whose click the host delivers.
using System;
using Rentetor.Tools.Navigation;
using UnityEngine;

namespace Rentetor.Tools.GUI
{
    public class LButton : MonoBehaviour, INavigable
    {
        [SerializeField] bool _interactable = true;

        private Action _onClick;

        public bool interactable { get => _interactable; set => _interactable = value; }

        /// <summary>Adds (toggle true) or removes (false) a click listener.</summary>
        public void Listen(Action callback, bool toggle)
        {
            if (toggle) _onClick += callback;
            else _onClick -= callback;
        }

        /// <summary>Delivers a click: calls the listeners, unless the button is not interactable.</summary>
        public void Click()
        {
            if (!_interactable) return;
            _onClick?.Invoke();
        }
    }

    public static class LButtonExtensions
    {
        public static void SafeSetInteractable(this LButton button, bool interactable)
        {
            if (button != null) button.interactable = interactable;
        }
    }
}
