/*
 * Declares an empty biome asset type that a RegionSheet refers to.
 */
using UnityEngine;

namespace Rentetor.ValleLia.Campaigns
{
	[CreateAssetMenu(fileName = "BiomeSheet", menuName = "ValleLia/Campaigns/BiomeSheet")]
	public class BiomeSheet : RentetorScriptableObject
	{
	}
}
