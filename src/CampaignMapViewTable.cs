/*
 * Maps each CampaignSheet to an addressable GameObject reference, and the mapping is edited as an
 * asset created from the asset menu. The entries live in a serialized dictionary built from
 * closed, serializable pair and dictionary types, and the base table reads them only through the
 * Dictionary override.
 */
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using Rentetor.Tools.Tables;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Rentetor.ValleLia.StrategicMap
{
    [CreateAssetMenu(fileName = "CampaignMapViewTable.asset", menuName = "ValleLia/StrategicMap/CampaignMapViewTable")]
    public class CampaignMapViewTable : AssetReferenceTable<CampaignSheet, AssetReferenceGameObject>
    {
        /// <summary>
        /// Closed, serializable subclass of the generic pair, so that the entries can be stored in
        /// the asset.
        /// </summary>
        [System.Serializable]
        private class CampaignMapViewPair : Pair<CampaignSheet, AssetReferenceGameObject>
        {}

        [System.Serializable]
        private class CampaignMapViewDictionary : 
            SerializedDictionary<CampaignSheet, AssetReferenceGameObject, CampaignMapViewPair>
        {}

        /// <summary>
        /// Filled in the asset. The Dictionary override below is the only path by which the base
        /// table reaches it.
        /// </summary>
        [SerializeField] private CampaignMapViewDictionary _entries;

        protected override System.Collections.Generic.IDictionary<CampaignSheet, AssetReferenceGameObject> Dictionary => _entries;
    }
}
