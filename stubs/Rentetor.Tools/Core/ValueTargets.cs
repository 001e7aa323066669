// Stands in for the studio's shared toolkit: components holding the value a view shows, with change listeners.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.Tools.ValueTarget
{
    /// <summary>Holds a value for a view; registered listeners are told each time it is set.</summary>
    public abstract class ValueTarget<T> : MonoBehaviour
    {
        [SerializeField] private T _value;

        private Action<T> _onValueChanged;

        public T Value { get => _value; set => SetValue(value); }

        /// <summary>Sets the value and tells the listeners, even when it is unchanged.</summary>
        public void SetValue(T value)
        {
            _value = value;
            _onValueChanged?.Invoke(value);
        }

        /// <summary>Sets the value and tells the listeners only when it differs; returns whether it did.</summary>
        public bool SetValueIfChange(T value)
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return false;
            SetValue(value);
            return true;
        }

        /// <summary>Adds (toggle true) or removes a listener told of every new value.</summary>
        public void Register(UnityEngine.Object listener, Action<T> callback, bool toggle)
        {
            if (toggle) _onValueChanged += callback;
            else _onValueChanged -= callback;
        }
    }

    public class BoolTarget : ValueTarget<bool> { }
    public class IntTarget : ValueTarget<int> { }
    public class StringTarget : ValueTarget<string> { }
    public class SpriteTarget : ValueTarget<Sprite> { }

    public class FloatTarget : ValueTarget<float>
    {
        /// <summary>
        /// Moves the value from its current one to <paramref name="to"/> over duration seconds, one step a
        /// frame using Time.deltaTime, shaped by the curve (linear when null); ends exactly on to.
        /// </summary>
        public IEnumerator Lerp(float duration, float to, AnimationCurve curve = null)
        {
            float from = Value, t = 0;
            while (duration > 0)
            {
                t += Time.deltaTime;
                if (t >= duration) break;
                float n = t / duration;
                SetValue(from + (to - from) * (curve != null ? curve.Evaluate(n) : n));
                yield return null;
            }
            SetValue(to);
        }
    }

    /// <summary>A bool the host sets from pointer events (enter = true, exit = false); listeners hear it.</summary>
    public class BoolTargetGetter : ValueTarget<bool>
    {
        public void OnPointerEnter() => SetValueIfChange(true);
        public void OnPointerExit() => SetValueIfChange(false);
    }

    public static class ValueTargetExtensions
    {
        public static void SafeSetValue<T>(this ValueTarget<T> target, T value)
        {
            if (target != null) target.SetValue(value);
        }

        public static bool SafeSetValueIfChange<T>(this ValueTarget<T> target, T value) => target != null && target.SetValueIfChange(value);

        public static T SafeGetValue<T>(this ValueTarget<T> target, T defaultValue = default) => target != null ? target.Value : defaultValue;

        public static void SafeRegister<T>(this ValueTarget<T> target, UnityEngine.Object listener, Action<T> callback, bool toggle)
        {
            if (target != null) target.Register(listener, callback, toggle);
        }
    }
}
