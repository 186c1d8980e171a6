/*
 * Checks the conversions between libPUF search types and the TopDown search engine. One path
 * builds a SQLite warehouse with SQLiteBulkGeneSubmitter and turns a libPUF Experiment into a
 * Target. It runs the search from GetSearchRunnerSQLite and converts the coverages back into a
 * libPUF Search with hits, fragment lists and coloured sequence displays. Smaller checks cover
 * hit-count limits, a tolerance round trip, score filtering, sequence tag display, fragment family
 * counts, experiment round trips and an unknown precursor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProSightPC.Shared.Retriever;
using TopDown;
using TopDown.Database;
using TopDown.InstrumentData;
using TopDown.Interfaces;
using TopDown.Legacy.Database;
using TopDown.Results;
using TopDown.SequenceTag;
using TopDown.Tools;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    public class PufConvertUtilityTests
    {
        private static WrappedMySqlStandardInformationProvider NewProvider()
        {
            // A new provider per call against the local server (user root, empty password).
            return new WrappedMySqlStandardInformationProvider("root", "", "localhost");
        }

        private static ProteinForm Form(string resid, string residues, IModification modification, ICoreInformationProvider provider)
        {
            // Both masses add the modification's masses to the unmodified sequence mass, and
            // Sequence holds the annotated form.
            MassPair mass = Utility.GetUnmodifiedSequenceMass(residues, provider);
            return new ProteinForm
            {
                Sequence = resid,
                MonoMass = mass.MonoisotopicMass + modification.MonoisotopicMass,
                AverageMass = mass.AverageMass + modification.AverageMass
            };
        }

        [Fact]
        public void AbsoluteMassSearchRanksTheProteinOfTheFragmentsFirstAndKeepsItInPufForm()
        {
            MariaDb.EnsureDbIndex();
            WrappedMySqlStandardInformationProvider provider = NewProvider();
            IModification phospho = provider.GetModification("RESID", 37);
            Func<string, double> mass = s => Utility.GetUnmodifiedSequenceMass(s, provider).MonoisotopicMass;
            const string a = "MKLSTAGEWCPRDNYHFVIQ";
            // B shares A's first five residues, so it matches A's b1-b5 and y15-y19 only; the
            // acetylated form of A is within the 50 Da window but not allowed by the PTM list.
            const string b = "MKLSTQIVFHYNDRPCWEGA";
            using (var folder = new TempFolder())
            {
                var warehouse = new SQLiteBulkGeneSubmitter(folder.Path, "test");
                // Genes 1 and 2 each have one form phosphorylated at S, the fourth residue. Gene 3
                // is sequence A with RESID 55, which the PTM list below does not allow.
                warehouse.SubmitGene(1, ">PA, ACCA protein A", a, new[] { Form("MKLS(37)TAGEWCPRDNYHFVIQ", a, phospho, provider) });
                warehouse.SubmitGene(2, ">PB, ACCB protein B", b, new[] { Form("MKLS(37)TQIVFHYNDRPCWEGA", b, phospho, provider) });
                warehouse.SubmitGene(3, ">PC, ACCC protein A acetylated", a,
                    new[] { Form("MK(55)LSTAGEWCPRDNYHFVIQ", a, provider.GetModification("RESID", 55), provider) });

                var experiment = new libPUF.Experiment(1, "protein A");
                experiment.InstrumentData.FragmentationMethod = libPUF.FragmentationMethod.CID;
                // The intact mass is A plus one phospho group, at intensity 1e6.
                experiment.InstrumentData.addIntact(new libPUF.MassNode(0, 0, mass(a) + phospho.MonoisotopicMass, 0, 1e6));
                double water = provider.GetWaterMass(MassType.Monoisotopic);
                for (int i = 1; i < a.Length; i++)
                {
                    // For each cut i from 1 to 19 a prefix mass less water and a suffix mass are
                    // added. The phospho goes to whichever side holds S at index 3: prefixes of
                    // length 4 or more, or suffixes starting at index 3 or less. For example, i =
                    // 4 gives MKLS with phospho and TAGE…Q without. 19 cuts give 38 fragments.
                    experiment.InstrumentData.addFragment(new libPUF.MassNode(0, 0, mass(a.Substring(0, i)) - water + (i > 3 ? phospho.MonoisotopicMass : 0), 0, 100));
                    experiment.InstrumentData.addFragment(new libPUF.MassNode(0, 0, mass(a.Substring(i)) + (i <= 3 ? phospho.MonoisotopicMass : 0), 0, 100));
                }

                var parameters = new libPUF.AbsoluteMassSearchParameters
                {
                    Database = new libPUF.Warehouse("Test", "test"),
                    IntactTolerance = new libPUF.Tolerance(50, libPUF.MassUnit.Daltons),
                    FragmentTolerance = new libPUF.Tolerance(10, libPUF.MassUnit.ppm),
                    HitCriteria = new libPUF.HitCriteria(3, 5),
                };
                parameters.PTMList.Add("phosphorylation", "Phosphorylation");

                // Converting builds the Target whose precursor masses are handed to the runner.
                Target target = experiment.Convert(parameters);
                ISearchRunner runner = PufConvertUtility.GetSearchRunnerSQLite(provider, parameters, folder.Path, target.Precursors.Select(p => p.Mass), 10);
                TargetFragmentCoveragesPair result = runner.RunSearch(new[] { target }).Single();
                // A ranks first and B second, and gene 3 is absent.
                Assert.Equal(new[] { 1, 2 }, result.FragmentCoverages.Select(c => c.Hits[0].Proteoform.GetIsoforms().Single().Id));
                FragmentCoverage best = result.FragmentCoverages.First();
                // The best coverage matches all 38 fragments, one for each side of every cut.
                Assert.Equal(2 * (a.Length - 1), best.MatchingFragments.Count);

                libPUF.Search search = parameters.GetSearch(result.FragmentCoverages, target, provider);
                Assert.Equal("absolute_mass", search.Type);
                libPUF.HitList hitList = search.Results.HitLists.Single();
                Assert.Equal(1, hitList.IntactID);
                Assert.Equal(new[] { 1, 2 }, hitList.Hits.Cast<libPUF.StandardHit>().Select(h => h.MatchingGeneID));
                var hit = (libPUF.StandardHit)hitList.Hits[0];
                Hit scored = best.Hits[0];
                Assert.Equal(">PA, ACCA protein A", hit.Description);
                Assert.Equal("basic", hit.BasicSeq);
                // The theoretical mass equals the intact mass to 6 decimals, so the mass
                // difference is zero.
                Assert.Equal(mass(a) + phospho.MonoisotopicMass, hit.TheoreticalMass, 6);
                Assert.Equal(0, hit.MassDifferenceDA, 6);
                Assert.True(scored.ProbabilityScore < 1e-20);
                Assert.Equal(scored.ProbabilityScore, hit.Score["p_score"]);
                Assert.Equal(scored.ExpectedValueScore, hit.Score["expected"]);
                // c_score is -log10 of the p score, so with p below 1e-20 it exceeds 20.
                Assert.Equal(-Math.Log10(scored.ProbabilityScore), hit.Score["c_score"], 6);
                Assert.Equal(a.Length - 1, hit.MatchingFragmentList.Attributes["B-Ions"]);
                Assert.Equal(a.Length - 1, hit.MatchingFragmentList.Attributes["Y-Ions"]);
                Assert.Equal(2 * (a.Length - 1), hit.MatchingFragmentList.TotalIons);

                // Every bond is cut from both ends: each residue but the last is followed by "><"
                // and shown with 3; the phosphoserine takes its group's colour.
                Assert.Equal("MKLS(37)TAGEWCPRDNYHFVIQ", hit.MatchingSequence.Resid);
                // The format begins "M><K><L><S(37)><T" and keeps going to Q.
                Assert.Equal(string.Join("><", a.Select((r, i) => i == 3 ? "S(37)" : r.ToString())), hit.MatchingSequence.Format);
                // Display per residue is "count@colour residue!": M gives "3@000M!", S gives
                // "3@00fS!", C gives "3@fc1C!" and the final Q gives "0@000Q!".
                Assert.Equal(string.Concat(a.Select((r, i) => (i < a.Length - 1 ? "3@" : "0@") + (i == 3 ? "00f" : r == 'C' ? "fc1" : "000") + r + "!")),
                    hit.MatchingSequence.Display);
                Assert.Contains("Cysteine|fc1:", search.Results.Legend);
                Assert.Contains("Phosphorylation|00f:", search.Results.Legend);

                // A warehouse absent from the folder makes the runner throw ProSightException, and
                // the message names the missing.pscw path in the folder.
                parameters.Database = new libPUF.Warehouse("Missing", "missing");
                var missing = Assert.Throws<ProSightException>(() => PufConvertUtility.GetSearchRunnerSQLite(provider, parameters, folder.Path, new[] { 1000.0 }, 10));
                Assert.Contains(folder.File("missing.pscw"), missing.Message);
            }
        }

        [Fact]
        public void MaxHitsIsTheCriteriaCappedByTheCallerOrTheDefaultWhenNotGiven()
        {
            int defaultHits = TopDown.Search.SearchParameters.GetDefaultSearchParameters().MaxHitsPerTarget;
            // (50, 10) gives 10, capped by the caller; (3, 10) gives 3. (0, 1) gives the default,
            // so a zero criterion ignores even a cap of 1.
            foreach (var (criteria, cap, expected) in new[] { (50, 10, 10), (3, 10, 3), (0, 1, defaultHits) })
            {
                var parameters = new libPUF.AbsoluteMassSearchParameters { HitCriteria = new libPUF.HitCriteria(1, criteria) };
                Assert.Equal(expected, parameters.GetSearchParameters(NewProvider(), cap).MaxHitsPerTarget);
            }
        }

        [Fact]
        public void GeneRestrictedBiomarkerSearchGoesBackToPufWithItsIntactTolerance()
        {
            MariaDb.EnsureDbIndex();
            var legacy = new libPUF.GRBMSearchParameters
            {
                IntactTolerance = new libPUF.Tolerance(15, libPUF.MassUnit.ppm),
                FragmentTolerance = new libPUF.Tolerance(10, libPUF.MassUnit.ppm),
                HitCriteria = new libPUF.HitCriteria(3, 5),
            };
            libPUF.Search search = legacy.GetSearchParameters(NewProvider(), 5).GetSearch(new SearchTarget { Name = "Test", CustomText = "test" }, null,
                new List<FragmentCoverage>(), new Target(), NewProvider(), new[] { 1 });
            libPUF.Tolerance tolerance = ((libPUF.GRBMSearchParameters)search.getSearchParameters()).IntactTolerance;
            // 15 ppm survives the trip to search parameters and back, both value and unit.
            Assert.Equal(new object[] { 15.0, libPUF.MassUnit.ppm }, new object[] { tolerance.Value, tolerance.Unit });
        }

        [Fact]
        public void ResetCoverageHitsKeepsHitsOnTheGoodSideOfTheBoundEdgesIncluded()
        {
            // Each hit's p score is a tenth and its C score ten times its E value.
            Func<string, string, double, double[]> keep = (type, good, bound) =>
            {
                var coverage = new FragmentCoverage(null, new List<MatchingTheoreticalFragment>());
                foreach (double value in new[] { 0.5, 1.0, 2.0 })
                    coverage.Hits.Add(new Hit { ExpectedValueScore = value, ProbabilityScore = value / 10, CScore = value * 10 });
                PufConvertUtility.ResetCoverageHits(coverage, type, good, bound);
                return coverage.Hits.Select(h => h.ExpectedValueScore).ToArray();
            };
            // "low" keeps values at or below the bound and "high" at or above it, so E 1.0
            // survives both.
            Assert.Equal(new[] { 0.5, 1.0 }, keep("expected", "low", 1.0));
            Assert.Equal(new[] { 1.0, 2.0 }, keep("expected", "high", 1.0));
            Assert.Equal(new[] { 0.5, 1.0 }, keep("p_score", "low", 0.1));
            // A high p bound of 0.2 keeps only p 0.2 (E 2.0), and a low C bound of 5 keeps only C
            // 5 (E 0.5).
            Assert.Equal(new[] { 2.0 }, keep("p_score", "high", 0.2));
            Assert.Equal(new[] { 0.5 }, keep("c_score", "low", 5));
            Assert.Equal(new[] { 1.0, 2.0 }, keep("c_score", "high", 10));
            // The last score type is none of the three handled here, and every hit is removed.
            Assert.Empty(keep("mcluckey_score", "low", 100));
        }

        [Fact]
        public void SequenceTagDisplayMarksTagResiduesAndCysteineAndRejectsABadFormat()
        {
            Func<string, libPUF.SequenceTagHit> convert = format => new SequenceTagHit
            {
                Description = "protein",
                MatchingGeneId = 7,
                MatchingSequence = new LegacySequence("AGCSTC", format),
                MatchingTags = new List<Tag> { new Tag("GCS", new List<INeutralMassSummary>()) },
                Score = 2.5
            }.Convert(3);

            libPUF.SequenceTagHit hit = convert("A{GCS}TC");
            // Residues inside braces get colour f00, but cysteine keeps fc1 whether tagged or not,
            // and every count is 0.
            Assert.Equal("0@000A!0@f00G!0@fc1C!0@f00S!0@000T!0@fc1C!", hit.MatchingSequence.Display);
            Assert.Equal("A{GCS}TC", hit.MatchingSequence.Format);
            Assert.Equal(new object[] { "GCS" }, hit.MatchingTags.ToArray());
            Assert.Equal(7, hit.MatchingGeneID);
            // A closing brace before its opening one, or a digit inside a tag, throws
            // FormatException.
            Assert.Throws<FormatException>(() => convert("A}GC{STC"));
            Assert.Throws<FormatException>(() => convert("A{G2}CSTC"));
        }

        [Fact]
        public void MatchingFragmentsCountEveryFragmentAndEachIonFamilyOnce()
        {
            var fragments = new List<MatchingTheoreticalFragment>();
            foreach (var (symbol, pair, terminus) in new[]
            {
                ('B', IonPair.P, Terminus.N), ('Y', IonPair.P, Terminus.C), ('Y', IonPair.P, Terminus.C),
                ('C', IonPair.Q, Terminus.N), ('Z', IonPair.Q, Terminus.C), ('A', IonPair.R, Terminus.N)
            })
            {
                // Each fragment is named symbol plus "2" at 500 Da, with its ion type built from
                // symbol, pair and terminus.
                fragments.Add(new MatchingTheoreticalFragment { Name = symbol + "2", TheoreticalMass = 500, IonType = new IonType(symbol, pair, terminus, 0, 0) });
            }
            // Only the first B fragment gets a match: neutral mass id 4 at 500.001.
            fragments[0].Matches.Add(new FragmentMatch(new NeutralMass { Id = 4, Mass = 500.001 }, 500, true));

            libPUF.MatchingMassList list = new FragmentCoverage(null, fragments).CreateMatchingFragmentsList();
            Assert.Equal(6, list.TotalIons);
            // Each ion family gets one attribute, and Y counts its two fragments. The Z family is
            // named Zdot-Ions, and A ions are counted too.
            Assert.Equal(new[] { "A-Ions:1", "B-Ions:1", "C-Ions:1", "Y-Ions:2", "Zdot-Ions:1" },
                list.Attributes.Select(p => p.Key + ":" + p.Value).OrderBy(s => s, StringComparer.Ordinal));
            libPUF.Match match = list.Cast<libPUF.MatchingMass>().First().Matches.Single();
            Assert.Equal(4, match.ID);
            Assert.True(match.DeltaM);
            // 500.001 - 500 = 0.001 Da.
            Assert.Equal(0.001, match.MassDifferenceDA, 9);
        }

        [Fact]
        public void TargetBackToExperimentTakesTheIonPairFromTheFragmentationMethod()
        {
            // Each fragmentation method maps to the ion pair name expected after the round trip.
            var ionPairs = new Dictionary<libPUF.FragmentationMethod, string>
            {
                { libPUF.FragmentationMethod.CID, "BY" }, { libPUF.FragmentationMethod.ECD, "CZ" },
                { libPUF.FragmentationMethod.ETD2, "BCYZ" }, { libPUF.FragmentationMethod.CID2, "ABCXYZ" }
            };
            foreach (var ionPair in ionPairs)
            {
                var experiment = new libPUF.Experiment(5, "");
                experiment.InstrumentData.FragmentationMethod = ionPair.Key;
                experiment.InstrumentData.addIntact(new libPUF.MassNode(1000.5, 0, 1999, 0, 10));
                experiment.InstrumentData.addFragment(new libPUF.MassNode(500.2, 0, 499.2, 0, 3));

                // Experiment to Target and back to Experiment, with run.raw given as the source.
                libPUF.Experiment back = experiment.Convert(new libPUF.AbsoluteMassSearchParameters()).Convert("run.raw");
                Assert.Equal(ionPair.Value, back.InstrumentData.IonPair.Name);
                Assert.Equal(ionPair.Key, back.InstrumentData.FragmentationMethod);
                Assert.Equal("run.raw", back.Source);
                libPUF.MassNode intact = back.Intacts.Single();
                // Intact m/z, mass and intensity all survive the round trip.
                Assert.Equal(new[] { 1000.5, 1999, 10 }, new[] { intact.MonoisotopicMZ, intact.MonoisotopicMass, intact.Intensity });
                Assert.Equal(499.2, back.Fragments.Single().MonoisotopicMass);
            }
        }

        [Fact]
        public void AHitOfAPrecursorNotInTheTargetThrowsWithOrWithoutAScoreFilter()
        {
            var target = new Target();
            // The target knows only precursor id 1 at 1000 Da, while the coverage refers to id 2.
            target.CreateAndAddMapping(new Spectrum(1), new NeutralMass { Id = 1, Mass = 1000 });
            var coverage = new FragmentCoverage(new NeutralMass { Id = 2, Mass = 2000 }, new List<MatchingTheoreticalFragment>());
            coverage.Hits.Add(new Hit { ExpectedValueScore = 0.001 });
            var coverages = new List<FragmentCoverage> { coverage };
            var parameters = new libPUF.AbsoluteMassSearchParameters();

            Assert.Throws<InvalidDataException>(() => coverages.Convert(parameters, target, NewProvider()));
            // E 0.001 lies on the low side of 0.01, so the hit survives filtering and the unknown
            // precursor still throws.
            parameters.HitCriteria.Score = new libPUF.HCScore { Type = "expected", Score = "0.01", Good = "low" };
            Assert.Throws<InvalidDataException>(() => coverages.Convert(parameters, target, NewProvider()));
        }
    }
}
