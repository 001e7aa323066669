/*
 * Last-resort spawn step for a region. Each Standard node still without a picked mission gets a
 * random mission from _fallbackPool. An error is logged in every case, naming the node and either
 * the mission picked or the fact that the pool gave none.
 */
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	[CreateAssetMenu(fileName = "SpawnMissionFallbackComputer.computer.asset",
			menuName = "ValleLia/StrategicMap/Computers/SpawnMissionFallbackComputer")]
	internal class SpawnMissionFallbackComputer : MissionSpawnRegionComputer
	{
		#region Inspector

		[SerializeField]
		private MissionPool _fallbackPool = default;

		#endregion

		public override void Compute(RegionMissionSpawnContext regionContext)
		{
			MissionSpawnContext context = regionContext.Context;
			MapRegion region = regionContext.Region;

			using (PoolableList<StrategicMapNode>.Pool(out var notPickedNodes))
			{
				regionContext.FillNotPickedNodes(notPickedNodes, EStrategicNodeType.Standard);
				foreach (var node in notPickedNodes)
				{
					// The list is filled afresh for each node, so every draw sees the whole pool
					// as FillMissions returns it.
					using (PoolableList<MissionSheet>.Pool(out var availableMissions))
					{
						_fallbackPool.FillMissions(availableMissions);
						if (context.Random.TryRandom(availableMissions, out var mission, out _))
						{
							Debug.LogError($"[{name}]The Node {node.name} in the region {region.name} has no picked mission. " +
									$"The fallback system picked a random mission {mission.name} in {_fallbackPool}", node);
							context.PickedMissions.PickMissionWithoutExcluding(node, mission);
						}
						else
						{
							Debug.LogError($"[{name}]The Node {node.name} in the region {region.name} has no picked mission. " +
									$"And we can't get a mission in the fallback Pool {_fallbackPool}", node);
						}
					}
				}
			}
		}
	}
}
