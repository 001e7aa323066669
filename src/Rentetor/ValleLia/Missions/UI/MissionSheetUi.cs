using Rentetor.Tools.GUI;
using UnityEngine;

namespace Rentetor.ValleLia.Missions.UI
{
	/// <summary>
	/// Selectable UI that shows one mission sheet (Instance); null shows none.
	/// </summary>
	[AddComponentMenu("ValleLia/Missions/MissionSheetUi")]
	public class MissionSheetUi : SelectableUI<MissionSheet, MissionSheetReference, MissionSheetUiElement>
	{
	}

	/// <summary>
	/// A part of a MissionSheetUi showing something of its sheet.
	/// </summary>
	public abstract class MissionSheetUiElement : SelectableUiElement<MissionSheet>
	{
	}
}
