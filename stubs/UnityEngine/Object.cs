// Stands in for the game engine: base object, destruction as null, and prefab cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && destroyed);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => $"{name} ({GetType().FullName})";

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                case Component c: c.DestroyComponent(); break;
                case ScriptableObject so: so.DestroyAsset(); break;
                // Plain objects are marked destroyed at once here, where Unity defers Destroy
                // until the end of the current frame.
                default: obj.destroyed = true; break;
            }
        }

        /// <summary>
        /// worldPositionStays is ignored: the clone always keeps its local position under parent,
        /// while Unity with true keeps the world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Instantiate(original, parent);

        /// <summary>
        /// Clones a GameObject hierarchy (or the hierarchy of a component, or a ScriptableObject):
        /// serialized fields are copied, references inside the clone point at the clones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (original is ScriptableObject asset)
            {
                var copy = (ScriptableObject)SerializedFields.CreateInstance(asset.GetType());
                map[asset] = copy;
                SerializedFields.CopyFields(asset, copy, map);
                copy.name = asset.name + "(Clone)";
                copy.Wake();
                return (T)(Object)copy;
            }
            GameObject source = original is Component comp ? comp.gameObject : (GameObject)(Object)original;
            GameObject clone = CloneObjects(source, map);
            foreach (var pair in map)
                if (pair.Key is Component from) SerializedFields.CopyFields(from, pair.Value, map);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            return (T)map[original];
        }

        private static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            clone.PrepareClone(source.activeSelf);
            map[source] = clone;
            foreach (var component in source.Components)
            {
                Component copy = component is Transform ? clone.transform : clone.AddComponentSilently(component.GetType());
                map[component] = copy;
            }
            foreach (var child in source.transform.Children)
                CloneObjects(child.gameObject, map).transform.SetParentSilently(clone.transform);
            return clone;
        }
    }

    /// <summary>
    /// The engine serializer's rules: which fields are serialized, how they are copied when
    /// cloning, and how null ones are filled when a component or asset is created.
    /// </summary>
    internal static class SerializedFields
    {
        private static readonly Dictionary<Type, FieldInfo[]> Fields = new();

        public static FieldInfo[] GetSerializedFields(Type type)
        {
            if (Fields.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || field.IsInitOnly) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializable(field.FieldType)) continue;
                    list.Add(field);
                }
            }
            return Fields[type] = list.ToArray();
        }

        public static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return IsSerializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(type.GetGenericArguments()[0]);
            if (type.IsAbstract || type.IsInterface || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return false;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        public static object CreateInstance(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        public static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var field in GetSerializedFields(from.GetType()))
                field.SetValue(to, Copy(field.GetValue(from), map, depth + 1));
        }

        private static object Copy(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object obj: return map.TryGetValue(obj, out var mapped) ? mapped : obj;
                case string: return value;
            }
            var type = value.GetType();
            // Past depth 10 the value is shared with the original instead of copied; Unity stops
            // serializing at that depth and warns.
            if (type.IsPrimitive || type.IsEnum || depth > 10) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(Copy(item, map, depth + 1));
                return copy;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return type.IsValueType ? value : null;
            object clone = type.IsValueType ? value : CreateInstance(type);
            CopyFields(value, clone, map, depth);
            return clone;
        }

        /// <summary>
        /// Gives each null serialized list, array or [Serializable] class field an empty instance.
        /// </summary>
        public static void FillNullFields(object target, int depth = 0)
        {
            if (depth > 7) return;
            foreach (var field in GetSerializedFields(target.GetType()))
            {
                var type = field.FieldType;
                if (type == typeof(string) || type.IsPrimitive || type.IsEnum || typeof(Object).IsAssignableFrom(type)) continue;
                var value = field.GetValue(target);
                if (value == null)
                {
                    if (type.IsArray) value = Array.CreateInstance(type.GetElementType(), 0);
                    else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(type);
                    else value = CreateInstance(type);
                }
                if (!type.IsArray && !(value is IList)) FillNullFields(value, depth + 1);
                field.SetValue(target, value);
            }
        }
    }
}
