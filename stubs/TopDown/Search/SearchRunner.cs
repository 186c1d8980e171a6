// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TopDown.InstrumentData;
using TopDown.Interfaces;
using TopDown.Legacy.Parameters;
using TopDown.Results;
using TopDown.Scoring.Lambda;

namespace TopDown.Interfaces
{
    /// <summary>
    /// Searches targets and gives, for each, the coverages found, best first.
    /// </summary>
    public interface ISearchRunner
    {
        IEnumerable<TargetFragmentCoveragesPair> RunSearch(IEnumerable<Target> targets);
    }
}

namespace TopDown.Search
{
    /// <summary>
    /// A search runner over the chemistry of an information provider.
    /// </summary>
    public abstract class SearchRunnerBase : ISearchRunner
    {
        protected SearchRunnerBase(ICoreInformationProvider informationProvider)
        {
            InformationProvider = informationProvider;
        }

        public ICoreInformationProvider InformationProvider { get; }

        public abstract IEnumerable<TargetFragmentCoveragesPair> RunSearch(IEnumerable<Target> targets);
    }

    /// <summary>
    /// Matches each precursor of a target against the candidates within its mass window (a
    /// biomarker search takes modified candidates only with BiomarkerIncludePtms) by their
    /// fragment ladders, and scores each hit by the Poisson chance of its matches.
    /// </summary>
    public class BasicSearchRunner : SearchRunnerBase
    {
        private readonly SearchParameters _parameters;
        private readonly ICandidateProteoformProvider _candidateProvider;
        private readonly LambdaModel _model;
        private readonly ParallelOptions _parallelOptions;

        public BasicSearchRunner(SearchParameters parameters, ICoreInformationProvider informationProvider,
            ICandidateProteoformProvider candidateProvider, LambdaModel model, ParallelOptions parallelOptions = null)
            : base(informationProvider)
        {
            _parameters = parameters;
            _candidateProvider = candidateProvider;
            _model = model;
            _parallelOptions = parallelOptions ?? new ParallelOptions();
        }

        /// <summary>
        /// Reads the candidates once, then searches the targets in parallel; results keep the
        /// order of the targets.
        /// </summary>
        public override IEnumerable<TargetFragmentCoveragesPair> RunSearch(IEnumerable<Target> targets)
        {
            List<ICandidateProteoform> candidates = _candidateProvider.GetCandidateProteoforms()
                .Select(p => p.Forward)
                .Where(c => c.Proteoform.Sequence != null && c.FullLengthAminoAcids.All(r => r != null))
                .ToList();
            Target[] targetArray = targets.ToArray();
            var results = new TargetFragmentCoveragesPair[targetArray.Length];
            Parallel.For(0, targetArray.Length, _parallelOptions,
                i => results[i] = new TargetFragmentCoveragesPair(targetArray[i], Search(targetArray[i], candidates)));
            return results;
        }

        private ICollection<FragmentCoverage> Search(Target target, IList<ICandidateProteoform> candidates)
        {
            Tolerance window = _parameters.Biomarker ? _parameters.BiomarkerTolerance : _parameters.PrecursorWindowTolerance;
            double maxPScore = _parameters.Biomarker ? _parameters.BiomarkerMaxPScoreAllowed : _parameters.MaxPScoreAllowed;
            IList<IonType> ionTypes = GetIonTypes(target);
            MassType fragmentMassType = target.Fragments.Select(f => f.MassType).FirstOrDefault();
            var coverages = new List<FragmentCoverage>();

            foreach (INeutralMassSummary precursor in target.Precursors)
            {
                List<ICandidateProteoform> inWindow = candidates
                    .Where(c => !_parameters.Biomarker || _parameters.BiomarkerIncludePtms || !c.Proteoform.Modifications.Any())
                    .Where(c => Math.Abs(precursor.Mass - c.Proteoform.GetMass(precursor.MassType)) <= window.GetTolerance(precursor.Mass))
                    .ToList();
                foreach (ICandidateProteoform candidate in inWindow)
                {
                    double theoreticalMass = candidate.Proteoform.GetMass(precursor.MassType);
                    double massDifference = precursor.Mass - theoreticalMass;
                    List<MatchingTheoreticalFragment> ladder = GetLadder(candidate, ionTypes, fragmentMassType);
                    List<MatchingTheoreticalFragment> matching = Match(ladder, target.Fragments, massDifference);
                    if (matching.Count < _parameters.MinimumMatchingFragments)
                        continue;

                    double lambda = _model.GetLambda(target.Fragments.Count, ladder.Count, precursor.Mass);
                    double logPScore = LogPoissonTail(matching.Count, lambda);
                    double pScore = Math.Exp(logPScore);
                    if (pScore > maxPScore)
                        continue;

                    var coverage = new FragmentCoverage(precursor, matching);
                    coverage.Hits.Add(new Hit
                    {
                        Proteoform = candidate.Proteoform,
                        MassDifferenceDaltons = massDifference,
                        MassDifferencePpm = massDifference / theoreticalMass * 1e6,
                        ProbabilityScore = pScore,
                        ExpectedValueScore = pScore * inWindow.Count,
                        CScore = -logPScore / Math.Log(10),
                    });
                    coverages.Add(coverage);
                }
            }

            return coverages.OrderByDescending(c => c.Hits[0].CScore).Take(_parameters.MaxHitsPerTarget).ToList();
        }

        /// <summary>
        /// The ion types of the target's fragmentation method, or b and y ions for a method the
        /// provider knows by no ion types.
        /// </summary>
        private IList<IonType> GetIonTypes(Target target)
        {
            string methodId = target.GetSpectraByLevel(2).Select(s => s.FragmentationMethodId).FirstOrDefault();
            List<IonType> ionTypes = methodId == null ? new List<IonType>() : InformationProvider.GetIonTypesByFragmentationMethodId(methodId).ToList();
            if (ionTypes.Count == 0)
            {
                ionTypes.Add(InformationProvider.GetIonType(LegacyDefaults.UnknownFragmentationMethodIonPair, Terminus.N));
                ionTypes.Add(InformationProvider.GetIonType(LegacyDefaults.UnknownFragmentationMethodIonPair, Terminus.C));
            }
            return ionTypes;
        }

        /// <summary>
        /// Every N-terminal fragment (first i residues) and C-terminal fragment (last i residues)
        /// of the candidate, i from 1 to length - 1, named by ion symbol and i ("B12", "Y7").
        /// </summary>
        private static List<MatchingTheoreticalFragment> GetLadder(ICandidateProteoform candidate, IList<IonType> ionTypes, MassType massType)
        {
            double[] masses = candidate.FullLengthAminoAcids
                .Select(r => massType == MassType.Monoisotopic ? r.MonoisotopicMass : r.AverageMass).ToArray();
            var ladder = new List<MatchingTheoreticalFragment>();
            foreach (IonType ionType in ionTypes)
            {
                double sum = massType == MassType.Monoisotopic ? ionType.MonoisotopicShift : ionType.AverageShift;
                for (int i = 1; i < masses.Length; i++)
                {
                    sum += masses[ionType.Terminus == Terminus.N ? i - 1 : masses.Length - i];
                    ladder.Add(new MatchingTheoreticalFragment { Name = ionType.Symbol.ToString() + i, TheoreticalMass = sum, IonType = ionType });
                }
            }
            return ladder;
        }

        /// <summary>
        /// Adds the observed fragments within the fragment tolerance to each theoretical fragment
        /// (with DeltaM also those off by the precursor's mass difference) and returns the
        /// fragments that matched.
        /// </summary>
        private List<MatchingTheoreticalFragment> Match(IEnumerable<MatchingTheoreticalFragment> ladder, IList<INeutralMassSummary> observed, double massDifference)
        {
            Tolerance tolerance = _parameters.FragmentTolerance;
            bool deltaM = _parameters.DeltaM && Math.Abs(massDifference) > 0;
            var result = new List<MatchingTheoreticalFragment>();
            foreach (MatchingTheoreticalFragment fragment in ladder)
            {
                foreach (INeutralMassSummary mass in observed)
                {
                    if (Math.Abs(mass.Mass - fragment.TheoreticalMass) <= tolerance.GetTolerance(fragment.TheoreticalMass))
                        fragment.Matches.Add(new FragmentMatch(mass, fragment.TheoreticalMass, false));
                    else if (deltaM && Math.Abs(mass.Mass - fragment.TheoreticalMass - massDifference) <= tolerance.GetTolerance(fragment.TheoreticalMass))
                        fragment.Matches.Add(new FragmentMatch(mass, fragment.TheoreticalMass + massDifference, true));
                }
                if (fragment.Matches.Count > 0)
                    result.Add(fragment);
            }
            return result;
        }

        /// <summary>
        /// The natural log of the chance of at least k events of a Poisson distribution of mean
        /// lambda, summed upward from the k-th term so that tiny chances keep their precision.
        /// </summary>
        private static double LogPoissonTail(int k, double lambda)
        {
            if (k <= 0)
                return 0.0;
            if (lambda <= 0)
                return double.NegativeInfinity;
            double logTerm = -lambda + k * Math.Log(lambda) - LogFactorial(k);
            double sum = 1.0;
            double ratio = 1.0;
            for (int j = k + 1; ratio > 1e-17 * sum && j < k + 10000; j++)
            {
                ratio *= lambda / j;
                sum += ratio;
            }
            return Math.Min(0.0, logTerm + Math.Log(sum));
        }

        private static double LogFactorial(int n)
        {
            double result = 0.0;
            for (int i = 2; i <= n; i++)
                result += Math.Log(i);
            return result;
        }
    }
}
