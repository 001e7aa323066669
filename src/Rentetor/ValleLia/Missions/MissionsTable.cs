/*
 * Looks a mission sheet up by unique id in a serialized list and returns the first match.
 */
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	[CreateAssetMenu(fileName = "MissionsTable", menuName = "ValleLia/Missions/MissionsTable")]
	public class MissionsTable : RentetorScriptableObject
	{
		[SerializeField] private List<MissionSheet> _missions = new List<MissionSheet>();

		/// <summary>
		/// Null for a null, empty or unknown id.
		/// </summary>
		public MissionSheet GetSheet(string uniqueId)
		{
			if (string.IsNullOrEmpty(uniqueId)) return null;
			foreach (var sheet in _missions)
			{
				// UniqueId falls back to the asset name, so a sheet with no id matches its name.
				// When two sheets match, the first in the list wins.
				if (sheet.IsNotNull() && sheet.UniqueId == uniqueId) return sheet;
			}

			return null;
		}
	}
}
