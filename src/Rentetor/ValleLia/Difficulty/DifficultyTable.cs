using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.Difficulty
{
	[Serializable]
	public class GameplayDifficultySettings
	{
	}

	/// <summary>
	/// Settings per difficulty level; the current level picks one.
	/// </summary>
	public abstract class DifficultyTable<T> : RentetorScriptableObject where T : GameplayDifficultySettings
	{
		[SerializeField] private List<T> _levels = new List<T>();
		[SerializeField] private int _currentLevel;

		/// <summary>
		/// False, with null settings, when the current level has none.
		/// </summary>
		public bool TryGetSettings(out T settings)
		{
			settings = _levels != null && _currentLevel >= 0 && _currentLevel < _levels.Count ? _levels[_currentLevel] : null;
			return settings != null;
		}
	}
}
