/*
 * Builds missions by running a fixed list of computer assets over one shared spawn context.
 * MissionSpawnRegionComputer turns a whole-context step into one call per region, in the order of
 * context.Regions, and creates each region context on demand. The factory keeps a single context
 * and reuses it, so every Compute call resets the context and overwrites the data that the
 * previous call returned.
 */
using Rentetor.ValleLia.Campaigns;
using System.Collections.Generic;
using UnityEngine;
using Rentetor.Tools;

namespace Rentetor.ValleLia.StrategicMap
{
	public abstract class MissionSpawnComputer : RentetorScriptableObject
	{
		protected abstract void Compute(MissionSpawnContext context);

		public void Apply(MissionSpawnContext context)
		{
			Compute(context);
		}
	}

	public abstract class MissionSpawnRegionComputer : MissionSpawnComputer
	{
		public abstract void Compute(RegionMissionSpawnContext context);

		/// <summary>
		/// Regions are visited in list order. A region's context is created the first time any
		/// computer asks for it in a run.
		/// </summary>
		protected override void Compute(MissionSpawnContext context)
		{
			foreach (var region in context.Regions)
			{
				Compute(context.GetRegionContext(region));
			}
		}
	}

	[CreateAssetMenu(fileName = "MissionSpawnFactory.factory.asset", menuName = "ValleLia/StrategicMap/MissionSpawnFactory")]
	public class MissionSpawnFactory : RentetorScriptableObject
	{
		[SerializeField] private MissionSpawnComputer[] _computers = null;

		private MissionSpawnContext _context;

		private MissionSpawnContext Context => _context ?? (_context = new MissionSpawnContext());

		public MissionSpawnContext Compute(SSimulationSpawnContext simulContext, List<MapRegion> regions, int seed)
		{
			var ctx = Context;
			// The log scope and the seed scope close when the method exits, which is after every
			// computer has run. The returned context stays valid until the next Compute call.
			using var _ = ctx.LogContext.GetScope();
			using var randomScope = new RandomScope(seed);
			// Reset comes before SetSeed. Reset clears the node seeds but leaves the seed scope
			// alone, so the new scope set afterwards is the one the computers use.
			ctx.Reset(simulContext, regions);
			ctx.Random.SetSeed(randomScope);

			for (int i = 0; i < _computers.Length; i++)
			{
				_computers[i].Apply(ctx);
			}

			return ctx;
		}

		/// <summary>
		/// Same pipeline as the overload above, but without simulation data, so
		/// SimulationSpawnContext stays null for this run.
		/// </summary>
		public MissionSpawnContext Compute(List<MapRegion> regions, int seed)
		{
			var ctx = Context;
			using var _ = ctx.LogContext.GetScope();
			using var randomScope = new RandomScope(seed);
			ctx.Reset(regions);
			ctx.Random.SetSeed(randomScope);

			for (int i = 0; i < _computers.Length; i++)
			{
				_computers[i].Apply(ctx);
			}

			return ctx;
		}
	}
}
