/*
 * A state controller for picking a region. While active, it listens to the selection of every
 * region the builder reports. A click on a region other than the selected one makes that region's
 * UI the shared selection and requests the next state.
 */
using System;
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using Rentetor.Tools.FSM;

namespace Rentetor.ValleLia.StrategicMap
{
    internal class RegionSelectorController : StateController
    {
        [UnityEngine.SerializeField]
        private StrategicMapBuilder _builder = null;

        private Action<MapRegion> _onRegionClickCallback;
        /// <summary>
        /// Cached so the delegate removed on Deactivate is the same one that was added on Activate.
        /// </summary>
        private Action<MapRegion> OnRegionClickCallback => _onRegionClickCallback ??= OnRegionClick;

        protected override void Activate()
        {
            Register(true);
        }

        protected override void CleanUp()
        {
        }

        protected override void Deactivate()
        {
            Register(false);
        }

        protected override void UpdateController()
        {
        }

        public StrategicMapView MapView => _builder.MapView;

        public void SetupView(CampaignSheet sheet) => _builder.SetupView(sheet);
        public void FillRegions(System.Collections.Generic.List<MapRegion> regions)
        {
            _builder.FillRegions(regions);
        }

        /// <summary>
        /// Applies the same toggle to every region the builder currently reports.
        /// </summary>
        private void Register(bool toggle)
        {
            using (_ = PoolableList<MapRegion>.Pool(out var regions))
            {
                this.FillRegions(regions);
                foreach (MapRegion region in regions)
                {
                    region.ListenSelection(this, OnRegionClickCallback, toggle);
                }
            }
        }

        private void OnRegionClick(MapRegion region)
        {
            // Clicking the region that is already selected changes nothing and does not advance
            // the state.
            if (RegionUI.Selected == region.UI) return;
            RegionUI.Selected = region.UI;
            TryRequestNextState();
        }
    }
}
