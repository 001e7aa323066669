/*
 * Declares three asset types, each a Reference to one kind of mission asset: a sheet, a reward or
 * an objective. Each type has its own create menu entry.
 */
using Rentetor.Tools.References;
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionSheetReference", menuName = "ValleLia/Missions/MissionSheetReference")]
	public class MissionSheetReference : Reference<MissionSheet>
	{
	}

	[CreateAssetMenu(fileName = "MissionRewardReference", menuName = "ValleLia/Missions/MissionRewardReference")]
	public class MissionRewardReference : Reference<MissionReward>
	{
	}

	[CreateAssetMenu(fileName = "MissionObjectiveReference", menuName = "ValleLia/Missions/MissionObjectiveReference")]
	public class MissionObjectiveReference : Reference<MissionObjective>
	{
	}
}
