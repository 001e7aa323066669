/*
 * Holds the list of region views that make up the strategic map, with a helper that refills it
 * from child objects.
 */
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using Rentetor.Tools.ValueTarget;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    [AddComponentMenu("ValleLia/StrategicMap/StrategicMapView")]
    public class StrategicMapView : MonoBehaviour
    {
        ////////////////////////////////////////////////////////////////////////
        // FIELDS
        ////////////////////////////////////////////////////////////////////////
        
        [SerializeField]
        private List<RegionUI> _regions;        

        ////////////////////////////////////////////////////////////////////////
        // PROPERTIES
        ////////////////////////////////////////////////////////////////////////
        
        public List<RegionUI> Regions => _regions;

        ////////////////////////////////////////////////////////////////////////
        // METHODS
        ////////////////////////////////////////////////////////////////////////
                
        // NEW METHODS

        private void FillRegions()
        {
            // Replaces _regions with every active RegionUI on this object and its children;
            // inactive ones are left out because includeInactive is not passed.
            GetComponentsInChildren(_regions);
        }
    }
}
