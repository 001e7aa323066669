using UnityEngine;

namespace Rentetor.ValleLia.Missions.UI
{
	/// <summary>
	/// Shows the secondary objective chosen for a mission sheet.
	/// </summary>
	public class MissionSecondaryObjectivesView : MonoBehaviour
	{
		public MissionSheet Instance { get; private set; }
		public MissionObjective Objective { get; private set; }

		public void SetInstance(MissionSheet instance)
		{
			Instance = instance;
			Objective = instance == null ? null : GetSecondaryObjective(instance);
		}

		/// <summary>
		/// The sheet's first secondary objective, or null when it has none.
		/// </summary>
		protected virtual MissionObjective GetSecondaryObjective(MissionSheet instance)
		{
			var objectives = instance.SecondaryObjectives;
			return objectives == null || objectives.Count == 0 ? null : objectives[0];
		}
	}
}
