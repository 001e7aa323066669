using System.Collections.Generic;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.Pathfinding
{
	/// <summary>
	/// A graph node; it keeps the directed edges that leave it.
	/// </summary>
	public class Node
	{
		private readonly List<Edge> _edges = new List<Edge>();

		public Vector3 Position { get; }
		public object Data { get; }
		public bool IsBlocked { get; private set; }
		public IReadOnlyList<Edge> Edges => _edges;

		public Node(Vector3 position, object data)
		{
			Position = position;
			Data = data;
		}

		/// <summary>
		/// Adds and returns a new edge from this node to the other one, taken from the static pool
		/// that FreeAndClear gives edges back to.
		/// </summary>
		public Edge Connect(Node to, float cost)
		{
			var edge = StaticPooler<Edge>.Get();
			edge.Set(this, to, cost);
			_edges.Add(edge);
			return edge;
		}

		public void BlockNode(bool blocked) => IsBlocked = blocked;
		public void SetBlocked(bool blocked) => IsBlocked = blocked;
		public void ClearAllEdges() => _edges.Clear();
	}

	/// <summary>
	/// A directed, weighted link between two nodes.
	/// </summary>
	public class Edge : IPoolable
	{
		public Node From { get; private set; }
		public Node To { get; private set; }
		public float Cost { get; private set; }

		internal void Set(Node from, Node to, float cost)
		{
			From = from;
			To = to;
			Cost = cost;
		}

		public void Prepare() { }

		public void ResetElement() => Set(null, null, 0);
	}

	public class NodePath
	{
		public float Distance { get; internal set; }
		public List<Node> Nodes { get; } = new List<Node>();

		public void Clear()
		{
			Nodes.Clear();
			Distance = 0;
		}
	}
}
