using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using ProSightPC.Shared;

namespace RepositoryReports
{
    /// <summary>
    /// A class that represents the standard method (so far) for merging hits.
    /// </summary>
    public sealed class HitMerger
    {
        /// <summary>
        /// The repository the ions of the hits are fetched from.
        /// </summary>
        private string repo;

        /// <summary>
        /// The number of ions that are allowed to be different to call it a merged hit.
        /// </summary>
        private int ionDiff;

        /// <summary>
        /// The mass difference that is allowed both for calling two ions the same and for calling two
        /// hits the potentially the same. Equal to half the actual mass difference, so that the comparison
        /// is correct.
        /// </summary>
        private double massDiff;

        /// <summary>
        /// The Identification Hit debug file that this hit merging corresponds to. Empty string
        /// means no debugging output will be written.
        /// </summary>
        private string PSDebugFile;

        /// <summary>
        /// Object used for representing all the hits that are eliminated, and the one that
        /// they are eliminated in favor of.
        /// </summary>
        private MergeTree mergeTree;

        /// <summary>
        /// Reference to the PAW manager.
        /// </summary>
        private readonly IPufHomeManager manager;


        #region constructors

        /// <summary>
        /// Create a new hit merger object with the given input and parameters.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="Repo"></param>
        /// <param name="IonDiff"></param>
        /// <param name="MassDiff"></param>
        public HitMerger(IPufHomeManager manager, string Repo, int IonDiff, double MassDiff)
        {
            this.manager = manager;
            this.repo = Repo;
            this.ionDiff = IonDiff;
            this.massDiff = MassDiff;
            this.PSDebugFile = "";
            this.mergeTree = null;
        }

        /// <summary>
        /// Create a new hit merger object with the given input and parameters, and additionally
        /// ask for PSDebug file output.
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="Repo"></param>
        /// <param name="IonDiff"></param>
        /// <param name="MassDiff"></param>
        /// <param name="file"></param>
        public HitMerger(IPufHomeManager manager, string Repo, int IonDiff, double MassDiff, string file)
        {
            this.manager = manager;
            this.repo = Repo;
            this.ionDiff = IonDiff;
            this.massDiff = MassDiff;
            this.PSDebugFile = file;
            this.mergeTree = null;
        }

        #endregion

        /// <summary>
        /// This method does the bulk of the work of actually merging the hit collection "in place", in the sense that it works
        /// on the given data view, as opposed to making a copy of the hits. Any additional information needed is fetched from
        /// the PAW.
        /// </summary>
        /// <param name="dv"></param>
        public void merge(DataView dv)
        {
            // Nothing is merged for zero or one row, and no merge tree or debug file is created.
            if (dv.Count <= 1)
            {
                return;
            }

            // A fresh tree per call, sized to the row count, so debug output covers only this
            // merge.
            mergeTree = new MergeTree(PSDebugFile, dv.Count);

            // SeparateByFile relies on this sort: it starts a new group whenever the file name
            // changes, so unsorted rows would split one file into several groups.
            dv.Sort = "[File Name]"; //so that the gathering of ions is more efficient


            List<int> rowsToShow = new List<int>();
            int fileCount = 0;
            foreach (Dictionary<long, int> hits in SeparateByFile(dv))
            {
                // Counts groups so the cross-file pass below runs only when more than one file was
                // seen.
                fileCount++; //we know there is more than one file's worth of hits if we go through this loop again (since we make it all the way through the SeparateByFile enumerator first time)
                // A group of zero or one scoring hit has nothing to merge with; its hit is kept as
                // is.
                if (hits.Count <= 1)
                {
                    foreach (KeyValuePair<long, int> id_index in hits)
                    {
                        rowsToShow.Add(id_index.Value);
                        mergeTree.AddVertex(id_index.Key, dv[id_index.Value].Row);
                    }
                    // The enumerator reuses this same dictionary for the next file, so it must be
                    // emptied before the loop advances.
                    hits.Clear();
                    continue;
                }

                IonCollection ions = manager.GetIons(hits, repo);

                // Edges must be drawn before Condense, which collapses each connected run of close
                // ions into one.
                ions.DrawEdges(massDiff);
                ions = ions.Condense();
                HitCollection hitList = new HitCollection(hits);
                hitList.ConnectIons(ions);
                // Needs the ion links from ConnectIons; only hit pairs that pass the ion-count
                // test get a directed edge.
                hitList.Connect(ionDiff, dv);

                rowsToShow.AddRange(hitList.GetRepHits(dv));

                
                // Must run before hits.Clear, since AddGraph reads hit rows through this
                // dictionary.
                mergeTree.AddGraph(hitList.FinalGraph, hits, dv);

                hits.Clear();
            }

            // Rows in rowsToShow are in increasing order because the view is sorted and each
            // file's rows are contiguous, which hideNonRepHits requires.
            hideNonRepHits(dv, rowsToShow);
            rowsToShow.Clear();

            if (fileCount > 1)
            {
                // Takes every row still in the view, including hits without fragments; hits hidden
                // above stay in the view, so the second pass runs over them too.
                Dictionary<long, int> hits = GetHits(dv);

                IonCollection ions = manager.GetIons(hits, repo);
                ions.DrawEdges(massDiff);
                ions = ions.Condense();
                HitCollection hitList = new HitCollection(hits);
                hitList.ConnectIons(ions);
                hitList.Connect(ionDiff, dv);

                rowsToShow.AddRange(hitList.GetRepHits(dv));

                mergeTree.AddGraph(hitList.FinalGraph, hits, dv);

                // This pass can hide representatives from the first pass that lose to a hit in
                // another file.
                hideNonRepHits(dv, rowsToShow);

                hits.Clear();
                rowsToShow.Clear();
            }

            // Does nothing when no debug file was given.
            mergeTree.OutPSDebugInfo();
        }

        /// <summary>
        /// Separate out all the hits that are in the data view into their files. Must be done on a DataView sorted by File Name.
        /// </summary>
        /// <param name="dv"></param>
        /// <returns></returns>
        private IEnumerable<Dictionary<long, int>> SeparateByFile(DataView dv)
        {
            Dictionary<long, int> hits = new Dictionary<long, int>();
            // Only called after merge has checked that the view has at least two rows, so row 0
            // exists.
            string fName = dv[0]["File Name"].ToString();
            for (int i = 0; i < dv.Count; i++)
            {
                DataRowView drv = dv[i];
                if (drv["File Name"].ToString() != fName) //if this is a new file, then send the old one off for merging and then process this one
                {
                    // The same dictionary object is yielded every time; callers must finish with
                    // it before asking for the next file.
                    yield return hits;
                    fName = drv["File Name"].ToString();
                    hits.Clear();
                }
                // Hits with null or zero matching fragments are left out of the group and so are
                // never marked as kept.
                if (drv["Number of Matching Fragments"] != DBNull.Value && Convert.ToInt32(drv["Number of Matching Fragments"]) > 0)
                {
                    long hitId = Convert.ToInt64(drv["Hit ID"]);
                    // A duplicate Hit ID keeps only its last row.
                    hits[hitId] = i;
                }
            }
            yield return hits;
        }

        /// <summary>
        /// Return a dictionary of all the hits in the DataView indexed by their ID, and valued
        /// at their row in the DataView.
        /// </summary>
        /// <param name="dv"></param>
        /// <returns></returns>
        private Dictionary<long, int> GetHits(DataView dv)
        {
            Dictionary<long, int> hits = new Dictionary<long, int>(dv.Count);
            for (int i = 0; i < dv.Count; i++)
            {
                long id = Convert.ToInt64(dv[i]["Hit ID"]);
                // A duplicate Hit ID keeps only its last row.
                hits[id] = i;
            }
            return hits;
        }

        /// <summary>
        /// Hide the non-representative hits from the given dataview, without changing the order of those that remain.
        /// </summary>
        /// <param name="dv">The dataview.</param>
        /// <param name="repHits">The list of hits to keep. This list is assumed to be increasing.</param>
        private void hideNonRepHits(DataView dv, List<int> repHits)
        {
            // Walks both lists from the end together; this works only if repHits is increasing and
            // has no duplicates.
            int i = repHits.Count - 1;
            for (int j = dv.Count - 1; j >= 0; j--)
            {
                if (i >= 0 && repHits[i] == j)
                {
                    // A kept row with zero or fewer fragments is still hidden.
                    if (dv[j]["Number of Matching Fragments"] == DBNull.Value || Convert.ToInt32(dv[j]["Number of Matching Fragments"]) <= 0)
                    {
                        dv[j]["Visible"] = false;
                    }
                    i--;
                }
                else
                {
                    dv[j]["Visible"] = false;
                }
            }
            // Commits the Visible changes so they are no longer pending row edits.
            dv.Table.AcceptChanges();
        }
    }
}
