// Stand-in for the outside library TopDown, written from its callers in src/.
using TopDown.Interfaces;

namespace TopDown.Scoring.Lambda
{
    /// <summary>
    /// The expected number of chance fragment matches (the Poisson mean) of a search.
    /// </summary>
    public class LambdaModel
    {
        private LambdaModel(Tolerance fragmentTolerance)
        {
            FragmentTolerance = fragmentTolerance;
        }

        public Tolerance FragmentTolerance { get; }

        /// <summary>
        /// The model for the search's fragment tolerance.
        /// </summary>
        public static LambdaModel CreateFromCurrentVersion(ICoreInformationProvider informationProvider, BasicSearch.SearchParameters searchParameters)
        {
            return new LambdaModel(searchParameters.FragmentTolerance);
        }

        /// <summary>
        /// Observed times theoretical fragments times the chance that one observed mass falls
        /// within the tolerance window of one theoretical mass spread evenly up to the precursor
        /// mass (window taken at half the precursor mass).
        /// </summary>
        public double GetLambda(int observedFragments, int theoreticalFragments, double precursorMass)
        {
            double window = 2.0 * FragmentTolerance.GetTolerance(precursorMass / 2.0);
            return observedFragments * (double)theoreticalFragments * window / precursorMass;
        }
    }
}
