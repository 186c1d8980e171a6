// Stand-in for the outside library TopDown, written from its callers in src/.
using System.Collections.Generic;
using TopDown.Interfaces;
using TopDown.InstrumentData;

namespace TopDown.Results
{
    /// <summary>
    /// The hits that explain one precursor with one set of matching theoretical fragments.
    /// </summary>
    public class FragmentCoverage
    {
        public FragmentCoverage(INeutralMassSummary matchingPrecursor, IList<MatchingTheoreticalFragment> matchingFragments)
        {
            MatchingPrecursor = matchingPrecursor;
            MatchingFragments = matchingFragments;
        }

        public INeutralMassSummary MatchingPrecursor { get; }

        public IList<MatchingTheoreticalFragment> MatchingFragments { get; }

        public List<Hit> Hits { get; } = new List<Hit>();
    }

    /// <summary>
    /// A candidate proteoform matched to a precursor, with its scores.
    /// </summary>
    public class Hit
    {
        public IChemicalProteoform Proteoform { get; set; }

        /// <summary>
        /// Precursor mass minus the proteoform's mass.
        /// </summary>
        public double MassDifferenceDaltons { get; set; }

        public double MassDifferencePpm { get; set; }

        /// <summary>
        /// Chance that random masses match as many fragments.
        /// </summary>
        public double ProbabilityScore { get; set; }

        /// <summary>
        /// ProbabilityScore times the number of candidates searched.
        /// </summary>
        public double ExpectedValueScore { get; set; }

        public double CScore { get; set; }
    }

    /// <summary>
    /// A theoretical fragment ("B12", "Y7") of a hit and the observed fragments that match it.
    /// </summary>
    public class MatchingTheoreticalFragment
    {
        public string Name { get; set; }

        public double TheoreticalMass { get; set; }

        public IonType IonType { get; set; }

        public List<FragmentMatch> Matches { get; } = new List<FragmentMatch>();
    }

    /// <summary>
    /// An observed fragment matching a theoretical one; a delta-M match needed the precursor's
    /// mass difference added.
    /// </summary>
    public class FragmentMatch
    {
        private readonly bool _deltaM;

        public FragmentMatch(INeutralMassSummary matchingFragment, double theoreticalMass, bool deltaM)
        {
            MatchingFragment = matchingFragment;
            MassDifferenceDaltons = matchingFragment.Mass - theoreticalMass;
            MassDifferencePpm = MassDifferenceDaltons / theoreticalMass * 1e6;
            _deltaM = deltaM;
        }

        public INeutralMassSummary MatchingFragment { get; }

        public double MassDifferenceDaltons { get; }

        public double MassDifferencePpm { get; }

        public bool IsDeltaM()
        {
            return _deltaM;
        }
    }

    /// <summary>
    /// A target and the coverages a search found for it, best first.
    /// </summary>
    public class TargetFragmentCoveragesPair
    {
        public TargetFragmentCoveragesPair(Target target, ICollection<FragmentCoverage> fragmentCoverages)
        {
            Target = target;
            FragmentCoverages = fragmentCoverages;
        }

        public Target Target { get; }

        public ICollection<FragmentCoverage> FragmentCoverages { get; }
    }
}
