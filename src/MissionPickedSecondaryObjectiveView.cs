/*
 * Picks the secondary objective shown for a mission. An entry in the static ForcedObjectives map
 * wins. Otherwise the objective is drawn at random under the strategic map context's seed, or
 * comes from the base view when no context is assigned. The chosen objective is also published to
 * a MissionObjectiveReference.
 */
using System.Collections.Generic;
using Rentetor.ValleLia.Missions;
using Rentetor.ValleLia.Missions.UI;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    public class MissionPickedSecondaryObjectiveView : MissionSecondaryObjectivesView
    {
        /// <summary>
        /// Static, so it is shared by every instance of this view and outlives any single view. It
        /// starts with a capacity of 100 entries.
        /// </summary>
        public static Dictionary<MissionSheet, MissionObjective> ForcedObjectives { get; set; } = new(100);
        
        [SerializeField] private StrategicMapContext _context;
        [SerializeField] private MissionObjectiveReference _reference;
        
        protected override MissionObjective GetSecondaryObjective(MissionSheet instance)
        {
            // Falls through when there is no entry for the mission, and also when the stored
            // objective is null.
            if (!ForcedObjectives.TryGetValue(instance, out var objective) || !objective.IsNotNull())
            {
                if (_context == null)
                {
                    objective = base.GetSecondaryObjective(instance);
                }
                else
                {
                    // This using declaration ends with the else block, so the RandomScope is
                    // disposed right after the single pick.
                    using var random = new RandomScope(_context.GetRandomSeed());
                    objective = instance.SecondaryObjectives.Random();
                }
            }
            // Every path writes its result here, including a forced objective and a fallback from
            // the base view.
            _reference.SafeSetObject(objective);
            return objective;
        }
    }
}
