using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	/// <summary>
	/// A mission: its objectives and one reward list per reward category.
	/// </summary>
	[CreateAssetMenu(fileName = "MissionSheet", menuName = "ValleLia/Missions/MissionSheet")]
	public class MissionSheet : RentetorScriptableObject
	{
		[SerializeField] private string _uniqueId;
		[SerializeField] private bool _isMiniBossMission;
		[SerializeField] private List<MissionObjective> _objectives = new List<MissionObjective>();
		[SerializeField] private List<MissionObjective> _secondaryObjectives = new List<MissionObjective>();
		[SerializeField] private List<MissionReward> _mainRewards = new List<MissionReward>();
		[SerializeField] private List<MissionReward> _secondaryRewards = new List<MissionReward>();
		[SerializeField] private List<MissionReward> _backupRewards = new List<MissionReward>();

		/// <summary>
		/// Falls back to the asset name when no id is set.
		/// </summary>
		public string UniqueId => string.IsNullOrEmpty(_uniqueId) ? name : _uniqueId;
		public bool IsMiniBossMission => _isMiniBossMission;
		public List<MissionObjective> Objectives => _objectives;
		public List<MissionObjective> SecondaryObjectives => _secondaryObjectives;

		public List<MissionReward> GetRewards(EMissionRewardCategory category)
		{
			switch (category)
			{
				case EMissionRewardCategory.Main: return _mainRewards;
				case EMissionRewardCategory.Secondary: return _secondaryRewards;
				default: return _backupRewards;
			}
		}

		public int GetRewardCount(EMissionRewardCategory category) => GetRewards(category)?.Count ?? 0;

		/// <summary>
		/// The first reward of the category, or null when it has none.
		/// </summary>
		public MissionReward GetDefaultReward(EMissionRewardCategory category = EMissionRewardCategory.Main)
		{
			var rewards = GetRewards(category);
			return rewards.IsNullOrEmpty() ? null : rewards[0];
		}

		/// <summary>
		/// Looks for a main reward of the given type.
		/// </summary>
		public bool TryGetRewardOfType(MissionRewardType type, out MissionReward reward)
		{
			foreach (var candidate in _mainRewards)
			{
				if (candidate.IsNull() || candidate.RewardType != type) continue;
				reward = candidate;
				return true;
			}

			reward = null;
			return false;
		}
	}

	public static class MissionSheetExtensions
	{
		/// <summary>
		/// A pooled set of the missions' ids; dispose the result to give it back.
		/// </summary>
		public static PoolableHashSet<string> PoolIds(this List<MissionSheet> missions, out HashSet<string> ids)
		{
			var result = PoolableHashSet<string>.Pool(out ids);
			foreach (var mission in missions)
			{
				if (mission.IsNotNull()) ids.Add(mission.UniqueId);
			}

			return result;
		}
	}
}
