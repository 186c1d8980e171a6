// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using TopDown.Interfaces;
using TopDown.Results;
using TopDown.SequenceTag;

namespace TopDown.BasicSearch.HighThroughput
{
    /// <summary>
    /// A named step that processes each target, records itself on the target's history and sends
    /// the target to the success or the fail node by its condition; the children run after all
    /// targets, success first.
    /// </summary>
    public abstract class RoutingHTNode : IHighThroughputSearchNode
    {
        private readonly IHighThroughputCondition _condition;
        private readonly IHighThroughputNode _successNode;
        private readonly IHighThroughputNode _failNode;

        protected RoutingHTNode(string name, IHighThroughputCondition condition, IHighThroughputNode successNode, IHighThroughputNode failNode)
        {
            Name = name;
            _condition = condition;
            _successNode = successNode;
            _failNode = failNode;
        }

        public string Name { get; }

        public event EventHandler<ProgressUpdatedEventArgs> ProgressUpdated;

        public void Process(IDictionary<int, ITargetHistory> targetHistories)
        {
            var success = new Dictionary<int, ITargetHistory>();
            var fail = new Dictionary<int, ITargetHistory>();
            int i = 0;
            foreach (ITargetHistory targetHistory in targetHistories.Values)
            {
                ProgressUpdated?.Invoke(this, new ProgressUpdatedEventArgs(
                    string.Format("Running search {0} on target {1} of {2}", Name, i + 1, targetHistories.Count), i, targetHistories.Count));
                (ProcessTarget(targetHistory, _condition) ? success : fail).Add(targetHistory.Target.Id, targetHistory);
                i++;
            }
            ProgressUpdated?.Invoke(this, new ProgressUpdatedEventArgs("Finished running search " + Name, targetHistories.Count, targetHistories.Count));
            _successNode.Process(success);
            _failNode.Process(fail);
        }

        public IEnumerable<IHighThroughputNode> GetDescendants()
        {
            return new[] { _successNode }.Concat(_successNode.GetDescendants())
                .Concat(new[] { _failNode }).Concat(_failNode.GetDescendants());
        }

        /// <summary>
        /// Processes one target, records this node on its history and says whether it meets the
        /// condition.
        /// </summary>
        protected abstract bool ProcessTarget(ITargetHistory targetHistory, IHighThroughputCondition condition);
    }

    /// <summary>
    /// Runs a search on each target.
    /// </summary>
    public class SearchHTNode : RoutingHTNode
    {
        public SearchHTNode(ISearchRunner searchRunner, TopDown.Search.SearchParameters searchParameters, SearchTarget searchTarget, string name,
            IHighThroughputCondition condition, IHighThroughputNode successNode, IHighThroughputNode failNode)
            : base(name, condition, successNode, failNode)
        {
            SearchRunner = searchRunner;
            SearchParameters = searchParameters;
            SearchTarget = searchTarget;
        }

        public ISearchRunner SearchRunner { get; }

        public TopDown.Search.SearchParameters SearchParameters { get; }

        public SearchTarget SearchTarget { get; }

        protected override bool ProcessTarget(ITargetHistory targetHistory, IHighThroughputCondition condition)
        {
            TargetFragmentCoveragesPair result = SearchRunner.RunSearch(new[] { targetHistory.Target }).Single();
            targetHistory.AddProcessedNode(this, result.FragmentCoverages);
            return condition.Evaluate(result);
        }
    }

    /// <summary>
    /// Reads sequence tags from each target and searches them over the candidates. The node is
    /// given no minimum score, so its tag search keeps every hit (CompilerMinScore is 0).
    /// </summary>
    public class SequenceTagHTNode : RoutingHTNode
    {
        private readonly SequenceTagCompiler _compiler;
        private readonly ICandidateProteoformProvider _candidateProvider;
        private readonly ICoreInformationProvider _informationProvider;
        private readonly Dictionary<int, ICollection<Tag>> _tagsByTargetId = new Dictionary<int, ICollection<Tag>>();

        public SequenceTagHTNode(SequenceTagCompiler compiler, SearchTarget searchTarget, ICandidateProteoformProvider candidateProvider,
            ICoreInformationProvider informationProvider, IAminoAcidProvider aminoAcidProvider,
            IHighThroughputCondition condition, IHighThroughputNode successNode, IHighThroughputNode failNode)
            : base(null, condition, successNode, failNode)
        {
            _compiler = compiler;
            SearchTarget = searchTarget;
            _candidateProvider = candidateProvider;
            _informationProvider = informationProvider;
            AminoAcidProvider = aminoAcidProvider;
        }

        public SearchTarget SearchTarget { get; }

        public IAminoAcidProvider AminoAcidProvider { get; }

        public Tolerance CompilerTolerance => _compiler.CompilerTolerance;

        public int CompilerMaxTags => _compiler.MaxTags;

        /// <summary>
        /// Fewest residues of a tag: one less than the compiler's fewest fragments.
        /// </summary>
        public int CompilerMinTagSize => _compiler.MinimumFragmentsUsed - 1;

        public MassType CompilerFragmentMassType => _compiler.FragmentMassType;

        public double CompilerMinScore => 0.0;

        /// <summary>
        /// The tags read from the target when this node processed it.
        /// </summary>
        public ICollection<Tag> GetTags(ITargetHistory targetHistory)
        {
            return _tagsByTargetId[targetHistory.Target.Id];
        }

        protected override bool ProcessTarget(ITargetHistory targetHistory, IHighThroughputCondition condition)
        {
            ICollection<Tag> tags = _compiler.Compile(targetHistory.Target, _informationProvider, AminoAcidProvider);
            _tagsByTargetId[targetHistory.Target.Id] = tags;
            var search = new SequenceTagSearch(tags, _candidateProvider) { MinimumScore = CompilerMinScore, MinimumTagSize = CompilerMinTagSize };
            List<SequenceTagHit> hits = search.Run();
            targetHistory.AddProcessedNode(this, hits);
            return condition.Evaluate(hits);
        }
    }

    /// <summary>
    /// Passes on only the targets with a fragment count in [minimum, maximum] and a precursor of
    /// the mass type weighing at least the minimum intact mass; it records nothing on histories.
    /// </summary>
    public class TargetFilterHTNode : IHighThroughputNode
    {
        private readonly int _minimumFragments;
        private readonly int _maximumFragments;
        private readonly double _minimumIntactMass;
        private readonly MassType _massType;
        private readonly IHighThroughputNode _node;

        public TargetFilterHTNode(int minimumFragments, int maximumFragments, double minimumIntactMass, MassType massType, IHighThroughputNode node)
        {
            _minimumFragments = minimumFragments;
            _maximumFragments = maximumFragments;
            _minimumIntactMass = minimumIntactMass;
            _massType = massType;
            _node = node;
        }

        public void Process(IDictionary<int, ITargetHistory> targetHistories)
        {
            _node.Process(targetHistories.Where(kv => IsKept(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value));
        }

        public IEnumerable<IHighThroughputNode> GetDescendants()
        {
            return new[] { _node }.Concat(_node.GetDescendants());
        }

        private bool IsKept(ITargetHistory targetHistory)
        {
            int fragments = targetHistory.Target.Fragments.Count;
            return fragments >= _minimumFragments && fragments <= _maximumFragments
                && targetHistory.Target.Precursors.Any(p => p.MassType == _massType && p.Mass >= _minimumIntactMass);
        }
    }
}
