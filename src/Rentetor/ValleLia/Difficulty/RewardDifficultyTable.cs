/*
 * Difficulty table whose settings each carry a reward distribution. TryGetDistribution returns the
 * distribution from whatever settings TryGetSettings yields, or null and false when it yields
 * none.
 */
using Rentetor.ValleLia.StrategicMap;
using UnityEngine;

namespace Rentetor.ValleLia.Difficulty
{
	[CreateAssetMenu(fileName = "RewardDifficultyTable", menuName = "ValleLia/Difficulty/RewardDifficultyTable")]
	public class RewardDifficultyTable : DifficultyTable<RewardDifficultyTable.Settings>
	{
		[System.Serializable]
		public class Settings : GameplayDifficultySettings
		{
			public RewardDistribution distribution;
		}

		public bool TryGetDistribution(out RewardDistribution distribution)
		{
			if (TryGetSettings(out var settings))
			{
				distribution = settings.distribution;
				return true;
			}

			distribution = null;
			return false;
		}
	}
}
