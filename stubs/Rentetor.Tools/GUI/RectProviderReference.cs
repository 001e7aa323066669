// Stands in for the studio's shared toolkit (GUI): a serialized reference to a rect transform giving its world rect.
using System;
using UnityEngine;

namespace Rentetor.Tools.GUI
{
    [Serializable]
    public class RectProviderReference
    {
        [SerializeField] RectTransform _rectTransform;

        public RectTransform RectTransform { get => _rectTransform; set => _rectTransform = value; }

        /// <summary>The referenced transform's world rect; false (and a default rect) when it is missing.</summary>
        public bool TryGetWorldRect(out Rect rect)
        {
            rect = _rectTransform.GetWorldRect();
            return _rectTransform != null;
        }
    }
}
