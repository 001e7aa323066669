/*
 * Asset table of reward pairs that must not occur together. Each entry pairs a set of main rewards
 * with the secondary rewards they exclude, and Invalid checks one pair against every entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	[CreateAssetMenu(fileName = "ForbiddenRewardCombinaisonsTable", menuName = "ValleLia/StrategicMap/ForbiddenRewardCombinaisonsTable")]
	public class ForbiddenRewardCombinaisonsTable : RentetorScriptableObject
	{
		[System.Serializable]
		private class Entry
		{
			public List<Missions.MissionRewardType> mainRewards;
			public List<Missions.MissionRewardType> excludedSecondaryRewards;
		}

		[SerializeField] private List<Entry> _entries = null;

		/// <summary>
		/// Scans the entries in order and returns true at the first entry that holds both rewards.
		/// Returns false when no entry matches or the list is empty. For example, main A with
		/// secondary B is invalid if any single entry lists A among its main rewards and B among
		/// its excluded rewards.
		/// </summary>
		public bool Invalid(Missions.MissionRewardType mainReward, Missions.MissionRewardType secondaryReward)
		{
			foreach (var entry in _entries)
			{
				if (entry.mainRewards.Contains(mainReward) && entry.excludedSecondaryRewards.Contains(secondaryReward))
				{
					return true;
				}
			}

			return false;
		}
	}
}
