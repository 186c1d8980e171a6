/*
 * These tests check HTSearchTreeConverter, which turns a libPUF SearchTree of named steps into a
 * graph of high-throughput nodes. Each step has a search, success and fail actions, and
 * conditions. Process then runs target histories through that graph. The helpers build the
 * three-gene warehouse "wh" in a temp folder and build targets whose precursor and fragment masses
 * are computed from those genes with the same provider masses. They also build the tree pieces:
 * steps, actions, conditions and operations. Results are read back from the written .puf XML or,
 * for loads, from a MariaDB repository made and dropped by the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using libPUF;
using libPUF.HT;
using ProSightPC.Shared.HT;
using ProSightPC.Shared.Retriever;
using TopDown.BasicSearch.HighThroughput;
using TopDown.Database;
using TopDown.InstrumentData;
using TopDown.Interfaces;
using Xunit;
using HtAction = libPUF.HT.Action;
using MassType = TopDown.MassType;

namespace ProSightPC.Shared.Tests
{
    public class HighThroughputTests
    {
        /// <summary>
        /// CreateWarehouse submits these sequences as genes 1, 2 and 3 in this order.
        /// </summary>
        private const string Gene1 = "MKWVTFISLLFLFSSAYSRG";
        private const string Gene2 = "GSHMDNRYEQWKTPAV";
        private const string Gene3 = "ACDEFGHKLMNPQRSTVWY";

        /// <summary>
        /// The provider is created on first use and then shared by every test. DB_index is loaded
        /// before the provider fills its caches, because the provider reads its masses from there.
        /// </summary>
        private static readonly Lazy<WrappedMySqlStandardInformationProvider> Provider = new Lazy<WrappedMySqlStandardInformationProvider>(() =>
        {
            MariaDb.EnsureDbIndex();
            return WrappedMySqlStandardInformationProvider.GetAndFillCaches("root", "", "localhost");
        });

        /// <summary>
        /// Target 1 matches gene 1 within 2 Da, so AM succeeds. GRAM then gets one hit and saves to
        /// one.puf. Target 2 is 50 Da off, so AM fails and TAG runs. Its b ions give a tag of gene
        /// 2 that meets seqtag 5, so the target is loaded into the repository's project 1. The fail
        /// files nohit.puf and notag.puf must not appear.
        /// </summary>
        [Fact]
        public void TreeSavesTargetsPassingTheFirstSearchToPufFilesAndLoadsTheOthersIntoARepository()
        {
            var manager = new MySqlPufHomeManager();
            // A unique database name keeps runs from colliding, and the finally block drops the
            // database even when an assertion fails.
            string repo = MariaDb.UniqueName("ht");
            using (var folder = new TempFolder())
            {
                try
                {
                    CreateWarehouse(folder.Path);
                    manager.CreatePufHome(repo, new[] { "High throughput" });
                    SearchTree tree = Tree(
                        Step("AM", AbsoluteMass(), Act("run search", "GRAM"), Act("run search", "TAG"), When(0, "score_expected", "1e-3")),
                        Step("GRAM", Gram("[search:AM]"), Act("save", folder.File("[sourcefile].puf")), Act("save", folder.File("nohit.puf")), When(0, "number of hits", "1")),
                        Step("TAG", new libPUF.SequenceTagSearch { SearchParameters = new SequenceTagSearchParameters { Database = new Warehouse("Warehouse", "wh"), CompilerTolerance = 10, MinimumTagSize = 3 } },
                            Act("load", "1"), Act("save", folder.File("notag.puf")), When(0, "score_seqtag_score", "5")));

                    // Target 1 is gene 1's b and y ions; target 2 is gene 2's b ions, its precursor 50 Da off every gene.
                    Run(tree, folder.Path, manager, repo,
                        History(1, "one.raw", Mass(Gene1), Ladder(Gene1, 2, 12, true)),
                        History(2, "two.raw", Mass(Gene2) + 50, Ladder(Gene2, 2, 10, false)));

                    // Only one.puf may exist, which shows that [sourcefile] became the raw file's
                    // name without its extension and that neither fail action wrote a file.
                    Assert.Equal(new[] { "one.puf" }, Directory.GetFiles(folder.Path, "*.puf").Select(Path.GetFileName));
                    XElement experiment = Experiments(folder.File("one.puf")).Single();
                    Assert.Equal("1", experiment.Attribute("ID").Value);
                    // One experiment holds both searches, AM then GRAM, each hitting gene 1.
                    Assert.Equal("absolute_mass:1 gram:1", Searches(experiment));
                    Assert.Equal("two.raw", MariaDb.Scalar(repo, "SELECT GROUP_CONCAT(path) FROM file WHERE ph_project_id = 1"));
                    Assert.Equal("2", MariaDb.Scalar(repo, "SELECT GROUP_CONCAT(exp) FROM ms_ms_experiment").ToString());
                    // Both analyses of target 2, first the failed AM and then the tag search, are
                    // stored in order of id.
                    Assert.Equal("absolute_mass,sequence_tag", MariaDb.Scalar(repo, "SELECT GROUP_CONCAT(type ORDER BY ph_analysis_id) FROM analysis"));
                    Assert.Equal("2", MariaDb.Scalar(repo, "SELECT GROUP_CONCAT(DISTINCT matching_gene_id) FROM hit WHERE seqtag_score >= 5").ToString());
                }
                finally
                {
                    manager.DeletePufHome(repo);
                }
            }
        }

        [Fact]
        public void ConditionsAreTakenByIdAndComposedWithAndOrNot()
        {
            using (var folder = new TempFolder())
            {
                CreateWarehouse(folder.Path);
                // Each check runs one AM step over the same three targets and lists the ids
                // written to pass.puf. The condition whose id is 0 decides the result, either
                // directly or as the output of the operations.
                void Check(string passing, Operations operations, params Condition[] conditions)
                {
                    PredefinedSearch step = Step("AM", AbsoluteMass(), Act("save", folder.File("pass.puf")), Act("save", folder.File("fail.puf")), conditions);
                    step.Rule.ConditionList.Operations = operations;
                    // pass.puf is deleted before each run, so every check reads only its own
                    // result. fail.puf is never read.
                    File.Delete(folder.File("pass.puf"));
                    // Target 1 matches gene 1 with many fragments, target 2 gene 2 with three, target 3 nothing.
                    Run(Tree(step), folder.Path, null, null,
                        History(1, "a.raw", Mass(Gene1), Ladder(Gene1, 2, 12, true)),
                        History(2, "a.raw", Mass(Gene2), Ladder(Gene2, 2, 4, false)),
                        History(3, "a.raw", 5000, Ions(2)));
                    // Ids gives an empty list when pass.puf is missing, so "" means no target
                    // passed.
                    Assert.Equal(passing, string.Join(",", Ids(folder.File("pass.puf"))));
                }

                Check("1", Ops(), When(0, "score_c_score", "20"));
                Check("1", Ops(), When(0, "score_p_score", "1e-20"));
                // Targets 1 and 2 both have a hit. Target 3, whose ions match nothing, does not.
                Check("1,2", Ops(), When(0, "number of hits", "1"));
                // The AND writes id 0 from id 1 (hits: targets 1 and 2) and id 2 (C-score: target
                // 1), which leaves 1.
                Check("1", Ops(and: new[] { 0, 1, 2 }), When(1, "number of hits", "1"), When(2, "score_c_score", "20"));
                // The NOT writes id 3 as the inverse of id 2 (hits), giving target 3. The OR
                // writes id 0 from id 1 (C-score: target 1) and id 3. The result, 1 and 3, shows
                // that a NOT's output is there when an OR reads it.
                Check("1,3", Ops(or: new[] { 0, 1, 3 }, not: new[] { 3, 2 }), When(1, "score_c_score", "20"), When(2, "number of hits", "1"));
                // Inverting the C-score condition passes targets 2 and 3.
                Check("2,3", Ops(not: new[] { 0, 1 }), When(1, "score_c_score", "20"));
            }
        }

        [Fact]
        public void UnknownConditionFieldOrActionTypeAndMissingOperationThrow()
        {
            // Every case must throw during Convert. Provider, manager and folder are null there,
            // so the check happens before any search could run.
            void Throws(string message, string failAction, Condition condition)
            {
                SearchTree tree = Tree(Step("AM", AbsoluteMass(), Act("save", "a"), Act(failAction, "b"), condition));
                // Assert.Throws<Exception> passes only for an exception of exactly type Exception,
                // not a subclass.
                Assert.Contains(message, Assert.Throws<Exception>(() => new HTSearchTreeConverter(null, null, null, null, new double[0], 5).Convert(tree)).Message);
            }

            Throws("score_z", "save", When(0, "score_z", "1"));
            Throws("mail", "mail", When(0, "number of hits", "1"));
            // Condition 1 exists, but no operation writes id 0, and the message names the missing
            // id.
            Throws("Operation 0", "save", When(1, "number of hits", "1"));
        }

        [Fact]
        public void SearchReachedTwiceIsOneNodeAndResultsBasedSearchUsesOnlyTheReferenceSearchsGenes()
        {
            using (var folder = new TempFolder())
            {
                CreateWarehouse(folder.Path);
                string file = folder.File("[sourcefile].puf");
                PredefinedSearch[] steps =
                {
                    Step("AM", AbsoluteMass(), Act("run search", "GRAM"), Act("run search", "GRAM"), When(0, "number of hits", "1")),
                    Step("GRAM", Gram("[search:AM]"), Act("save", file), Act("save", file), When(0, "number of hits", "1"))
                };
                // Both actions of AM point at GRAM, so the converted graph reaches GRAM twice.
                // Assert.Same shows that both paths share one node.
                IHighThroughputNode root = new HTSearchTreeConverter(Provider.Value, null, null, folder.Path, new[] { Mass(Gene1), Mass(Gene3) }, 5).Convert(Tree(steps));
                List<ResultsBasedSearchHTNode> gram = root.GetDescendants().OfType<ResultsBasedSearchHTNode>().ToList();
                Assert.Equal(2, gram.Count);
                Assert.Same(gram[0], gram[1]);

                // Listed first, GRAM is converted before AM reaches it, and AM takes that node.
                gram = new HTSearchTreeConverter(Provider.Value, null, null, folder.Path, new double[0], 5).Convert(Tree(steps[1], steps[0]))
                    .GetDescendants().OfType<ResultsBasedSearchHTNode>().ToList();
                // The second tree lists the same steps in reverse order and must still give a
                // single shared GRAM node.
                Assert.Equal(2, gram.Count);
                Assert.Same(gram[0], gram[1]);

                // Both targets hold the ions of genes 1 and 3; each precursor lies on one of them.
                double[] ions = Ladder(Gene1, 2, 12, true).Concat(Ladder(Gene3, 2, 12, true)).ToArray();
                // Both targets carry the ladders of genes 1 and 3. GRAM must therefore search only
                // the gene AM found for each target, or each file would show both genes.
                root.Process(new[] { History(1, "one.raw", Mass(Gene1), ions), History(3, "three.raw", Mass(Gene3), ions) }
                    .ToDictionary(h => h.Target.Id, h => (ITargetHistory)h));
                foreach (string gene in new[] { "1", "3" })
                {
                    // [sourcefile] becomes one or three, the name of each target's raw file.
                    XElement experiment = Experiments(file.Replace("[sourcefile]", gene == "1" ? "one" : "three")).Single();
                    Assert.Equal("absolute_mass:" + gene + " gram:" + gene, Searches(experiment));
                    // The GeneIDList written for GRAM holds the one gene that AM found for this
                    // target.
                    Assert.Equal(new[] { gene }, experiment.Descendants("GeneIDList").Descendants("item").Select(i => i.Attribute("value").Value));
                }
            }
        }

        /// <summary>
        /// Target 1's precursor is monoisotopic and target 2's is average. The filter's type text
        /// decides which of them passes: "monoisotopic" keeps 1, and "Average mass" keeps 2.
        /// </summary>
        [Fact]
        public void TargetFilterTakesTheAverageMassWhenItsMassTypeTextSaysAverageInAnyCase()
        {
            using (var folder = new TempFolder())
            {
                CreateWarehouse(folder.Path);
                foreach (string[] massType in new[] { new[] { "monoisotopic", "1" }, new[] { "Average mass", "2" } })
                {
                    // Success and fail both save to kept.puf. Any target that reaches AM is
                    // therefore written, and the file shows only what the filter let through.
                    SearchTree tree = Tree(Step("AM", AbsoluteMass(), Act("save", folder.File("kept.puf")), Act("save", folder.File("kept.puf")), When(0, "number of hits", "1")));
                    tree.PufFilter.MinIntactMass.Type = massType[0];
                    File.Delete(folder.File("kept.puf"));
                    Run(tree, folder.Path, null, null,
                        History(1, "a.raw", 1500, Ions(3)),
                        History(2, "a.raw", 1500, Ions(3), MassType.Average));
                    Assert.Equal(massType[1], string.Join(",", Ids(folder.File("kept.puf"))));
                }
            }
        }

        private static void CreateWarehouse(string folder)
        {
            var submitter = new SQLiteBulkGeneSubmitter(folder, "wh");
            foreach (var gene in new[] { Tuple.Create(1, Gene1), Tuple.Create(2, Gene2), Tuple.Create(3, Gene3) })
            {
                // Each gene gets the header ">P<id>, ACC<id> test protein" and one unmodified form
                // whose mono and average masses come from Mass.
                submitter.SubmitGene(gene.Item1, ">P" + gene.Item1 + ", ACC" + gene.Item1 + " test protein", gene.Item2,
                    new[] { new ProteinForm { Sequence = gene.Item2, MonoMass = Mass(gene.Item2), AverageMass = Mass(gene.Item2, MassType.Average) } });
            }
        }

        private static double Mass(string sequence, MassType type = MassType.Monoisotopic)
        {
            // The mass is water plus the sum of the residue masses of the chosen type. For "MK",
            // that is water + M + K.
            return Provider.Value.GetWaterMass(type) + sequence.Sum(r => type == MassType.Monoisotopic
                ? Provider.Value.GetAminoAcid(r).MonoisotopicMass : Provider.Value.GetAminoAcid(r).AverageMass);
        }

        /// <summary>
        /// The neutral b ions (first residues) from..to of the sequence, with the y ions if asked.
        /// </summary>
        private static double[] Ladder(string sequence, int from, int to, bool withY)
        {
            // The b ion of length i is the mass of the first i residues without water, and the y
            // ion of length i is the last i residues with water. Ladder(Gene1, 2, 12, true) gives
            // 11 b and 11 y masses.
            IEnumerable<double> b = Enumerable.Range(from, to - from + 1).Select(i => Mass(sequence.Substring(0, i)) - Provider.Value.GetWaterMass(MassType.Monoisotopic));
            IEnumerable<double> y = Enumerable.Range(from, to - from + 1).Select(i => Mass(sequence.Substring(sequence.Length - i)));
            return (withY ? b.Concat(y) : b).ToArray();
        }

        private static double[] Ions(int count)
        {
            // Ions(3) gives 100.5, 201 and 301.5, which no search is expected to match to a gene.
            return Enumerable.Range(1, count).Select(i => 100.5 * i).ToArray();
        }

        /// <summary>
        /// The precursor is mapped to spectrum 1, and all fragments go to one CID spectrum 2 with
        /// ids 1..n. The file name is passed with the target to TargetHistory.
        /// </summary>
        private static TargetHistory History(int id, string file, double precursor, IEnumerable<double> fragments, MassType type = MassType.Monoisotopic)
        {
            var target = new Target { Id = id };
            target.CreateAndAddMapping(new Spectrum(1), Neutral(1, precursor, type));
            var ms2 = new Spectrum(2) { FragmentationMethodId = "CID" };
            int fragmentId = 0;
            foreach (double fragment in fragments)
            {
                // Fragments are always monoisotopic, whatever type the precursor has.
                target.CreateAndAddMapping(ms2, Neutral(++fragmentId, fragment, MassType.Monoisotopic));
            }
            return new TargetHistory(target, file);
        }

        private static NeutralMass Neutral(int id, double mass, MassType type)
        {
            var result = new NeutralMass { Id = id, Mass = mass, MassType = type, Intensity = 1 };
            // The m/z is the neutral mass plus one proton, 1.00727646688, as for charge 1.
            result.CreateAndAddChargeStateObservation(new SpectrumSummary()).Mz = mass + 1.00727646688;
            return result;
        }

        private static AbsoluteMassSearch AbsoluteMass()
        {
            // An intact tolerance of 2 Da is why the precursor 50 Da off fails AM in the tree
            // test.
            return new AbsoluteMassSearch
            {
                SearchParameters = new AbsoluteMassSearchParameters
                {
                    Database = new Warehouse("Warehouse", "wh"),
                    IntactTolerance = new libPUF.Tolerance(2, libPUF.MassUnit.Daltons),
                    FragmentTolerance = new libPUF.Tolerance(10, libPUF.MassUnit.PartsPerMillion),
                    HitCriteria = new HitCriteria(3, 5),
                }
            };
        }

        private static GRAMSearch Gram(string geneId)
        {
            var parameters = new GRAMSearchParameters
            {
                Database = new Warehouse("Warehouse", "wh"),
                FragmentTolerance = new libPUF.Tolerance(10, libPUF.MassUnit.PartsPerMillion),
                HitCriteria = new HitCriteria(3, 5),
            };
            // The gene id text goes into the list as given. The tests give "[search:AM]", and the
            // written GeneIDList then holds the gene AM found.
            parameters.GeneIDList.IDs.Add(geneId);
            return new GRAMSearch { SearchParameters = parameters };
        }

        private static SearchTree Tree(params PredefinedSearch[] steps)
        {
            // Each test target has 1 to 1000 fragments and a precursor mass above 0, so the filter
            // passes every target unless a test changes the mass type text.
            var tree = new SearchTree { PufFilter = new PufFilter { MinFrags = 1, MaxFrags = 1000, MinIntactMass = new IntactMassLimit { Val = 0, Type = "monoisotopic" } } };
            tree.PredefinedSearchList.AddRange(steps);
            return tree;
        }

        private static PredefinedSearch Step(string name, libPUF.Search search, HtAction success, HtAction fail, params Condition[] conditions)
        {
            var step = new PredefinedSearch { Name = name, Search = search, Rule = new Rule { Success = success, Fail = fail } };
            // The conditions are only stored here. Without operations, condition 0 alone decides
            // the rule.
            step.Rule.ConditionList.Conditions.AddRange(conditions);
            return step;
        }

        private static HtAction Act(string type, string destination)
        {
            return new HtAction { Type = type, Destination = destination };
        }

        private static Condition When(int id, string field, string value)
        {
            return new Condition { ID = id, Field = field, Value = value };
        }

        /// <summary>
        /// Operations given as out, in1[, in2].
        /// </summary>
        private static Operations Ops(int[] and = null, int[] or = null, int[] not = null)
        {
            var operations = new Operations();
            // Each list gets at most one operation. The array is read as out, in1, in2, so the and
            // array { 0, 1, 2 } writes id 0 from ids 1 and 2.
            if (and != null) operations.Ands.Add(new BinaryOperation { Out = and[0], In1 = and[1], In2 = and[2] });
            if (or != null) operations.Ors.Add(new BinaryOperation { Out = or[0], In1 = or[1], In2 = or[2] });
            if (not != null) operations.Nots.Add(new Operation { Out = not[0], In1 = not[1] });
            return operations;
        }

        private static void Run(SearchTree tree, string folder, IPufHomeManager manager, string repo, params TargetHistory[] histories)
        {
            // Every target's precursor masses go to the converter. Histories are keyed by target
            // id, so two histories with the same id would make ToDictionary throw.
            new HTSearchTreeConverter(Provider.Value, manager, repo, folder, histories.SelectMany(h => h.Target.Precursors.Select(p => p.Mass)).ToList(), 5)
                .Convert(tree).Process(histories.ToDictionary(h => h.Target.Id, h => (ITargetHistory)h));
        }

        private static IEnumerable<XElement> Experiments(string pufFile)
        {
            return XDocument.Load(pufFile).Root.Elements("Experiment");
        }

        private static IEnumerable<string> Ids(string pufFile)
        {
            // A missing file counts as no experiments instead of raising an error.
            return File.Exists(pufFile) ? Experiments(pufFile).Select(e => e.Attribute("ID").Value) : new string[0];
        }

        /// <summary>
        /// Each search of the experiment as "type:gene,gene" of its hits.
        /// </summary>
        private static string Searches(XElement experiment)
        {
            // For example, "absolute_mass:1 gram:1" is an AM search and a GRAM search that each
            // hit gene 1. A search with no hits gives "type:".
            return string.Join(" ", experiment.Element("Searches").Elements().Select(s => s.Attribute("Type").Value + ":"
                + string.Join(",", s.Descendants("StandardHit").Select(h => h.Attribute("MatchingGeneID").Value))));
        }
    }
}
