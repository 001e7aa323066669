// Stands in for the studio's shared toolkit (GUI): a view of one instance, told to its elements and its reference.
using System.Collections.Generic;
using Rentetor.Tools.References;
using UnityEngine;

namespace Rentetor.Tools.GUI
{
    /// <summary>Shows one <typeparamref name="T"/>: <see cref="SetInstance"/> stores it in the reference and tells each element.</summary>
    public class SelectableUI<T, TRef, TElement> : MonoBehaviour
        where TRef : Reference<T>
        where TElement : SelectableUiElement<T>
    {
        [SerializeField] TRef _reference;
        [SerializeField] List<TElement> _elements;

        public T Instance { get; private set; }
        /// <summary>The serialized elements; when none are set, those found under this object.</summary>
        public List<TElement> Elements
        {
            get
            {
                _elements ??= new List<TElement>();
                if (_elements.Count == 0) GetComponentsInChildren(true, _elements);
                return _elements;
            }
        }

        public void SetInstance(T instance)
        {
            Instance = instance;
            if (_reference != null) _reference.SetObject(instance);
            foreach (TElement element in Elements)
            {
                if (element != null) element.SetInstance(instance);
            }
        }
    }

    /// <summary>A part of a <see cref="SelectableUI{T,TRef,TElement}"/> showing something of its instance.</summary>
    public abstract class SelectableUiElement<T> : MonoBehaviour
    {
        public T Instance { get; private set; }

        public void SetInstance(T instance)
        {
            Instance = instance;
            OnInstanceChanged(instance);
        }

        protected virtual void OnInstanceChanged(T instance) { }
    }
}
