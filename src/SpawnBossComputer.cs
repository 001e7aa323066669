/*
 * Assigns the region sheet's boss mission, through PickMissionWithoutExcluding, to every node of
 * the region whose node type is Boss; without a sheet or a boss mission it logs an error and picks
 * nothing.
 */
using System;
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap {
    [Obsolete("The boss are now spawned after the Boss Trigger <see cref=\"SpawnBossMission\"/>")]
    [CreateAssetMenu(fileName = "SpawnBossComputer.computer.asset", menuName = "ValleLia/StrategicMap/Computers/SpawnBossComputer")]
    internal class SpawnBossComputer : MissionSpawnRegionComputer {
        public override void Compute(RegionMissionSpawnContext regionContext) {
            MissionSpawnContext context = regionContext.Context;
            MapRegion region = regionContext.Region;
            RegionSheet sheet = region.sheet;
            // The sheet is checked before BossMission is read, so a missing sheet yields no boss
            // instead of an exception.
            MissionSheet boss = sheet.IsNull() ? null : sheet.BossMission;
            
            if (sheet.IsNull() || boss.IsNull()) {
                Debug.LogError($"{name} can't spawn the boss because there is no BossMission in {sheet}", sheet);
                return;
            }
            
            using var _ = PoolableList<StrategicMapNode>.Pool(out var nodes);
            region.FillNodes(nodes);
            // Non-boss nodes are left untouched, and a region without boss nodes picks nothing.
            foreach (StrategicMapNode node in nodes) {
                if (regionContext.GetNodeType(node) != EStrategicNodeType.Boss) continue;
                context.PickedMissions.PickMissionWithoutExcluding(node, boss);
            }
        }
    }
}
