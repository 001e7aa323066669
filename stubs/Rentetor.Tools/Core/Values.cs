// Stands in for the studio's shared toolkit: value assets and refs that hold a constant or a shared value asset.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Values
{
    /// <summary>A shared value asset.</summary>
    public abstract class ValueAsset<T> : Rentetor.RentetorScriptableObject
    {
        [SerializeField] private T _value;
        public T Value { get => _value; set => _value = value; }
    }

    public class BoolValue : ValueAsset<bool> { }
    public class IntValue : ValueAsset<int> { }
    public class FloatValue : ValueAsset<float> { }
    public class StringValue : ValueAsset<string> { }
    public class CurveValue : ValueAsset<AnimationCurve> { }
    public class RectTransformValue : ValueAsset<RectTransform> { }

    /// <summary>Holds a constant, or a shared value asset that wins when it is set.</summary>
    [Serializable]
    public abstract class ValueRef<T, TShared> where TShared : ValueAsset<T>
    {
        [SerializeField] private T _constant;
        [SerializeField] private TShared _shared;

        protected ValueRef() { }
        protected ValueRef(T constant) => _constant = constant;
        /// <summary>Copies the other ref's constant and shared value (a null ref gives an empty one).</summary>
        protected ValueRef(ValueRef<T, TShared> other)
        {
            if (other == null) return;
            _constant = other._constant;
            _shared = other._shared;
        }

        public T Value => _shared != null ? _shared.Value : _constant;

        public bool TryGetSharedValue(out TShared shared)
        {
            shared = _shared;
            return shared != null;
        }

        public void SetShared(TShared shared) => _shared = shared;

        public static implicit operator T(ValueRef<T, TShared> valueRef) => valueRef == null ? default : valueRef.Value;

        public override string ToString() => $"{Value}";
    }

    [Serializable] public class BoolValueRef : ValueRef<bool, BoolValue>
    {
        public BoolValueRef() { }
        public BoolValueRef(bool value) : base(value) { }
    }

    [Serializable] public class IntValueRef : ValueRef<int, IntValue>
    {
        public IntValueRef() { }
        public IntValueRef(int value) : base(value) { }
        public IntValueRef(IntValueRef other) : base(other) { }
    }

    [Serializable] public class FloatValueRef : ValueRef<float, FloatValue>
    {
        public FloatValueRef() { }
        public FloatValueRef(float value) : base(value) { }
    }

    [Serializable] public class StringValueRef : ValueRef<string, StringValue>
    {
        public StringValueRef() { }
        public StringValueRef(string value) : base(value) { }
    }

    [Serializable] public class CurveValueRef : ValueRef<AnimationCurve, CurveValue>
    {
        public CurveValueRef() { }
        public CurveValueRef(AnimationCurve value) : base(value) { }
    }

    [Serializable] public class RectTransformValueRef : ValueRef<RectTransform, RectTransformValue>
    {
        public RectTransformValueRef() { }
        public RectTransformValueRef(RectTransform value) : base(value) { }
    }

    /// <summary>
    /// A list asset. Add, Remove, Set and Clear raise <see cref="OnChange"/>; editing the list
    /// returned by <see cref="GetValue"/> directly does not (call <see cref="NotifyChanged"/> after).
    /// </summary>
    public class ListValue<T> : Rentetor.RentetorScriptableObject
    {
        [SerializeField] private List<T> _value = new();

        /// <summary>Raised after every change made through this asset.</summary>
        public event Action OnChange;

        public List<T> GetValue => _value ??= new List<T>();
        /// <summary>Same list as <see cref="GetValue"/>.</summary>
        public List<T> Value => GetValue;

        public void Add(T item) { GetValue.Add(item); NotifyChanged(); }

        public bool Remove(T item)
        {
            if (!GetValue.Remove(item)) return false;
            NotifyChanged();
            return true;
        }


        /// <summary>Replaces the whole content.</summary>
        public void Set(IEnumerable<T> items)
        {
            var list = GetValue;
            if (!ReferenceEquals(list, items))
            {
                list.Clear();
                if (items != null) list.AddRange(items);
            }
            NotifyChanged();
        }

        public void Clear() { GetValue.Clear(); NotifyChanged(); }

        public void NotifyChanged() => OnChange?.Invoke();
    }
}

namespace Rentetor.Tools
{
    public static class ValueRefExtensions
    {
        /// <summary>The ref's value, or the given default when the ref is null.</summary>
        public static T SafeGetOrDefault<T, TShared>(this Values.ValueRef<T, TShared> valueRef, T defaultValue = default)
            where TShared : Values.ValueAsset<T>
            => valueRef == null ? defaultValue : valueRef.Value;
    }
}
