using System.Collections.Generic;

namespace Rentetor.ValleLia.Pathfinding
{
	/// <summary>
	/// Shortest paths over the nodes and edges of the given lists, read when FindPath runs.
	/// </summary>
	public class DijkstraGraph
	{
		private readonly List<Node> _nodes;
		private readonly List<Edge> _edges;

		public DijkstraGraph(List<Node> nodes, List<Edge> edges)
		{
			_nodes = nodes;
			_edges = edges;
		}

		/// <summary>
		/// Clears the path, then fills it with the cheapest way from one node to the other. Only
		/// the graph's nodes are visited and a blocked node is never entered, though the search may
		/// start on one. The path stays empty, with Distance 0, when there is no way.
		/// </summary>
		public bool FindPath(NodePath path, Node from, Node to)
		{
			path.Clear();
			var nodes = new HashSet<Node>(_nodes);
			if (from == null || to == null || !nodes.Contains(from) || !nodes.Contains(to)) return false;

			var outgoing = new Dictionary<Node, List<Edge>>();
			foreach (var edge in _edges)
			{
				if (edge == null || !nodes.Contains(edge.From) || !nodes.Contains(edge.To) || edge.To.IsBlocked) continue;
				if (!outgoing.TryGetValue(edge.From, out var list)) outgoing[edge.From] = list = new List<Edge>();
				list.Add(edge);
			}

			var distances = new Dictionary<Node, float> { [from] = 0 };
			var previous = new Dictionary<Node, Node>();
			var done = new HashSet<Node>();
			var queue = new PriorityQueue<Node, float>();
			queue.Enqueue(from, 0);
			while (queue.TryDequeue(out var current, out float distance))
			{
				if (!done.Add(current)) continue;
				if (current == to) break;
				if (!outgoing.TryGetValue(current, out var edges)) continue;
				foreach (var edge in edges)
				{
					float next = distance + edge.Cost;
					if (done.Contains(edge.To) || (distances.TryGetValue(edge.To, out float known) && known <= next)) continue;
					distances[edge.To] = next;
					previous[edge.To] = current;
					queue.Enqueue(edge.To, next);
				}
			}

			if (!done.Contains(to)) return false;
			for (var node = to; node != from; node = previous[node])
			{
				path.Nodes.Add(node);
			}

			path.Nodes.Add(from);
			path.Nodes.Reverse();
			path.Distance = distances[to];
			return true;
		}
	}
}
