// Stands in for the studio's shared toolkit (GUI): fades a canvas group in or out over the frame loop.
using System.Collections;
using Rentetor.Helpers.Coroutines;
using UnityEngine;

namespace Rentetor.Tools.GUI
{
    public class CanvasFade : MonoBehaviour
    {
        [SerializeField] CanvasGroup _group;
        [SerializeField] float _duration = 0.25f;

        /// <summary>The faded group: the serialized one, else the one on this object.</summary>
        public CanvasGroup Group { get => _group != null ? _group : _group = GetComponent<CanvasGroup>(); set => _group = value; }

        /// <summary>Brings the group's alpha from where it is to 1 (show) or 0 (hide) over the duration.</summary>
        public IEnumerator FadeRoutine(bool show)
        {
            CanvasGroup group = Group;
            if (group == null) yield break;
            float from = group.alpha, to = show ? 1f : 0f;
            foreach (float t in _duration.LerpDuration(false))
            {
                group.alpha = Mathf.Lerp(from, to, t);
                yield return null;
            }
            group.alpha = to;
        }
    }
}
