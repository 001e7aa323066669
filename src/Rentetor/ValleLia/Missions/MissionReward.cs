/*
 * A reward asset holding its reward type, which main reward lookups compare by reference and saves
 * keep by id, plus a reference to its icon asset.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionReward", menuName = "ValleLia/Missions/MissionReward")]
	public class MissionReward : RentetorScriptableObject
	{
		[SerializeField] private MissionRewardType _rewardType;
		[SerializeField] private AssetReference _iconRef = new AssetReference(string.Empty);

		public MissionRewardType RewardType => _rewardType;
		public AssetReference IconRef => _iconRef;
	}
}
