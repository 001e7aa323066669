using UnityEngine;
using Values;

namespace Rentetor.ValleLia.Missions
{
	/// <summary>
	/// Shared list of objective types.
	/// </summary>
	[CreateAssetMenu(fileName = "MissionObjectiveTypeListValue", menuName = "ValleLia/Missions/MissionObjectiveTypeListValue")]
	public class MissionObjectiveTypeListValue : ListValue<MissionObjectiveType>
	{
	}
}
