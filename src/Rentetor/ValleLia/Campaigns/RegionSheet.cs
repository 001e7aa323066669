using System;
using System.Collections.Generic;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Campaigns
{
	/// <summary>
	/// A region of a campaign: its layouts (an entry node and the configs of its nodes), its boss,
	/// and the rules its mission picking follows.
	/// </summary>
	[CreateAssetMenu(fileName = "RegionSheet", menuName = "ValleLia/Campaigns/RegionSheet")]
	public class RegionSheet : RentetorScriptableObject
	{
		[Serializable]
		public struct SNodeConfig
		{
			[SerializeField] private string _nodeId;
			[SerializeField] private SRegionNodeConfig _config;

			public string NodeId => _nodeId;
			public SRegionNodeConfig Config => _config;
		}

		/// <summary>
		/// One way to lay the region out: the entry node's unique id and the config of each node,
		/// by node unique id.
		/// </summary>
		[Serializable]
		public struct SLayout
		{
			[SerializeField] private string _entryId;
			[SerializeField] private List<SNodeConfig> _nodes;

			public string EntryId => _entryId;

			public bool TryGetNodeConfig(string nodeId, out SRegionNodeConfig config)
			{
				if (_nodes != null)
				{
					foreach (var node in _nodes)
					{
						if (node.NodeId != nodeId) continue;
						config = node.Config;
						return true;
					}
				}

				config = default;
				return false;
			}
		}

		/// <summary>
		/// Limit on the count of picks whose objective is of one of these types.
		/// </summary>
		[Serializable]
		public class RestrictedObjectives
		{
			public MissionObjectiveTypeListValue objectiveTypes;
			public int limit;
		}

		[Serializable]
		public struct SCompletionPool
		{
			public MissionPool pool;
			public int count;
		}

		[Serializable]
		public class Completion
		{
			[SerializeField] private List<SCompletionPool> _completionPools = new List<SCompletionPool>();

			public List<SCompletionPool> CompletionPools => _completionPools;
		}

		[SerializeField] private string _uniqueId;
		[SerializeField] private BiomeSheet _biome;
		public Sprite completedIcon;
		[SerializeField] private MissionSheet _bossMission;
		[SerializeField] private bool _forbidSameRewards;
		[SerializeField] private List<SLayout> _layouts = new List<SLayout>();
		[SerializeField] private MissionPool _specificMissionsPool;
		[SerializeField] private IntRange _specificMissionsCount;
		[SerializeField] private List<RestrictedObjectives> _restrictedObjectives = new List<RestrictedObjectives>();
		[SerializeField] private Completion _editorCompletion = new Completion();

		/// <summary>
		/// Falls back to the asset name when no id is set.
		/// </summary>
		public string UniqueId => string.IsNullOrEmpty(_uniqueId) ? name : _uniqueId;
		public BiomeSheet Biome => _biome;
		public MissionSheet BossMission => _bossMission;
		public bool ForbidSameRewards => _forbidSameRewards;
		public List<SLayout> Layouts => _layouts;
		public Completion EditorCompletion => _editorCompletion;

		/// <summary>
		/// The config of a node in the layout whose entry is entryId.
		/// </summary>
		public bool TryGetNodeConfig(string entryId, string nodeId, out SRegionNodeConfig config)
		{
			if (_layouts != null)
			{
				foreach (var layout in _layouts)
				{
					if (layout.EntryId == entryId) return layout.TryGetNodeConfig(nodeId, out config);
				}
			}

			config = default;
			return false;
		}

		/// <summary>
		/// False, leaving range and pool untouched, when the region has no specific pool.
		/// </summary>
		public bool TryGetSpecificMissionsPool(ref IntRange count, ref MissionPool pool)
		{
			if (_specificMissionsPool.IsNull()) return false;
			count = _specificMissionsCount;
			pool = _specificMissionsPool;
			return true;
		}

		/// <summary>
		/// The first restriction listing the type of one of the mission's objectives.
		/// </summary>
		public bool TryGetRestrictedObjectives(MissionSheet mission, out RestrictedObjectives restricted)
		{
			if (_restrictedObjectives != null && mission.IsNotNull())
			{
				foreach (var candidate in _restrictedObjectives)
				{
					var types = candidate?.objectiveTypes.Safe()?.GetValue;
					if (types == null) continue;
					foreach (var objective in mission.Objectives)
					{
						if (objective.IsNull() || !types.Contains(objective.ObjectiveType)) continue;
						restricted = candidate;
						return true;
					}
				}
			}

			restricted = null;
			return false;
		}
	}
}
