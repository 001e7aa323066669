using System;
using Rentetor.Tools;

namespace Rentetor.ValleLia.Missions
{
	/// <summary>
	/// The reward type ids of a pick's main and secondary rewards, as a save keeps them.
	/// </summary>
	[Serializable]
	public struct SMissionRewardsData
	{
		public string MainRewardId;
		public string SecondaryRewardId;

		public SMissionRewardsData(MissionReward main, MissionReward secondary)
		{
			MainRewardId = main.Safe()?.RewardType.Safe()?.UniqueId;
			SecondaryRewardId = secondary.Safe()?.RewardType.Safe()?.UniqueId;
		}

		/// <summary>
		/// Sets the reward of the sheet's list of that category whose reward type has the kept id;
		/// leaves the reward untouched when none does.
		/// </summary>
		public bool TryGetReward(MissionSheet sheet, ref MissionReward reward, EMissionRewardCategory category)
		{
			string id = category == EMissionRewardCategory.Main ? MainRewardId : SecondaryRewardId;
			if (string.IsNullOrEmpty(id) || sheet.IsNull()) return false;
			var rewards = sheet.GetRewards(category);
			if (rewards == null) return false;
			foreach (var candidate in rewards)
			{
				if (candidate.Safe()?.RewardType.Safe()?.UniqueId != id) continue;
				reward = candidate;
				return true;
			}

			return false;
		}
	}
}
