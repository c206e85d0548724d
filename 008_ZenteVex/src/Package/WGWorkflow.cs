/*
 * Holds the graphs and swimlanes of a workflow and answers name lookups over the graphs. GetGraph
 * and GetGraphIndex find a graph by its name. GetGraphWithNode finds the first graph that contains
 * a named node, and GetNodePath uses it to climb from a node through parent names up to the top
 * graph. Lookups return null or -1 when the array is null or nothing matches.
 */
using System;
using System.Collections;
using RaltaFen.SQL;
using System.Xml.Serialization;
using ZenteVex.SVCore;


namespace ZenteVex.Package
{
	/// <summary>
	/// Summary description for WGWorkflow.
	/// </summary>
	public class WGWorkflow
	{
		#region Member variables

		private WGGraph[] graphs;
		private WGSwimlane[] swimlanes;

		#endregion

		#region Constructors

		public WGWorkflow()
		{
		}

		public WGWorkflow(WGGraph[] theGraphs, WGSwimlane[] theSwimlanes)
		{
			graphs = theGraphs;
			swimlanes = theSwimlanes;
		}

		#endregion

		#region Properties

		public WGSwimlane[] Swimlanes
		{
			get { return swimlanes; }
			set { swimlanes = value; }
		}

		public WGGraph[] Graphs
		{
			get { return graphs; }
			set { graphs = value; }
		}

		#endregion

		#region Member functions

		public WGGraph GetGraph(string theGraphName)
		{
			WGGraph wgGraph = null;

			if (graphs != null)
			{
				for (int i = 0; i < graphs.Length; i++)
				{
					if (theGraphName == graphs[i].Name)
					{
						wgGraph = graphs[i];
						break;
					}
				}
			}

			return wgGraph;
		}

		/// <summary>
		/// Returns the chain of names from the top down to the node itself, or null when no graph
		/// holds the node.
		/// </summary>
		public string[] GetNodePath(string theNodeName)
		{
			string[] path = null;
			WGGraph wgGraph = GetGraphWithNode(theNodeName);

			if (wgGraph != null)
			{
				ArrayList nodes = new ArrayList();
				nodes.Add(theNodeName);

				// Each Parent must name a node in some graph, and the chain must end in an empty
				// or null Parent. For example, with "Approve" in a graph whose Parent is "Review",
				// and "Review" in a graph with no parent, the path is ["Review", "Approve"].
				while( (wgGraph.Parent != null) && (wgGraph.Parent.Length > 0) )
				{
					nodes.Add(wgGraph.Parent);
					// Moves up by finding the graph that contains the parent's node, not the graph
					// named by Parent.
					wgGraph = GetGraphWithNode(wgGraph.Parent);
				}

				// Names are gathered from the node upward, so reversing puts the topmost ancestor
				// first.
				nodes.Reverse();
				path = (string[])nodes.ToArray(typeof(string));
			}

			return path;
		}

		public WGGraph GetGraphWithNode(string theNodeName)
		{
			WGGraph wgGraph = null;

			if (graphs != null)
			{
				for (int i = 0; i < graphs.Length; i++)
				{
					if (graphs[i].GetNode(theNodeName) != null)
					{
						wgGraph = graphs[i];
						break;
					}
				}
			}

			return wgGraph;
		}

		public int GetGraphIndex(string theGraphName)
		{
			// -1 means not found; the first graph with a matching name wins.
			int graphIndex = -1;

			if (graphs != null)
			{
				for (int i = 0; i < graphs.Length; i++)
				{
					if (graphs[i].Name == theGraphName)
					{
						graphIndex = i;
						break;
					}
				}
			}

			return graphIndex;
		}

		#endregion
	}
}
