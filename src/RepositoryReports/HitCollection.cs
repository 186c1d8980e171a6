using System;
using System.Collections.Generic;
using System.Linq;
using QuikGraph;
using System.Data;
using QuikGraph.Algorithms;
using System.Collections;

namespace RepositoryReports
{
    /// <summary>
    /// A representation of a list of hits represented with the DataView class used everywhere else.
    /// </summary>
    public sealed class HitVertex
    {
        /// <summary>
        /// Row index in the DataView.
        /// </summary>
        private int row;

        /// <summary>
        /// Row index in the DataView.
        /// </summary>
        public int Row { get { return row; } }

        /// <summary>
        /// Hit ID from the PAW.
        /// </summary>
        private long id;

        /// <summary>
        /// Hit ID from the PAW.
        /// </summary>
        public long Id { get { return id; } }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public HitVertex()
        {
            // -1 marks a vertex with no row and no ID.
            this.row = -1;
            this.id = -1;
        }

        /// <summary>
        /// Returns a HitVetex at the given row index with the given Hit ID from the PAW.
        /// </summary>
        /// <param name="rowIndex"></param>
        /// <param name="hitId"></param>
        public HitVertex(int rowIndex, long hitId)
        {
            this.row = rowIndex;
            this.id = hitId;
        }
    }


    /// <summary>
    /// A class that contains all the hits from a given hit report, keyed by Hit ID and valued at their DataView row.
    /// </summary>
    public sealed class HitCollection
    {
        /// <summary>
        /// A dictionary maintaining the actual hit, in array row and Hit ID form.
        /// </summary>
        private Dictionary<long, int> hitMapping;

        /// <summary>
        /// A version of the graph between hits that maintains the type of the edges
        /// (the number of merged ions associated with them in the tag). This is the graph used for checking the merge
        /// criterion.
        /// </summary>
        private UndirectedGraph<long, TaggedUndirectedEdge<long, int>> hitMultGraph;

        /// <summary>
        /// The finalized graph after merge critereon are applied.
        /// </summary>
        private AdjacencyGraph<long, SEdge<long>> hitGraph;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public HitCollection()
        {
            this.hitMapping = new Dictionary<long, int>();
            // No parallel edges; AddMultEdge counts repeats in the tag.
            this.hitMultGraph = new UndirectedGraph<long, TaggedUndirectedEdge<long, int>>(false);
            this.hitGraph = new AdjacencyGraph<long, SEdge<long>>(false);
        }

        /// <summary>
        /// Constructor that takes a dictionary of Hit IDs to DataView rows representing the hits in this hit report.
        /// </summary>
        /// <param name="hits"></param>
        public HitCollection(Dictionary<long, int> hits)
        {
            // Keeps the caller's dictionary rather than copying it, so clearing it later empties
            // hitMapping as well.
            this.hitMapping = hits;
            this.hitMultGraph = new UndirectedGraph<long, TaggedUndirectedEdge<long, int>>(false);
            this.hitGraph = new AdjacencyGraph<long, SEdge<long>>(false);
            foreach (KeyValuePair<long, int> vert in hitMapping)
            {
                this.AddVertex(vert.Key);
            }
        }

        public AdjacencyGraph<long, SEdge<long>> FinalGraph
        {
            get
            {
                return this.hitGraph;
            }
        }

        /// <summary>
        /// Add a new hit to the collection.
        /// </summary>
        /// <param name="hit"></param>
        private void AddVertex(long hit)
        {
            this.hitMultGraph.AddVertex(hit);
            this.hitGraph.AddVertex(hit);
        }

        /// <summary>
        /// Add an undirected edge between the two given hits with the specification that two edges can be equal
        /// when they connect the same two vertices, rather than needing to both also have the same tag.
        /// </summary>
        /// <param name="hit1"></param>
        /// <param name="hit2"></param>
        private void AddMultEdge(long hit1, long hit2)
        {
            // Stores each pair lowest ID first, so both orders find the same edge.
            if (hit1 > hit2)
            {
                long temp = hit1;
                hit1 = hit2;
                hit2 = temp;
            }
            TaggedUndirectedEdge<long, int> edge;
            if (this.TryGetEdge(this.hitMultGraph, hit1, hit2, out edge))
            {
                // The tag counts condensed ions that the two hits share.
                edge.Tag++;
                return;
            }
            this.hitMultGraph.AddEdge(new TaggedUndirectedEdge<long, int>(hit1, hit2, 1));
        }

        /// <summary>
        /// Add all the edges determined by the given collection of matched hits.
        /// </summary>
        /// <param name="ions"></param>
        public void ConnectIons(IonCollection ions)
        {
            foreach (IonVertex vert in ions.GetIons())
            {
                // Each pair within one ion's hit list adds one shared-ion count; a hit listed
                // twice pairs with itself.
                for (int i = 0; i < vert.Hits.Count - 1; i++)
                {
                    for (int j = i + 1; j < vert.Hits.Count; j++)
                    {
                        this.AddMultEdge(vert.Hits[i], vert.Hits[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the graph of merges and produces a hit graph from it based on the criterion.
        /// </summary>
        /// <param name="ionDiff"></param>
        /// <param name="dv"></param>
        public void Connect(int ionDiff, DataView dv)
        {
            foreach (TaggedUndirectedEdge<long, int> edge in hitMultGraph.Edges)
            {
                long hit1 = edge.Source;
                long hit2 = edge.Target;
                // Each edge end has an entry here because the ion hit lists come from the same
                // hits dictionary; an ID not in it would throw.
                int row1 = this.hitMapping[edge.Source];
                int row2 = this.hitMapping[edge.Target];
                int ms2_1 = (dv[row1]["Number of Matching Fragments"] == System.DBNull.Value ? 0 : Convert.ToInt32(dv[row1]["Number of Matching Fragments"]));
                int ms2_2 = (dv[row2]["Number of Matching Fragments"] == System.DBNull.Value ? 0 : Convert.ToInt32(dv[row2]["Number of Matching Fragments"]));
                // Merge when the smaller fragment count minus shared ions is below ionDiff; for
                // example 20 and 18 fragments with 15 shared give 3, which merges if ionDiff is 4.
                if (Math.Min(ms2_1, ms2_2) - edge.Tag < ionDiff)
                {
                    MergeHitComparer comp = new MergeHitComparer();
                    // Edges point from the worse hit to the better one; on a full tie hit1 is
                    // treated as the better hit.
                    if (comp.Compare(new KeyValuePair<long,DataRow>(hit1, dv[row1].Row), new KeyValuePair<long,DataRow>(hit2, dv[row2].Row)) >= 0)
                    {
                        this.hitGraph.AddEdge(new SEdge<long>(hit2, hit1));
                        
                    }
                    else
                    {
                        this.hitGraph.AddEdge(new SEdge<long>(hit1, hit2));
                    }
                }
            }
        }

        /// <summary>
        /// Returns an enumerator of all the rows of all the representative hits.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<int> GetRepHits(DataView dv)
        {
            foreach (long hitId in this.hitGraph.Vertices)
            {
                // A hit with no outgoing edge did not lose to any hit, so it is kept; in a chain
                // A→B→C only C is kept.
                if (this.hitGraph.IsOutEdgesEmpty(hitId))
                {
                    // Order follows the graph's vertex order, which comes from the dictionary's
                    // order.
                    yield return this.hitMapping[hitId];
                }
            }
        }

        /// <summary>
        /// Try to get the edge between the given vertices in the order they were found in the graph. If there is no such edge (or the order
        /// was correct already sadly), order the vertices in reverse order, and try again.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="vert1"></param>
        /// <param name="vert2"></param>
        /// <param name="edge"></param>
        /// <returns></returns>
        private bool TryGetEdge(UndirectedGraph<long, TaggedUndirectedEdge<long, int>> graph, long vert1, long vert2, out TaggedUndirectedEdge<long, int> edge)
        {
            if (vert1 < vert2)
            {
                // Edges are stored lowest ID first (see AddMultEdge), so this looks them up in
                // that order.
                return graph.TryGetEdge(vert1, vert2, out edge);
            }
            return graph.TryGetEdge(vert2, vert1, out edge);
        }

        /// <summary>
        /// Add an undirected edge to the given hit report graph in order without a tag.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="vert1"></param>
        /// <param name="vert2"></param>
        /// <returns></returns>
        private bool AddEdge(UndirectedGraph<long, SUndirectedEdge<long>> graph, long vert1, long vert2)
        {
            if (vert1 < vert2)
            {
                return graph.AddEdge(new SUndirectedEdge<long>(vert1, vert2));
            }
            return graph.AddEdge(new SUndirectedEdge<long>(vert2, vert1));
        }
    }
}
