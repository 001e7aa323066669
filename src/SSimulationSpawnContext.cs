/*
 * Identifies a simulation run. Equality and hashing use only CompletionCount, so two contexts with
 * different names still compare equal.
 */
using System;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	[Serializable]
	public struct SSimulationSpawnContext : IEquatable<SSimulationSpawnContext>
	{
		[SerializeField] public string Name;
		[SerializeField] public int CompletionCount;

		public bool Equals(SSimulationSpawnContext other)
		{
			return CompletionCount.Equals(other.CompletionCount);
		}

		public override int GetHashCode()
		{
			return CompletionCount.GetHashCode();
		}
	}
}
