/*
 * For each Standard node in the region with no picked mission, this applies the node's config
 * override. A fixed OverrideMission wins; otherwise a random mission is drawn from
 * OverrideMissionPool. Nodes with neither, or whose pool gives no mission, stay unpicked.
 */
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	[CreateAssetMenu(fileName = "SpawnOverrideComputer.computer.asset",
			menuName = "ValleLia/StrategicMap/Computers/SpawnOverrideComputer")]
	internal class SpawnOverrideComputer : MissionSpawnRegionComputer
	{
		public override void Compute(RegionMissionSpawnContext regionContext)
		{
			MissionSpawnContext context = regionContext.Context;
			MapRegion region = regionContext.Region;

			using (PoolableList<StrategicMapNode>.Pool(out var notPickedNodes))
			{
				regionContext.FillNotPickedNodes(notPickedNodes, EStrategicNodeType.Standard);
				foreach (var node in notPickedNodes)
				{
					SRegionNodeConfig config = regionContext.GetNodeConfig(node);

					var mission = config.OverrideMission;
					if (mission.IsNotNull())
					{
						context.PickedMissions.PickMissionWithoutExcluding(node, mission);
						// Skips the pool, so a fixed mission is never replaced by a random draw.
						continue;
					}

					var missionPool = config.OverrideMissionPool;
					if (!missionPool.IsNull())
					{
						using (PoolableList<MissionSheet>.Pool(out var availableMissions))
						{
							missionPool.FillMissions(availableMissions);
							if (context.Random.TryRandom(availableMissions, out var missionFromPool, out _))
							{
								context.PickedMissions.PickMissionWithoutExcluding(node, missionFromPool);
							}
						}
					}
				}
			}
		}
	}
}
