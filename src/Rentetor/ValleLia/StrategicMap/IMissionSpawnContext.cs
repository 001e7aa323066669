namespace Rentetor.ValleLia.StrategicMap
{
	/// <summary>
	/// Marks a sub-context held by a spawn run.
	/// </summary>
	public interface IMissionSpawnContext
	{
	}

	/// <summary>
	/// Marks a sub-context held by a region of a spawn run.
	/// </summary>
	public interface IRegionMissionSpawnContext
	{
	}
}
