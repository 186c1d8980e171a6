// Stand-in for the outside library libPUF, written from its callers in src/.
using System.Collections.Generic;

namespace libPUF.HT
{
    /// <summary>
    /// A stored high-throughput search tree: named searches with their rules, and the filter
    /// targets pass before the first search.
    /// </summary>
    public class SearchTree
    {
        public List<PredefinedSearch> PredefinedSearchList { get; } = new List<PredefinedSearch>();

        public PufFilter PufFilter { get; set; } = new PufFilter();
    }

    /// <summary>
    /// A named search and the rule that routes targets after it.
    /// </summary>
    public class PredefinedSearch
    {
        public string Name { get; set; }

        public Search Search { get; set; }

        public Rule Rule { get; set; } = new Rule();
    }

    /// <summary>
    /// Conditions, and the actions taken for targets that meet them (Success) or not (Fail).
    /// </summary>
    public class Rule
    {
        public ConditionList ConditionList { get; set; } = new ConditionList();

        public Action Success { get; set; }

        public Action Fail { get; set; }
    }

    /// <summary>
    /// What to do with targets: Type "run search", "save" or "load", and its destination (a search
    /// name, a file location or a project number).
    /// </summary>
    public class Action
    {
        public string Type { get; set; }

        public string Destination { get; set; }
    }

    /// <summary>
    /// Conditions by id and the operations that combine them.
    /// </summary>
    public class ConditionList
    {
        public List<Condition> Conditions { get; } = new List<Condition>();

        public Operations Operations { get; set; } = new Operations();
    }

    /// <summary>
    /// A bound on one result field, such as "score_expected" or "number of hits".
    /// </summary>
    public class Condition
    {
        public int ID { get; set; }

        public string Field { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// AND and OR operations of two inputs and NOT operations of one, each giving its output id.
    /// </summary>
    public class Operations
    {
        public List<BinaryOperation> Ands { get; } = new List<BinaryOperation>();

        public List<BinaryOperation> Ors { get; } = new List<BinaryOperation>();

        public List<Operation> Nots { get; } = new List<Operation>();
    }

    /// <summary>
    /// An operation of one input.
    /// </summary>
    public class Operation
    {
        public int Out { get; set; }

        public int In1 { get; set; }
    }

    /// <summary>
    /// An operation of two inputs.
    /// </summary>
    public class BinaryOperation : Operation
    {
        public int In2 { get; set; }
    }

    /// <summary>
    /// Bounds targets must meet: fragment count range and minimum intact mass.
    /// </summary>
    public class PufFilter
    {
        public int MinFrags { get; set; }

        public int MaxFrags { get; set; }

        public IntactMassLimit MinIntactMass { get; set; } = new IntactMassLimit();
    }

    /// <summary>
    /// A mass bound and its mass type as text ("monoisotopic", "average").
    /// </summary>
    public class IntactMassLimit
    {
        public double Val { get; set; }

        public string Type { get; set; }
    }
}
