/*
 * Places the region's boss mission on one node next to the player's zone. It finds the current
 * node among the controller's nodes along with that node's region. It then picks at random, using
 * the current node's seed, one active region node in the ZoneNeighbour state. Next it clears that
 * state and any picked mission from all active region nodes and gives the boss mission, with its
 * default rewards, to the picked node alone. A missing current node, region, candidate or boss
 * mission ends the routine before any node is changed.
 */
using System.Collections;
using System.Collections.Generic;
using Rentetor.Attributes;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using Rentetor.Tools.FSM;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    internal class SpawnBossMission : TransitionView
    {
        [SerializeField]
        private StrategicMapContext _context = null;

        [SerializeField]
        private MissionSelectionController _missions = null;

        protected override IEnumerator GetRun()
        {
            using (_ = PoolableList<StrategicMapNode>.Pool(out var nodes))
            using (_ = PoolableList<StrategicMapNode>.Pool(out var neighbours))
            using (_ = PoolableList<StrategicMapNode>.Pool(out var regionNodes))
            using (_ = PoolableList<StrategicMapNode>.Pool(out var targetableNodes))
            {
                _missions.FillNodes(nodes);
                if (!_context.TryGetCurrentNode(nodes, out StrategicMapNode currentNode) ||
                    !_missions.TryGetRegionIndex(currentNode, out MapRegion region, out int _)) yield break;

                region.FillNodes(regionNodes);
                foreach (StrategicMapNode regionNode in regionNodes)
                {
                    // Only nodes that already mark the zone's neighbourhood can host the boss.
                    if (regionNode.HasState(EStrategicNodeState.ZoneNeighbour)) targetableNodes.Add(regionNode);
                }
                // Seeding from the current node ties the random pick to that node's seed.
                using var randomScope = new RandomScope(currentNode.Seed);
                if (!targetableNodes.TryRandomPop(out StrategicMapNode selectedNode)) yield break;

                MissionSheet boss = region.sheet.BossMission;
                // Without a boss mission nothing is changed either.
                if (boss.IsNull()) yield break;

                foreach (var regionNode in regionNodes)
                {
                    regionNode.SetState(EStrategicNodeState.ZoneNeighbour, false);
                    regionNode.ClearPickedMission();
                }

                // neighbours is never filled in this method, so this loop does not run.
                foreach (var neighbour in neighbours)
                {
                    neighbour.SetState(EStrategicNodeState.Targetted, true);
                }

                // The main reward uses the default reward category and the secondary reward uses
                // the Backup category.
                selectedNode.SetBossPickedMission(new SPickedMission()
                {
                    mission = boss,
                    mainReward = boss.GetDefaultReward(),
                    secondaryReward = boss.GetDefaultReward(EMissionRewardCategory.Backup),
                });
                // After the clear above, the picked node is the only region node left in the
                // ZoneNeighbour state.
                selectedNode.SetState(EStrategicNodeState.ZoneNeighbour, true);
            }
        }
    }
}
