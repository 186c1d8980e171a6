/*
 * Translates between the libPUF objects (experiments, search parameters, searches and results) and
 * the TopDown search engine's types, in both directions, and assembles SQLite-backed search
 * runners and sequence tag searches from libPUF parameters. On the way in, libPUF parameters
 * become a `SearchParameters` plus a candidate proteoform provider that opens a warehouse file. A
 * libPUF experiment becomes a `Target` whose level-1 spectrum holds intact masses and whose
 * level-2 spectrum holds fragments. On the way out, engine hits (fragment coverages or sequence
 * tag hits) are filtered, numbered and grouped into libPUF hit lists per precursor, with a PTM
 * legend built up while hits are converted. Building a candidate provider can replace the
 * information provider's `AminoAcidProvider`, so the order of those calls matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TopDown;
using TopDown.Biochemistry;
using TopDown.Database;
using TopDown.Database.MySql;
using TopDown.InstrumentData;
using TopDown.Interfaces;
using TopDown.IO;
using TopDown.Results;
using TopDown.Scoring.Lambda;
using TopDown.Search;
using TopDown.SequenceTag;
using TopDown.Tools;

namespace ProSightPC.Shared.Retriever
{
    /// <summary>
    /// Stateless extension and factory methods. The only side effect is the `AminoAcidProvider`
    /// that `GetFixedModifications` installs on the information provider passed in.
    /// </summary>
    public static class PufConvertUtility
    {
        #region Public Methods

        /// <summary>
        /// Builds a `BasicSearchRunner` over a SQLite warehouse in `databaseFolder`. Parameters are
        /// converted first, then a candidate provider is built, optionally wrapped in a
        /// modification filter, and a lambda scoring model is created from the same converted
        /// parameters.
        /// </summary>
        public static ISearchRunner GetSearchRunnerSQLite(
            IProSightExtendedCoreInformationProvider infoProvider,
            libPUF.ISearchParameters pufSearchParameters,
            string databaseFolder,
            IEnumerable<double> precursorMasses,
            int maxHits,
            ParallelOptions parallelOptions = null)
        {
            // This call must come before the provider is chosen, because the `AbsoluteMass` and
            // `Biomarker` flags it sets pick the branch below. It returns null for libPUF
            // parameter types it does not recognise.
            var searchParameters = GetSearchParameters(pufSearchParameters, infoProvider, maxHits);
            
            ICandidateProteoformProvider candidateProteoformProvider;
            // Precursor masses and the precursor window narrow the warehouse query only for
            // absolute-mass searches. Biomarker and other searches get a provider built without
            // masses.
            if (searchParameters.AbsoluteMass && !searchParameters.Biomarker)
            {
                candidateProteoformProvider = GetCandidateProteoformProviderSQLite(databaseFolder, pufSearchParameters, infoProvider, precursorMasses,
                    searchParameters.PrecursorWindowTolerance);
            }
            else
            {
                // Passing null masses makes `GetCandidateProteoformProviderSQLite` use the
                // `SQLiteCandidateProteoformProvider` constructor that takes no precursor masses
                // or tolerance.
                candidateProteoformProvider = GetCandidateProteoformProviderSQLite(databaseFolder, pufSearchParameters, infoProvider, null, null);
            }

            //Filter Candidate Proteoforms on Modifications
            if (searchParameters.ModificationList?.Count > 0)
            {
                // Wraps the provider, so candidates are filtered against the modification list
                // built from the libPUF PTM list. A null list or an empty one leaves the provider
                // unwrapped.
                candidateProteoformProvider = new CandidateProteoformFilter(candidateProteoformProvider, searchParameters.ModificationList);
            }

            // The model and runner are created after the provider call. They therefore receive
            // `infoProvider` with any fixed-modification amino acid provider already installed on
            // it by `GetFixedModifications`.
            var model = LambdaModel.CreateFromCurrentVersion(infoProvider, searchParameters);
            return new BasicSearchRunner(searchParameters, infoProvider, candidateProteoformProvider, model, parallelOptions);
        }

        /// <summary>
        /// Forwards every argument unchanged to `GetSearchRunnerSQLite`, so both entry points build
        /// the same runner.
        /// </summary>
        public static ISearchRunner GetSearchRunnerSQLiteSingleTarget(
            IProSightExtendedCoreInformationProvider infoProvider,
            libPUF.ISearchParameters pufSearchParameters,
            string databaseFolder,
            IEnumerable<double> precursorMasses,
            int maxHits,
            ParallelOptions parallelOptions = null)
        {
            return GetSearchRunnerSQLite(infoProvider, pufSearchParameters, databaseFolder, precursorMasses, maxHits, parallelOptions);
        }

        /// <summary>
        /// Creates a sequence tag search over the full warehouse: no precursor masses and no
        /// tolerance. The minimum tag score and tag size are copied from the libPUF parameters.
        /// </summary>
        public static SequenceTagSearch GetSequenceTagSearch(
            IEnumerable<Tag> tags,
            IProSightExtendedCoreInformationProvider infoProvider,
            libPUF.SequenceTagSearchParameters pufSearchParameters,
            string databaseFolder)
        {
            // The same warehouse lookup as the intact searches. It can also swap the information
            // provider's amino acid provider when fixed modifications are listed.
            ICandidateProteoformProvider candidateProteoformProvider = GetCandidateProteoformProviderSQLite(databaseFolder, pufSearchParameters, infoProvider, null, null);
            SequenceTagSearch sequenceTagSearch = new SequenceTagSearch(tags, candidateProteoformProvider)
            {
                MinimumScore = pufSearchParameters.MinimumTagScore,
                MinimumTagSize = pufSearchParameters.MinimumTagSize,
            };
            return sequenceTagSearch;
        }

        /// <summary>
        /// Resolves the fixed-modification keys in the libPUF list against the provider's known
        /// fixed modifications. As a side effect it installs a `FixedModAminoAcidProvider` on
        /// `infoProvider`. It returns null when the list is empty, and in that case the provider is
        /// left untouched.
        /// </summary>
        private static List<FixedModification> GetFixedModifications(IProSightExtendedCoreInformationProvider infoProvider,
            libPUF.ISearchParameters pufSearchParameters)
        {
            List<FixedModification> fixedModifications = null;
            if (pufSearchParameters.FixedModificationList.Count > 0)
            {
                HashSet<string> fixedModNames = new HashSet<string>();
                // Only the dictionary keys are used. Each key is converted to a string and matched
                // against `FixedModification.Id`. The set ignores duplicate keys.
                foreach (DictionaryEntry item in pufSearchParameters.FixedModificationList)
                {
                    fixedModNames.Add(System.Convert.ToString(item.Key));
                }
                // Keys with no matching Id are silently dropped, so the result can be shorter than
                // the libPUF list.
                fixedModifications = infoProvider.GetFixedModifications().Where(f => fixedModNames.Contains(f.Id)).ToList();

                var fixedModAminoAcidProvider = new FixedModAminoAcidProvider(fixedModifications, infoProvider);
                // This mutates the caller's provider. Every later consumer of
                // `infoProvider.AminoAcidProvider` sees residue masses with the fixed
                // modifications applied.
                infoProvider.AminoAcidProvider = fixedModAminoAcidProvider;
            }
            return fixedModifications;
        }

        /// <summary>
        /// Opens `&lt;location&gt;/&lt;Database.InternalName&gt;&lt;WarehouseExtension&gt;` as a
        /// `SQLiteCandidateProteoformProvider`. It returns null when the parameters are
        /// single-protein parameters or do not implement `libPUF.ISpDatabase`. When
        /// `precursorMasses` is given, the provider is limited to those masses within
        /// `precursorTolerance`.
        /// </summary>
        public static ICandidateProteoformProvider GetCandidateProteoformProviderSQLite(
            string location,
            libPUF.ISearchParameters pufSearchParameters,
            IProSightExtendedCoreInformationProvider informationProvider,
            IEnumerable<double> precursorMasses = null,
            Tolerance precursorTolerance = null)
        {
            ICandidateProteoformProvider candidateProteoformProvider = null;
            // Single-protein parameters are excluded even if they carry a database, so their
            // provider is always null.
            if (!(pufSearchParameters is libPUF.SingleProteinSearchParameters) && pufSearchParameters is libPUF.ISpDatabase)
            {
                libPUF.ISpDatabase converted = pufSearchParameters as libPUF.ISpDatabase;
                // Only the database's internal name and the warehouse extension form the file
                // name. For example, a location of `C:\db` and an internal name `human` give
                // `C:\db\human` plus the extension.
                string filepath = Path.Combine(location, converted.Database.InternalName + SQLiteManagerBase.WarehouseExtension);

                bool includeDecoys = false;

                // A missing file fails early with the full path in the message, before any
                // provider work or fixed-modification side effect happens.
                if (!File.Exists(filepath))
                    throw new ProSightException($"Can't find warehouse file: {filepath}.");

                MassType massType = MassType.Monoisotopic;

                if (pufSearchParameters is libPUF.ISpAbsoluteMass)
                {
                    // The mass type comes from the intact mass type only for absolute-mass
                    // parameters. Every other parameter type stays monoisotopic.
                    massType = Convert((pufSearchParameters as libPUF.ISpAbsoluteMass).IntactMassType);
                }

                // Defaults to true. For biomarker parameters it takes the `NeuroPeptide` flag, and
                // the provider receives the negated value.
                bool restrictToMAMMinStandards;
                if (pufSearchParameters is libPUF.BiomarkerSearchParameters)
                {
                    restrictToMAMMinStandards = (pufSearchParameters as libPUF.BiomarkerSearchParameters).NeuroPeptide;
                }
                else
                {
                    restrictToMAMMinStandards = true;
                }
                // For gene-restricted parameters, each gene ID string is parsed with
                // `Convert.ToInt32`. A non-numeric ID throws `FormatException`. Other parameter
                // types pass null gene IDs.
                var geneIds = (pufSearchParameters is libPUF.ISpGRInput)
                    ? (pufSearchParameters as libPUF.ISpGRInput).GeneIDList.IDs.Cast<string>().Select(x => System.Convert.ToInt32(x)).ToList()
                    : null;

                var fixedModifications = GetFixedModifications(informationProvider, pufSearchParameters);

                // Two constructor overloads are used: one queries the whole warehouse, and the
                // other restricts it to the supplied precursor masses within the tolerance.
                if (precursorMasses == null)
                {
                    candidateProteoformProvider = new SQLiteCandidateProteoformProvider(
                        filepath,
                        informationProvider,
                        !restrictToMAMMinStandards,
                        includeDecoys,
                        massType,
                        fixedModifications,
                        geneIds);
                }
                else
                {
                    candidateProteoformProvider = new SQLiteCandidateProteoformProvider(
                        filepath,
                        informationProvider,
                        !restrictToMAMMinStandards,
                        includeDecoys,
                        precursorMasses,
                        massType,
                        precursorTolerance,
                        fixedModifications,
                        geneIds);
                }
            }

            return candidateProteoformProvider;
        }

        /// <summary>
        /// Builds a fresh `FixedModAminoAcidProvider` from the list's keys without touching the
        /// information provider. This differs from `GetFixedModifications`, which installs its
        /// result on the provider.
        /// </summary>
        public static IAminoAcidProvider GetFixedModAminoAcidProvider(libPUF.FixedModificationList fixedModificationList,
            IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
        {
            HashSet<string> fixedModNames = new HashSet<string>();
            foreach (DictionaryEntry item in fixedModificationList)
            {
                // Keys are cast directly to string, so a non-string key throws
                // `InvalidCastException`. `GetFixedModifications` converts keys with `ToString`
                // instead.
                fixedModNames.Add((string) item.Key);
            }

            return new FixedModAminoAcidProvider(mySqlStandardInformationProvider
                .GetFixedModifications().Where(f => fixedModNames.Contains(f.Id)), mySqlStandardInformationProvider);
        }

        /// <summary>
        /// The reverse of `GetFixedModAminoAcidProvider`: each fixed modification becomes one entry
        /// keyed by its Id, with its Name as the value.
        /// </summary>
        public static libPUF.FixedModificationList GetFixedModificationList(FixedModAminoAcidProvider fixedModAminoAcidProvider,
            IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
        {
            libPUF.FixedModificationList result = new libPUF.FixedModificationList();

            foreach (var fixedModification in fixedModAminoAcidProvider.GetFixedModifications())
            {
                result.Add(fixedModification.Id, fixedModification.Name);
            }
            return result;
        }

        /// <summary>
        /// Converts a libPUF experiment into a `Target`. Intacts go into a new level-1 spectrum and
        /// fragments into a level-2 spectrum tagged with the fragmentation method name. A
        /// `precursorId` of 0 keeps every intact. Any other value keeps only intacts with that ID.
        /// </summary>
        public static Target Convert(this libPUF.Experiment experiment, libPUF.ISearchParameters searchParameters, int precursorId = 0)
        {
            // Each call creates new spectrum objects, so targets built from the same experiment do
            // not share spectra.
            var precursorType = new Spectrum(1);
            var fragmentType = new Spectrum(2)
            {
                FragmentationMethodId = Enum.GetName(typeof(libPUF.FragmentationMethod), experiment.InstrumentData.FragmentationMethod)
            };

            var target = new Target()
            {
                Comment = experiment.Comment
            };

            //// Convert precursor masses
            var precursorMassType = (searchParameters is libPUF.ISpAbsoluteMass)
                ? Convert((searchParameters as libPUF.ISpAbsoluteMass).IntactMassType)
                : MassType.Monoisotopic;

            //// Convert fragment masses
            var fragmentMassType = (searchParameters is libPUF.ISpFragment)
                ? Convert((searchParameters as libPUF.ISpFragment).FragmentMassType)
                : MassType.Monoisotopic;

            //// Add Intacts and Fragments
            foreach (libPUF.MassNode precursor in experiment.Intacts)
            {
                // Example: intacts with IDs 1, 2 and 3 and a `precursorId` of 2 give a target with
                // a single precursor. If no intact has that ID, the target has none.
                if (precursorId == 0 || precursorId == precursor.ID)
                {
                    target.CreateAndAddMapping(precursorType, Convert(precursor, precursorMassType));
                }
            }

            // Fragments are not filtered by `precursorId`. Every fragment is mapped whatever
            // precursor was selected.
            foreach (libPUF.MassNode fragment in experiment.Fragments)
            {
                target.CreateAndAddMapping(fragmentType, Convert(fragment, fragmentMassType));
            }

            return target;
        }

        /// <summary>
        /// Dispatches on the concrete libPUF parameter type to the matching `Convert` overload. Any
        /// other type yields null, which callers must handle.
        /// </summary>
        public static SearchParameters GetSearchParameters(this libPUF.ISearchParameters pufSearchParameters,
            IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider, int maxHits)
        {
            SearchParameters result = null;

            if (pufSearchParameters is libPUF.AbsoluteMassSearchParameters)
            {
                result = Convert(pufSearchParameters as libPUF.AbsoluteMassSearchParameters, mySqlStandardInformationProvider, maxHits);
            }
            else if (pufSearchParameters is libPUF.BiomarkerSearchParameters)
            {
                result = Convert(pufSearchParameters as libPUF.BiomarkerSearchParameters, mySqlStandardInformationProvider, maxHits);
            }
            else if (pufSearchParameters is libPUF.SingleProteinSearchParameters)
            {
                result = Convert(pufSearchParameters as libPUF.SingleProteinSearchParameters);
            }
            else if (pufSearchParameters is libPUF.GRAMSearchParameters)
            {
                result = Convert(pufSearchParameters as libPUF.GRAMSearchParameters, mySqlStandardInformationProvider, maxHits);
            }
            else if (pufSearchParameters is libPUF.GRBMSearchParameters)
            {
                result = Convert(pufSearchParameters as libPUF.GRBMSearchParameters, mySqlStandardInformationProvider, maxHits);
            }

            return result;
        }

        /// <summary>
        /// Every conversion starts from the engine defaults with decoy searching turned off. The
        /// `MaxHitsPerTarget` default read by `GetMaxHits` also comes from here.
        /// </summary>
        private static SearchParameters GetBaseSearchParameters()
        {
            var result = SearchParameters.GetDefaultSearchParameters();
            result.RunDecoySearch = false;
            return result;
        }

        /// <summary>
        /// Absolute-mass parameters use the intact tolerance as the precursor window. Hit criteria
        /// come from the libPUF `HitCriteria`, and the PTM list is resolved to modification
        /// identifiers.
        /// </summary>
        private static SearchParameters Convert(this libPUF.AbsoluteMassSearchParameters sp, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider, int maxHits)
        {
            SearchParameters result = GetBaseSearchParameters();
            result.AbsoluteMass = true;
            result.Biomarker = false;
            result.PrecursorWindowTolerance = sp.IntactTolerance.Convert();
            result.FragmentTolerance = sp.FragmentTolerance.Convert();
            result.DeltaM = sp.DeltaM;
            result.MinimumMatchingFragments = sp.HitCriteria.MinMatches;
            // `result.MaxHitsPerTarget` still holds the default at this point, and `GetMaxHits`
            // uses it as the fallback value.
            result.MaxHitsPerTarget = GetMaxHits(sp.HitCriteria, result, maxHits);
            result.ModificationList = sp.PTMList.Convert(mySqlStandardInformationProvider);
            result.MaxPScoreAllowed = 1.0;
            return result;
        }

        /// <summary>
        /// Biomarker parameters set `BiomarkerTolerance` rather than the precursor window. The
        /// `NeuroPeptide` flag controls whether PTMs are included in biomarker matching.
        /// </summary>
        private static SearchParameters Convert(this libPUF.BiomarkerSearchParameters sp, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider, int maxHits)
        {
            SearchParameters result = GetBaseSearchParameters();
            result.AbsoluteMass = false;
            result.Biomarker = true;
            result.BiomarkerTolerance = sp.IntactTolerance.Convert();
            result.FragmentTolerance = sp.FragmentTolerance.Convert();
            result.DeltaM = sp.DeltaM;
            result.MinimumMatchingFragments = sp.HitCriteria.MinMatches;
            // Same cap rule as the other converters: a positive libPUF `MaxHits` is capped by the
            // caller's `maxHits`, and otherwise the default applies.
            result.MaxHitsPerTarget = GetMaxHits(sp.HitCriteria, result, maxHits);
            result.ModificationList = sp.PTMList.Convert(mySqlStandardInformationProvider);
            // The same `NeuroPeptide` flag also decides, via `restrictToMAMMinStandards`, which
            // candidates the warehouse provider loads.
            result.BiomarkerIncludePtms = sp.NeuroPeptide;
            result.BiomarkerMaxPScoreAllowed = 1.0;
            return result;
        }

        /// <summary>
        /// Single-protein parameters always search as absolute mass with no PTM list.
        /// `MinimumMatchingFragments` is 0 and only 1 hit is kept per target.
        /// </summary>
        private static SearchParameters Convert(this libPUF.SingleProteinSearchParameters sp)
        {
            SearchParameters result = GetBaseSearchParameters();
            result.AbsoluteMass = true;
            result.Biomarker = false;
            // A window of `double.MaxValue` ppm means the precursor mass cannot exclude any
            // candidate.
            result.PrecursorWindowTolerance = Tolerance.Create(double.MaxValue, MassUnit.PartsPerMillion);
            result.FragmentTolerance = sp.FragmentTolerance.Convert();
            result.DeltaM = sp.DeltaM;
            result.MinimumMatchingFragments = 0;
            // Fixed at 1 and not taken from hit criteria, because this converter never calls
            // `GetMaxHits`.
            result.MaxHitsPerTarget = 1;
            result.MaxPScoreAllowed = 1.0;
            return result;
        }

        /// <summary>
        /// Gene-restricted absolute-mass parameters are converted like absolute mass, but with an
        /// unbounded precursor window. The gene list is not copied here; it restricts the warehouse
        /// provider instead.
        /// </summary>
        private static SearchParameters Convert(this libPUF.GRAMSearchParameters sp, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider, int maxHits)
        {
            SearchParameters result = GetBaseSearchParameters();
            result.AbsoluteMass = true;
            result.Biomarker = false;
            result.PrecursorWindowTolerance = Tolerance.Create(double.MaxValue, MassUnit.PartsPerMillion);
            result.FragmentTolerance = sp.FragmentTolerance.Convert();
            result.DeltaM = sp.DeltaM;
            result.MinimumMatchingFragments = sp.HitCriteria.MinMatches;
            result.MaxHitsPerTarget = GetMaxHits(sp.HitCriteria, result, maxHits);
            result.ModificationList = sp.PTMList.Convert(mySqlStandardInformationProvider);
            result.MaxPScoreAllowed = 1.0;
            return result;
        }

        /// <summary>
        /// Gene-restricted biomarker parameters set both the biomarker tolerance from the libPUF
        /// intact tolerance and an unbounded precursor window.
        /// </summary>
        private static SearchParameters Convert(this libPUF.GRBMSearchParameters sp, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider, int maxHits)
        {
            SearchParameters result = GetBaseSearchParameters();
            result.AbsoluteMass = false;
            result.Biomarker = true;
            result.BiomarkerTolerance = sp.IntactTolerance.Convert();
            // Sets the precursor window to the same unbounded value as the GRAM and single-protein
            // conversions.
            result.PrecursorWindowTolerance = Tolerance.Create(double.MaxValue, MassUnit.PartsPerMillion);
            result.FragmentTolerance = sp.FragmentTolerance.Convert();
            result.DeltaM = sp.DeltaM;
            result.MinimumMatchingFragments = sp.HitCriteria.MinMatches;
            result.MaxHitsPerTarget = GetMaxHits(sp.HitCriteria, result, maxHits);
            result.ModificationList = sp.PTMList.Convert(mySqlStandardInformationProvider);
            result.MaxPScoreAllowed = 1.0;
            return result;
        }

        /// <summary>
        /// Returns the engine default when the libPUF `MaxHits` is zero or negative. Otherwise it
        /// returns the smaller of the libPUF value and the caller's cap.
        /// </summary>
        private static int GetMaxHits(libPUF.HitCriteria hitCriteria, SearchParameters searchParameters, int maxHits)
        {
            // Example: with `MaxHits` 50 and `maxHits` 25 the result is 25. With `MaxHits` 0 the
            // default from `GetBaseSearchParameters` is returned, and the caller's cap is not
            // applied.
            if (hitCriteria.MaxHits <= 0)
                return searchParameters.MaxHitsPerTarget;
            else
                return Math.Min(hitCriteria.MaxHits, maxHits);
        }

        /// <summary>
        /// Turns a libPUF PTM list into engine modification identifiers by looking up each entry's
        /// value, a description, on the provider. A null list gives null, which
        /// `GetSearchRunnerSQLite` treats as "no modification filter".
        /// </summary>
        private static ICollection<IModificationIdentifier> Convert(this libPUF.PTMList ptmList, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
        {
            if (ptmList == null)
                return null;
            List<IModificationIdentifier> result = new List<IModificationIdentifier>();

            // One description can expand to several identifiers. Duplicates across entries are not
            // removed.
            foreach (DictionaryEntry item in ptmList)
            {
                var description = (string) (item.Value);
                result.AddRange(mySqlStandardInformationProvider.GetModificationsFromDescription(description));
            }

            return result;
        }

        /// <summary>
        /// The reverse of the PTM conversion. Each modification is mapped to an internal name and
        /// description, and entries are keyed by internal name. A null collection gives an empty
        /// list, not null.
        /// </summary>
        private static libPUF.PTMList GetPTMList(ICollection<IModificationIdentifier> modifications, IProSightExtendedCoreInformationProvider mySqlStandardInformationProvider)
        {
            var result = new libPUF.PTMList();

            if (modifications != null)
            {
                var alreadyAdded = new HashSet<string>();

                foreach (var modification in modifications)
                {
                    var info = mySqlStandardInformationProvider.GetInternalNameDescriptionFromModification(modification);
                    // Several modifications can share one internal name. Only the first is
                    // written, so the libPUF list has at most one entry per name.
                    if (!alreadyAdded.Contains(info.Item1))
                    {
                        result.Add(info.Item1, info.Item2);
                        alreadyAdded.Add(info.Item1);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a neutral mass carrying either the monoisotopic or the average mass and m/z,
        /// chosen by `massType`. It holds exactly one charge state observation on a fresh
        /// `SpectrumSummary`.
        /// </summary>
        private static INeutralMassSummary Convert(this libPUF.MassNode massNode, MassType massType)
        {
            var result = new NeutralMass
            {
                Id = massNode.ID,
                Mass = massType == MassType.Monoisotopic ? massNode.MonoisotopicMass : massNode.AverageMass,
                MassType = massType,
                Intensity = massNode.Intensity,
            };
            // The m/z goes on the observation rather than on the mass. The reverse conversion
            // reads it back from the observations.
            var chargeState = result.CreateAndAddChargeStateObservation(new SpectrumSummary());
            chargeState.Mz = massType == MassType.Monoisotopic ? massNode.MonoisotopicMZ : massNode.AverageMZ;
            return result;
        }

        /// <summary>
        /// Builds a libPUF mass node from a neutral mass. The slots that do not match the neutral
        /// mass's type are filled with 0.0. The m/z is taken from the charge state observation
        /// picked by `FirstWithMax` on intensity.
        /// </summary>
        private static libPUF.MassNode Convert(this NeutralMass neutralMass)
        {
            // Argument order is m/z monoisotopic, m/z average, mass monoisotopic, mass average,
            // intensity. The monoisotopic branch fills the first and third slots and the average
            // branch fills the second and fourth.
            if (neutralMass.MassType == MassType.Monoisotopic)
                return new libPUF.MassNode(
                    neutralMass.ChargeStateObservations.FirstWithMax(c => c.Intensity).Mz,
                    0.0,
                    neutralMass.Mass,
                    0.0,
                    neutralMass.Intensity);
            else
                return new libPUF.MassNode(
                    0.0,
                    neutralMass.ChargeStateObservations.FirstWithMax(c => c.Intensity).Mz,
                    0.0,
                    neutralMass.Mass,
                    neutralMass.Intensity);
        }

        /// <summary>
        /// An enum cast by underlying numeric value. It relies on both `MassType` enums numbering
        /// monoisotopic and average the same way.
        /// </summary>
        private static MassType Convert(this libPUF.MassType massType)
        {
            return (MassType) massType;
        }

        /// <summary>
        /// Daltons map to Daltons. Every other libPUF unit is treated as parts per million.
        /// </summary>
        private static Tolerance Convert(this libPUF.Tolerance tolerance)
        {
            return Tolerance.Create(tolerance.Value, tolerance.Unit == libPUF.MassUnit.Daltons
                ? MassUnit.Daltons
                : MassUnit.PartsPerMillion);
        }

        /// <summary>
        /// Daltons map to Daltons and any other engine unit becomes parts per million. The
        /// tolerance value is copied unchanged.
        /// </summary>
        private static libPUF.Tolerance Convert(this Tolerance tolerance)
        {
            return new libPUF.Tolerance(tolerance.Value,
                    tolerance.Unit == MassUnit.Daltons
                        ? libPUF.MassUnit.Daltons
                        : libPUF.MassUnit.PartsPerMillion);
        }

        /// <summary>
        /// Converts a `Target` back into a libPUF experiment. The fragmentation method is read from
        /// the target's single level-2 spectrum, and an ion pair string is chosen from it. All
        /// precursors are added as intacts and all fragments as fragments.
        /// </summary>
        public static libPUF.Experiment Convert(this Target target, string source = null)
        {
            // The target Id is cast to `uint`. A negative Id wraps to a large unsigned value.
            var experiment = new libPUF.Experiment((uint) target.Id, "")
            {
                Comment = (target.Comment ?? ""),
                Source = source
            };

            var instrument = new libPUF.InstrumentData();
            libPUF.FragmentationMethod fragmentationMethod;
            // `Single` throws unless there is exactly one level-2 spectrum. If the stored name
            // does not parse, `TryParse` leaves the enum at its default value and no error is
            // raised.
            Enum.TryParse<libPUF.FragmentationMethod>(target.GetSpectraByLevel(2).Single().FragmentationMethodId, out fragmentationMethod);
            instrument.FragmentationMethod = fragmentationMethod;
            // Ion pairs by method: CZ and ECD give `CZ`, ETD2 gives `BCYZ`, CID2 gives `ABCXYZ`,
            // and every other method, including an unparsed one, gives `BY`.
            if (fragmentationMethod == libPUF.FragmentationMethod.CZ || fragmentationMethod == libPUF.FragmentationMethod.ECD)
            {
                instrument.IonPair = new libPUF.IonPair("CZ");
            }
            else if (fragmentationMethod == libPUF.FragmentationMethod.ETD2)
            {
                instrument.IonPair = new libPUF.IonPair("BCYZ");
            }
            else if (fragmentationMethod == libPUF.FragmentationMethod.CID2)
            {
                instrument.IonPair = new libPUF.IonPair("ABCXYZ");
            }
            else
            {
                instrument.IonPair = new libPUF.IonPair("BY");
            }

            // The foreach casts each precursor and fragment to `NeutralMass`. Any other summary
            // type throws `InvalidCastException`.
            foreach (NeutralMass precursor in target.Precursors)
            {
                instrument.addIntact(precursor.Convert());
            }

            foreach (NeutralMass fragment in target.Fragments)
            {
                instrument.addFragment(fragment.Convert());
            }

            experiment.InstrumentData = instrument;

            return experiment;
        }

        /// <summary>
        /// Builds absolute-mass or biomarker libPUF parameters from engine parameters, checking
        /// `AbsoluteMass` first. It returns null when neither flag is set.
        /// </summary>
        private static libPUF.ISearchParameters Convert(this SearchParameters searchParameters,
            SearchTarget searchTarget, IAminoAcidProvider aminoAcidProvider, IProSightExtendedCoreInformationProvider mySqlInformationProvider)
        {
            libPUF.FixedModificationList fixedModificationList;
            // Fixed modifications are recoverable only when the amino acid provider is a
            // `FixedModAminoAcidProvider`. Any other provider gives an empty fixed-modification
            // list.
            if (aminoAcidProvider is FixedModAminoAcidProvider)
            {
                fixedModificationList = GetFixedModificationList((FixedModAminoAcidProvider) aminoAcidProvider, mySqlInformationProvider);
            }
            else
            {
                fixedModificationList = new libPUF.FixedModificationList();
            }

            // Only the internal name and description of each modification survive the round trip.
            // `Convert(PTMList)` later resolves them again by description.
            libPUF.PTMList ptmList = GetPTMList(searchParameters.ModificationList, mySqlInformationProvider);

            // If both flags are set, absolute mass wins and the biomarker tolerance is not
            // written.
            if (searchParameters.AbsoluteMass)
            {
                return new libPUF.AbsoluteMassSearchParameters
                {
                    IntactTolerance = searchParameters.PrecursorWindowTolerance.Convert(),
                    FragmentTolerance = searchParameters.FragmentTolerance.Convert(),
                    DeltaM = searchParameters.DeltaM,
                    HitCriteria = new libPUF.HitCriteria(searchParameters.MinimumMatchingFragments, searchParameters.MaxHitsPerTarget),
                    Database = new libPUF.Warehouse(searchTarget.Name, searchTarget.CustomText),
                    FixedModificationList = fixedModificationList,
                    PTMList = ptmList,
                };
            }
            else if(searchParameters.Biomarker)
            {
                return new libPUF.BiomarkerSearchParameters
                {
                    IntactTolerance = searchParameters.BiomarkerTolerance.Convert(),
                    FragmentTolerance = searchParameters.FragmentTolerance.Convert(),
                    DeltaM = searchParameters.DeltaM,
                    HitCriteria = new libPUF.HitCriteria(searchParameters.MinimumMatchingFragments, searchParameters.MaxHitsPerTarget),
                    Database = new libPUF.Warehouse(searchTarget.Name, searchTarget.CustomText),
                    FixedModificationList = fixedModificationList,
                    PTMList = ptmList,
                };
            }

            // Callers must check for null. `GetSearch` throws before reaching this case by testing
            // the same flags itself.
            return null;
        }

        /// <summary>
        /// The gene-restricted counterpart: GRAM or GRBM parameters, with the gene IDs stored as
        /// strings. `geneIds` must not be null, because `Select` is called on it.
        /// </summary>
        private static libPUF.ISearchParameters Convert(this SearchParameters searchParameters,
            SearchTarget searchTarget, IEnumerable<int> geneIds, IAminoAcidProvider aminoAcidProvider, IProSightExtendedCoreInformationProvider mySqlInformationProvider)
        {
            libPUF.FixedModificationList fixedModificationList;
            if (aminoAcidProvider is FixedModAminoAcidProvider)
            {
                fixedModificationList = GetFixedModificationList((FixedModAminoAcidProvider)aminoAcidProvider, mySqlInformationProvider);
            }
            else
            {
                fixedModificationList = new libPUF.FixedModificationList();
            }

            var ptmList = GetPTMList(searchParameters.ModificationList, mySqlInformationProvider);

            if (searchParameters.AbsoluteMass)
            {
                // GRAM parameters get no `IntactTolerance`. This mirrors the unbounded precursor
                // window that `Convert(GRAMSearchParameters)` sets when reading them back.
                var parameters = new libPUF.GRAMSearchParameters
                {
                    FragmentTolerance = searchParameters.FragmentTolerance.Convert(),
                    DeltaM = searchParameters.DeltaM,
                    HitCriteria = new libPUF.HitCriteria(searchParameters.MinimumMatchingFragments,
                        searchParameters.MaxHitsPerTarget),
                    GeneIDList = new libPUF.GeneIDList()
                };
                // IDs are written as decimal strings. `GetCandidateProteoformProviderSQLite`
                // parses them back with `Convert.ToInt32`.
                parameters.GeneIDList.IDs.AddRange(geneIds.Select(i => i.ToString()).ToArray());
                parameters.Database = new libPUF.Warehouse(searchTarget.Name, searchTarget.CustomText);
                parameters.FixedModificationList = fixedModificationList;
                parameters.PTMList = ptmList;
                return parameters;
            }
            else if (searchParameters.Biomarker)
            {
                var parameters = new libPUF.GRBMSearchParameters
                {
                    IntactTolerance = searchParameters.BiomarkerTolerance.Convert(),
                    FragmentTolerance = searchParameters.FragmentTolerance.Convert(),
                    DeltaM = searchParameters.DeltaM,
                    HitCriteria = new libPUF.HitCriteria(searchParameters.MinimumMatchingFragments,
                        searchParameters.MaxHitsPerTarget),
                    GeneIDList = new libPUF.GeneIDList()
                };
                parameters.GeneIDList.IDs.AddRange(geneIds.Select(i => i.ToString()).ToArray());
                parameters.Database = new libPUF.Warehouse(searchTarget.Name, searchTarget.CustomText);
                parameters.FixedModificationList = fixedModificationList;
                parameters.PTMList = ptmList;
                return parameters;
            }

            return null;
        }

        /// <summary>
        /// Wraps engine parameters and fragment coverages into a libPUF search. A null `geneIds`
        /// produces an absolute-mass or biomarker search, and a non-null value produces GRAM or
        /// GRBM. The results come from the coverage conversion.
        /// </summary>
        public static libPUF.Search GetSearch(this SearchParameters searchParameters, SearchTarget searchTarget,
            IAminoAcidProvider aminoAcidProvider, ICollection<FragmentCoverage> fragmentCoverages, 
            Target target, IProSightExtendedCoreInformationProvider mySqlInformationProvider, IEnumerable<int> geneIds = null)
        {
            libPUF.Search result;
            libPUF.ISearchParameters searchParams;

            // A non-null but empty gene ID collection still selects the gene-restricted types,
            // with an empty ID list.
            if (geneIds == null)
            {
                searchParams = Convert(searchParameters, searchTarget, aminoAcidProvider, mySqlInformationProvider);
                if (searchParameters.AbsoluteMass)
                {
                    result = new libPUF.AbsoluteMassSearch {Comment = "", SearchParameters = searchParams as libPUF.AbsoluteMassSearchParameters};
                }
                else if (searchParameters.Biomarker)
                {
                    result = new libPUF.BiomarkerSearch {Comment = "", SearchParameters = searchParams as libPUF.BiomarkerSearchParameters};
                }
                else
                {
                    // Reached when neither the `AbsoluteMass` nor the `Biomarker` flag is set, the
                    // same case in which the parameter converters return null.
                    throw new Exception("Unknown search type.");
                }
            }
            else
            {
                searchParams = Convert(searchParameters, searchTarget, geneIds, aminoAcidProvider, mySqlInformationProvider);
                if (searchParameters.AbsoluteMass)
                {
                    result = new libPUF.GRAMSearch {Comment = "", SearchParameters = searchParams as libPUF.GRAMSearchParameters};
                }
                else if (searchParameters.Biomarker)
                {
                    result = new libPUF.GRBMSearch {Comment = "", SearchParameters = searchParams as libPUF.GRBMSearchParameters};
                }
                else
                {
                    throw new Exception("Unknown search type.");
                }
            }
            // The information provider is cast to `IPtmGroupProvider`. A provider that does not
            // implement it throws `InvalidCastException` here.
            result.Results = fragmentCoverages.Convert(searchParams, target, (IPtmGroupProvider) mySqlInformationProvider);
            return result;
        }

        /// <summary>
        /// The same result packaging as the overload above, but for parameters already in libPUF
        /// form. Its four-way type check matches the types `GetSearchParameters` accepts, except
        /// single-protein parameters, which throw here.
        /// </summary>
        public static libPUF.Search GetSearch(this libPUF.ISearchParameters libPufSearchParameters, ICollection<FragmentCoverage> fragmentCoverages,
            Target target, IProSightExtendedCoreInformationProvider mySqlInformationProvider)
        {
            libPUF.Search result;

            if (libPufSearchParameters is libPUF.AbsoluteMassSearchParameters)
            {
                result = new libPUF.AbsoluteMassSearch { Comment = "", SearchParameters = libPufSearchParameters as libPUF.AbsoluteMassSearchParameters };
            }
            else if (libPufSearchParameters is libPUF.BiomarkerSearchParameters)
            {
                result = new libPUF.BiomarkerSearch { Comment = "", SearchParameters = libPufSearchParameters as libPUF.BiomarkerSearchParameters };
            }
            else if (libPufSearchParameters is libPUF.GRAMSearchParameters)
            {
                result = new libPUF.GRAMSearch { Comment = "", SearchParameters = libPufSearchParameters as libPUF.GRAMSearchParameters };
            }
            else if (libPufSearchParameters is libPUF.GRBMSearchParameters)
            {
                result = new libPUF.GRBMSearch { Comment = "", SearchParameters = libPufSearchParameters as libPUF.GRBMSearchParameters };
            }
            else
            {
                throw new Exception("Unknown search type.");
            }

            result.Results = fragmentCoverages.Convert(libPufSearchParameters, target, (IPtmGroupProvider) mySqlInformationProvider);
            return result;
        }

        /// <summary>
        /// Packages a sequence tag run as a libPUF search. It holds the parameters, the tags used
        /// (with their fragments listed as positions in the target), and hit lists built from the
        /// tag hits.
        /// </summary>
        public static libPUF.Search GetSearch(Tolerance compilerTolerance, int maxTags, int minTagSize, MassType fragmentMassType,
                                              double minimumTagScore, SearchTarget searchTarget, IAminoAcidProvider aminoAcidProvider,
                                              ICollection<SequenceTagHit> sequenceTagHits, ICollection<Tag> tags, Target target, IProSightExtendedCoreInformationProvider mySqlInformationProvider)
                                               
        {
            //// Extract Search Parameters
            libPUF.FixedModificationList fixedModificationList;
            // Same rule as the intact conversions: fixed modifications are listed only for a
            // `FixedModAminoAcidProvider`.
            if (aminoAcidProvider is FixedModAminoAcidProvider)
            {
                fixedModificationList = GetFixedModificationList((FixedModAminoAcidProvider) aminoAcidProvider, mySqlInformationProvider);
            }
            else
            {
                fixedModificationList = new libPUF.FixedModificationList();
            }

            // Only `compilerTolerance.Value` is stored. Its unit is dropped, so the value has to
            // be read in the libPUF parameters' own unit.
            var sequenceTagSearchParameters = new libPUF.SequenceTagSearchParameters()
            {
                CompilerTolerance = compilerTolerance.Value,
                Database = new libPUF.Warehouse(searchTarget.Name, searchTarget.CustomText),
                FragmentMassType = fragmentMassType == MassType.Monoisotopic ? libPUF.MassType.Monoisotopic : libPUF.MassType.Average,
                MinimumTagScore = minimumTagScore,
                MinimumTagSize = minTagSize,
                FixedModificationList = fixedModificationList,
            };

            // An empty comment is written on every search this class builds.
            var result = new libPUF.SequenceTagSearch {Comment = "", SearchParameters = sequenceTagSearchParameters};

            result.TagList = new libPUF.TagList();

            // One libPUF tag is added per engine tag, in input order.
            foreach (var t in tags)
            {
                // Each used fragment is written as its 1-based position in `target.Fragments`,
                // separated by spaces. For example, fragments at indexes 0 and 3 give `1 4`. A
                // fragment not found in the target gives `0`, because `IndexOf` returns -1.
                result.TagList.Add(new libPUF.Tag()
                {
                    FragmentsUsed = String.Join(" ", t.FragmentsUsed.Select(n => (target.Fragments.IndexOf(n) + 1))),
                    TagName = t.SequenceString
                });
            }

            // Every tag hit is copied into every precursor's hit list, since tag hits are not tied
            // to a precursor.
            result.Results = sequenceTagHits.Convert(target);

            return result;
        }


        /// <summary>
        /// Builds libPUF results with one hit list per target precursor. Each coverage with a
        /// matching precursor becomes a standard hit in that precursor's list, after optional score
        /// filtering from `ISpFilter` hit criteria. The PTM groups collected along the way form the
        /// legend.
        /// </summary>
        public static libPUF.Results Convert(this ICollection<FragmentCoverage> coverages, libPUF.ISearchParameters searchParameters,
            Target target, IPtmGroupProvider mySqlInformationProvider)
        {
            string scoreType = "";
            double score = 0;
            string goodValue = "";
            // Without `ISpFilter` hit criteria, `goodValue` stays empty and every coverage is kept
            // unfiltered.
            if (searchParameters is libPUF.ISpFilter)
            {
                var converted = searchParameters as libPUF.ISpFilter;
                scoreType = converted.HitCriteria.Score.Type;
                score = System.Convert.ToDouble(converted.HitCriteria.Score.Score);
                goodValue = converted.HitCriteria.Score.Good;
            }

            libPUF.Results result = new libPUF.Results();
            // Hit IDs start at 1 and increase across all hit lists, so IDs are unique in the whole
            // result, not per precursor.
            int hitId = 1;
            var ptmGroups = new HashSet<PtmGroup>();

            //// Create PTM group for cysteine
            ptmGroups.Add(new PtmGroup("Cysteine", "fc1"));

            //// Create HitLists for each precursor
            Dictionary<int, libPUF.HitList> precursorIdHitListMap = new Dictionary<int, libPUF.HitList>();
            // Two precursors with the same Id make `Dictionary.Add` throw `ArgumentException`.
            foreach (var precursor in target.Precursors)
            {
                var hitList = new libPUF.HitList(precursor.Id);
                result.HitLists.Add(hitList);
                precursorIdHitListMap.Add(precursor.Id, hitList);
            }

            //// Parse Coverages
            foreach (var coverage in coverages)
            {
                // Coverages with no matching precursor are skipped without being counted, so they
                // use up no hit ID.
                if (coverage.MatchingPrecursor != null)
                {
                    // Filtering removes hits from the coverage object itself. A coverage left with
                    // no hits is dropped. Without filtering, every coverage with a precursor is
                    // converted.
                    if (!string.IsNullOrEmpty(goodValue))
                    {
                        ResetCoverageHits(coverage, scoreType, goodValue, score);
                        if (coverage.Hits.Any())
                        {
                            int precursorId = coverage.MatchingPrecursor.Id;
                            // A coverage whose precursor is not among the target's precursors is
                            // treated as inconsistent input and fails the whole conversion.
                            if (!precursorIdHitListMap.ContainsKey(precursorId))
                            {
                                throw new InvalidDataException("Contains a hit with a precursor ID that is not from the target.");
                            }
                            precursorIdHitListMap[precursorId].Add(coverage.Convert(searchParameters, hitId++, mySqlInformationProvider, ptmGroups));
                        }

                    }
                    else
                    {  
                        int precursorId = coverage.MatchingPrecursor.Id;
                        if (!precursorIdHitListMap.ContainsKey(precursorId))
                        {
                            throw new InvalidDataException("Contains a hit with a precursor ID that is not from the target.");
                        }
                        precursorIdHitListMap[precursorId].Add(coverage.Convert(searchParameters, hitId++, mySqlInformationProvider, ptmGroups));
                    }
                }

            }

            //// Create Legend
            var legend = new StringBuilder();
            // Each group is written as `Name|Color:`, and the string ends with a colon. Groups
            // appear in `HashSet` enumeration order, and duplicates are removed according to
            // `PtmGroup` equality.
            foreach (PtmGroup ptmGroup in ptmGroups)
            {
                legend.Append(string.Format("{0}|{1}:", ptmGroup.Name, ptmGroup.Color));
            }
            result.Legend = legend.ToString();
            result.Warning = "";

            return result;
        }

        /// <summary>
        /// Builds sequence tag results. There is one hit list per precursor, all holding the same
        /// tag hits, and the legend is fixed.
        /// </summary>
        public static libPUF.Results Convert(this ICollection<SequenceTagHit> sequenceTagHits, Target target)
        {
            libPUF.Results result = new libPUF.Results();
            // A fixed legend string in the same `Name|Color:` pattern that `Convert(coverages)`
            // builds dynamically.
            result.Legend = "Sequence Tag|f00:Cysteine|fc1:";

            //// Create HitLists for each precursor
            foreach (var precursor in target.Precursors)
            {
                var hitList = new libPUF.HitList(precursor.Id);
                result.HitLists.Add(hitList);
            }

            //// Parse Coverages
            int hitId = 0;
            // Tag hit IDs start at 0, unlike standard hits, which start at 1.
            foreach (var sequenceTagHit in sequenceTagHits)
            {
                libPUF.SequenceTagHit puf = sequenceTagHit.Convert(hitId++);
                // The same converted object is added to every hit list, so each hit list refers to
                // one shared instance.
                foreach (libPUF.HitList hitList in result.HitLists)
                {
                    hitList.Add(puf);
                }
            }

            return result;
        }

        /// <summary>
        /// Converts a coverage's first hit into a libPUF standard hit. Scores, matching fragments,
        /// the modified sequence and its format and display strings are added. Each PTM group the
        /// hit uses is added to the shared `legend` set, which the caller turns into the results
        /// legend.
        /// </summary>
        public static libPUF.StandardHit Convert(this FragmentCoverage coverage, libPUF.ISearchParameters searchParameters, int id,
            IPtmGroupProvider mySqlInformationProvider, HashSet<PtmGroup> legend)
        {
            // Only the first hit is converted. The coverage must have at least one hit, because
            // `primaryHit` is dereferenced straight away.
            var primaryHit = coverage.Hits.FirstOrDefault();
            var proteoform = primaryHit.Proteoform;
			var isoform = proteoform.GetIsoforms().FirstOrDefault();

			var absoluteSearchParameters = searchParameters as libPUF.ISpAbsoluteMass;
			// The theoretical mass uses the intact mass type for absolute-mass parameters and
			// monoisotopic for everything else.
			MassType massType = absoluteSearchParameters == null ? MassType.Monoisotopic : absoluteSearchParameters.IntactMassType.Convert();

            libPUF.StandardHit result = new libPUF.StandardHit(id, isoform.Description) 
            {    
                MatchingGeneID = isoform.Id,
                ProteinForm = proteoform.Id,
				BasicSeq = (isoform != null && isoform.IsAlternateIsoform ? "predicted" : "basic"),
                SignalP = (isoform.ContainsNTerminus && (isoform.ContainsCTerminus == false)),
                Propep = false,
                MatchingSequence = new libPUF.Sequence() {Resid = proteoform.Sequence},
                SequenceLength = proteoform.Sequence.Length,
                TheoreticalMass = proteoform.GetMass(massType),
				MassDifferenceDA = primaryHit.MassDifferenceDaltons,
                MassDifferencePPM = primaryHit.MassDifferencePpm,
				Score = new libPUF.Score(),
			};

            result.Score["p_score"] = primaryHit.ProbabilityScore;
            // The expected value falls back to the p-score when it is zero or negative. For
            // example, `ExpectedValueScore` 0 with `ProbabilityScore` 1e-5 stores 1e-5.
            result.Score["expected"] = (primaryHit.ExpectedValueScore > 0.0 ? primaryHit.ExpectedValueScore : primaryHit.ProbabilityScore);
            result.Score["c_score"] = primaryHit.CScore;
            result.Score["mcluckey_score"] = 0.0;
            result.MatchingFragmentList = CreateMatchingFragmentsList(coverage);
			
            var modificationIdColorMap = new Dictionary<int, string>();
			// The color map is keyed by modification Id. Repeated modifications overwrite the same
			// entry with their group color.
			var precomputedModifications = primaryHit.Proteoform.Modifications.ToList();
			if (precomputedModifications.Count > 0)
            {
				foreach (var indexedModification in precomputedModifications)
				{
					// Only RESID modifications can be rendered. Any other set aborts the
					// conversion with an exception.
					if (indexedModification.ModificationSetId != "RESID")
						throw new Exception("Not a RESID Modification.");

					var ptmGroup = mySqlInformationProvider.GetPtmGroupForResid(indexedModification.ModificationId);
					// Each group is added to the caller's set, so the legend accumulates across
					// every hit in the results.
					modificationIdColorMap[indexedModification.ModificationId] = ptmGroup.Color;
					legend.Add(ptmGroup);
				}
            }

            // Single-protein searches reuse the libPUF sequence from the parameters and replace
            // the one built in the initializer. Other searches rebuild the RESID string from the
            // proteoform.
            if (searchParameters is libPUF.SingleProteinSearchParameters)
            {
                result.MatchingSequence = (searchParameters as libPUF.SingleProteinSearchParameters).Sequence;
            }
            else
            {
                // The RESID string is built assuming every modification is RESID, which the check
                // above has enforced.
                result.MatchingSequence.Resid = PufConverter.CreateResidStringAssumingResidModifications(proteoform);
            }

            //// Create Format and Display strings
            var formatDisplay = PufConverter.GetFormatDisplayStrings(result.MatchingSequence.Resid, result.MatchingFragmentList.Cast<libPUF.MatchingMass>().Select(x => x.Name), modificationIdColorMap);
            // The format and display strings are built from the final RESID string, the matched
            // fragment names and the modification color map.
            result.MatchingSequence.Format = formatDisplay.Format;
            result.MatchingSequence.Display = formatDisplay.Display;

			//// Add Custom Modification Group to Legend
			if (result.MatchingSequence.Format.Contains("["))
			{
				// A custom group is added to the legend whenever the format string contains `[`.
				legend.Add(new PtmGroup("Custom", "f84"));
			}

			return result;
        }

        /// <summary>
        /// Copies a sequence tag hit into libPUF form. The display string is derived from the
        /// format string, and only the sequence strings of the matching tags are kept.
        /// </summary>
        public static libPUF.SequenceTagHit Convert(this SequenceTagHit sequenceTagHit, int id)
        {
            // The gene Id is stored as a double on the libPUF hit.
            libPUF.SequenceTagHit result = new libPUF.SequenceTagHit(id, sequenceTagHit.Description)
            {
                MatchingGeneID = (double)sequenceTagHit.MatchingGeneId
            };

			// `GetSequenceTagDisplayString` throws `FormatException` on characters other than
			// letters and braces, so a malformed format fails this conversion.
			result.MatchingSequence = new libPUF.Sequence()
			{
				Display = GetSequenceTagDisplayString(sequenceTagHit.MatchingSequence.Format),
				Format = sequenceTagHit.MatchingSequence.Format,
				Resid = sequenceTagHit.MatchingSequence.Resid
			};

            // A non-generic `ArrayList` holds the tag sequence strings, one per matching tag, in
            // order.
            result.MatchingTags = new System.Collections.ArrayList();
            result.MatchingTags.AddRange(sequenceTagHit.MatchingTags.Select(t => t.SequenceString).ToList());
            result.Score = sequenceTagHit.Score;

            return result;
        }

        /// <summary>
        /// Filters a coverage's hits in place, keeping those whose chosen score is `&lt;= score`
        /// for `low` or `&gt;= score` for `high`. An unrecognised score type or good value removes
        /// every hit.
        /// </summary>
        public static void ResetCoverageHits(FragmentCoverage coverage, string scoreType, string goodValue, double score)
        {
            // The hits are copied before `Clear`, because the loop re-adds into the same
            // collection it would otherwise be enumerating.
            var originalHits = new List<Hit>();
            originalHits.AddRange(coverage.Hits);
            coverage.Hits.Clear();
            foreach (Hit hit in originalHits)
            {
                // Example: with type `expected`, good `low` and score 0.01, a hit with E 0.005 is
                // kept and one with E 0.02 is dropped. Each hit is added at most once, because
                // `scoreType` matches only one branch.
                if (scoreType == "expected")
                {
                    if ((goodValue == "low" && hit.ExpectedValueScore <= score) || (goodValue == "high" && hit.ExpectedValueScore >= score))
                        coverage.Hits.Add(hit);
                }
                if (scoreType == "p_score")
                {
                    if ((goodValue == "low" && hit.ProbabilityScore <= score) || (goodValue == "high" && hit.ProbabilityScore >= score))
                        coverage.Hits.Add(hit);
                }
                if (scoreType == "c_score")
                {
                    if ((goodValue == "low" && hit.CScore <= score) || (goodValue == "high" && hit.CScore >= score))
                        coverage.Hits.Add(hit);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Turns a sequence tag format string into a display string by emitting a fixed token per
        /// residue. Braces track nesting depth, and residues inside braces get a different prefix
        /// from residues outside.
        /// </summary>
        private static string GetSequenceTagDisplayString(string sequenceTagFormatString)
        {
			StringBuilder result = new StringBuilder();

			//// Find count of depth within modification e.g. {y15.1}=1
			var depth = 0;
            // Example: `M{K}C` gives `0@000M!`, then `0@f00K!`, then `0@fc1C!`.
            foreach (var c in sequenceTagFormatString)
            {
                if (c == '{')
                {
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                }
                else if (c == 'C') // Special case for Cysteine
                {
					// `C` is written with its own token at any depth, before the depth check runs.
					result.Append("0@fc1C!");
                }
                else if (char.IsLetter(c))
                {
                    // A negative depth is caught only when a letter other than `C` is reached.
                    // Unbalanced braces at the end of the string pass without error.
                    if (depth < 0)
						throw new FormatException("Format string is not valid.");

					// Depth 0 and any positive depth are the only two cases. Depths 1 and 2
					// produce the same prefix.
					result.Append(depth == 0 ? "0@000" : "0@f00");
					result.Append(c);
					result.Append("!");
                }
                else
                {
					// Digits, dots and any other characters are rejected, so only letters and
					// braces may appear in the format string.
					throw new FormatException("Format string is not valid.");
				}
            }

			return result.ToString();
        }

        /// <summary>
        /// Copies every matching theoretical fragment into a libPUF mass list, with its observed
        /// matches. It also counts the fragments per ion family into `Attributes`.
        /// </summary>
        public static libPUF.MatchingMassList CreateMatchingFragmentsList(this FragmentCoverage coverage)
        {
            libPUF.MatchingMassList result = new libPUF.MatchingMassList();
            // Counts are keyed by ion family label. Only families that occur get an entry, so
            // absent families have no key rather than a zero.
            Dictionary<string, int> attributes = new Dictionary<string, int>();
            foreach (MatchingTheoreticalFragment match in coverage.MatchingFragments)
            {
                libPUF.MatchingMass massMatch = new libPUF.MatchingMass()
                {
                    Name = match.Name,
                    TheoreticalMass = match.TheoreticalMass
                };

                // `TotalIons` counts theoretical fragments, not observed matches. A fragment with
                // three matches adds 1.
                result.TotalIons++;
                var type = match.IonType;
                // Ion pairs R, P and Q on the N or C terminus map to A/X, B/Y and C/Zdot ions. A
                // fragment of any other pair is counted in `TotalIons` but in no family.
                if((type.IonPair == IonPair.R && type.Terminus == Terminus.N))
                {
                    Increment(attributes, "A-Ions");
                }
                if ((type.IonPair == IonPair.R && type.Terminus == Terminus.C))
                {
                    Increment(attributes, "X-Ions");
                }
                if ((type.IonPair == IonPair.P && type.Terminus == Terminus.N))
                {
                    Increment(attributes, "B-Ions");
                }
                if ((type.IonPair == IonPair.P && type.Terminus == Terminus.C))
                {
                    Increment(attributes, "Y-Ions");
                }
                if ((type.IonPair == IonPair.Q && type.Terminus == Terminus.N))
                {
                    Increment(attributes, "C-Ions");
                }
                if ((type.IonPair == IonPair.Q && type.Terminus == Terminus.C))
                {
                    Increment(attributes, "Zdot-Ions");
                }
               
                // Each observed match records the observed fragment's Id, whether it is a delta-m
                // match, and its mass error in Daltons and ppm.
                foreach (var observedIonMatch in match.Matches)
                {
                    libPUF.Match theoreticalFragmentMatch = new libPUF.Match()
                    {
                        ID = observedIonMatch.MatchingFragment.Id,
                        DeltaM = observedIonMatch.IsDeltaM(),
                        MassDifferenceDA = observedIonMatch.MassDifferenceDaltons,
                        MassDifferencePPM = observedIonMatch.MassDifferencePpm
                    };
                    massMatch.Matches.Add(theoreticalFragmentMatch);
                }
                result.Add(massMatch);
            }
            foreach (var keyPair in attributes)
            {
                result.Attributes.Add(keyPair.Key, keyPair.Value);
            }
            return result;
        }

        /// <summary>
        /// Starts a missing key at 1 and otherwise adds 1 to the stored count.
        /// </summary>
        private static void Increment<T>(IDictionary<T, int> dictionary, T key)
        {
            if (!dictionary.ContainsKey(key))
                dictionary.Add(key, 1);
            else
                dictionary[key]++;
        }

        /// <summary>
        /// Converts a libPUF sequence into a candidate proteoform through its RESID string. It
        /// attaches one isoform backed by an empty protein entry, so code that reads the
        /// proteoform's isoforms finds one.
        /// </summary>
        public static ICandidateProteoform Convert(this libPUF.Sequence sequence, ICoreInformationProvider provider)
        {
            // The candidate is created with id 1 from the RESID string. Format and display strings
            // on the libPUF sequence are ignored.
            ICandidateProteoform result = LegacyUtility.CreateCandidateProteoformFromResidString(1, sequence.Resid, provider, false);
            // The isoform shares the parsed proteoform's sequence. Its protein entry is blank, so
            // it has no description or accession.
            ProteinIsoform proteinIsoform = new TopDown.Database.ProteinIsoform() {
                ProteinEntry = new TopDown.Database.ProteinEntry(),
                Sequence = result.Proteoform.Sequence,
            };
            // The isoform is attached with a null second argument to `AddIsoform`.
            result.Proteoform.AddIsoform(proteinIsoform, null);
            return result;
        }

        #endregion
    }
}
