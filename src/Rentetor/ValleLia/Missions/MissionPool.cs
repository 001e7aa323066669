using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionPool", menuName = "ValleLia/Missions/MissionPool")]
	public class MissionPool : RentetorScriptableObject
	{
		[SerializeField] private List<MissionSheet> _missions = new List<MissionSheet>();

		/// <summary>
		/// Adds the pool's missions, skipping nulls and missions already in the list.
		/// </summary>
		public void FillMissions(List<MissionSheet> missions) => missions.AddRangeNotNullNoDuplicate(_missions);

		public bool Contains(MissionSheet mission) => mission.IsNotNull() && _missions.Contains(mission);
	}
}
