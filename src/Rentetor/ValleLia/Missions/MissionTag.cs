/*
 * A named set of mission assets with a membership check and a fill into a hash set, plus a base
 * table that holds tags of one type.
 */
using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Missions
{
	/// <summary>
	/// A named group of missions.
	/// </summary>
	public class MissionTag : RentetorScriptableObject
	{
		[SerializeField] private List<MissionSheet> _missions = new List<MissionSheet>();

		/// <summary>
		/// Returns false for a null sheet without searching the list.
		/// </summary>
		public bool Contains(MissionSheet sheet) => sheet.IsNotNull() && _missions.Contains(sheet);

		public void Fill(HashSet<MissionSheet> missions)
		{
			foreach (var mission in _missions)
			{
				// Nulls are skipped, and the HashSet drops duplicates, so filling from several
				// tags gives their union.
				if (mission.IsNotNull()) missions.Add(mission);
			}
		}
	}

	public abstract class MissionTagsTable<T> : RentetorScriptableObject where T : MissionTag
	{
		[SerializeField] protected List<T> _tags = new List<T>();
	}
}
