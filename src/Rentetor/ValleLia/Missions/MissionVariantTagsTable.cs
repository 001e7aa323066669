/*
 * Collects the variants of a mission sheet. Each tag that contains the sheet fills the set, and
 * duplicates collapse in the HashSet. The result is false when no tag matched.
 */
using Rentetor.ValleLia.StrategicMap;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionVariantTagsTable", menuName = "ValleLia/Missions/MissionVariantTagsTable")]
	public class MissionVariantTagsTable : MissionTagsTable<MissionVariantTag>
	{
		public bool TryFill(MissionSheet sheet, HashSet<MissionSheet> variants)
		{
			bool matched = false;

			foreach (var tag in _tags)
			{
				if (!tag.Contains(sheet))
				{
					continue;
				}

				matched = true;
				tag.Fill(variants);
			}

			return matched;
		}
	}
}
