using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Campaigns
{
	/// <summary>
	/// A campaign: its regions in map order.
	/// </summary>
	[CreateAssetMenu(fileName = "CampaignSheet", menuName = "ValleLia/Campaigns/CampaignSheet")]
	public class CampaignSheet : RentetorScriptableObject
	{
		[SerializeField] private List<RegionSheet> _regions = new List<RegionSheet>();

		/// <summary>
		/// Adds the regions in order, nulls included, so they pair with the map regions by index.
		/// </summary>
		public void FillRegions(List<RegionSheet> regions) => regions.AddRange(_regions);

		/// <summary>
		/// Caller must dispose the result to return the list to the pool.
		/// </summary>
		public PoolableList<RegionSheet> PoolRegions(out List<RegionSheet> regions)
		{
			var result = PoolableList<RegionSheet>.Pool(out regions);
			FillRegions(regions);
			return result;
		}
	}
}
