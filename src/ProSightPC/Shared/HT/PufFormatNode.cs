/*
 * Base for leaf high-throughput nodes that turn target histories into PUF experiments. Subclasses
 * implement Process and call ConvertTargetHistory for each target. That method starts from a
 * pre-built experiment when one is supplied, or builds a new one from the target, and then appends
 * one search per processed node. UpdateProgress raises the ProgressUpdated event, and
 * GetDescendants yields nothing, so these nodes end a branch of the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using libPUF;
using TopDown.Interfaces;
using TopDown.SequenceTag;
using TopDown;
using TopDown.Database;
using TopDown.Results;
using TopDown.Search;
using TopDown.BasicSearch.HighThroughput;
using TopDown.BasicSearch;
using ProSightPC.Shared.Retriever;
using TopDown.Legacy.Database;

namespace ProSightPC.Shared.HT
{
    public abstract class PufFormatNode : IHighThroughputNode, INotifyProgressUpdated
    {
        /// <summary>
        /// Optional experiments keyed by target Id; null means every experiment is built fresh from
        /// its target.
        /// </summary>
        private readonly IDictionary<int, Experiment> _pufExperiments;
        private readonly IProSightExtendedCoreInformationProvider _mySqlStandardInformationProvider;

        public abstract void Process(IDictionary<int, ITargetHistory> targetHistories);

        protected PufFormatNode(IDictionary<int, Experiment> pufExperiments, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
        {
            _pufExperiments = pufExperiments;
            _mySqlStandardInformationProvider = mySqlStandardInformationProvider;
        }

        protected IProSightExtendedCoreInformationProvider MySqlStandardInformationProvider { get { return _mySqlStandardInformationProvider; } }

        /// <summary>
        /// A stored experiment is taken as the same object from the dictionary, so the searches are
        /// appended to it in place. Searches are added in the order of ProcessedNodes.
        /// Results-based nodes build their own search, and sequence-tag nodes are converted from
        /// their compiler settings, hits and tags for this target.
        /// </summary>
        protected Experiment ConvertTargetHistory(ITargetHistory targetHistory)
        {
            Experiment experiment;

            if (_pufExperiments != null && _pufExperiments.ContainsKey(targetHistory.Target.Id))
            {
                experiment = _pufExperiments[targetHistory.Target.Id];
            }
            else
            {
                experiment = PufConvertUtility.Convert(targetHistory.Target, targetHistory.File);
            }

            foreach (IProcessedNode node in targetHistory.ProcessedNodes)
            {
                ICollection<FragmentCoverage> results = node.Results;

                libPUF.Search search;
                if (node.Node is ResultsBasedSearchHTNode)
                {
                    search = (node.Node as ResultsBasedSearchHTNode).GetSearch(targetHistory, _mySqlStandardInformationProvider);
                }
                else if (node.Node is SequenceTagHTNode)
                {
                    SequenceTagHTNode sequenceTagNode = node.Node as SequenceTagHTNode;

                    search = PufConvertUtility.GetSearch(sequenceTagNode.CompilerTolerance, sequenceTagNode.CompilerMaxTags, sequenceTagNode.CompilerMinTagSize, 
                        sequenceTagNode.CompilerFragmentMassType, sequenceTagNode.CompilerMinScore, sequenceTagNode.SearchTarget, 
                        sequenceTagNode.AminoAcidProvider, node.SequenceTagHits.Cast<TopDown.SequenceTag.SequenceTagHit>().ToList(), sequenceTagNode.GetTags(targetHistory), targetHistory.Target,
                        _mySqlStandardInformationProvider);
                }
                else
                {
                    // Any node that is neither results-based nor sequence-tag must be a
                    // SearchHTNode whose runner is a SearchRunnerBase with an extended information
                    // provider. Otherwise the as-casts give null and the member access throws. The
                    // amino acid provider comes from that runner's provider, not from this node's
                    // field.
                    SearchHTNode searchNode = node.Node as SearchHTNode;
                    var information = (searchNode.SearchRunner as SearchRunnerBase).InformationProvider as IProSightExtendedCoreInformationProvider;
                    search = PufConvertUtility.GetSearch(searchNode.SearchParameters, searchNode.SearchTarget, information.AminoAcidProvider, results, targetHistory.Target, _mySqlStandardInformationProvider);
                }

                experiment.Searches.Add(search);
            }

            return experiment;
        }

        public event EventHandler<ProgressUpdatedEventArgs> ProgressUpdated;

        protected void UpdateProgress(int progress, int total, string message)
        {
            // Copying the delegate to a local first means a subscriber removed between the null
            // check and the call cannot leave a null to invoke.
            EventHandler<ProgressUpdatedEventArgs> handler = this.ProgressUpdated;

            var eventArgs = new ProgressUpdatedEventArgs(message, progress, total);

            if (handler != null) { handler(this, eventArgs); }
        }

        /// <summary>
        /// An empty sequence, so tree walks find no children below these nodes.
        /// </summary>
        public IEnumerable<IHighThroughputNode> GetDescendants()
        {
            yield break;
        }
    }
}
