#nullable enable
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap {
    /// <summary>
    /// Holds the layout drawn for a region: while the computers run, the layout's entry node is
    /// the EntryPoint, its other nodes are Standard and take their config from it; SetupNodes
    /// applies it to the region.
    /// </summary>
    internal class RegionLayoutContext : IRegionMissionSpawnContext, ISpawnReset<RegionMissionSpawnContext>, INodeDataProvider<EStrategicNodeType>, INodeDataProvider<SRegionNodeConfig>, ISpawnSetupNode<RegionMissionSpawnContext> {
        private RegionSheet? _sheet;
        private RegionSheet.SLayout? _layout;

        internal RegionSheet.SLayout? Layout {
            get => _layout;
            set => _layout = value;
        }

        public void Reset(RegionMissionSpawnContext context) {
            _sheet = context.Region.Safe()?.sheet;
            _layout = null;
        }

        public bool TryGetData(StrategicMapNode node, out EStrategicNodeType data) {
            // Only nodes the layout configures, as SetupLayout only sets those.
            bool isEntry = _layout?.EntryId == node.UniqueId;
            data = isEntry ? EStrategicNodeType.EntryPoint : EStrategicNodeType.Standard;
            return TryGetData(node, out SRegionNodeConfig _);
        }

        public bool TryGetData(StrategicMapNode node, out SRegionNodeConfig data) {
            data = default;
            return _layout is RegionSheet.SLayout layout && _sheet != null && _sheet.TryGetNodeConfig(layout.EntryId, node.UniqueId, out data);
        }

        public void SetupNodes(RegionMissionSpawnContext context) {
            if (_layout is RegionSheet.SLayout layout) context.Region.SetupLayout(layout);
        }
    }

    [CreateAssetMenu(fileName = "PickRegionLayoutComputer.computer.asset", menuName = "ValleLia/StrategicMap/Computers/PickRegionLayoutComputer")]
    internal class PickRegionLayoutComputer : MissionSpawnRegionComputer {
        public override void Compute(RegionMissionSpawnContext regionContext) {
            RegionLayoutContext layoutContext = regionContext.GetOrCreateContext<RegionLayoutContext>();
            RegionSheet? sheet = regionContext.Region.sheet;
            // A region with no sheet or no layout draws nothing.
            if (sheet.IsNull() || sheet!.Layouts.IsNullOrEmpty()) return;
            if (regionContext.Context.Random.TryRandom(sheet.Layouts, out RegionSheet.SLayout layout, out _)) layoutContext.Layout = layout;
        }
    }
}
