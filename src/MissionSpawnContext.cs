/*
 * Holds the shared state of one mission spawn run. That state is the random seed scope and
 * per-node seeds, the region list, the per-region contexts, the picked missions, a log, optional
 * simulation data, and a list of pluggable contexts that are looked up by type. Collections and
 * sub-objects are created lazily on first access. Reset clears the state before a run and notifies
 * each context that implements ISpawnReset. After the computers have run, SetupNodes pushes the
 * results out to the nodes: first through the pluggable contexts, then through the picked missions
 * and the node seeds.
 */
using Rentetor.ValleLia.Campaigns;
using Rentetor.Tools;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	[Serializable]
	public class RandomContext
	{
		[SerializeField] private RandomScope _seed;
		/// <summary>
		/// Holds one seed per node; picking again for the same node overwrites the earlier seed.
		/// </summary>
		private Dictionary<StrategicMapNode, int> _nodeSeeds;
		private Dictionary<StrategicMapNode, int> NodeSeeds => _nodeSeeds ?? (_nodeSeeds = new Dictionary<StrategicMapNode, int>());

		public RandomScope Seed => _seed;
		public void PickNodeSeed(StrategicMapNode node)
		{
			// With int arguments the upper bound is exclusive, so int.MaxValue itself is never
			// drawn.
			NodeSeeds[node] = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
		}

		public void SetSeed(RandomScope seed)
		{
			_seed = seed;
		}

		public bool TryRandom<T>(List<T> list, out T item, out int index)
		{
			return list.TryRandom(null, out item, out index);
		}

		public bool TryRandom<T>(List<T> list, Func<T, int> getWeight, out T item, out int index)
		{
			return list.TryRandom(getWeight, out item, out index);
		}

		public int RandomRange(IntRange range)
		{
			return range.Random();
		}

		public int RandomRange(int min, int max)
		{
			return ListExtensions.RandomRange(min, max);
		}

		/// <summary>
		/// Writes each stored seed to its node. Nodes that never had a seed picked are left
		/// untouched.
		/// </summary>
		public void SetupNodes()
		{
			foreach (var node in NodeSeeds)
			{
				node.Key.SetNodeSeed(node.Value);
			}
		}

		/// <summary>
		/// Clears only the node seeds and keeps the seed scope. It does not allocate the dictionary
		/// when no seeds were ever picked.
		/// </summary>
		public void Clear()
		{
			_nodeSeeds?.Clear();
		}
	}

	public class MissionSpawnContext
	{
		private List<MapRegion> _regions;
		private Dictionary<MapRegion, RegionMissionSpawnContext> _regionContext;
		private RandomContext _random;
		private PickedMissionsContext _pickedMissions;
		private LogString _logContext;
		private SSimulationSpawnContext? _simulationSpawnContext;

		/// <summary>
		/// At most one instance per type, enforced by GetOrCreateContext.
		/// </summary>
		private List<IMissionSpawnContext> _contexts;
		private List<IMissionSpawnContext> Contexts => _contexts ?? (_contexts = new List<IMissionSpawnContext>());

		public PickedMissionsContext PickedMissions => _pickedMissions ?? (_pickedMissions = new PickedMissionsContext());
		public SSimulationSpawnContext? SimulationSpawnContext => _simulationSpawnContext;

		internal List<MapRegion> Regions => _regions ?? (_regions = new List<MapRegion>());
		internal Dictionary<MapRegion, RegionMissionSpawnContext> RegionContexts => _regionContext ?? (_regionContext = new Dictionary<MapRegion, RegionMissionSpawnContext>());

		public RandomContext Random => _random ?? (_random = new RandomContext());

		internal LogString LogContext => _logContext ?? (_logContext = new LogString());

		/// <summary>
		/// The getter returns null until PickedMissions exists, while the setter creates it. So
		/// undo pushes are dropped until a stack has been installed.
		/// </summary>
		internal UndoableStack UndoStack
		{
			get => _pickedMissions?.UndoStack;
			set => PickedMissions.UndoStack = value;
		}

		internal MissionSpawnContext()
		{
		}

		/// <summary>
		/// Clears the picks, seeds and log. It then lets every pluggable context of every existing
		/// region context reset itself against both the region and this context, and only after
		/// that drops all region contexts. The regions get fresh contexts later through
		/// GetRegionContext. The global pluggable contexts are kept, and they are reset rather than
		/// recreated.
		/// </summary>
		internal void Reset(List<MapRegion> regions)
		{
			PickedMissions.Clear();
			Random.Clear();
			LogContext.Clear();

			foreach (var pair in RegionContexts)
			{
				var regionContext = pair.Value;
				using (regionContext.PoolContexts(out List<ISpawnReset<RegionMissionSpawnContext>> contexts))
				{
					foreach (var context in contexts)
					{
						context.Reset(regionContext);
					}
				}

				using (regionContext.PoolContexts(out List<ISpawnReset<MissionSpawnContext>> missionContexts))
				{
					foreach (var context in missionContexts)
					{
						context.Reset(this);
					}
				}
			}

			RegionContexts.Clear();

			using (this.PoolContexts(out List<ISpawnReset<MissionSpawnContext>> contexts))
			{
				foreach (var context in contexts)
				{
					context.Reset(this);
				}
			}

			Regions.Synchronize(regions);

			// Cleared here, so the overload below must set the simulation after calling this
			// method, not before.
			_simulationSpawnContext = null;
		}

		internal void Reset(SSimulationSpawnContext simulation, List<MapRegion> regions)
		{
			Reset(regions);

			_simulationSpawnContext = simulation;
		}

		public void PushUndoAction<T>(T undo) where T : IUndoableAction
		{
			UndoStack?.Push(undo);
		}

		/// <summary>
		/// Order: global contexts first, then for each region its mission-level contexts followed
		/// by its region-level contexts, and finally the picked missions and the node seeds.
		/// </summary>
		public void SetupNodes()
		{
			using (this.PoolContexts(out List<ISpawnSetupNode<MissionSpawnContext>> contexts))
			{
				foreach (var context in contexts)
				{
					context.SetupNodes(this);
				}
			}

			foreach (var regionContext in RegionContexts)
			{
				var context = regionContext.Value;
				using (context.PoolContexts(out List<ISpawnSetupNode<MissionSpawnContext>> missionSpawnContexts))
				{
					foreach (var missionSpawnContext in missionSpawnContexts)
					{
						missionSpawnContext.SetupNodes(this);
					}
				}
				using (context.PoolContexts(out List<ISpawnSetupNode<RegionMissionSpawnContext>> regionMissionContext))
				{
					foreach (var regionSpawnContext in regionMissionContext)
					{
						regionSpawnContext.SetupNodes(context);
					}
				}
			}

			PickedMissions.SetupNodes();
			Random.SetupNodes();
		}

		/// <summary>
		/// Region contexts are cached until the next Reset. A new one is reset with this context
		/// and the region, which fills its node list, before it is stored.
		/// </summary>
		public RegionMissionSpawnContext GetRegionContext(MapRegion region)
		{
			var regionContexts = RegionContexts;

			if (regionContexts.TryGetValue(region, out var ctx))
			{
				return ctx;
			}

			var context = new RegionMissionSpawnContext();

			context.Reset(this, region);

			return regionContexts[region] = context;
		}

		/// <summary>
		/// Returns the first context assignable to T, subclasses included. Unlike the region
		/// version, a newly created context is not reset here.
		/// </summary>
		public T GetOrCreateContext<T>() where T : IMissionSpawnContext, new()
		{
			foreach (var context in Contexts)
			{
				if (context is T t)
				{
					return t;
				}
			}

			var result = new T();
			Contexts.Add(result);
			return result;
		}

		public void FillContexts<T>(List<T> contexts)
		{
			foreach (var context in Contexts)
			{
				if (context is T t)
				{
					contexts.Add(t);
				}
			}
		}

		/// <summary>
		/// The caller must dispose the result, normally with using, to return the filled list to
		/// the pool.
		/// </summary>
		public PoolableList<T> PoolContexts<T>(out List<T> contexts)
		{
			var result = PoolableList<T>.Pool(out contexts);
			this.FillContexts(contexts);
			return result;
		}
	}
}
