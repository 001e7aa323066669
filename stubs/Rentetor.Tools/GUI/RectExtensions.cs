// Stands in for the studio's shared toolkit (GUI): world-rect helpers and rect animations on rect transforms.
using System;
using System.Collections;
using Rentetor.Helpers.Coroutines;
using UnityEngine;

namespace Rentetor.Tools
{
    public static class RectExtensions
    {
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>The rect the transform covers in world space (default for a null transform).</summary>
        public static Rect GetWorldRect(this RectTransform transform)
        {
            if (transform == null) return default;
            transform.GetWorldCorners(Corners);
            return Rect.MinMaxRect(Corners[0].x, Corners[0].y, Corners[2].x, Corners[2].y);
        }

        /// <summary>Resizes and moves the transform, keeping its anchors and pivot, so it covers the world rect.</summary>
        public static void ApplyWorldRect(this RectTransform transform, Rect worldRect)
        {
            if (transform == null) return;
            Rect current = transform.GetWorldRect();
            transform.sizeDelta += worldRect.size - current.size;
            current = transform.GetWorldRect();
            Vector2 pivot = transform.pivot;
            transform.anchoredPosition += PointAt(worldRect, pivot) - PointAt(current, pivot);
        }

        /// <summary>Gives the transform the world rect of <paramref name="other"/>, keeping its own anchors.</summary>
        public static void SetRectWithCurrentAnchors(this RectTransform transform, RectTransform other)
        {
            if (transform == null || other == null) return;
            transform.ApplyWorldRect(other.GetWorldRect());
        }

        /// <summary>Makes the transform fill its parent: stretched anchors, no offsets (a plain transform goes to its parent's origin).</summary>
        public static void ResetLocalRectWithParent(this Transform transform)
        {
            if (transform == null) return;
            if (transform is RectTransform rect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.sizeDelta = Vector2.zero;
                rect.anchoredPosition = Vector2.zero;
            }
            else transform.localPosition = Vector3.zero;
        }

        public static Rect Lerp(this Rect from, Rect to, float t)
        {
            return new Rect(Vector2.Lerp(from.position, to.position, t), Vector2.Lerp(from.size, to.size, t));
        }

        /// <summary>The rect resized to <paramref name="size"/> around its point at the normalized <paramref name="pivot"/>.</summary>
        public static Rect SetSize(this Rect rect, Vector2 size, Vector2 pivot)
        {
            return new Rect(PointAt(rect, pivot) - Vector2.Scale(size, pivot), size);
        }

        /// <summary>Moves the anchored position to <paramref name="to"/> over the duration, one step a frame, along the curve.</summary>
        public static IEnumerator LerpAnchoredPosition(this RectTransform transform, float duration, Vector3 to, AnimationCurve curve = null)
        {
            if (transform == null) yield break;
            yield return Lerp(duration, transform.anchoredPosition, to, curve, v => transform.anchoredPosition = v);
        }

        /// <summary>Moves the pivot to <paramref name="to"/> over the duration, one step a frame, along the curve.</summary>
        public static IEnumerator LerpPivot(this RectTransform transform, float duration, Vector2 to, AnimationCurve curve = null)
        {
            if (transform == null) yield break;
            yield return Lerp(duration, transform.pivot, to, curve, v => transform.pivot = v);
        }

        private static IEnumerator Lerp(float duration, Vector2 from, Vector2 to, AnimationCurve curve, Action<Vector2> set)
        {
            foreach (float t in duration.LerpDuration(false))
            {
                set(Vector2.LerpUnclamped(from, to, Evaluate(curve, t)));
                yield return null;
            }
            set(Vector2.LerpUnclamped(from, to, Evaluate(curve, 1f)));
        }

        private static float Evaluate(AnimationCurve curve, float t) => curve != null ? curve.Evaluate(t) : t;

        private static Vector2 PointAt(Rect rect, Vector2 normalized) => rect.position + Vector2.Scale(rect.size, normalized);
    }
}
