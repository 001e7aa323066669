namespace Rentetor.ValleLia.Missions
{
	public enum EMissionRewardCategory
	{
		Main,
		Secondary,
		Backup,
		/// <summary>
		/// Another name of Secondary: the free rewards are the secondary ones.
		/// </summary>
		Free = Secondary,
	}
}
