using Rentetor.Tools.References;
using UnityEngine;

namespace Rentetor.ValleLia.Characters
{
	/// <summary>
	/// The character chosen for the next mission.
	/// </summary>
	[CreateAssetMenu(fileName = "CharacterReference", menuName = "ValleLia/Characters/CharacterReference")]
	public class CharacterReference : Reference<ScriptableObject>
	{
	}
}
