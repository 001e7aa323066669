/*
 * Loads a campaign's strategic map view prefab through Addressables under a shared root
 * RectTransform, and connects each map region to the region UI at the same index. The async handle
 * and the view instance are kept together, so UnloadMapView can release the Addressables instance
 * and destroy the view in one step. SetupView always unloads the previous view first, and
 * OnDestroy unloads the view and empties the region list.
 */
using System.Collections.Generic;
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Values;
using static Rentetor.Tools.AddressableAssets.AddressableAssetsExtensions;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/Strategic Map/StrategicMapBuilder")]
    public class StrategicMapBuilder : MonoBehaviour
    {
        [SerializeField] private MissionSpawnFactory       _spawnFactory;
        [SerializeField] private CampaignMapViewTable      _viewTable;
        [SerializeField] private CampaignSheet             _campaignSheet;
        [SerializeField] private RectTransformValueRef     _mapViewRoot;
        [SerializeField] private StrategicMapView          _mapView;
        [SerializeField] private Transform                 _regionRoot;
        [SerializeField] private List<MapRegion>           _regions;
        /// <summary>
        /// Kept so the Addressables instance can be released later; it is reset to default after
        /// release, which makes IsValid false on the next unload.
        /// </summary>
        private                  AsyncOperationHandle<GameObject> _mapViewInstantiateOperation;

        public MissionSpawnFactory SpawnFactory
        {
            get => _spawnFactory;
            private set => _spawnFactory = value;
        }
    
        public CampaignMapViewTable ViewTable
        {
            get => _viewTable;
            private set => _viewTable = value;
        }

        public StrategicMapView MapView => _mapView;

        public CampaignSheet CampaignSheet
        {
            get => _campaignSheet;
            set => _campaignSheet = value;
        }

        private void OnDestroy()
        {
            UnloadMapView();
            _regions.Clear();
        }

        public void UnloadMapView()
        {
            // The guard lets UnloadMapView run any number of times, since OnDestroy, the start of
            // SetupView and its failure path all call it.
            if (_mapViewInstantiateOperation.IsValid())
            {
                Addressables.ReleaseInstance(_mapViewInstantiateOperation);
                _mapViewInstantiateOperation = default;
            }
            // The reference is cleared too, so MapView returns null once the view is unloaded.
            _mapView.SafeDestroyGO();
            _mapView = null;
        }
        public void SetupView(CampaignSheet sheet)
        {
            UnloadMapView();

            RectTransform            mapViewRoot    = _mapViewRoot.SafeGetOrDefault();
            // On a missing table entry or a missing root it returns with no view, because the old
            // one was already unloaded above.
            if (!ViewTable.TryGetValue(sheet, out var viewRef) || mapViewRoot.IsNull()) return;
            
            // The helper fills both the handle and _mapView by ref, so on failure or a null view
            // everything it set is released again.
            if (!viewRef.TryInstantiateAsPrefabAsync(mapViewRoot, ref _mapViewInstantiateOperation, ref _mapView, true) ||
                !_mapView)
            {
                UnloadMapView();
                return;
            }
            _mapView.transform.ResetLocalRectWithParent();
            // Pairs regions by index, so the order of _regions must match the order of the view's
            // Regions list.
            for (int i = 0; i < _regions.Count; i++)
            {
                var region   = _regions[i];
                var regionUI = _mapView.Regions.SafeGetWithDefault(i);
                region.ConnectUI(regionUI);
            }
        }
        /// <summary>
        /// Appends the builder's regions into the caller's list rather than handing out _regions
        /// itself.
        /// </summary>
        public void FillRegions(List<MapRegion> regions) => regions.AddRangeNotNullNoDuplicate(_regions);

        private void FillRegionsInChildren()
        {
            if (_regionRoot.IsNull()) return;
            _regionRoot.GetComponentsInChildren(true, _regions);
        }
    }
}
