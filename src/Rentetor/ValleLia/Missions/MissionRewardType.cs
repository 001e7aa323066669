using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionRewardType", menuName = "ValleLia/Missions/MissionRewardType")]
	public class MissionRewardType : RentetorScriptableObject
	{
		[SerializeField] private string _uniqueId;

		/// <summary>
		/// Falls back to the asset name when no id is set.
		/// </summary>
		public string UniqueId => string.IsNullOrEmpty(_uniqueId) ? name : _uniqueId;
	}
}
