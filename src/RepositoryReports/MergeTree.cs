using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuikGraph;
using System.IO;
using System.Data;
using QuikGraph.Algorithms;

namespace RepositoryReports
{
    /// <summary>
    /// A class to represent a whole tree of the representative hits and the hits that were merged into each. Used for debugging the merge code,
    /// and can be left on later for a new version of identification/grouping hits.
    /// </summary>
    public class MergeTree
    {
        private string file;

        private BidirectionalGraph<long, SEdge<long>> mergeGraph;

        private Dictionary<long, DataRow> hitInfo;

        private List<long> outputOrder;

        private Dictionary<long, int> inOutputOrder;

        //This will be a tree not a graph, but the way to construct a tree is as a graph with a specific structure, which is ensured to occur.
        private AdjacencyGraph<long, SEdge<long>> mergeTree;

        /// <summary>
        /// Create an empty merge tree.
        /// </summary>
        public MergeTree()
        {
            this.file = "";
            this.mergeGraph = null;
            this.hitInfo = null;
            this.outputOrder = null;
            this.inOutputOrder = null;
            this.mergeTree = null;
        }
        
        /// <summary>
        /// Create a merge tree that writes its debug output to the given file. An empty file name
        /// disables the output, and only otherwise are the appropriate structures created.
        /// </summary>
        /// <param name="File"></param>
        /// <param name="numHits"></param>
        public MergeTree(string File, int numHits)
        {
            // With an empty name no graphs are built, and every other member checks file first and
            // returns at once.
            if (File == "")
            {
                this.file = "";
                this.mergeGraph = null;
                this.hitInfo = null;
                this.outputOrder = null;
                this.inOutputOrder = null;
                this.mergeTree = null;
                return;
            }
            this.file = File;
            this.mergeGraph = new BidirectionalGraph<long, SEdge<long>>(false, numHits);
            this.hitInfo = new Dictionary<long, DataRow>(numHits);
            this.outputOrder = new List<long>(numHits);
            this.inOutputOrder = new Dictionary<long, int>(numHits);
            this.mergeTree = new AdjacencyGraph<long, SEdge<long>>(false, numHits);
        }

        public void AddGraph(AdjacencyGraph<long, SEdge<long>> graph, Dictionary<long, int> hitMap, DataView dv)
        {
            if (this.file == "")
            {
                return;
            }
            // Edges from both passes are gathered here, so a hit can lose edges in both the
            // per-file graph and the cross-file graph.
            this.mergeGraph.AddVertexRange(graph.Vertices);
            this.mergeGraph.AddEdgeRange(graph.Edges);
            this.mergeTree.AddVertexRange(graph.Vertices);
            foreach (KeyValuePair<long, int> id_index in hitMap)
            {
                // Later passes overwrite rows for the same ID; the DataRow is the same object
                // either way.
                this.hitInfo[id_index.Key] = dv[id_index.Value].Row;
            }
        }

        public void AddVertex(long hit, DataRow dr)
        {
            if (this.file == "")
            {
                return;
            }
            this.mergeGraph.AddVertex(hit);
            this.mergeTree.AddVertex(hit);
            this.hitInfo[hit] = dr;
        }

        /// <summary>
        /// Output the debug information for this tree of merged hits to the CSV file. The structure of Ion Debug output is represented
        /// by formatting, if the output file is then imported into a program such as Excel, with Lists of Merged hits indented and enclosed
        /// in a box. All PAW data for all hits is included.
        /// </summary>
        public void OutPSDebugInfo()
        {
            if (this.file == "")
            {
                return;
            }
            List<KeyValuePair<long, DataRow>> rootRows = new List<KeyValuePair<long, DataRow>>();
            foreach (long hitID in this.mergeGraph.Vertices)
            {
                if (this.mergeGraph.IsOutEdgesEmpty(hitID))
                {
                    rootRows.Add(new KeyValuePair<long, DataRow>(hitID, this.hitInfo[hitID]));
                    // Marks roots as placed so FillMergeTree does not attach them under another
                    // hit.
                    this.inOutputOrder[hitID] = 0;
                }
            }
            // List.Sort is ascending, so roots are written from worst to best by MergeHitComparer.
            rootRows.Sort(new MergeHitComparer());
            foreach (KeyValuePair<long, DataRow> id_dr in rootRows)
            {
                this.outputOrder.Add(id_dr.Key);
            }
            // Must run after the roots are placed in outputOrder, since its breadth-first walk
            // starts from them.
            FillMergeTree();
            using (StreamWriter writer = new StreamWriter(this.file))
            {
                Stack<KeyValuePair<long, int>> stack = new Stack<KeyValuePair<long, int>>();
                foreach (KeyValuePair<long, DataRow> id_dr in rootRows)
                {
                    stack.Push(new KeyValuePair<long, int>(id_dr.Key, 0));
                    OutPSDebugInfoTree(writer, stack);
                }
            }
        }

        private void FillMergeTree()
        {
            // outputOrder grows while the loop runs, which makes this a breadth-first walk; each
            // hit gets one parent, so the result is a tree.
            for (int i = 0; i < this.outputOrder.Count; i++)
            {
                // Stops early once every vertex has been placed.
                if (this.outputOrder.Count == this.mergeGraph.VertexCount)
                {
                    return;
                }
                long currHit = this.outputOrder[i];
                List<KeyValuePair<long, DataRow>> tempHits = new List<KeyValuePair<long, DataRow>>(this.mergeGraph.InDegree(currHit));
                foreach (SEdge<long> edge in this.mergeGraph.InEdges(currHit))
                {
                    // An in-edge comes from a hit that lost to currHit; it becomes currHit's
                    // child.
                    long otherHit = edge.GetOtherVertex(currHit);
                    if (!this.inOutputOrder.ContainsKey(otherHit))
                    {
                        this.mergeTree.AddEdge(new SEdge<long>(currHit, otherHit));
                        tempHits.Add(new KeyValuePair<long, DataRow>(otherHit, this.hitInfo[otherHit]));
                        this.inOutputOrder[otherHit] = 0;
                    }
                }
                tempHits.Sort(new MergeHitComparer());
                foreach (KeyValuePair<long, DataRow> id_dr in tempHits)
                {
                    this.outputOrder.Add(id_dr.Key);
                }
            }
        }

        private void OutPSDebugInfoTree(StreamWriter writer, Stack<KeyValuePair<long, int>> stack)
        {
            while (stack.Count > 0)
            {
                KeyValuePair<long, int> id_depth = stack.Pop();
                long hitID = id_depth.Key;
                int depth = id_depth.Value;
                // A hit with no fragments is not written, nor are the hits merged under it; the
                // walk goes on with the rest of the stack.
                if ((this.hitInfo[hitID])["Number of Matching Fragments"] == System.DBNull.Value || Convert.ToInt32((this.hitInfo[hitID])["Number of Matching Fragments"]) <= 0)
                {
                    continue;
                }
                OutHitInfo(writer, this.hitInfo[hitID], depth);
                foreach (SEdge<long> edge in this.mergeTree.OutEdges(hitID))
                {
                    // Children go on a stack, so they are written in reverse order of mergeTree's
                    // out-edges, one indent deeper.
                    stack.Push(new KeyValuePair<long, int>(edge.GetOtherVertex(hitID), depth+1));
                }
            }
        }

        private void OutHitInfo(StreamWriter writer, DataRow hit, int depth)
        {
            if (this.file == "")
            {
                return;
            }
            // Depth blank cells come before the row values, so each level is shifted one column to
            // the right.
            string[] output = new string[hit.ItemArray.Length + depth];
            int i = 0;
            for (; i < depth; i++)
            {
                output[i] = "";
            }
            foreach (object temp in hit.ItemArray)
            {
                output[i] = temp.ToString();
                i++;
            }
            // Every field is wrapped in quotes; quotes inside values are not escaped.
            writer.WriteLine("\"" + String.Join("\",\"", output) + "\"");
        }
    }
}
