// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using TopDown.BasicSearch.HighThroughput;
using TopDown.InstrumentData;
using TopDown.Interfaces;
using TopDown.Results;
using TopDown.SequenceTag;

namespace TopDown.Interfaces
{
    /// <summary>
    /// A target on its way through a high-throughput tree: the file it came from and the search
    /// nodes that processed it, in order, with their results.
    /// </summary>
    public interface ITargetHistory
    {
        Target Target { get; }

        string File { get; }

        IEnumerable<IProcessedNode> ProcessedNodes { get; }

        void AddProcessedNode(IHighThroughputNode node, ICollection<FragmentCoverage> results);

        void AddProcessedNode(IHighThroughputNode node, ICollection<SequenceTagHit> sequenceTagHits);
    }
}

namespace TopDown.BasicSearch.HighThroughput
{
    /// <summary>
    /// A step of a high-throughput tree; it processes targets and hands them on to its children.
    /// </summary>
    public interface IHighThroughputNode
    {
        /// <summary>
        /// Processes the target histories, keyed by target id.
        /// </summary>
        void Process(IDictionary<int, ITargetHistory> targetHistories);

        IEnumerable<IHighThroughputNode> GetDescendants();
    }

    public interface INotifyProgressUpdated
    {
        event EventHandler<ProgressUpdatedEventArgs> ProgressUpdated;
    }

    /// <summary>
    /// A node that runs a named search.
    /// </summary>
    public interface IHighThroughputSearchNode : IHighThroughputNode, INotifyProgressUpdated
    {
        string Name { get; }
    }

    public class ProgressUpdatedEventArgs : EventArgs
    {
        public ProgressUpdatedEventArgs(string message, int progress, int total)
        {
            Message = message;
            Progress = progress;
            Total = total;
        }

        public string Message { get; }

        public int Progress { get; }

        public int Total { get; }
    }

    /// <summary>
    /// A node that processed a target, with its search results or its sequence-tag hits.
    /// </summary>
    public interface IProcessedNode
    {
        IHighThroughputNode Node { get; }

        ICollection<FragmentCoverage> Results { get; }

        ICollection<SequenceTagHit> SequenceTagHits { get; }
    }

    public class ProcessedNode : IProcessedNode
    {
        public ProcessedNode(IHighThroughputNode node, ICollection<FragmentCoverage> results, ICollection<SequenceTagHit> sequenceTagHits)
        {
            Node = node;
            Results = results;
            SequenceTagHits = sequenceTagHits;
        }

        public IHighThroughputNode Node { get; }

        public ICollection<FragmentCoverage> Results { get; }

        public ICollection<SequenceTagHit> SequenceTagHits { get; }
    }

    public class TargetHistory : ITargetHistory
    {
        private readonly List<IProcessedNode> _processedNodes = new List<IProcessedNode>();

        public TargetHistory(Target target, string file)
        {
            Target = target;
            File = file;
        }

        public Target Target { get; }

        public string File { get; }

        public IEnumerable<IProcessedNode> ProcessedNodes => _processedNodes;

        public void AddProcessedNode(IHighThroughputNode node, ICollection<FragmentCoverage> results)
        {
            _processedNodes.Add(new ProcessedNode(node, results, null));
        }

        public void AddProcessedNode(IHighThroughputNode node, ICollection<SequenceTagHit> sequenceTagHits)
        {
            _processedNodes.Add(new ProcessedNode(node, null, sequenceTagHits));
        }
    }

    /// <summary>
    /// Decides from a target's search results (or sequence-tag hits) which way it goes.
    /// </summary>
    public interface IHighThroughputCondition
    {
        bool Evaluate(TargetFragmentCoveragesPair result);

        bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits);
    }

    /// <summary>
    /// Met when some hit has a P score at most the maximum.
    /// </summary>
    public class PScoreHTCondition : IHighThroughputCondition
    {
        private readonly double _maximum;

        public PScoreHTCondition(double maximum)
        {
            _maximum = maximum;
        }

        public bool Evaluate(TargetFragmentCoveragesPair result) => result.FragmentCoverages.SelectMany(c => c.Hits).Any(h => h.ProbabilityScore <= _maximum);

        public bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits) => false;
    }

    /// <summary>
    /// Met when some hit has an E value at most the maximum.
    /// </summary>
    public class EValueHTCondition : IHighThroughputCondition
    {
        private readonly double _maximum;

        public EValueHTCondition(double maximum)
        {
            _maximum = maximum;
        }

        public bool Evaluate(TargetFragmentCoveragesPair result) => result.FragmentCoverages.SelectMany(c => c.Hits).Any(h => h.ExpectedValueScore <= _maximum);

        public bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits) => false;
    }

    /// <summary>
    /// Met when some hit has a C score at least the minimum.
    /// </summary>
    public class CScoreHTCondition : IHighThroughputCondition
    {
        private readonly double _minimum;

        public CScoreHTCondition(double minimum)
        {
            _minimum = minimum;
        }

        public bool Evaluate(TargetFragmentCoveragesPair result) => result.FragmentCoverages.SelectMany(c => c.Hits).Any(h => h.CScore >= _minimum);

        public bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits) => false;
    }

    /// <summary>
    /// Met when some sequence-tag hit scores at least the minimum.
    /// </summary>
    public class SequenceTagScoreHTCondition : IHighThroughputCondition
    {
        private readonly double _minimum;

        public SequenceTagScoreHTCondition(double minimum)
        {
            _minimum = minimum;
        }

        public bool Evaluate(TargetFragmentCoveragesPair result) => false;

        public bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits) => sequenceTagHits.Any(h => h.Score >= _minimum);
    }

    /// <summary>
    /// Met when there are at least the given number of hits.
    /// </summary>
    public class NumHitsHTCondition : IHighThroughputCondition
    {
        private readonly int _minimum;

        public NumHitsHTCondition(int minimum)
        {
            _minimum = minimum;
        }

        public bool Evaluate(TargetFragmentCoveragesPair result) => result.FragmentCoverages.Sum(c => c.Hits.Count) >= _minimum;

        public bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits) => sequenceTagHits.Count >= _minimum;
    }

    public class AndHTCondition : IHighThroughputCondition
    {
        private readonly IHighThroughputCondition _left;
        private readonly IHighThroughputCondition _right;

        public AndHTCondition(IHighThroughputCondition left, IHighThroughputCondition right)
        {
            _left = left;
            _right = right;
        }

        public bool Evaluate(TargetFragmentCoveragesPair result) => _left.Evaluate(result) && _right.Evaluate(result);

        public bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits) => _left.Evaluate(sequenceTagHits) && _right.Evaluate(sequenceTagHits);
    }

    public class NotHTCondition : IHighThroughputCondition
    {
        private readonly IHighThroughputCondition _condition;

        public NotHTCondition(IHighThroughputCondition condition)
        {
            _condition = condition;
        }

        public bool Evaluate(TargetFragmentCoveragesPair result) => !_condition.Evaluate(result);

        public bool Evaluate(ICollection<SequenceTagHit> sequenceTagHits) => !_condition.Evaluate(sequenceTagHits);
    }
}
