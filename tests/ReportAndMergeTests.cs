/*
 * Exercises the repository report generator and the hit merger. The report tests build a SQLite
 * repository file from fixed projects, files, experiments and hits. They run SQLiteReportGenerator
 * through the Report helper and read the first table it fills. Its smaller helpers for accessions,
 * observed mass, PTM names and hit ordering are checked directly. The merge tests create a
 * uniquely named MariaDB database holding matching fragments and build a report table by hand.
 * They run HitMerger over a DataView, then read which rows stay Visible and the merge tree written
 * as CSV, and drop the database afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ProSightPC.Shared.HT;
using ProSightPC.Shared.Retriever;
using RepositoryReports;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    public class ReportGeneratorTests
    {
        /// <summary>
        /// Shared by every Report call in the class: the first call builds the database index and
        /// obtains the provider from the local server (user root, empty password), and later calls
        /// reuse that instance.
        /// </summary>
        private static WrappedMySqlStandardInformationProvider _provider;

        /// <summary>
        /// A repository file: project 1 holds a.raw (experiment 1: an absolute mass search with five
        /// hits, experiment 2: a sequence tag search with two) and b.raw (no experiments); project 2
        /// holds c.raw with one hit.
        /// </summary>
        private static string Repository(TempFolder folder)
        {
            string file = folder.File("repo.psph");
            TestData.CreateRepository(file);
            // Values that the assertions rely on: experiment 2's MS1 row has a NULL monoisotopic
            // mass, so only its average 12000.0 exists. The other_scores row gives hit 1 a C score
            // of 0.9. In results group 1, hits 1, 2 and 4 share the best E value 1e-7 while hit 3
            // has 1e-5. Hits 5 and 6 have no E value and sequence tag scores 5 and 3.
            TestData.Execute(file, @"
INSERT INTO project VALUES (1, 'Liver'), (2, 'Heart');
INSERT INTO file VALUES (1, 1, 'a.raw'), (2, 1, 'b.raw'), (3, 2, 'c.raw');
INSERT INTO ms_ms_experiment (ph_ms_ms_experiment_id, ph_file_id, exp, source, comment, fragmentation_method)
    VALUES (1, 1, 1, 'ESI', 'first', 'CID'), (2, 1, 2, 'ESI', 'second', 'ETD'), (3, 3, 1, 'ESI', '', 'CID');
INSERT INTO observed_ions (ph_ms_ms_experiment_id, type, ion_id, mass_monoisotopic, mass_average)
    VALUES (1, 'MS1', 1, 10000.5, 10005.0), (1, 'MS2', 1, 500.0, 500.2), (2, 'MS1', 1, NULL, 12000.0), (3, 'MS1', 1, 9000.0, 9004.0);
INSERT INTO analysis (ph_analysis_id, ph_ms_ms_experiment_id, search, type)
    VALUES (1, 1, 1, 'absolute_mass'), (2, 2, 1, 'sequence_tag'), (3, 3, 1, 'absolute_mass');
INSERT INTO results (ph_results_id, ph_analysis_id, intact_id) VALUES (1, 1, 1), (2, 2, 1), (3, 3, 1);
INSERT INTO hit (ph_hit_id, ph_results_id, hit_id, score_expected, mass_difference_ppm, ms_resid, description, seqtag_score, matching_frag_total) VALUES
    (1, 1, 1, 1e-7, -3, 'MAS(37)K', 'Histone H2A, P0C0S8', NULL, 12),
    (2, 1, 2, 1e-7, 1, 'MASK', 'Histone H2A, P0C0S8', NULL, 10),
    (3, 1, 3, 1e-5, 0.5, 'MASKE', 'Albumin, P02768', NULL, 4),
    (4, 1, 4, 1e-7, -1, 'MA(41)SK', 'Histone H2A, P0C0S8 | Histone H2A.1, Q6GZY4', NULL, 9),
    (5, 2, 1, NULL, 2, 'PEPT[+14.02]IDE', 'Ubiquitin, P0CG48', 5, 6),
    (6, 2, 2, NULL, 1, 'PEPTIDE', 'Ubiquitin, P0CG48', 3, 6),
    (7, 3, 1, 1e-9, 0, 'MK', 'Hemoglobin, P68871', NULL, 5);
INSERT INTO other_scores VALUES (1, 'c_score', 0.9);");
            return file;
        }

        /// <summary>
        /// Arguments go to the generator's constructor, with the repository path split into file
        /// name and folder. Category is a project id, and the tests pass 0 whenever byCategory is
        /// false. Files are file ids, and byCategory and byFiles switch those two filters on.
        /// </summary>
        private static DataTable Report(string repository, int category, IList<int> files, bool byCategory, bool byFiles,
            bool bestHit = false, string output = "", List<string> messages = null)
        {
            if (_provider == null)
            {
                MariaDb.EnsureDbIndex();
                _provider = WrappedMySqlStandardInformationProvider.GetAndFillCaches("root", "", "localhost");
            }

            var generator = new SQLiteReportGenerator(Path.GetFileName(repository), category, files, byCategory, byFiles,
                output, bestHit, Path.GetDirectoryName(repository), _provider);
            // Messages is null unless a caller passes a list, so the null-conditional drops
            // progress output in every other call.
            generator.StdOut += (s, e) => messages?.Add(e.Message);
            var ds = new DataSet();
            // The generator fills the DataSet passed by reference, and only its first table is
            // read.
            generator.GenerateReport(ref ds);
            return ds.Tables[0];
        }

        private static object[] Column(DataTable table, string name)
        {
            // Values come back boxed as stored, so expected arrays must use the column types: long
            // for Hit ID, int for Hit Index, and double or DBNull for masses and scores.
            return table.Rows.Cast<DataRow>().Select(r => r[name]).ToArray();
        }

        [Fact]
        public void ReportKeepsTheBestHitsOfEachResultsGroupInATableAndInAFile()
        {
            using (var folder = new TempFolder())
            {
                string repository = Repository(folder);
                var messages = new List<string>();
                // Category 1 with byCategory and no file list selects project Liver only, so hit 7
                // of project Heart is absent.
                DataTable table = Report(repository, 1, null, true, false, messages: messages);

                // Hit 3 has the best ppm but a worse E value; hit 5 beats hit 6 on sequence tag score.
                Assert.Equal(new object[] { 4L, 2L, 1L, 5L }, Column(table, "Hit ID"));
                // Hit Index ranks kept hits inside their results group. Hits 4 and 2 tie on |ppm|
                // 1, and the modified MA(41)SK sorts before the unmodified MASK. Hit 1 follows at
                // |-3|, and hit 5 restarts at 1 in the next group.
                Assert.Equal(new object[] { 1, 2, 3, 1 }, Column(table, "Hit Index"));
                Assert.Equal(new object[] { 1, 1, 1, 2 }, Column(table, "Experiment Number"));
                // Parenthesised ids become names from the generator's resid lookup. Hit 2 has none
                // and gets an empty string, and hit 5's bracketed mass is copied as written.
                Assert.Equal(new object[] { "N-acetyl-L-alanine (41)", "", "O-phospho-L-serine (37)", "[+14.02]" }, Column(table, "PTMs"));
                Assert.Equal(new object[] { "P0C0S8, Q6GZY4", "P0C0S8", "P0C0S8", "P0CG48" }, Column(table, "Accession Number"));
                // Experiment 1 has a monoisotopic MS1 mass of 10000.5. Experiment 2's is NULL, so
                // its average 12000.0 is used instead. The MS2 row plays no part.
                Assert.Equal(new object[] { 10000.5, 10000.5, 10000.5, 12000.0 }, Column(table, "Observed Mass Da"));
                Assert.Equal(new object[] { DBNull.Value, DBNull.Value, 0.9, DBNull.Value }, Column(table, "C Score"));
                // Category Name is the project name, Repository Name is the repository's file
                // name, and Search Type is the analysis type behind the row.
                Assert.Equal(new object[] { "Liver", "repo.psph", "a.raw", "sequence_tag", true },
                    new[] { "Category Name", "Repository Name", "File Name", "Search Type", "Visible" }.Select(c => table.Rows[3][c]));
                Assert.Equal(new[] { "Starting report...", "Querying repository...", "Processing data..." }, messages);

                string output = folder.File("report.txt");
                // File 1 (a.raw) with both filters selects the same four hits. With an output path
                // they are written as a header plus four tab-separated lines of 27 fields, and the
                // returned table is empty.
                Assert.Empty(Report(repository, 1, new[] { 1 }, true, true, output: output).Rows);
                string[][] lines = File.ReadAllLines(output).Select(l => l.Split('\t')).ToArray();
                Assert.Equal(5, lines.Length);
                Assert.All(lines, l => Assert.Equal(27, l.Length));
                // Spot checks of the header: field 6 holds the raw ms_resid sequence rather than
                // the PTM names shown in the table.
                Assert.Equal(new[] { "Repository", "Sequence", "Hit Index", "C Score" }, new[] { 0, 6, 19, 26 }.Select(i => lines[0][i]));
                Assert.Equal(new[] { "MA(41)SK", "MASK", "MAS(37)K", "PEPT[+14.02]IDE" }, lines.Skip(1).Select(l => l[6]));
                Assert.Equal(new[] { "1", "2", "3", "1" }, lines.Skip(1).Select(l => l[19]));
                Assert.Equal(new[] { "repo.psph", "Liver", "1", "absolute_mass", "P0C0S8, Q6GZY4" }, lines[1].Take(5));
            }
        }

        [Fact]
        public void BestHitOnlyAndFileFiltersNarrowTheReport()
        {
            using (var folder = new TempFolder())
            {
                string repository = Repository(folder);
                // Best hit only, with files 1 and 3 and no category filter, keeps one hit per
                // results group across both projects: 4, 5 and 7, each indexed 1.
                Assert.Equal(new object[] { 4L, 5L, 7L }, Column(Report(repository, 0, new[] { 1, 3 }, false, true, true), "Hit ID"));
                Assert.Equal(new object[] { 1, 1, 1 }, Column(Report(repository, 0, new[] { 1, 3 }, false, true, true), "Hit Index"));
                // Both filters apply together: category 2 holds only c.raw, so file 1 drops out
                // and only hit 7 remains.
                Assert.Equal(new object[] { 7L }, Column(Report(repository, 2, new[] { 1, 3 }, true, true), "Hit ID"));
                // b.raw has no experiments, and an empty file list matches no file, so both
                // reports come back empty.
                Assert.Empty(Report(repository, 1, new[] { 2 }, true, true).Rows);
                Assert.Empty(Report(repository, 1, new int[0], true, true).Rows);
                // With neither filter every project is reported: the four Liver hits, then hit 7.
                Assert.Equal(new object[] { 4L, 2L, 1L, 5L, 7L }, Column(Report(repository, 0, null, false, false), "Hit ID"));
            }
        }

        [Fact]
        public void AccessionsComeFromEveryPartOrElseFromAReversedEntry()
        {
            // Each '|' part yields the trimmed text after its comma. So "Keratin,A0A023" works
            // without a space, and "no accession", having no comma, contributes nothing.
            Assert.Equal(new[] { "P02768", "Q6GZY4-2", "A0A023" },
                SQLiteReportGenerator.GetAccessions("Albumin, P02768|no accession|Histone, Q6GZY4-2 | Keratin,A0A023"));
            // These two inputs show a reversed entry giving a single "R-" accession. It is taken
            // from between the bars of the ">sp|…|" entry, or from the text right after REVERSED.
            Assert.Equal(new[] { "R-Q6GZY4" }, SQLiteReportGenerator.GetAccessions("REVERSED,REVERS, >sp|Q6GZY4|decoy"));
            Assert.Equal(new[] { "R-Q6GZY4-2" }, SQLiteReportGenerator.GetAccessions("decoy REVERSEDQ6GZY4-2"));
            // Without a comma or a reversed marker the result is an empty sequence, not null.
            Assert.Empty(SQLiteReportGenerator.GetAccessions("Unknown protein"));
        }

        [Fact]
        public void ObservedMassIsMonoisotopicElseAverageElseZero()
        {
            // Monoisotopic wins when non-zero. Otherwise 0.0 or DBNull falls back to the average,
            // and DBNull for both gives 0.0.
            Assert.Equal(10.5, SQLiteReportGenerator.getObservedMass(10.5, 11.0));
            Assert.Equal(11.0, SQLiteReportGenerator.getObservedMass(0.0, 11.0));
            Assert.Equal(11.0, SQLiteReportGenerator.getObservedMass(DBNull.Value, 11.0));
            Assert.Equal(0.0, SQLiteReportGenerator.getObservedMass(DBNull.Value, DBNull.Value));
        }

        [Fact]
        public void PtmsNameParenthesisedIdsFirstAndKeepBracketedMasses()
        {
            // The null provider and empty names show that getPTM and getEmptyDataTable need only
            // what is passed to them.
            var generator = new SQLiteReportGenerator("r", 0, null, false, false, "", false, "", null);
            var resids = new Dictionary<string, string> { { "(37)", "phosphoserine" }, { "(41)", "acetylalanine" } };
            // Order is by kind, not position: the (37) and (41) names come first, in sequence
            // order, as "name (id)". The bracketed mass comes after them although [57.02] sits
            // between them in the sequence.
            Assert.Equal("phosphoserine (37), acetylalanine (41), [57.02]", generator.getPTM("S(37)C[57.02]A(41)K", resids));
            Assert.Equal("", generator.getPTM("PEPTIDE", resids));
            // An id missing from the dictionary is not skipped: the lookup's KeyNotFoundException
            // reaches the caller.
            Assert.Throws<KeyNotFoundException>(() => generator.getPTM("K(74)", resids));
        }

        [Fact]
        public void HitsSortBySmallerAbsolutePpmThenEarlierModification()
        {
            DataTable table = new SQLiteReportGenerator("r", 0, null, false, false, "", false, "", null).getEmptyDataTable();
            // Expected order: |ppm| 2 comes first. A(37)K and AK(5) at 4 sort by where the first
            // modification sits, position 2 before 3. The unmodified AK at |-4| = 4 follows them,
            // and the DBNull ppm row comes last.
            foreach (object[] row in new[] { new object[] { DBNull.Value, "A(1)K" }, new object[] { -4.0, "AK" }, new object[] { 2.0, "AK" },
                new object[] { 4.0, "AK(5)" }, new object[] { 4.0, "A(37)K" } })
            {
                DataRow dr = table.NewRow();
                dr["Mass Diff ppm"] = row[0];
                dr["Sequence"] = row[1];
                table.Rows.Add(dr);
            }

            List<DataRow> rows = table.Rows.Cast<DataRow>().ToList();
            rows.Sort(new HitComparer());
            Assert.Equal(new object[] { "AK", "A(37)K", "AK(5)", "AK", "A(1)K" }, rows.Select(r => r["Sequence"]));
            // The first row still holds its signed value 2.0.
            Assert.Equal(2.0, rows[0]["Mass Diff ppm"]);

            var comparer = new PTMComparer();
            // Only modification positions count: (37) and (41) on the same residue compare equal.
            Assert.Equal(0, comparer.Compare("A(37)CK", "A(41)CK"));
            Assert.Equal(1, comparer.Compare("AC(37)K", "A(41)CK"));
            // The first modifications tie at position 2, so the second decides: C at position 2
            // ranks before K at 3 and gives -1.
            Assert.Equal(-1, comparer.Compare("A(1)C(2)K", "A(1)CK(2)"));
            // A modified sequence sorts before an unmodified one, while two unmodified sequences
            // compare equal whatever their length.
            Assert.Equal(-1, comparer.Compare("ACK(4)", "ACK"));
            Assert.Equal(0, comparer.Compare("ACK", "ACKE"));
        }
    }

    public class HitMergerTests
    {
        /// <summary>
        /// A server repository holding fragment k of each hit as "B{k}" at 100 k + 0.5 Da plus the
        /// hit's offset.
        /// </summary>
        private static string CreateRepository(Dictionary<long, int[]> fragments, Func<long, int, double> offset)
        {
            // A unique name keeps runs apart. The schema script runs with foreign key checks off,
            // and the insert turns them off again in its own batch, since no hit rows are ever
            // created.
            string database = MariaDb.UniqueName("merge");
            MariaDb.Execute("mysql", "CREATE DATABASE " + database + ";");
            MariaDb.Execute(database, "SET foreign_key_checks = 0;\n" +
                File.ReadAllText(Path.Combine(TestData.BaseDirectory, "cgi-bin", "config", "pufhome_no_data.sql")));
            // Four values per fragment: hit id, k, name "B{k}" and mass. For hit 3 with k 2 the
            // offset gives 200.5 + 0.0005 = 200.5005.
            object[] values = fragments.SelectMany(f => f.Value.SelectMany(k => new object[] { f.Key, k, "B" + k, 100 * k + 0.5 + offset(f.Key, k) })).ToArray();
            // Placeholders @p0, @p1… follow the same flattened order, one group of four per row,
            // so values.Length / 4 is the row count.
            MariaDb.Execute(database, "SET foreign_key_checks = 0; INSERT INTO matching_fragments (ph_hit_id, matching_fragment_id, name, theoretical_mass) VALUES "
                + string.Join(", ", Enumerable.Range(0, values.Length / 4).Select(i => string.Format("(@p{0}, @p{1}, @p{2}, @p{3})", 4 * i, 4 * i + 1, 4 * i + 2, 4 * i + 3))) + ";", values);
            return database;
        }

        /// <summary>
        /// A report table with a visible row for each hit: its file, and its fragment count or DBNull.
        /// </summary>
        private static DataTable Report(params object[][] hits)
        {
            DataTable table = new SQLiteReportGenerator("r", 0, null, false, false, "", false, "", null).getEmptyDataTable();
            foreach (object[] hit in hits)
            {
                DataRow dr = table.NewRow();
                dr["File Name"] = hit[0];
                dr["Hit ID"] = hit[1];
                dr["Number of Matching Fragments"] = hit[2];
                // Every row gets the same ppm, so fragment counts decide the merges below.
                dr["Mass Diff ppm"] = 1.0;
                dr["Visible"] = true;
                table.Rows.Add(dr);
            }
            return table;
        }

        private static IEnumerable<long> VisibleHits(DataTable table)
        {
            // Only rows still marked Visible are taken, as hit ids in ascending order, so row
            // order in the table does not matter.
            return table.Rows.Cast<DataRow>().Where(r => (bool)r["Visible"]).Select(r => (long)r["Hit ID"]).OrderBy(h => h);
        }

        [Fact]
        public void HitsSharingMostFragmentsMergeIntoTheBetterOneAndTheTreeIsWritten()
        {
            // Hit 1 (a.raw, 10 fragments) shares B1-B6 with hit 3 (b.raw, 12; its masses 5 ppm off) and
            // B11-B14 with hit 2 (a.raw, 8); hit 4 (b.raw, 5) shares nothing.
            var fragments = new Dictionary<long, int[]>
            {
                { 1, new[] { 1, 2, 3, 4, 5, 6, 11, 12, 13, 14 } },
                { 2, new[] { 11, 12, 13, 14, 31, 32, 33, 34 } },
                { 3, new[] { 1, 2, 3, 4, 5, 6, 21, 22, 23, 24, 25, 26 } },
                { 4, new[] { 41, 42, 43, 44, 45 } }
            };
            // An offset of 0.0005 Da is about 4.98 ppm at B1 (100.5 Da) and about 0.83 ppm at B6
            // (600.5 Da).
            string database = CreateRepository(fragments, (hit, k) => hit == 3 && k < 7 ? 0.0005 : 0);
            using (var folder = new TempFolder())
            {
                try
                {
                    // Rows go in the order 3, 1, 4, 2 with counts 12, 10, 5 and 8. Hits 1 and 2
                    // are in a.raw, and 3 and 4 in b.raw.
                    DataTable table = Report(new long[] { 3, 1, 4, 2 }.Select(hit => new object[] { hit < 3 ? "a.raw" : "b.raw", hit, fragments[hit].Length }).ToArray());

                    string csv = folder.File("merge.csv");
                    new HitMerger(new MySqlPufHomeManager(), database, 5, 10, csv).merge(new DataView(table));
                    // Hit 1 (10 fragments) is hidden into hit 3 (12), and hit 2 (8) into hit 1,
                    // leaving 3 and 4 visible.
                    Assert.Equal(new[] { 3L, 4L }, VisibleHits(table));

                    // Roots worst first (4, then 3); 1 merged into 3 and 2 into 1, each one column further right.
                    Assert.Equal(new[] { "4:0", "3:0", "1:1", "2:2" }, TreeRows(csv, table));

                    // A view of one row is left alone and writes no file.
                    string single = folder.File("single.csv");
                    // The row filter leaves a single row in the view.
                    new HitMerger(new MySqlPufHomeManager(), database, 5, 10, single).merge(new DataView(table, "[Hit ID] = 4", "", DataViewRowState.CurrentRows));
                    Assert.False(File.Exists(single));
                    Assert.True((bool)table.Select("[Hit ID] = 4")[0]["Visible"]);
                }
                finally
                {
                    // Sits in finally so the server database is dropped even when an assertion
                    // fails.
                    MariaDb.Execute("mysql", "DROP DATABASE " + database + ";");
                }
            }
        }

        [Fact]
        public void AHitWithoutAFragmentCountIsHiddenInAMergeOverTwoFiles()
        {
            // In each file the other hits' fragments are all among the first's; tag hit 5 has no
            // count.
            var fragments = new Dictionary<long, int[]>
            {
                { 1, new[] { 1, 2, 3, 4, 5, 6 } },
                { 2, new[] { 1, 2, 3, 4 } },
                { 3, new[] { 21, 22, 23, 24, 25, 26, 27 } },
                { 4, new[] { 21, 22, 23, 24 } },
                { 5, new[] { 1, 2, 3 } }
            };
            string database = CreateRepository(fragments, (hit, k) => 0);
            using (var folder = new TempFolder())
            {
                try
                {
                    // Hit 5's DBNull count sits in a.raw beside hits 1 and 2.
                    DataTable table = Report(new object[] { "a.raw", 1L, 6 }, new object[] { "a.raw", 2L, 4 }, new object[] { "a.raw", 5L, DBNull.Value },
                        new object[] { "b.raw", 3L, 7 }, new object[] { "b.raw", 4L, 4 });
                    string csv = folder.File("merge.csv");
                    new HitMerger(new MySqlPufHomeManager(), database, 5, 10, csv).merge(new DataView(table));
                    // Inside a.raw, hits 2 and 5 fold into 1; inside b.raw, hit 4 folds into 3.
                    Assert.Equal(new[] { 1L, 3L }, VisibleHits(table));

                    // Hit 5, merged into 1, is not written; hit 1's other child still is, under it.
                    Assert.Equal(new[] { "1:0", "2:1", "3:0", "4:1" }, TreeRows(csv, table));
                }
                finally
                {
                    MariaDb.Execute("mysql", "DROP DATABASE " + database + ";");
                }
            }
        }

        /// <summary>
        /// Each row of a merge tree file as "hit:depth", the depth being its leading blank cells.
        /// </summary>
        private static IEnumerable<string> TreeRows(string csv, DataTable table)
        {
            int hitColumn = table.Columns["Hit ID"].Ordinal;
            // Each line is quoted fields joined by ",". The outer quotes are cut off and the rest
            // is split on the quote-comma-quote separator.
            return File.ReadAllLines(csv).Select(l => l.Substring(1, l.Length - 2).Split(new[] { "\",\"" }, StringSplitOptions.None)).Select(f =>
            {
                // Depth is the count of leading empty fields, and the row's own columns follow
                // them, so the hit id lies hitColumn fields further on. A "2:2" line has two empty
                // fields before its row.
                int depth = f.TakeWhile(c => c == "").Count();
                return f[depth + hitColumn] + ":" + depth;
            });
        }
    }
}
