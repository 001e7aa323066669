// Stands in for the studio's shared toolkit (GUI): one pooled item per entry of a list value, kept in step with it.
using System;
using System.Collections.Generic;
using UnityEngine;
using Values;

namespace Rentetor.Tools.GUI
{
    /// <summary>An item of a <see cref="ListUIController{T,TItem}"/>: shows one entry.</summary>
    public interface IUIControllerItem<in T>
    {
        void SetInstance(T instance);
    }

    /// <summary>An item showing one <typeparamref name="T"/> through its <typeparamref name="TUI"/>.</summary>
    public class UIControllerItem<T, TRef, TElement, TUI> : MonoBehaviour, IUIControllerItem<T>
        where TRef : References.Reference<T>
        where TElement : SelectableUiElement<T>
        where TUI : SelectableUI<T, TRef, TElement>
    {
        [SerializeField] TUI _ui;

        public T Instance { get; private set; }
        /// <summary>The serialized view, else the one on this object or under it.</summary>
        public TUI UI { get => _ui != null ? _ui : _ui = GetComponentInChildren<TUI>(true); set => _ui = value; }

        public void SetInstance(T instance)
        {
            Instance = instance;
            TUI ui = UI;
            if (ui != null) ui.SetInstance(instance);
        }
    }

    /// <summary>
    /// Keeps one pooled item per entry of <see cref="DataSource"/>, in its order, with a pooled
    /// separator between two items where <see cref="UseSeparator"/>; follows the list's change event
    /// while enabled.
    /// </summary>
    public abstract class ListUIController<T, TItem> : MonoBehaviour
        where TItem : Component, IUIControllerItem<T>
    {
        private readonly List<TItem> _items = new();
        private readonly List<PoolableTransform> _separators = new();
        private ListValue<T> _listened;
        private Action _onChange;

        protected abstract ListValue<T> DataSource { get; }
        protected abstract Pooler<TItem> Pooler { get; }
        protected virtual Pooler<PoolableTransform> PoolerSeparator => null;
        protected virtual bool UseSeparator => false;

        public IReadOnlyList<TItem> Items => _items;

        protected virtual void OnEnable() { Listen(); Refresh(); }
        protected virtual void OnDisable() => Unlisten();

        /// <summary>Brings the items (and separators) in line with the data source.</summary>
        public void Refresh()
        {
            if (isActiveAndEnabled) Listen();
            ListValue<T> source = DataSource;
            IReadOnlyList<T> entries = source != null ? (IReadOnlyList<T>)source.Value : Array.Empty<T>();
            int count = entries?.Count ?? 0;
            for (int i = count; i < _items.Count; i++) if (_items[i] != null) _items[i].SetInstance(default);
            Pooler?.FreeOrGetCount(_items, count);
            bool separate = UseSeparator && PoolerSeparator != null;
            PoolerSeparator?.FreeOrGetCount(_separators, separate ? Math.Max(0, count - 1) : 0);
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0 && separate) _separators[i - 1].transform.SetAsLastSibling();
                _items[i].transform.SetAsLastSibling();
                _items[i].SetInstance(entries[i]);
            }
        }

        private void Listen()
        {
            ListValue<T> source = DataSource;
            if (_listened == source) return;
            Unlisten();
            _listened = source;
            if (source != null) source.OnChange += _onChange ??= Refresh;
        }

        private void Unlisten()
        {
            if (_listened != null) _listened.OnChange -= _onChange;
            _listened = null;
        }
    }
}
