/*
 * Asset type for mission variant tags; adds nothing to MissionTag.
 */
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionVariantTag", menuName = "ValleLia/Missions/MissionVariantTag")]
	public class MissionVariantTag : MissionTag
	{
	}
}
