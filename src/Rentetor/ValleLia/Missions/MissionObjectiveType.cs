/*
 * An empty asset type whose instances classify objectives by reference.
 */
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionObjectiveType", menuName = "ValleLia/Missions/MissionObjectiveType")]
	public class MissionObjectiveType : RentetorScriptableObject
	{
	}
}
