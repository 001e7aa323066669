/*
 * Records reversible collection edits and groups them in a pooled stack. AddUndo performs an add
 * or remove and outputs a struct that reverses it. PushUndo pushes that struct only when the
 * collection really changed. UndoableStack.Undo reverses actions last-in-first-out and then
 * returns itself to the static pool.
 */
using System;
using System.Collections.Generic;
using Rentetor.Tools;

namespace Rentetor.ValleLia.StrategicMap
{
	public struct SUndoCollectionChange<TCollection, TValue> : IUndoableAction where TCollection : ICollection<TValue>
	{
		private TCollection collection { get; set; }
		private TValue value { get; set; }
		private bool add { get; set; }

		public SUndoCollectionChange(TCollection collection, TValue value, bool add)
		{
			this.collection = collection;
			this.value = value;
			this.add = add;
		}

		/// <summary>
		/// Undoing an add removes the value, and undoing a remove adds it back unless it is already
		/// present. Returns whether the collection changed: after AddUndo(b) on {a}, Undo removes b
		/// and returns true.
		/// </summary>
		public bool Undo()
		{
			if (collection == null)
			{
				return false;
			}

			if (add)
			{
				return collection.Remove(value);
			}

			if (collection.Contains(value))
			{
				return false;
			}

			collection.Add(value);
			return true;
		}
	}

	public static class UndoCollectionExtensions
	{
		public static bool AddUndo<TCollection, TValue>(this TCollection collection, TValue value, out SUndoCollectionChange<TCollection, TValue> undo, bool add = true) where TCollection : ICollection<TValue>
		{
			undo = new SUndoCollectionChange<TCollection, TValue>(collection, value, add);

			if (collection == null)
			{
				return false;
			}

			if (!add)
			{
				return collection.Remove(value);
			}

			// Comparing counts catches adds a set ignores: a HashSet already holding the value
			// keeps its Count, so this returns false and PushUndo pushes nothing.
			int count = collection.Count;
			collection.Add(value);
			return count < collection.Count;
		}

		public static bool PushUndo<TCollection, TValue>(this UndoableStack stack, TCollection collection, TValue value, bool add = true) where TCollection : ICollection<TValue>
		{
			if (stack == null || collection == null)
			{
				return false;
			}

			if (!collection.AddUndo(value, out var undo, add))
			{
				return false;
			}

			stack.Push(undo);
			return true;
		}

		public static bool PushRangeUndo<TCollection, TValue>(this UndoableStack stack, TCollection collection, ICollection<TValue> range, bool add = true) where TCollection : ICollection<TValue>
		{
			if (stack == null || collection == null || range.IsNullOrEmpty())
			{
				return false;
			}

			bool changed = false;
			foreach (var value in range)
			{
				// Each value gets its own undo entry. The result is true if any value changed, and
				// unchanged values push nothing.
				changed |= stack.PushUndo(collection, value, add);
			}

			return changed;
		}
	}

	public class UndoableStack : Stack<IUndoableAction>, IUndoableAction, IPoolable, IDisposable
	{
		public bool Undo()
		{
			bool changed = false;
			while (TryPop(out var action))
			{
				changed |= action.Undo();
			}

			// After undoing, the instance goes back to StaticPooler and should not be used again.
			this.Free();
			return changed;
		}

		public static UndoableStack Get(out UndoableStack context)
		{
			context = StaticPooler<UndoableStack>.Get();
			return context;
		}

		public static UndoableStack Get()
		{
			Get(out UndoableStack context);
			return context;
		}

		/// <summary>
		/// Copies source's actions into a newly pooled stack. With the list in enumeration order
		/// (top first), pushing from the last index back to 0 rebuilds the same order with the same
		/// top.
		/// </summary>
		public static UndoableStack Pool(UndoableStack source, out UndoableStack context)
		{
			Get(out context);
			using (PoolableList<IUndoableAction>.Pool(source, out var list))
			{
				for (int i = list.Count - 1; i >= 0; --i)
				{
					context.Push(list[i]);
				}
			}

			return context;
		}

		public UndoableStack Pool(out UndoableStack context)
		{
			return Pool(this, out context);
		}

		public void Free()
		{
			StaticPooler.Free<UndoableStack>(this);
		}

		public void Dispose()
		{
			this.Free();
		}

		/// <summary>
		/// Clearing here makes a reused pooled stack start empty.
		/// </summary>
		public void ResetElement()
		{
			this.Clear();
		}

		public void Prepare() { }
	}
}
