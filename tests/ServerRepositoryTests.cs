/*
 * Tests MySqlPufHomeManager, which keeps each repository of projects, files and PUF experiments in
 * its own MariaDB database. EveryKind builds an experiment with one search of each kind, using
 * Fill for the parameters and Standard for the hits. Tests store it, read it back, and compare the
 * two by saving each through a DataSet and comparing the XML text. Export and import are checked
 * with CHECKSUM TABLE over the tables in Tables, and replacement and rollback with the row counts
 * of those tables. Every database comes from Name, which records it so that Dispose drops it when
 * the test ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using libPUF;
using MySql.Data.MySqlClient;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    /// <summary>
    /// The server repository against the tests' MariaDB; experiments are compared as saved PUF XML.
    /// Values have few digits: the manager writes some doubles with ToString().
    /// </summary>
    public sealed class ServerRepositoryTests : IDisposable
    {
        /// <summary>
        /// These are the thirteen tables that RowCounts and Checksums read, in this order, so the
        /// two strings compare table by table.
        /// </summary>
        private static readonly string[] Tables = { "project", "file", "ms_ms_experiment", "observed_ions", "analysis", "parameter_list",
            "modification_list", "seq_tag", "results", "hit", "other_scores", "matching_fragments", "matching_tag_list" };
        /// <summary>
        /// Standard(n) gives hit n the first n of these scores, for example hit 2 gets
        /// mcluckey_score and expected.
        /// </summary>
        private static readonly string[] ScoreNames = { "mcluckey_score", "expected", "p_score", "lambda", "z_score" };
        private readonly MySqlPufHomeManager _manager = new MySqlPufHomeManager();
        /// <summary>
        /// Holds every database name Name handed out; xUnit disposes the instance after each test,
        /// which drops them all.
        /// </summary>
        private readonly List<string> _databases = new List<string>();

        public void Dispose()
        {
            // DROP DATABASE IF EXISTS also covers databases a test has already deleted, such as
            // the copy in the round-trip test.
            foreach (string database in _databases)
            {
                MariaDb.Execute("mysql", "DROP DATABASE IF EXISTS " + database + ";");
            }
        }

        [Fact]
        public void ExperimentOfEverySearchKindRoundTripsThroughExportAndImport()
        {
            string name = Name(), copy = Name();
            // With projects ordered by key, the names come out in creation order: the two created
            // here and then gamma, which is added next.
            _manager.CreatePufHome(name, new[] { "alpha", "beta" });
            int beta = _manager.GetProjectId(name, "beta");
            int gamma = _manager.AddProject(name, "gamma");
            Assert.Equal(new[] { "alpha", "beta", "gamma" }, _manager.GetProjects(name).OrderBy(p => p.Key).Select(p => p.Value));
            int file = _manager.AddFile(name, beta, "/data/run7.puf");
            _manager.AddFile(name, gamma, "/data/run8.puf");
            // Filtering by project returns only beta's file, while the unfiltered call returns the
            // files of both projects.
            Assert.Equal(new[] { "/data/run7.puf" }, _manager.GetFiles(name, beta).Values);
            Assert.Equal(2, _manager.GetFiles(name).Count);

            Experiment experiment = EveryKind(3, "first");
            _manager.AddExperiment(name, beta, file, experiment);
            Assert.Equal(new[] { 3 }, _manager.GetExperiments(name, file).Values);
            Assert.Equal(Xml(experiment), Xml(_manager.GetExperiment(name, file, 3)));

            using (var folder = new TempFolder())
            {
                // ExportPufHome returns one entry for each repository named, so Single takes the
                // one export, which is then imported under the new name.
                _manager.ImportPufHome(copy, _manager.ExportPufHome(folder.Path, new[] { name }).Single());
            }
            // Matching checksums mean every table in the copy has the same contents, ids included,
            // so the same file id finds the experiment again.
            Assert.Equal(Checksums(name), Checksums(copy));
            Assert.Equal(Xml(experiment), Xml(_manager.GetExperiment(copy, file, 3)));

            // Hits 1 to 5 are the standard hits, hit 6 the sequence tag hit, which has no fragments.
            var hits = Enumerable.Range(1, 6).ToDictionary(i => (long)i, i => i);
            // B2 and Y4 come only from hit 1, while C3 and Z5 occur in hits 1 to 5, so each of
            // those two lists five hits.
            Assert.Equal(new[] { "BIon B2 200.5 1", "YIon Y4 450.75 1", "CIon C3 300.25 1,2,3,4,5", "ZIon Z5 550.5 1,2,3,4,5" },
                _manager.GetIons(hits, copy).GetIons().Select(v => v.Type + " " + v.Name + " " + v.Mass + " " + string.Join(",", v.Hits.OrderBy(h => h))));

            _manager.DeletePufHome(copy);
            // After deletion, no database matching the copy's name may remain on the server.
            Assert.Null(MariaDb.Scalar("mysql", "SHOW DATABASES LIKE @p0", copy));
        }

        [Fact]
        public void UnknownExperimentIsNullAndUnknownStoredKindsThrow()
        {
            int file;
            string name = Repository(out file);
            Assert.Null(_manager.GetExperiment(name, file, 5));
            // Searches are numbered 1 to 6 in EveryKind, and search 2 is the one the following
            // updates rewrite.
            _manager.AddExperiment(name, 1, file, EveryKind(5, "x"));

            // A fragmentation method the reader does not recognize makes GetExperiment throw,
            // naming the stored value in the message.
            MariaDb.Execute(name, "UPDATE ms_ms_experiment SET fragmentation_method = 'PSD';");
            Assert.Equal("Unknown fragmentation method: PSD", Assert.Throws<Exception>(() => _manager.GetExperiment(name, file, 5)).Message);
            // Restores ETD so that only the search type is wrong for the next read.
            MariaDb.Execute(name, "UPDATE ms_ms_experiment SET fragmentation_method = 'ETD'; UPDATE analysis SET type = 'top_down' WHERE search = 2;");
            Assert.Equal("Unknown search type: top_down", Assert.Throws<Exception>(() => _manager.GetExperiment(name, file, 5)).Message);

            // A stored "null" search is left out.
            MariaDb.Execute(name, "UPDATE analysis SET type = 'null' WHERE search = 2;");
            // Search 2 is dropped from the result, while the other searches keep their ids.
            Assert.Equal(new[] { 1, 3, 4, 5, 6 }, _manager.GetExperiment(name, file, 5).Searches.Select(s => s.ID));
        }

        [Fact]
        public void AddingAnExperimentAgainReplacesItAndAFailingInsertRollsBackTheWholeExperiment()
        {
            int file;
            string name = Repository(out file);
            _manager.AddExperiment(name, 1, file, EveryKind(4, "old"));
            // Storing the same experiment id again must leave every table with the same row count,
            // so the old rows are removed rather than added to.
            string rows = RowCounts(name);
            Experiment replacement = EveryKind(4, "new");
            _manager.AddExperiment(name, 1, file, replacement);
            Assert.Equal(rows, RowCounts(name));
            Assert.Equal(Xml(replacement), Xml(_manager.GetExperiment(name, file, 4)));

            // The fragment of the last standard hit has no name: its insert fails after all else.
            Experiment failing = EveryKind(4, "failing");
            // A fragment with a null name is expected to make the matching_fragments insert fail.
            var broken = new MatchingMass(null, 100.5);
            broken.Matches.Add(new Match(1, 0.5, 5));
            // Search index 4 is the single-protein search, whose hit is Standard(5), the last
            // standard hit.
            StandardHit hit = HitsOf(failing, 4).OfType<StandardHit>().Single();
            hit.MatchingFragmentList = new MatchingMassList();
            hit.MatchingFragmentList.Add(broken);
            // The row counts and the stored XML match the replacement afterwards, so nothing from
            // the failing experiment stays in the database.
            Assert.Throws<DatabaseException>(() => _manager.AddExperiment(name, 1, file, failing));
            Assert.Equal(rows, RowCounts(name));
            Assert.Equal(Xml(replacement), Xml(_manager.GetExperiment(name, file, 4)));

            // Masses and intensities are stored whole under a culture with a decimal comma.
            TestData.InGermanCulture(() =>
            {
                // The same replacement is written again, so the read-back XML must match it
                // exactly.
                _manager.AddExperiment(name, 1, file, replacement);
                Assert.Equal(Xml(replacement), Xml(_manager.GetExperiment(name, file, 4)));
            });
        }

        [Fact]
        public void GetIonsOfNoHitsAnswersWithoutAServer()
        {
            var manager = new MySqlPufHomeManager("localhost", 1);
            // An empty hit dictionary yields no ions, even for a repository name that does not
            // exist.
            Assert.Empty(manager.GetIons(new Dictionary<long, int>(), "no_such_repository").GetIons());
        }

        [Fact]
        public void MatchesOfOneNameAreRegroupedAndHitsWithoutFragmentsKeepTheirIonCounts()
        {
            int file;
            string name = Repository(out file);
            Experiment experiment = EveryKind(8, "x");
            // Hit 1's fragments are replaced by two entries named B3 with the same mass and one
            // Y2; the two B3 entries hold matches 2 and 1.
            StandardHit grouped = HitsOf(experiment, 0).OfType<StandardHit>().Single();
            grouped.MatchingFragmentList = new MatchingMassList();
            AddFragment(grouped.MatchingFragmentList, "B3", 300.5, new Match(2, 0.25, 2.5));
            AddFragment(grouped.MatchingFragmentList, "Y2", 250.5, new Match(3, 0.75, 7.5));
            AddFragment(grouped.MatchingFragmentList, "B3", 300.5, new Match(1, 0.5, 5));
            StandardHit counted = HitsOf(experiment, 1).OfType<StandardHit>().Single();
            // This hit has no fragments, but it carries a total of 5 and per-type counts of B 3
            // and Y 2.
            counted.MatchingFragmentList = new MatchingMassList { TotalIons = 5 };
            counted.MatchingFragmentList.Attributes["B-Ions"] = 3;
            counted.MatchingFragmentList.Attributes["Y-Ions"] = 2;
            _manager.AddExperiment(name, 1, file, experiment);

            Experiment read = _manager.GetExperiment(name, file, 8);
            MatchingMassList list = HitsOf(read, 0).OfType<StandardHit>().Single().MatchingFragmentList;
            // The two B3 entries come back as one fragment holding both matches, and Y2 keeps its
            // single match.
            Assert.Equal(new[] { "B3 300.5 1:0.5:5 2:0.25:2.5", "Y2 250.5 3:0.75:7.5" }, list.Cast<MatchingMass>().Select(m => m.Name + " "
                + m.TheoreticalMass + " " + string.Join(" ", m.Matches.OrderBy(x => x.ID).Select(x => x.ID + ":" + x.MassDifferenceDA + ":" + x.MassDifferencePPM))));
            // The total and the type counts are taken from the two distinct fragment names, so
            // each type counts one.
            Assert.Equal(2, list.TotalIons);
            Assert.Equal("B-Ions=1 Y-Ions=1", Counts(list));

            list = HitsOf(read, 1).OfType<StandardHit>().Single().MatchingFragmentList;
            Assert.Empty(list.Cast<object>());
            Assert.Equal(5, list.TotalIons);
            // The stored counts come back unchanged, and C-Ions and Zdot-Ions are added with count
            // 0.
            Assert.Equal("B-Ions=3 C-Ions=0 Y-Ions=2 Zdot-Ions=0", Counts(list));
        }

        private string Name()
        {
            string name = MariaDb.UniqueName("ph");
            _databases.Add(name);
            return name;
        }

        private string Repository(out int file)
        {
            // Registers the name for Dispose before the database is created, so it is dropped even
            // if creation fails partway.
            string name = Name();
            _manager.CreatePufHome(name);
            // Each repository gets one project named p with one file, and the file's id is
            // returned through the out parameter.
            file = _manager.AddFile(name, _manager.AddProject(name, "p"), "run.puf");
            return name;
        }

        private static string RowCounts(string database)
        {
            // Joins the count of each table in Tables order; for example, counts 1, 0 and 4 give
            // "1,0,4".
            return string.Join(",", Tables.Select(t => MariaDb.Scalar(database, "SELECT COUNT(*) FROM " + t)));
        }

        private static string Checksums(string database)
        {
            var checksums = new List<object>();
            using (MySqlConnection connection = MariaDb.Open(database))
            using (var command = new MySqlCommand("CHECKSUM TABLE " + string.Join(", ", Tables), connection))
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    checksums.Add(reader[1]);
                }
            }
            return string.Join(",", checksums);
        }

        private static string Counts(MatchingMassList list)
        {
            // Ordinal sorting gives B-Ions, C-Ions, Y-Ions and Zdot-Ions in that order, so the
            // strings compare consistently.
            return string.Join(" ", list.Attributes.OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => a.Key + "=" + a.Value));
        }

        private static string Xml(Experiment experiment)
        {
            // The experiment is saved as the only one in a new DataSet, and the file is read
            // before the temporary folder is disposed.
            using (var folder = new TempFolder())
            {
                var dataSet = new DataSet();
                dataSet.AddExperiment(experiment);
                dataSet.SavePuf(folder.File("e.puf"));
                return File.ReadAllText(folder.File("e.puf"));
            }
        }

        private static IEnumerable<IHit> HitsOf(Experiment experiment, int search)
        {
            // search is a position in Searches, not a search ID: position 0 holds the search with
            // ID 1.
            return experiment.Searches[search].Results.HitLists.SelectMany(l => l.Hits);
        }

        /// <summary>
        /// An experiment holding one search of each kind (ids 1 to 6), each with a hit for intact 1.
        /// </summary>
        private static Experiment EveryKind(long id, string comment)
        {
            // The ETD method, the CZ ion pair, two intact masses and two fragments fill every part
            // of the instrument data that gets stored.
            var experiment = new Experiment { ID = id, Source = "run7.raw", Comment = comment };
            InstrumentData data = experiment.InstrumentData;
            data.FragmentationMethod = FragmentationMethod.ETD;
            data.IonPair.Name = "CZ";
            data.addIntact(new MassNode(1000.5, 1001.25, 9991.5, 9997.75, 2500));
            data.addIntact(new MassNode(1200.5, 1201.25, 11991.5, 11997.75, 1250.5));
            data.addFragment(new MassNode(301.25, 301.5, 300.25, 300.5, 120));
            data.addFragment(new MassNode(551.5, 551.75, 550.5, 550.75, 80.5));

            var gram = new GRAMSearchParameters();
            gram.GeneIDList.IDs.AddRange(new[] { "YAL001C", "YBR002W" });
            var grbm = new GRBMSearchParameters();
            grbm.GeneIDList.IDs.Add("YCL003W");
            var tags = new TagList();
            tags.Add(new Tag { TagName = "PEP", FragmentsUsed = "1 2 3 4" });
            // The tag name L'K contains an apostrophe, as do the search comments and the warning,
            // so quoted text must come back unchanged.
            tags.Add(new Tag { TagName = "L'K", FragmentsUsed = "2 5" });
            var sequence = new Sequence { Resid = "MAC(37)DE", Format = "MACDE", Display = "M A C D E" };
            var searches = new Search[]
            {
                new AbsoluteMassSearch { SearchParameters = Fill(new AbsoluteMassSearchParameters(), 1) },
                new BiomarkerSearch { SearchParameters = Fill(new BiomarkerSearchParameters { NeuroPeptide = true }, 2) },
                new GRAMSearch { SearchParameters = Fill(gram, 3) },
                new GRBMSearch { SearchParameters = Fill(grbm, 4) },
                new SingleProteinSearch { SearchParameters = Fill(new SingleProteinSearchParameters { Sequence = sequence }, 5) },
                new SequenceTagSearch
                {
                    SearchParameters = Fill(new SequenceTagSearchParameters { CompilerTolerance = 15.5, MinimumTagScore = 2.5, MinimumTagSize = 3 }, 6),
                    TagList = tags,
                },
            };
            for (int i = 0; i < searches.Length; i++)
            {
                // IDs run from 1 to 6 in array order: absolute mass, biomarker, GRAM, GRBM, single
                // protein, then sequence tag.
                searches[i].ID = i + 1;
                searches[i].Comment = "search '" + (i + 1) + "'";
                searches[i].Results = new Results();
                var hits = new HitList(1);
                // The first five searches get standard hits 1 to 5, and the sixth gets sequence
                // tag hit 6, whose tags name the two tags in the tag list.
                hits.Add(i < 5 ? Standard(i + 1) : (IHit)new SequenceTagHit(6, "tag protein")
                {
                    MatchingGeneID = 46, Score = 8.5, MatchingSequence = sequence, MatchingTags = new ArrayList { "PEP", "L'K" },
                });
                searches[i].Results.HitLists.Add(hits);
                experiment.Searches.Add(searches[i]);
            }
            // Only the first search gets a second, empty hit list and a legend and warning, so
            // both empty and filled results are stored.
            searches[0].Results.HitLists.Add(new HitList(2));
            searches[0].Results.Legend = "red: good";
            searches[0].Results.Warning = "it's low";
            return experiment;
        }

        /// <summary>
        /// Sets every parameter the kind has, from n.
        /// </summary>
        private static T Fill<T>(T parameters, int n) where T : ISearchParameters
        {
            // Every kind gets a fixed modification naming n, so the stored parameters of each
            // search differ.
            parameters.FixedModificationList["C"] = "carbamidomethyl " + n;
            if (parameters is ISpDatabase database)
            {
                database.Database = new Warehouse("Yeast " + n, "yeast_" + n);
                database.TerminalModificationList["AA0041"] = "N-acetyl";
            }
            if (parameters is ISpAbsoluteMassInput intact)
            {
                // The intact tolerance is n + 0.5 Da, for example 3.5 Da for n = 3.
                intact.IntactTolerance = new Tolerance(n + 0.5, MassUnit.Da);
            }
            if (parameters is ISpAbsoluteMass intactType)
            {
                intactType.IntactMassType = MassType.Average;
            }
            if (parameters is ISpFragment fragment)
            {
                // The fragment tolerance is 10 + n ppm, for example 13 ppm for n = 3.
                fragment.FragmentTolerance = new Tolerance(10 + n, MassUnit.ppm);
                fragment.FragmentMassType = MassType.Average;
                fragment.DeltaM = true;
            }
            if (parameters is ISpMultiplexing multiplexing)
            {
                multiplexing.Multiplexing = true;
                // iTRAQ is on only for even n, so both settings are stored.
                multiplexing.ITraq = n % 2 == 0;
            }
            if (parameters is ISpDisulfide disulfide)
            {
                disulfide.Disulfide = true;
            }
            if (parameters is ISpFilter filter)
            {
                // HitCriteria receives n and 10n, for example 4 and 40 for n = 4; only odd n also
                // get a score criterion.
                filter.HitCriteria = new HitCriteria(n, 10 * n) { MinMatchesPercent = 12.5 };
                if (n % 2 == 1)
                {
                    filter.HitCriteria.Score = new HCScore { Type = "expected", Score = "0.001", Good = "low" };
                }
            }
            if (parameters is ISpPtmList ptms)
            {
                ptms.PTMList["AA0037"] = "O-phospho-L-serine";
                ptms.PTMList["AA0055"] = "N6-acetyl-L-lysine";
            }
            return parameters;
        }

        /// <summary>
        /// Hit n has the first n of the five standard scores, one other score and fragments C3 and
        /// Z5; hit 1 also B2 and Y4.
        /// </summary>
        private static StandardHit Standard(int n)
        {
            var hit = new StandardHit(n, "protein " + n)
            {
                MatchingGeneID = 40 + n, ProteinForm = 70 + n, BasicSeq = "MACDE", SignalP = n % 2 == 0, Propep = true, SequenceLength = 5,
                TheoreticalMass = 9990.25, MassDifferenceDA = 1.25, MassDifferencePPM = 125.5, Score = new Score(),
                MatchingSequence = new Sequence { Resid = "MAC(37)DE", Format = "MACDE", Display = "M A C D E" },
                MatchingFragmentList = new MatchingMassList(),
            };
            for (int i = 0; i < n; i++)
            {
                // For n = 3, the loop sets mcluckey_score to 0.5, expected to 1.5 and p_score to
                // 2.5.
                hit.Score[ScoreNames[i]] = i + 0.5;
            }
            // The one extra score has a name unique to the hit, for example ions_3 with the value
            // 4.5 for n = 3.
            hit.Score["ions_" + n] = n * 1.5;
            AddFragment(hit.MatchingFragmentList, "Z5", 550.5, new Match(2, 0.25, 4.5));
            AddFragment(hit.MatchingFragmentList, "C3", 300.25, new Match(1, -0.5, -16.5));
            if (n == 1)
            {
                AddFragment(hit.MatchingFragmentList, "B2", 200.5, new Match(3, 0.125, 6.25));
                AddFragment(hit.MatchingFragmentList, "Y4", 450.75, new Match(4, 0.375, 8.25));
            }
            return hit;
        }

        private static void AddFragment(MatchingMassList list, string name, double mass, params Match[] matches)
        {
            var matchingMass = new MatchingMass(name, mass);
            matchingMass.Matches.AddRange(matches);
            // The ion type is the first letter of the name, except that Z becomes Zdot: B3 gives B
            // and Z5 gives Zdot.
            string ionType = name[0] == 'Z' ? "Zdot" : name.Substring(0, 1);
            // Registers the ion type in the list before the fragment is added under it.
            list.InitIonsTypeHash(ionType, true);
            list.Add(matchingMass, ionType);
        }
    }
}
