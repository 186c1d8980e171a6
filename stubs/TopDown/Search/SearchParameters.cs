// Stand-in for the outside library TopDown, written from its callers in src/.
using System.Collections.Generic;
using TopDown.Biochemistry;

namespace TopDown.BasicSearch
{
    /// <summary>
    /// Settings of one fragment-matching search: how candidates are chosen by intact mass, how
    /// fragments match, and which hits are kept.
    /// </summary>
    public class SearchParameters
    {
        /// <summary>
        /// Candidates are kept when their mass is within PrecursorWindowTolerance of a precursor.
        /// </summary>
        public bool AbsoluteMass { get; set; }

        /// <summary>
        /// Candidates are kept when their mass is within BiomarkerTolerance of a precursor.
        /// </summary>
        public bool Biomarker { get; set; }

        public Tolerance PrecursorWindowTolerance { get; set; }

        public Tolerance BiomarkerTolerance { get; set; }

        public bool BiomarkerIncludePtms { get; set; }

        public Tolerance FragmentTolerance { get; set; }

        /// <summary>
        /// Also match fragments shifted by the precursor's mass difference to the candidate.
        /// </summary>
        public bool DeltaM { get; set; }

        public int MinimumMatchingFragments { get; set; }

        public int MaxHitsPerTarget { get; set; }

        /// <summary>
        /// Hits with a larger P score are dropped (absolute mass searches).
        /// </summary>
        public double MaxPScoreAllowed { get; set; }

        /// <summary>
        /// Hits with a larger P score are dropped (biomarker searches).
        /// </summary>
        public double BiomarkerMaxPScoreAllowed { get; set; }

        /// <summary>
        /// Decoy candidates are not searched by this stand-in; the setting is only held.
        /// </summary>
        public bool RunDecoySearch { get; set; }

        /// <summary>
        /// The modifications candidates may carry; null allows any.
        /// </summary>
        public ICollection<IModificationIdentifier> ModificationList { get; set; }
    }
}

namespace TopDown.Search
{
    /// <summary>
    /// The search settings as the search namespace names them, with the defaults.
    /// </summary>
    public class SearchParameters : TopDown.BasicSearch.SearchParameters
    {
        /// <summary>
        /// An absolute mass search: 2 Da precursor window, 10 ppm fragments, at least 3 matching
        /// fragments, 10 hits per target, hits up to P score 1, no decoys.
        /// </summary>
        public static SearchParameters GetDefaultSearchParameters()
        {
            return new SearchParameters
            {
                AbsoluteMass = true,
                PrecursorWindowTolerance = Tolerance.Create(2.0, MassUnit.Daltons),
                BiomarkerTolerance = Tolerance.Create(10.0, MassUnit.PartsPerMillion),
                FragmentTolerance = Tolerance.Create(10.0, MassUnit.PartsPerMillion),
                MinimumMatchingFragments = 3,
                MaxHitsPerTarget = 10,
                MaxPScoreAllowed = 1.0,
                BiomarkerMaxPScoreAllowed = 1.0,
            };
        }
    }
}
