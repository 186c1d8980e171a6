/*
 * Builds small warehouse files with SQLiteBulkGeneSubmitter, and a shuffled decoy with
 * SQLiteShuffledBulkGeneSubmitter, in temporary folders, then reads them back through
 * SQLiteCandidateProteoformProvider, its factory and CandidateProteoformFilter. Info connects to
 * the local database server, so it makes sure the index exists first. RulesWarehouse writes five
 * forms with known ids and masses ten daltons apart, so each test can state which ids a mass
 * window, gene list, basic-only flag, fixed modification or modification filter should keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ProSightPC.Shared.Retriever;
using TopDown;
using TopDown.Biochemistry;
using TopDown.Database;
using TopDown.Interfaces;
using TopDown.Tools;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    public class WarehouseTests
    {
        private static WrappedMySqlStandardInformationProvider Info()
        {
            // The provider reads from the local server, so the index is ensured before it is
            // created.
            MariaDb.EnsureDbIndex();
            return new WrappedMySqlStandardInformationProvider("root", "", "localhost");
        }

        private static ProteinForm Form(string sequence, double monoMass)
        {
            // The average mass is set half a dalton above the monoisotopic mass, so a window can
            // show which mass type it matched: 1010.5 with tolerance 0 finds form 2 only under
            // Average.
            return new ProteinForm { Sequence = sequence, MonoMass = monoMass, AverageMass = monoMass + 0.5 };
        }

        /// <summary>
        /// Genes 1 (SCCK) and 2 (STYK); forms 1..5 at 1000, 1010, ... 1040 Da, the first of each
        /// gene unmodified.
        /// </summary>
        private static string RulesWarehouse(TempFolder folder)
        {
            // The submitter writes rules.pscw into the folder, and forms are numbered 1 to 5 in
            // the order they are submitted.
            var submitter = new SQLiteBulkGeneSubmitter(folder.Path, "rules");
            submitter.SubmitGene(1, ">A_HUMAN, P1", "SCCK", new[] { Form("SCCK", 1000), Form("S(37)CCK", 1010) });
            submitter.SubmitGene(2, ">B_HUMAN, P2", "STYK", new[] { Form("STYK", 1020), Form("ST(38)YK", 1030), Form("STY(39)K", 1040) });
            return folder.File("rules.pscw");
        }

        private static int[] Ids(ICandidateProteoformProvider provider)
        {
            // Ids are sorted, so the order in which a provider returns forms does not matter to
            // the asserts.
            return provider.GetCandidateProteoforms().Select(p => p.Forward.Proteoform.Id).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void WarehouseAndShuffledDecoyAreBuiltAndReadBackThroughTheFactory()
        {
            var info = Info();
            var genes = new[]
            {
                Tuple.Create(1, ">ALBU_HUMAN, P02768 Serum albumin", "MKWVTFISLLFLFSSAYSR", "MKWVTFIS(37)LLFLFSSAYSR"),
                Tuple.Create(2, ">CAH2_HUMAN, P00918 Carbonic anhydrase 2", "MSHHWGYGKHNGPEHWHKDFPIAK", "MSHHWGY(39)GKHNGPEHWHKDFPIAK"),
            };
            // Masses come from the sequence through the information provider, so the stored values
            // match what the read-back proteoforms compute.
            Func<string, ProteinForm> form = s =>
            {
                IChemicalProteoform p = LegacyUtility.CreateProteoformFromResidString(0, s, info, false);
                return new ProteinForm { Sequence = s, MonoMass = p.GetMass(MassType.Monoisotopic), AverageMass = p.GetMass(MassType.Average) };
            };
            using (var folder = new TempFolder())
            {
                var forward = new SQLiteBulkGeneSubmitter(folder.Path, "human");
                var decoy = new SQLiteShuffledBulkGeneSubmitter(folder.Path, "human_decoy", info);
                foreach (var g in genes)
                {
                    forward.SubmitGene(g.Item1, g.Item2, g.Item3, new[] { form(g.Item3), form(g.Item4) });
                    decoy.SubmitGene(g.Item1, g.Item2, g.Item3, new[] { form(g.Item3), form(g.Item4) });
                }

                var factory = new SQLiteCandidateProteoformProviderFactory(folder.File("human.pscw"), info);
                var provider = (SQLiteCandidateProteoformProvider)factory.GetProvider(MassType.Monoisotopic);
                var read = provider.GetCandidateProteoforms().Select(p => p.Forward.Proteoform).OrderBy(p => p.Id).ToList();
                // Each form stores the gene's plain sequence; the modification is kept apart from
                // the sequence.
                Assert.Equal(new[] { genes[0].Item3, genes[0].Item3, genes[1].Item3, genes[1].Item3 }, read.Select(p => p.Sequence));
                IIndexedModification phospho = read[1].Modifications.Single();
                // S(37) in MKWVTFIS(37)... becomes RESID 37 at index 7, as the S is the eighth
                // residue and indices start at 0.
                Assert.Equal(new object[] { "RESID", 37, 7 }, new object[] { phospho.ModificationSetId, phospho.ModificationId, phospho.Index });
                Assert.Equal(form(genes[0].Item4).MonoMass, read[1].GetMass(MassType.Monoisotopic), 6);
                var isoform = read[2].GetIsoforms().Single();
                // The isoform id is the gene id, and the UniProt id and accession are the two
                // parts of the header before and after the comma.
                Assert.Equal(new object[] { 2, "CAH2_HUMAN", "P00918" }, new object[] { isoform.Id, isoform.ProteinEntry.UniProtId, isoform.AccessionNumber });
                // The factory, the provider and the static file count all agree on the four stored
                // forms.
                Assert.Equal(new[] { 4, 4, 4 }, new[] { factory.GetNumberOfCandidatesInDatabase(), provider.GetProteoformsSearchedCount(),
                    SQLiteCandidateProteoformProvider.GetNumProteoformsInDatabase(folder.File("human.pscw")) });
                Assert.Equal(genes.Select(g => g.Item1 + g.Item3), provider.GetGeneSequenceInformation().OrderBy(g => g.GeneId).Select(g => g.GeneId + g.Sequence));

                // The decoy: the same residues in another order, no modifications, and the stored
                // masses of the unmodified sequences (both forms of a gene fall in its window).
                var decoyFactory = new SQLiteCandidateProteoformProviderFactory(folder.File("human_decoy.pscw"), info);
                var decoys = decoyFactory.GetProvider(MassType.Monoisotopic).GetCandidateProteoforms().Select(p => p.Forward.Proteoform).ToList();
                Assert.Equal(4, decoys.Count);
                foreach (IChemicalProteoform d in decoys)
                {
                    // The decoy's isoform id leads back to its source gene.
                    string gene = genes.Single(g => g.Item1 == d.GetIsoforms().Single().Id).Item3;
                    Assert.Empty(d.Modifications);
                    Assert.NotEqual(gene, d.Sequence);
                    // Sorting the characters compares residue counts, so the decoy must be a
                    // reordering of the gene with nothing added or lost.
                    Assert.Equal(gene.OrderBy(c => c), d.Sequence.OrderBy(c => c));
                }

                foreach (var g in genes)
                {
                    double mass = Utility.GetUnmodifiedSequenceMass(g.Item3, info).MonoisotopicMass;
                    var window = decoyFactory.GetProvider(mass, MassType.Monoisotopic, Tolerance.Create(0.001, MassUnit.Daltons));
                    // The 0.001 Da window is tight enough to exclude the other gene, so both hits
                    // carry this gene's id.
                    Assert.Equal(new[] { g.Item1, g.Item1 }, window.GetCandidateProteoforms().Select(p => p.Forward.Proteoform.GetIsoforms().Single().Id));
                }
            }
        }

        [Fact]
        public void MassWindowsAreInclusiveMergedAndCollapsedAboveTwenty()
        {
            var info = Info();
            using (var folder = new TempFolder())
            {
                string file = RulesWarehouse(folder);
                Func<IEnumerable<double>, double, MassType, SQLiteCandidateProteoformProvider> provider = (masses, tolerance, type) =>
                    new SQLiteCandidateProteoformProvider(file, info, false, false, masses, type, Tolerance.Create(tolerance, MassUnit.Daltons), null, null);

                // 1015 ± 5 spans 1010 to 1020, and forms 2 and 3 sit exactly on its ends, which
                // shows both bounds are inclusive.
                SQLiteCandidateProteoformProvider edges = provider(new[] { 1015.0 }, 5, MassType.Monoisotopic);
                Assert.Equal(new[] { 2, 3 }, Ids(edges));
                Assert.Equal(2, edges.GetProteoformsSearchedCount());
                Assert.Equal(new[] { 2 }, Ids(provider(new[] { 1010.5 }, 0, MassType.Average)));

                // 1000 and 1040 plus windows far above: 20 disjoint windows stay apart, 21 collapse
                // into one span from 999.9 that takes in every form, and 21 overlapping windows
                // merge first, so they do not.
                var ends = new[] { 1000.0, 1040.0 };
                // Two end masses plus 18 disjoint windows make 20, which stay separate, so only
                // forms 1 and 5 match.
                Assert.Equal(new[] { 1, 5 }, Ids(provider(ends.Concat(Enumerable.Range(0, 18).Select(i => 1100.0 + i)), 0.1, MassType.Monoisotopic)));
                // Twenty-one windows collapse into one span from 999.9 that takes in 1010, 1020
                // and 1030 as well.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(provider(ends.Concat(Enumerable.Range(0, 19).Select(i => 1100.0 + i)), 0.1, MassType.Monoisotopic)));
                // Windows 0.05 apart with ±0.1 overlap merge into one, leaving three windows, so
                // nothing collapses and only forms 1 and 5 match.
                Assert.Equal(new[] { 1, 5 }, Ids(provider(ends.Concat(Enumerable.Range(0, 19).Select(i => 1100.0 + 0.05 * i)), 0.1, MassType.Monoisotopic)));
            }
        }

        [Fact]
        public void GeneFixedModificationAndBasicFiltersNarrowTheCandidates()
        {
            var info = Info();
            using (var folder = new TempFolder())
            {
                string file = RulesWarehouse(folder);
                // Only gene 2 is searched, which holds forms 3, 4 and 5.
                Assert.Equal(new[] { 3, 4, 5 }, Ids(new SQLiteCandidateProteoformProviderFactory(file, info, geneIds: new[] { 2 }).GetProvider(MassType.Monoisotopic)));
                // Basic-only keeps the unmodified first form of each gene.
                Assert.Equal(new[] { 1, 3 }, Ids(new SQLiteCandidateProteoformProviderFactory(file, info, onlyBasic: true).GetProvider(MassType.Monoisotopic)));

                // Carbamidomethyl on both cysteines of form 1 moves it to 1000 + 2 x 57.021464 Da;
                // form 3 has no cysteine and stays at 1020.
                FixedModification carbamidomethyl = ((IProSightExtendedCoreInformationProvider)info).GetFixedModifications().Single(f => f.Target.Symbol == 'C' && Math.Abs(f.MonoisotopicMass - 57.021464) < 1e-6);
                // 1000 + 2 × 57.021464 = 1114.042928 for form 1 with both cysteines
                // carbamidomethylated; 1020 is form 3, which has no cysteine.
                var masses = new[] { 1114.042928, 1020 };
                var tolerance = Tolerance.Create(0.01, MassUnit.Daltons);
                Assert.Equal(new[] { 1, 3 }, Ids(new SQLiteCandidateProteoformProvider(file, info, false, false, masses, MassType.Monoisotopic, tolerance, new[] { carbamidomethyl }, null)));
                // The same search under a culture that writes a decimal comma must give the same
                // ids, so mass handling must not depend on the current number format.
                TestData.InGermanCulture(() => Assert.Equal(new[] { 1, 3 },
                    Ids(new SQLiteCandidateProteoformProvider(file, info, false, false, masses, MassType.Monoisotopic, tolerance, new[] { carbamidomethyl }, null))));
                // Without the fixed modification, form 1 stays at 1000, outside the 1114.04
                // window, and only form 3 matches.
                Assert.Equal(new[] { 3 }, Ids(new SQLiteCandidateProteoformProvider(file, info, false, false, masses, MassType.Monoisotopic, tolerance, null, null)));
            }
        }

        [Fact]
        public void ModificationFilterBlanksFormsWithModificationsOutsideItsList()
        {
            var info = Info();
            using (var folder = new TempFolder())
            {
                var inner = new SQLiteCandidateProteoformProviderFactory(RulesWarehouse(folder), info).GetProvider(MassType.Monoisotopic);
                // The filter blanks a form's sequence instead of removing it, so only forms whose
                // sequence is not null count as kept.
                Func<ICollection<IModificationIdentifier>, int[]> kept = list => new CandidateProteoformFilter(inner, list).GetCandidateProteoforms()
                    .Select(p => p.Forward.Proteoform).Where(p => p.Sequence != null).Select(p => p.Id).OrderBy(i => i).ToArray();

                // A null list keeps every form.
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, kept(null));
                // An empty list keeps only unmodified forms.
                Assert.Equal(new[] { 1, 3 }, kept(new List<IModificationIdentifier>()));
                // With RESID 37 and 39 allowed, only form 4, which carries 38, is blanked.
                Assert.Equal(new[] { 1, 2, 3, 5 }, kept(new List<IModificationIdentifier> { info.GetModification("RESID", 37), info.GetModification("RESID", 39) }));
                var filter = new CandidateProteoformFilter(inner, null);
                // Blanked forms still count, so both totals stay at five.
                Assert.Equal(new[] { 5, 5 }, new[] { filter.GetProteoformsSearchedCount(), filter.GetNumProteoformsInDatabase() });
            }
        }
    }
}
