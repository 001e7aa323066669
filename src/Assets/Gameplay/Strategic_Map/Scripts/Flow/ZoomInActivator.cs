/*
 * Lets a state activate automatically at most once, and only when a mission sheet is assigned.
 * With no mission it is marked as played from the start, and it also counts as played after any
 * activation attempt, whether that attempt succeeded or not.
 */
using Rentetor.ValleLia.Missions;
using Rentetor.Tools.FSM;
using UnityEngine;

namespace Assets.Gameplay.Strategic_Map.Scripts.Flow
{
	internal class ZoomInActivator : StateActivator
	{
		[SerializeField] private MissionSheetReference _mission;

		private bool _playedOnce = false;
		protected override void Init()
		{
			if (_mission?.Object == null)
			{
				_playedOnce = true;
			}	
		}

		protected override bool AdditionalCheckForCanBeActivated()
		{
			if (!base.AdditionalCheckForCanBeActivated())
			{
				return false;
			}

			if (_playedOnce)
			{
				return false;
			}

			return _mission?.Object != null;
		}

		protected override bool TryAutomaticActivation() => true;

		/// <summary>
		/// Runs even when success is false, so a failed activation is never retried.
		/// </summary>
		protected override void AfterActivation(bool success)
		{
			_playedOnce = true;
		}
	}
}
