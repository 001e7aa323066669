using System;
using System.Collections.Generic;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Campaigns
{
	/// <summary>
	/// What a region node may hold: a weight and a mission pool per main reward type, a default
	/// pool, and an override mission or pool.
	/// </summary>
	[Serializable]
	public struct SRegionNodeConfig
	{
		[Serializable]
		public struct SMainReward
		{
			[SerializeField] private MissionRewardType _rewardType;
			[SerializeField] private int _weight;
			[SerializeField] private MissionPool _missionPool;

			public MissionRewardType RewardType => _rewardType;
			public int Weight => _weight;
			public MissionPool MissionPool => _missionPool;
		}

		[SerializeField] private List<SMainReward> _mainRewards;
		[SerializeField] private MissionPool _defaultMissionPool;
		[SerializeField] private MissionSheet _overrideMission;
		[SerializeField] private MissionPool _overrideMissionPool;

		public List<SMainReward> MainRewards => _mainRewards;
		public MissionPool DefaultMissionPool => _defaultMissionPool;
		public MissionSheet OverrideMission { get => _overrideMission; set => _overrideMission = value; }
		public MissionPool OverrideMissionPool { get => _overrideMissionPool; set => _overrideMissionPool = value; }

		/// <summary>
		/// The pool of the type's entry, else the default pool; false when neither is set.
		/// </summary>
		public bool TryGetMissionPool(MissionRewardType type, out MissionPool pool)
		{
			pool = TryGetMainReward(type, out var entry) && entry.MissionPool.IsNotNull() ? entry.MissionPool : _defaultMissionPool;
			return pool.IsNotNull();
		}

		/// <summary>
		/// 0 for a type the node does not list.
		/// </summary>
		public int GetMainRewardWeight(MissionRewardType type) => TryGetMainReward(type, out var entry) ? entry.Weight : 0;

		private bool TryGetMainReward(MissionRewardType type, out SMainReward entry)
		{
			if (_mainRewards != null)
			{
				foreach (var candidate in _mainRewards)
				{
					if (candidate.RewardType.IsNull() || candidate.RewardType != type) continue;
					entry = candidate;
					return true;
				}
			}

			entry = default;
			return false;
		}
	}
}
