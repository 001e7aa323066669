/*
 * A region step of the spawn pipeline. It gives each node of the region a fresh random seed, which
 * is stored in the shared random context and written to the nodes later by SetupNodes.
 */
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	[CreateAssetMenu(fileName = "MissionNodeSeedComputer.computer.asset", menuName = "ValleLia/StrategicMap/Computers/MissionNodeSeedComputer")]
	internal class MissionNodeSeedComputer : MissionSpawnRegionComputer
	{
		public override void Compute(RegionMissionSpawnContext regionContext)
		{
			MissionSpawnContext context = regionContext.Context;
			MapRegion region = regionContext.Region;

			// The pooled list goes back to the pool when the method exits.
			using var nodesScope = PoolableList<StrategicMapNode>.Pool(out var nodes);
			region.FillNodes(nodes, false);

			foreach (var node in nodes)
			{
				context.Random.PickNodeSeed(node);
			}
		}
	}
}
