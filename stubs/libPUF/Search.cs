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

    public class AbsoluteMassSearch : Search
    {
        public override string Type
        {
            get { return "absolute_mass"; }
        }

        public AbsoluteMassSearchParameters SearchParameters { get; set; }

        public override ISearchParameters getSearchParameters()
        {
            return SearchParameters;
        }
    }

    public class BiomarkerSearch : Search
    {
        public override string Type
        {
            get { return "biomarker"; }
        }

        public BiomarkerSearchParameters SearchParameters { get; set; }

        public override ISearchParameters getSearchParameters()
        {
            return SearchParameters;
        }
    }

    /// <summary>
    /// Gene-restricted absolute mass search.
    /// </summary>
    public class GRAMSearch : Search
    {
        public override string Type
        {
            get { return "gram"; }
        }

        public GRAMSearchParameters SearchParameters { get; set; }

        public override ISearchParameters getSearchParameters()
        {
            return SearchParameters;
        }
    }

    /// <summary>
    /// Gene-restricted biomarker search.
    /// </summary>
    public class GRBMSearch : Search
    {
        public override string Type
        {
            get { return "grbm"; }
        }

        public GRBMSearchParameters SearchParameters { get; set; }

        public override ISearchParameters getSearchParameters()
        {
            return SearchParameters;
        }
    }

    public class SingleProteinSearch : Search
    {
        public override string Type
        {
            get { return "single_protein"; }
        }

        public SingleProteinSearchParameters SearchParameters { get; set; }

        public override ISearchParameters getSearchParameters()
        {
            return SearchParameters;
        }
    }

    /// <summary>
    /// Sequence-tag search, which also keeps the tags it compiled.
    /// </summary>
    public class SequenceTagSearch : Search
    {
        public override string Type
        {
            get { return "sequence_tag"; }
        }

        public SequenceTagSearchParameters SearchParameters { get; set; }

        public TagList TagList { get; set; }

        public override ISearchParameters getSearchParameters()
        {
            return SearchParameters;
        }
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
