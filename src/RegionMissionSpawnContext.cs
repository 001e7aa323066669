/*
 * Holds the per-region state of one spawn run: the owning context, the region, a cache of the
 * region's nodes, a fail flag, per-region pluggable contexts, and a picked-mission context that
 * holds the undo stack. Pluggable contexts can override a node's type or config by implementing
 * INodeDataProvider. Picks themselves are stored in the shared PickedMissions and are filtered to
 * this region's nodes. Computers report problems through Fail, and the retry chain reads IsFailed
 * and clears it after undoing.
 */
using Rentetor.ValleLia.Campaigns;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
	public class RegionMissionSpawnContext
	{
		[NonSerialized] private MissionSpawnContext _context;
		[NonSerialized] private MapRegion _region;
		[NonSerialized] private List<StrategicMapNode> _nodes;
		private bool _failed;

		private List<IRegionMissionSpawnContext> _contexts;
		private RegionPickedMissionContext _pickedMissionContext;

		private List<StrategicMapNode> Nodes => _nodes ?? (_nodes = new List<StrategicMapNode>());

		private List<IRegionMissionSpawnContext> Contexts => _contexts ?? (_contexts = new List<IRegionMissionSpawnContext>());

		public MissionSpawnContext Context => _context;
		public MapRegion Region => _region;

		internal RegionPickedMissionContext PickedMissionContext => _pickedMissionContext ?? (_pickedMissionContext = new RegionPickedMissionContext());

		/// <summary>
		/// The setter writes the same stack into the shared context and into this region's picked
		/// context, so actions pushed through either object land in one stack. Reset must have run
		/// first, because the setter uses _context.
		/// </summary>
		internal UndoableStack UndoStack
		{
			get => _pickedMissionContext?.UndoStack;
			set
			{
				_context.UndoStack = value;
				PickedMissionContext.UndoStack = value;
			}
		}

		internal RegionMissionSpawnContext()
		{
		}

		/// <summary>
		/// Pluggable contexts survive a reset and are told to reset against both the region and the
		/// owning context. The node cache is then refilled from the region.
		/// </summary>
		internal void Reset(MissionSpawnContext context, MapRegion region)
		{
			_failed = false;

			_context = context;
			_region = region;

			using (this.PoolContexts(out List<ISpawnReset<RegionMissionSpawnContext>> contexts))
			{
				foreach (var ctx in contexts)
				{
					ctx.Reset(this);
				}
			}

			using (this.PoolContexts(out List<ISpawnReset<MissionSpawnContext>> missionContexts))
			{
				foreach (var missionContext in missionContexts)
				{
					missionContext.Reset(context);
				}
			}

			Nodes.Clear();
			_region.FillNodes(Nodes, false);
		}

		internal bool IsFailed => _failed;

		internal void ClearFail() => _failed = false;

		/// <summary>
		/// Uses the first provider that has data for the node, and otherwise falls back to the
		/// node's own Type.
		/// </summary>
		public EStrategicNodeType GetNodeType(StrategicMapNode node)
		{
			if (TryGetNodeData<EStrategicNodeType>(node, out var data))
			{
				return data;
			}

			return node.Type;
		}
		public SRegionNodeConfig GetNodeConfig(StrategicMapNode node)
		{
			if (TryGetNodeData<SRegionNodeConfig>(node, out var data))
			{
				return data;
			}

			return node.Config;
		}

		/// <summary>
		/// Providers are queried in insertion order. When none has data, data is left at its
		/// default and the result is false.
		/// </summary>
		public bool TryGetNodeData<T>(StrategicMapNode node, out T data)
		{
			data = default;

			foreach (var context in Contexts)
			{
				if (context is INodeDataProvider<T> provider && provider.TryGetData(node, out data))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Skips null nodes and nodes that are already in the target.
		/// </summary>
		public void FillNodes(ICollection<StrategicMapNode> nodes)
		{
			nodes.AddRangeNotNullNoDuplicate(Nodes);
		}

		/// <summary>
		/// Filters on the possibly overridden type. A node counts as not picked when the shared
		/// PickedMissions holds no entry for it.
		/// </summary>
		public void FillNotPickedNodes(ICollection<StrategicMapNode> nodes, EStrategicNodeType type)
		{
			var pickedMissions = Context.PickedMissions;
			foreach (var node in Nodes)
			{
				var nodeType = GetNodeType(node);

				if (nodeType != type)
				{
					continue;
				}

				if (!pickedMissions.TryGetPickedMission(node, out _))
				{
					nodes.Add(node);
				}
			}
		}

		/// <summary>
		/// Picks are stored globally, but only this region's nodes are reported.
		/// </summary>
		public void FillPickedNodes(ICollection<StrategicMapNode> nodes)
		{
			var pickedMissions = Context.PickedMissions;
			foreach (var node in Nodes)
			{
				if (pickedMissions.TryGetPickedMission(node, out _))
				{
					nodes.Add(node);
				}
			}
		}

		public void FillPickedNodes(ICollection<StrategicMapNode> nodes, EStrategicNodeType type)
		{
			var pickedMissions = Context.PickedMissions;
			foreach (var node in Nodes)
			{
				var nodeType = GetNodeType(node);

				if (nodeType != type)
				{
					continue;
				}

				if (pickedMissions.TryGetPickedMission(node, out _))
				{
					nodes.Add(node);
				}
			}
		}

		public void PickMission(MissionVariantTagsTable variantTable, StrategicMapNode node, SPickedMission pick)
		{
			Context.PickedMissions.PickMission(variantTable, node, pick);
		}

		public void UnPickMission(StrategicMapNode node, MissionSheet missionSheet)
		{
			Context.PickedMissions.Unpick(node);
		}

		/// <summary>
		/// Does not throw, so the running computer carries on. The flag is only read after the
		/// computer returns.
		/// </summary>
		public void Fail(string message, UnityEngine.Object context)
		{
			_failed = true;

			Debug.LogWarning(message, context);
		}

		public void PushUndoAction<T>(T undo) where T : IUndoableAction
		{
			UndoStack?.Push(undo);
		}

		/// <summary>
		/// A new context is reset against the region and then against the owning context before it
		/// is stored, so it starts bound like the existing ones.
		/// </summary>
		public T GetOrCreateContext<T>() where T : IRegionMissionSpawnContext, new()
		{
			if (TryGetContext<T>(out var value))
			{
				return value;
			}

			value = new T();

			if (value is ISpawnReset<RegionMissionSpawnContext> regionReset)
			{
				regionReset.Reset(this);
			}

			if (value is ISpawnReset<MissionSpawnContext> missionReset)
			{
				missionReset.Reset(Context);
			}

			Contexts.Add(value);
			return value;
		}

		public bool TryGetContext<T>(out T context) where T : IRegionMissionSpawnContext
		{
			foreach (var ctx in Contexts)
			{
				if (ctx is T t)
				{
					context = t;
					return true;
				}
			}

			context = default;
			return false;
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
		/// Dispose the result to return the filled list to the pool.
		/// </summary>
		public PoolableList<T> PoolContexts<T>(out List<T> contexts)
		{
			var result = PoolableList<T>.Pool(out contexts);
			this.FillContexts(contexts);
			return result;
		}
	}
}
