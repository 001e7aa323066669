/*
 * A mission objective asset whose only data is its type, which RegionSheet's restriction lookup
 * compares against a list of types.
 */
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionObjective", menuName = "ValleLia/Missions/MissionObjective")]
	public class MissionObjective : RentetorScriptableObject
	{
		[SerializeField] private MissionObjectiveType _objectiveType;

		public MissionObjectiveType ObjectiveType => _objectiveType;
	}
}
