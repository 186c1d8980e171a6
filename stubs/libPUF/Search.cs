// Stand-in for the outside library libPUF, written from its callers in src/.

namespace libPUF
{
    /// <summary>
    /// One search run on an experiment: its parameters and results.
    /// </summary>
    public abstract class Search
    {
        public int ID { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// The stored name of the search kind, such as "absolute_mass".
        /// </summary>
        public abstract string Type { get; }

        public Results Results { get; set; }

        public abstract ISearchParameters getSearchParameters();
    }

    /// <summary>
    /// A search kind with its own parameter class.
    /// </summary>
    public abstract class Search<TParameters> : Search where TParameters : ISearchParameters
    {
        public TParameters SearchParameters { get; set; }

        public override ISearchParameters getSearchParameters()
        {
            return SearchParameters;
        }
    }

    public class AbsoluteMassSearch : Search<AbsoluteMassSearchParameters>
    {
        public override string Type
        {
            get { return "absolute_mass"; }
        }
    }

    public class BiomarkerSearch : Search<BiomarkerSearchParameters>
    {
        public override string Type
        {
            get { return "biomarker"; }
        }
    }

    /// <summary>
    /// Gene-restricted absolute mass search.
    /// </summary>
    public class GRAMSearch : Search<GRAMSearchParameters>
    {
        public override string Type
        {
            get { return "gram"; }
        }
    }

    /// <summary>
    /// Gene-restricted biomarker search.
    /// </summary>
    public class GRBMSearch : Search<GRBMSearchParameters>
    {
        public override string Type
        {
            get { return "grbm"; }
        }
    }

    public class SingleProteinSearch : Search<SingleProteinSearchParameters>
    {
        public override string Type
        {
            get { return "single_protein"; }
        }
    }

    /// <summary>
    /// Sequence-tag search, which also keeps the tags it compiled.
    /// </summary>
    public class SequenceTagSearch : Search<SequenceTagSearchParameters>
    {
        public override string Type
        {
            get { return "sequence_tag"; }
        }

        public TagList TagList { get; set; }
    }

    /// <summary>
    /// A stored search of kind "null": no parameters, skipped when read.
    /// </summary>
    public class NullSearch : Search
    {
        public override string Type
        {
            get { return "null"; }
        }

        public override ISearchParameters getSearchParameters()
        {
            return null;
        }
    }
}
