/*
 * Runs a second search on each target, restricted to the proteins that an earlier search named by
 * the reference search name found for that target, and then routes each target to a success or
 * failure child node by a condition on the new result. For every target, the shared search
 * parameters get a fresh gene ID list built from the isoforms of the first processed node's hits.
 * Those IDs are saved per target ID, and a SQLite search runner is created and run on that single
 * target. The new fragment coverages are appended to the target's history. After all targets are
 * searched, the success child processes its targets before the failure child. GetSearchParameters
 * and GetSearch rebuild per-target parameters from the saved IDs, so Process must have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProSightPC.Shared.Retriever;
using TopDown;
using TopDown.BasicSearch.HighThroughput;
using TopDown.Database;
using TopDown.InstrumentData;
using TopDown.Interfaces;
using TopDown.Legacy.Parameters;
using TopDown.Results;
using libPUF;
using System.Collections.ObjectModel;


namespace ProSightPC.Shared.HT
{
    public class ResultsBasedSearchHTNode : IHighThroughputSearchNode
    {
        private readonly IProSightExtendedCoreInformationProvider _infoProvider;
        /// <summary>
        /// One parameter object shared by all targets. Process replaces its GeneIDList for every
        /// target, so the list only describes the target currently being searched.
        /// </summary>
        private readonly ISpGRInput _searchParameters;
        private SearchTarget _searchTarget;
        private readonly String _name;
        private readonly String _referenceSearchName;
        private readonly String _databaseLocation;
        private readonly IHighThroughputCondition _condition;
        private readonly IHighThroughputNode _successNode;
        private readonly IHighThroughputNode _failNode;

        /// <summary>
        /// Gene IDs that restrict each target's search, keyed by target ID. Process fills this and
        /// GetSearchParameters reads it back, because the shared parameter object's list is emptied
        /// again after each runner is built.
        /// </summary>
        private IDictionary<int, ICollection<int>> _geneIdsByTargetId;
        private readonly int _maxHits;

        public ResultsBasedSearchHTNode(IProSightExtendedCoreInformationProvider infoProvider, ISpGRInput searchParameters,
            SearchTarget searchTarget, String name, String referenceSearchName, String databaseLocation,
            IHighThroughputCondition condition, IHighThroughputNode successNode, IHighThroughputNode failNode, int maxHits)
        {
          _maxHits = maxHits;
            _infoProvider = infoProvider;
            _searchParameters = searchParameters;
            _searchTarget = searchTarget;
            _name = name;
            _referenceSearchName = referenceSearchName;
            _databaseLocation = databaseLocation;
            _condition = condition;
            _successNode = successNode;
            _failNode = failNode;
        }

        public string Name
        {
            get { return _name; }
        }

        public void Process(IDictionary<int, ITargetHistory> targetHistories)
        {
            // Recreated on every call, so IDs from an earlier Process run are dropped. It is sized
            // for one entry per target.
            _geneIdsByTargetId = new Dictionary<int, ICollection<int>>(targetHistories.Count);
            IDictionary<int, ITargetHistory> successTargetHistories = new Dictionary<int, ITargetHistory>();
            IDictionary<int, ITargetHistory> failTargetHistories = new Dictionary<int, ITargetHistory>();

            int i = 0;
            int count = targetHistories.Count;
            foreach (ITargetHistory targetHistory in targetHistories.Values)
            {
                // Progress is reported before each search, so the counter shows targets started.
                // With 3 targets the updates are 0, 1 and 2 of 3, then 3 of 3 at the end.
                String progressMessage = String.Format("Running search {0} on target {1} of {2}", _name, i + 1, count);
                UpdateProgress(i, count, progressMessage);

                // A new list for each target keeps one target's restriction from carrying into the
                // next search.
                _searchParameters.GeneIDList = new GeneIDList();

                //build the Gene ID List:
                foreach (IProcessedNode processedNode in targetHistory.ProcessedNodes)
                {
                    // Only the first entry of the history is examined. If another node made it,
                    // the loop stops and the list stays empty. Otherwise the isoform IDs of all
                    // its hits are collected and the break at the end stops the loop.
                    if ((processedNode.Node as IHighThroughputSearchNode).Name != _referenceSearchName)
                    {
                        break;
                    }
                    foreach (FragmentCoverage fragmentCoverage in processedNode.Results)
                    {
                        foreach (Hit hit in fragmentCoverage.Hits)
                        {
                            foreach (ProteinIsoform isoForm in hit.Proteoform.GetIsoforms())
                            {
                                // Every isoform of every hit is added, so an ID that occurs in
                                // several hits appears several times.
                                _searchParameters.GeneIDList.IDs.Add(isoForm.Id.ToString());
                            }
                        }
                    }
                    break;
                }

                // The strings were produced from integer isoform IDs, so Convert.ToInt32 restores
                // the same numbers, duplicates included.
                _geneIdsByTargetId[targetHistory.Target.Id] = new Collection<int>(
                    _searchParameters.GeneIDList.IDs.Cast<String>().Select((String s) =>
                    {
                        return Convert.ToInt32(s);
                    }).ToList());

                    // Built while the parameters hold this target's gene IDs, together with the
                    // target's precursor masses and the hit limit.
                    ISearchRunner searchRunner = PufConvertUtility.GetSearchRunnerSQLite(_infoProvider,
                        _searchParameters, _databaseLocation, 
                        targetHistory.Target.Precursors.Select(x => x.Mass), 
                        _maxHits, null);

                _searchParameters.GeneIDList.IDs.Clear();

                // Single throws unless the runner returns exactly one target/coverage pair for the
                // one target passed in.
                TargetFragmentCoveragesPair result = searchRunner.RunSearch(new Target[] {targetHistory.Target}).Single();

                // Recording the coverages under this node is what lets GetSearch find them later.
                targetHistory.AddProcessedNode(this, result.FragmentCoverages);

                if (_condition.Evaluate(result))
                {
                    // Add throws if two histories share a target ID.
                    successTargetHistories.Add(targetHistory.Target.Id, targetHistory);
                }
                else
                {
                    failTargetHistories.Add(targetHistory.Target.Id, targetHistory);
                }

                i++;
            }

            UpdateProgress(count, count, "Finished running search " + _name);

            // Children run only after every target has been searched and routed, with the success
            // branch first.
            _successNode.Process(successTargetHistories);
            _failNode.Process(failTargetHistories);
        }

        public IEnumerable<IHighThroughputNode> GetDescendants()
        {
            // Depth-first pre-order: the success child and all its descendants come before the
            // failure child and its descendants.
            yield return _successNode;
            foreach (IHighThroughputNode highThroughputNode in _successNode.GetDescendants())
            {
                yield return highThroughputNode;
            }

            yield return _failNode;
            foreach (IHighThroughputNode highThroughputNode in _failNode.GetDescendants())
            {
                yield return highThroughputNode;
            }
        }

        public event EventHandler<ProgressUpdatedEventArgs> ProgressUpdated;

        protected void UpdateProgress(int progress, int total, String message)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            EventHandler<ProgressUpdatedEventArgs> handler = ProgressUpdated;
            ProgressUpdatedEventArgs args = new ProgressUpdatedEventArgs(message, progress, total);
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Returns a clone of the parameters with this target's saved gene IDs added. It relies on
        /// Process having stored an entry for the target; otherwise the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public ISpGRInput GetSearchParameters(ITargetHistory targetHistory)
        {
            ISpGRInput searchParametersClone;
            if (_searchParameters is GRAMSearchParameters)
            {
                GRAMSearchParameters gramParameters = _searchParameters as GRAMSearchParameters;
                searchParametersClone = (GRAMSearchParameters) gramParameters.Clone();
            }
            else
            {
                GRBMSearchParameters grbmParameters = _searchParameters as GRBMSearchParameters;
                searchParametersClone = (GRBMSearchParameters) grbmParameters.Clone();
            }

            searchParametersClone.GeneIDList.IDs.AddRange(_geneIdsByTargetId[targetHistory.Target.Id].ToList());
            return searchParametersClone;
        }


        public libPUF.Search GetSearch(ITargetHistory targetHistory,
            IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
        {
            // Single picks the one history entry this node added in Process. It throws if this
            // node has no entry or more than one.
            ICollection<FragmentCoverage> fragmentCoverages =
                targetHistory.ProcessedNodes.Single((IProcessedNode p) => p.Node == this).Results;

            // The parameters passed here carry the per-target gene IDs from GetSearchParameters.
            return PufConvertUtility.GetSearch(GetSearchParameters(targetHistory), fragmentCoverages, targetHistory.Target,
                mySqlStandardInformationProvider);
        }
    }
}
