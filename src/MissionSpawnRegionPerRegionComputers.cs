/*
 * Runs a chain of region computers with backtracking. Each computer runs, and if it leaves the
 * region context failed, its changes are undone through a fresh undo stack and the step is
 * retried. Each success moves on to the next non-null computer. The first computer gets up to
 * _maxRetryBaseStep attempts, and every later computer gets up to _maxRetryEachStep attempts for
 * each attempt of the computer before it.
 */
using Rentetor.Tools;
using System.Collections.Generic;
using UnityEngine;
using Values;

namespace Rentetor.ValleLia.StrategicMap
{
	[CreateAssetMenu(fileName = "MissionSpawnRegionPerRegionComputers.computers.asset", menuName = "ValleLia/StrategicMap/Computers/MissionSpawnRegionPerRegionComputers")]
	internal class MissionSpawnRegionPerRegionComputers : MissionSpawnRegionComputer
	{
		[SerializeField]
		private List<MissionSpawnRegionComputer> _computers;
		[SerializeField]
		private IntValueRef _maxRetryBaseStep = new IntValueRef(100);
		[SerializeField]
		private IntValueRef _maxRetryEachStep = new IntValueRef(4);

		public override void Compute(RegionMissionSpawnContext context)
		{
			if (!TryGetFirst(out var computer, out var index))
			{
				return;
			}

			// The last top-level attempt passes undoAfterFail false, so after a final failure the
			// region keeps the state of that attempt.
			if (TryComputeInChain(context, computer, index, _maxRetryBaseStep, false, out var retryCount))
			{
				Debug.Log($"{name} Generation {context.Region.name} <color=green>SUCCESS</color> after {retryCount}");
				return;
			}

			Debug.LogError($"{name} Generation {context.Region.name} <color=green>FAIL</color> after {retryCount} / " +
				$"{_maxRetryBaseStep.SafeGetOrDefault()} x {_maxRetryEachStep.SafeGetOrDefault()} retries.");
		}

		/// <summary>
		/// Makes maxRetryCount attempts in total: maxRetryCount - 1 in the loop plus one final
		/// attempt, or only the final one when maxRetryCount is 1 or less. For example, with 100
		/// and 4, the first computer runs up to 100 times and the second runs up to 4 times for
		/// each of those. Inside the loop, nested failures are always undone. retryCount adds the
		/// nested counts plus one for each failed loop attempt.
		/// </summary>
		private bool TryComputeInChain(RegionMissionSpawnContext context, MissionSpawnRegionComputer computer, int index, int maxRetryCount, bool undoAfterFail, out int retryCount)
		{
			retryCount = 0;
			for (int i = 0; i < maxRetryCount - 1; i++)
			{
				using (var undo = PoolUndo(context, out var backup))
				{
					try
					{
						var success = TryCompute(context, computer, index, _maxRetryEachStep, undoAfterFail: true, out int localChildCount);
						retryCount += localChildCount;
						if (success)
						{
							return true;
						}
					}
					finally
					{
						// Restores the caller's stack even when TryCompute throws.
						context.UndoStack = backup;
					}

					// When nothing can be undone, a nested step returns false so that its parent
					// retries instead. The first computer keeps looping.
					if (!Undo(context, undo) && index > 0)
					{
						return false;
					}

					retryCount++;
				}
			}

			using var finalUndo = PoolUndo(context, out var finalBackup);

			{
				var result = TryCompute(context, computer, index, _maxRetryEachStep, undoAfterFail, out var localChildCount);
				retryCount += localChildCount;

				context.UndoStack = finalBackup;

				if (result)
				{
					return true;
				}

				if (undoAfterFail)
				{
					Undo(context, finalUndo);
				}

				return false;
			}
		}

		/// <summary>
		/// Installs a new stack, on both the region and the shared context, and hands back the
		/// previous one so that it can be restored.
		/// </summary>
		private UndoableStack PoolUndo(RegionMissionSpawnContext context, out UndoableStack backup)
		{
			backup = context.UndoStack;
			return context.UndoStack = UndoableStack.Get();
		}

		/// <summary>
		/// Disposes the stack in every case. Clears the fail flag only after a successful undo, so
		/// the next attempt starts unfailed.
		/// </summary>
		private bool Undo(RegionMissionSpawnContext context, UndoableStack undo)
		{
			using (undo)
			{
				if (undo == null || !undo.Undo())
				{
					return false;
				}

				context.ClearFail();
				return true;
			}
		}

		/// <summary>
		/// A failure is read from the region's fail flag after the computer returns. A success then
		/// continues down the rest of the chain.
		/// </summary>
		private bool TryCompute(RegionMissionSpawnContext regionContext, MissionSpawnRegionComputer computer, int index, int maxChildRetryCount, bool undoAfterFail, out int retryCount)
		{
			computer.Compute(regionContext);

			retryCount = 0;

			if (regionContext.IsFailed)
			{
				return false;
			}

			if (!TryGetNext(index, out var nextComputer, out int nextIndex))
			{
				// no further computer registered
				return true;
			}

			return TryComputeInChain(regionContext, nextComputer, nextIndex, maxChildRetryCount, undoAfterFail, out retryCount);
		}

		private bool TryGetFirst(out MissionSpawnRegionComputer firstComputer, out int firstIndex)
		{
			return TryGetNext(-1, out firstComputer, out firstIndex);
		}

		/// <summary>
		/// Skips entries that are unassigned or destroyed. Starting from -1 makes the first entry
		/// the first candidate.
		/// </summary>
		private bool TryGetNext(int index, out MissionSpawnRegionComputer nextComputer, out int nextIndex)
		{
			nextIndex = index + 1;
			while (nextIndex < _computers.Count)
			{
				nextComputer = _computers[nextIndex];

				if (!nextComputer.IsNull())
				{
					return true;
				}

				nextIndex++;
			}

			nextComputer = null;
			return false;
		}
	}
}
