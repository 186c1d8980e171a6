// Stand-in for the outside library libPUF, written from its callers in src/.
using System;
using System.Collections;

namespace libPUF
{
    /// <summary>
    /// Parameters every search kind has.
    /// </summary>
    public interface ISearchParameters
    {
        FixedModificationList FixedModificationList { get; set; }
    }

    /// <summary>
    /// Parameters of a search over a warehouse.
    /// </summary>
    public interface ISpDatabase : ISearchParameters
    {
        Warehouse Database { get; set; }

        TerminalModificationList TerminalModificationList { get; set; }
    }

    /// <summary>
    /// Parameters with an intact mass tolerance.
    /// </summary>
    public interface ISpAbsoluteMassInput : ISearchParameters
    {
        Tolerance IntactTolerance { get; set; }
    }

    /// <summary>
    /// Parameters with an intact mass type.
    /// </summary>
    public interface ISpAbsoluteMass : ISearchParameters
    {
        MassType IntactMassType { get; set; }
    }

    /// <summary>
    /// Parameters for matching fragments.
    /// </summary>
    public interface ISpFragment : ISearchParameters
    {
        Tolerance FragmentTolerance { get; set; }

        MassType FragmentMassType { get; set; }

        bool DeltaM { get; set; }
    }

    /// <summary>
    /// Parameters with criteria a hit must meet.
    /// </summary>
    public interface ISpFilter : ISearchParameters
    {
        HitCriteria HitCriteria { get; set; }
    }

    /// <summary>
    /// Parameters with a list of variable modifications.
    /// </summary>
    public interface ISpPtmList : ISearchParameters
    {
        PTMList PTMList { get; set; }
    }

    /// <summary>
    /// Parameters of a search restricted to a list of genes.
    /// </summary>
    public interface ISpGRInput : ISearchParameters
    {
        GeneIDList GeneIDList { get; set; }
    }

    public interface ISpMultiplexing : ISearchParameters
    {
        bool Multiplexing { get; set; }

        bool ITraq { get; set; }
    }

    public interface ISpDisulfide : ISearchParameters
    {
        bool Disulfide { get; set; }
    }

    public interface ISpBiomarker : ISearchParameters
    {
        bool NeuroPeptide { get; set; }
    }

    public class AbsoluteMassSearchParameters : ISpDatabase, ISpAbsoluteMassInput, ISpAbsoluteMass, ISpFragment, ISpFilter, ISpPtmList, ISpMultiplexing, ISpDisulfide
    {
        public Warehouse Database { get; set; } = new Warehouse();
        public Tolerance IntactTolerance { get; set; } = new Tolerance();
        public MassType IntactMassType { get; set; }
        public Tolerance FragmentTolerance { get; set; } = new Tolerance();
        public MassType FragmentMassType { get; set; }
        public bool DeltaM { get; set; }
        public bool Multiplexing { get; set; }
        public bool ITraq { get; set; }
        public bool Disulfide { get; set; }
        public HitCriteria HitCriteria { get; set; } = new HitCriteria();
        public PTMList PTMList { get; set; } = new PTMList();
        public FixedModificationList FixedModificationList { get; set; } = new FixedModificationList();
        public TerminalModificationList TerminalModificationList { get; set; } = new TerminalModificationList();
    }

    public class BiomarkerSearchParameters : ISpDatabase, ISpAbsoluteMassInput, ISpAbsoluteMass, ISpFragment, ISpFilter, ISpPtmList, ISpMultiplexing, ISpDisulfide, ISpBiomarker
    {
        public Warehouse Database { get; set; } = new Warehouse();
        public Tolerance IntactTolerance { get; set; } = new Tolerance();
        public MassType IntactMassType { get; set; }
        public Tolerance FragmentTolerance { get; set; } = new Tolerance();
        public MassType FragmentMassType { get; set; }
        public bool DeltaM { get; set; }
        public bool Multiplexing { get; set; }
        public bool ITraq { get; set; }
        public bool Disulfide { get; set; }
        public bool NeuroPeptide { get; set; }
        public HitCriteria HitCriteria { get; set; } = new HitCriteria();
        public PTMList PTMList { get; set; } = new PTMList();
        public FixedModificationList FixedModificationList { get; set; } = new FixedModificationList();
        public TerminalModificationList TerminalModificationList { get; set; } = new TerminalModificationList();
    }

    /// <summary>
    /// Gene-restricted absolute mass search: no intact tolerance, the gene list limits the candidates.
    /// </summary>
    public class GRAMSearchParameters : ISpDatabase, ISpAbsoluteMass, ISpFragment, ISpFilter, ISpPtmList, ISpMultiplexing, ISpDisulfide, ISpGRInput, ICloneable
    {
        public Warehouse Database { get; set; } = new Warehouse();
        public MassType IntactMassType { get; set; }
        public Tolerance FragmentTolerance { get; set; } = new Tolerance();
        public MassType FragmentMassType { get; set; }
        public bool DeltaM { get; set; }
        public bool Multiplexing { get; set; }
        public bool ITraq { get; set; }
        public bool Disulfide { get; set; }
        public HitCriteria HitCriteria { get; set; } = new HitCriteria();
        public GeneIDList GeneIDList { get; set; } = new GeneIDList();
        public PTMList PTMList { get; set; } = new PTMList();
        public FixedModificationList FixedModificationList { get; set; } = new FixedModificationList();
        public TerminalModificationList TerminalModificationList { get; set; } = new TerminalModificationList();

        /// <summary>
        /// Copies the parameters with a gene list of their own; the other parts are shared.
        /// </summary>
        public object Clone()
        {
            var clone = (GRAMSearchParameters)MemberwiseClone();
            clone.GeneIDList = GeneIDList.Copy();
            return clone;
        }
    }

    /// <summary>
    /// Gene-restricted biomarker search.
    /// </summary>
    public class GRBMSearchParameters : ISpDatabase, ISpAbsoluteMassInput, ISpAbsoluteMass, ISpFragment, ISpFilter, ISpPtmList, ISpMultiplexing, ISpDisulfide, ISpGRInput, ICloneable
    {
        public Warehouse Database { get; set; } = new Warehouse();
        public Tolerance IntactTolerance { get; set; } = new Tolerance();
        public MassType IntactMassType { get; set; }
        public Tolerance FragmentTolerance { get; set; } = new Tolerance();
        public MassType FragmentMassType { get; set; }
        public bool DeltaM { get; set; }
        public bool Multiplexing { get; set; }
        public bool ITraq { get; set; }
        public bool Disulfide { get; set; }
        public HitCriteria HitCriteria { get; set; } = new HitCriteria();
        public GeneIDList GeneIDList { get; set; } = new GeneIDList();
        public PTMList PTMList { get; set; } = new PTMList();
        public FixedModificationList FixedModificationList { get; set; } = new FixedModificationList();
        public TerminalModificationList TerminalModificationList { get; set; } = new TerminalModificationList();

        /// <summary>
        /// Copies the parameters with a gene list of their own; the other parts are shared.
        /// </summary>
        public object Clone()
        {
            var clone = (GRBMSearchParameters)MemberwiseClone();
            clone.GeneIDList = GeneIDList.Copy();
            return clone;
        }
    }

    /// <summary>
    /// Search of one given sequence.
    /// </summary>
    public class SingleProteinSearchParameters : ISpDatabase, ISpFragment, ISpMultiplexing, ISpDisulfide
    {
        public Sequence Sequence { get; set; } = new Sequence();
        public Warehouse Database { get; set; } = new Warehouse();
        public Tolerance FragmentTolerance { get; set; } = new Tolerance();
        public MassType FragmentMassType { get; set; }
        public bool DeltaM { get; set; }
        public bool Multiplexing { get; set; }
        public bool ITraq { get; set; }
        public bool Disulfide { get; set; }
        public FixedModificationList FixedModificationList { get; set; } = new FixedModificationList();
        public TerminalModificationList TerminalModificationList { get; set; } = new TerminalModificationList();
    }

    /// <summary>
    /// Sequence-tag search: tag compiler tolerance (ppm), minimum tag score and size.
    /// </summary>
    public class SequenceTagSearchParameters : ISpDatabase, ISpFragment
    {
        public Warehouse Database { get; set; } = new Warehouse();
        public double CompilerTolerance { get; set; }
        public double MinimumTagScore { get; set; }
        public int MinimumTagSize { get; set; }
        public Tolerance FragmentTolerance { get; set; } = new Tolerance();
        public MassType FragmentMassType { get; set; }
        public bool DeltaM { get; set; }
        public FixedModificationList FixedModificationList { get; set; } = new FixedModificationList();
        public TerminalModificationList TerminalModificationList { get; set; } = new TerminalModificationList();
    }

    /// <summary>
    /// A mass tolerance: a value and its unit.
    /// </summary>
    public class Tolerance
    {
        public Tolerance()
        {
        }

        public Tolerance(double value, MassUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; set; }

        public MassUnit Unit { get; set; }
    }

    /// <summary>
    /// A candidate warehouse: the name shown and the internal (file) name.
    /// </summary>
    public class Warehouse
    {
        public Warehouse()
        {
        }

        public Warehouse(string display, string internalName)
        {
            Display = display;
            InternalName = internalName;
        }

        public string Display { get; set; }

        public string InternalName { get; set; }
    }

    /// <summary>
    /// What a hit must meet: matching fragments, the number of hits kept and a score bound.
    /// </summary>
    public class HitCriteria
    {
        public HitCriteria()
        {
        }

        public HitCriteria(int minMatches, int maxHits)
        {
            MinMatches = minMatches;
            MaxHits = maxHits;
        }

        public int MinMatches { get; set; }

        public double MinMatchesPercent { get; set; }

        public int MaxHits { get; set; }

        public HCScore Score { get; set; } = new HCScore();
    }

    /// <summary>
    /// A score bound: which score (Type, empty for none), its bound and whether "low" or "high" is good.
    /// </summary>
    public class HCScore
    {
        public string Type { get; set; } = "";

        public string Score { get; set; }

        public string Good { get; set; }
    }

    /// <summary>
    /// A sequence as a RESID string with its format and display strings.
    /// </summary>
    public class Sequence
    {
        public string Resid { get; set; }

        public string Format { get; set; }

        public string Display { get; set; }
    }

    /// <summary>
    /// The gene ids a gene-restricted search is limited to.
    /// </summary>
    public class GeneIDList
    {
        public ArrayList IDs { get; } = new ArrayList();

        internal GeneIDList Copy()
        {
            var copy = new GeneIDList();
            copy.IDs.AddRange(IDs);
            return copy;
        }
    }
}
