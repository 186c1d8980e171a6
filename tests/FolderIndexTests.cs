/*
 * These tests check that the per-user ProSightPC folder is filled from the install files, and they
 * exercise SQLiteProSightDbIndex over a folder and over the shared core.db. MakeWarehouse and
 * MakeRepository build .pscw and .psph files in a TempFolder, and the index is then pointed at
 * that folder. The tier, modification-table and patch tests use only core.db, so they pass the
 * temp path as the data directory and call TestData.EnsureDefaultFolder first. CoreScalar reads
 * core.db over its own connection, so it sees what the index wrote and not what the index reports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using TopDown.Database;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    /// <summary>
    /// The per-user folder made from the install files, and the index of a folder of warehouse and
    /// repository files. The tests that change core.db put back what they change.
    /// </summary>
    public class FolderIndexTests
    {
        /// <summary>
        /// Gives the expected path under the user's Personal folder, so the assertions compare it
        /// with what ProSightUtility returns. For example, Personal("demo.puf") gives
        /// &lt;Personal&gt;/ProSightPC/demo.puf.
        /// </summary>
        private static string Personal(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ProSightPC", name);
        }

        /// <summary>
        /// Writes a warehouse of one gene per sequence, each with its forms as given.
        /// </summary>
        internal static void MakeWarehouse(string folder, string name, params string[][] genes)
        {
            // The warehouse file comes out as folder/name.pscw, and the index test reads
            // human.pscw by that name.
            var submitter = new SQLiteBulkGeneSubmitter(folder, name);
            // Gene ids count from 1. Both masses are 100 per character of the form text, so
            // "MS(37)GRGK", with 10 characters, gets 1000.
            for (int i = 0; i < genes.Length; i++)
            {
                // The first entry is also the gene's sequence, and every entry, the first
                // included, becomes a form. So { "MSGRGK", "MS(37)GRGK" } gives one gene with two
                // forms.
                submitter.SubmitGene(i + 1, "gene " + (i + 1), genes[i][0],
                    genes[i].Select(s => new ProteinForm { Sequence = s, MonoMass = 100 * s.Length, AverageMass = 100 * s.Length }));
            }
        }

        internal static void MakeRepository(string file, int experiments)
        {
            // The repository gets one project and one file, so ProjectCount and FileCount are 1
            // whatever the number of experiments.
            TestData.CreateRepository(file);
            TestData.Execute(file, "INSERT INTO project (ph_project_id, title) VALUES (1, 'p'); INSERT INTO file (ph_file_id, ph_project_id, path) VALUES (1, 1, 'a.puf');");
            for (int i = 1; i <= experiments; i++)
            {
                // The single value i fills both @p0 places, so experiment i has id i and exp i.
                TestData.Execute(file, "INSERT INTO ms_ms_experiment (ph_ms_ms_experiment_id, ph_file_id, exp, fragmentation_method) VALUES (@p0, 1, @p0, 'CID')", i);
            }
        }

        private static object CoreScalar(string sql, string name = null)
        {
            using (var connection = new SQLiteConnection("Data Source=" + ProSightUtility.GetCoreDatabaseFilePath()))
            {
                connection.Open();
                var command = new SQLiteCommand(sql, connection);
                command.Parameters.AddWithValue("@name", name);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// EnsureDefaultFolder runs three times: the first creates the folder, the second must copy
        /// a deleted file back, and the third must leave an edited file alone.
        /// </summary>
        [Fact]
        public void DefaultFolderGetsTheInstallFilesOnceAndThePathsNameThem()
        {
            string install = TestData.BaseDirectory;
            TestData.EnsureDefaultFolder();
            // Deleting search.xml while the folder exists checks that a missing install file is
            // copied again on the next call, not only when the folder is created.
            File.Delete(ProSightUtility.GetSearchFilePath());
            TestData.EnsureDefaultFolder();
            Assert.Equal(Personal(Path.Combine("Config", "core.db")), ProSightUtility.GetCoreDatabaseFilePath());
            Assert.Equal(Personal(Path.Combine("Config", "config.xml")), ProSightUtility.GetConfigFilePath());
            Assert.Equal(Personal(Path.Combine("Config", "search.xml")), ProSightUtility.GetSearchFilePath());
            Assert.True(File.Exists(ProSightUtility.GetCoreDatabaseFilePath()));
            Assert.Equal(File.ReadAllText(Path.Combine(install, "search.xml")), File.ReadAllText(ProSightUtility.GetSearchFilePath()));
            Assert.Equal(File.ReadAllText(Path.Combine(install, "data", "demo.puf")), File.ReadAllText(Personal("demo.puf")));

            string config = ProSightUtility.GetConfigFilePath();
            File.WriteAllText(config, "<config edited=\"1\" />");
            TestData.EnsureDefaultFolder();
            Assert.Equal("<config edited=\"1\" />", File.ReadAllText(config));
            // Copies the install's config.xml back over the marker, so the tests that come later
            // see the install config and not the edited one.
            File.Copy(Path.Combine(install, "cgi-bin", "config", "config.xml"), config, true);
        }

        [Fact]
        public void FolderIndexShowsItsWarehousesAndRepositoriesAndForgetsDeletedOnes()
        {
            using (var folder = new TempFolder())
            {
                // human gets gene 1 with two forms and gene 2 with one, which makes 2 genes and 3
                // forms. yeast gets 1 gene with 1 form.
                MakeWarehouse(folder.Path, "human", new[] { "MSGRGK", "MS(37)GRGK" }, new[] { "MKLV" });
                MakeWarehouse(folder.Path, "yeast", new[] { "MAD" });
                // Only yeast gets metadata rows. human's description and organism, with no rows
                // behind them, come back as "" and not null.
                TestData.Execute(folder.File("yeast.pscw"), "INSERT INTO db_metadata (key, value) VALUES ('description', 'budding yeast'), ('organism', 'S. cerevisiae')");
                MakeRepository(folder.File("results.psph"), 2);
                var index = new SQLiteProSightDbIndex(folder.Path);

                // The names are sorted first, because the index's own order is not asserted.
                List<CandidateWarehouseSummary> warehouses = index.GetCandidateWarehouseSummaries().OrderBy(w => w.Name).ToList();
                Assert.Equal(new[] { "human", "yeast" }, warehouses.Select(w => w.Name));
                Assert.Equal(new[] { 2, 1 }, warehouses.Select(w => w.GeneCount));
                Assert.Equal(new[] { 3, 1 }, warehouses.Select(w => w.FormCount));
                Assert.Equal(new[] { "", "budding yeast" }, warehouses.Select(w => w.Description));
                Assert.Equal(new[] { "", "S. cerevisiae" }, warehouses.Select(w => w.Organism));
                // yeast has no owner or strain row either. Joining the two strings checks that
                // both are empty in one assertion.
                Assert.Equal("", warehouses[1].Owner + warehouses[1].Strain);
                var file = new FileInfo(folder.File("human.pscw"));
                // Size is in MiB, file bytes / 1048576.0: a file of 2097152 bytes reads as 2.0.
                Assert.Equal(file.Length / 1048576.0, warehouses[0].Size);
                Assert.Equal(file.LastWriteTime, warehouses[0].LastUpdate);

                PufHomeSummary repository = Assert.Single(index.GetPufHomeSummaries());
                // These are the counts MakeRepository(…, 2) wrote. The name is the file name
                // without .psph.
                Assert.Equal(new object[] { "results", 1, 1, 2 }, new object[] { repository.Name, repository.ProjectCount, repository.FileCount, repository.ExperimentCount });
                Assert.True(index.IsCandidateWarehouseInstalled("human"));
                Assert.True(index.DoesDatabaseExist("yeast"));
                // After FlushTables the warehouse must still be found by name.
                index.FlushTables("human");
                Assert.Equal("human", index.GetCandidateWarehouseSummaryByName("human").Name);
                // results exists only as a repository, so the warehouse check is false for it.
                Assert.False(index.IsCandidateWarehouseInstalled("results"));
                Assert.Equal(folder.Path, index.GetDataDirectory());

                // After both deletions, yeast is the only warehouse left and no repository
                // remains.
                index.DeleteCandidateWarehouse("human");
                index.DeletePufHome("results");
                Assert.False(index.IsCandidateWarehouseInstalled("human"));
                Assert.Equal("yeast", Assert.Single(index.GetCandidateWarehouseSummaries()).Name);
                Assert.Empty(index.GetPufHomeSummaries());
            }
        }

        [Fact]
        public void TiersChangeByIdAndByName()
        {
            TestData.EnsureDefaultFolder();
            // The tiers live in core.db, not in the data directory, so the temp path serves only
            // as a directory to pass.
            var index = new SQLiteProSightDbIndex(Path.GetTempPath());
            try
            {
                // Tiers are set once by id and once by modification name. The name update is
                // asserted on row 76, and row 37 must keep tier 1, which shows that only the
                // listed rows change.
                index.UpdatePtmTiers(new Dictionary<int, int> { { 38, 3 } });
                index.UpdatePtmTiers(new Dictionary<string, int> { { "N6-methyl-L-lysine", 4 } });
                Assert.Equal(3L, CoreScalar("SELECT Tier FROM Modification WHERE Id = 38"));
                Assert.Equal(4L, CoreScalar("SELECT Tier FROM Modification WHERE Id = 76"));
                Assert.Equal(1L, CoreScalar("SELECT Tier FROM Modification WHERE Id = 37"));
            }
            finally
            {
                // The finally block sets both changed rows to tier 1, the tier row 37 is asserted
                // to hold, even when an assertion above fails.
                index.UpdatePtmTiers(new Dictionary<int, int> { { 38, 1 }, { 76, 1 } });
            }
        }

        [Fact]
        public void FixedAndTerminalModTablesRoundTripAndRefuseANullName()
        {
            TestData.EnsureDefaultFolder();
            var index = new SQLiteProSightDbIndex(Path.GetTempPath());
            // The fixed and terminal tables share one DataTable shape. They differ only in the
            // core.db table, its name column and the value written to column 2.
            RoundTrip(index.GetFixedModDataTable, index.UpdateFixedMods, "fixed_mod_info", "pretty_name", "K");
            RoundTrip(index.GetTerminalModDataTable, index.UpdateTerminalMods, "terminal_mod_info", "mod_name", "C");
        }

        /// <summary>
        /// The helper adds, edits and deletes one row through get and update, checking core.db
        /// directly after each write. The final count must equal the starting one, so core.db ends
        /// with the rows it had.
        /// </summary>
        private static void RoundTrip(Func<DataTable> get, Action<DataTable> update, string table, string nameColumn, string third)
        {
            // A GUID suffix keeps the row from matching an existing name or a row left by an
            // earlier run.
            string name = "test " + Guid.NewGuid().ToString("N");
            DataTable mods = get();
            long before = (long)CoreScalar("SELECT count(*) FROM " + table);
            // get must return every row of the table, so its row count equals count(*).
            Assert.Equal(before, mods.Rows.Count);
            // The Name column refuses nulls in the DataTable itself, so the exception comes at
            // assignment, before update is called. Row 0 must exist for this, so the table may not
            // be empty.
            Assert.Throws<NoNullAllowedException>(() => mods.Rows[0]["Name"] = DBNull.Value);

            DataRow row = mods.NewRow();
            row["Name"] = name;
            // Column 2 is reached by index because its header differs between the two tables.
            row[2] = third;
            row["Monoisotopic Mass"] = 1.5;
            row["Average Mass"] = 1.6;
            mods.Rows.Add(row);
            update(mods);
            string where = " FROM " + table + " WHERE " + nameColumn + " = @name";
            // The DataTable's Monoisotopic Mass is stored in the monoMass column.
            Assert.Equal(1.5, CoreScalar("SELECT monoMass" + where, name));

            // Each step calls get again, so the row read back comes from core.db and not from the
            // table edited in memory.
            mods = get();
            // The hex GUID name holds no quote character, so it can stand inside the quoted filter
            // literal.
            row = mods.Select("Name = '" + name + "'").Single();
            Assert.Equal(third, row[2]);
            row["Monoisotopic Mass"] = 2.5;
            update(mods);
            Assert.Equal(2.5, get().Select("Name = '" + name + "'").Single()["Monoisotopic Mass"]);

            mods = get();
            // Delete only marks the row, and update then removes it from core.db.
            mods.Select("Name = '" + name + "'").Single().Delete();
            update(mods);
            Assert.Equal(0L, CoreScalar("SELECT count(*)" + where, name));
            Assert.Equal(before, get().Rows.Count);
        }

        [Fact]
        public void WarehouseListsEachModificationItHoldsOnce()
        {
            using (var folder = new TempFolder())
            {
                // RESID 37 appears in two forms and 55 in one, so a listing that repeats
                // modifications would show 37 twice.
                MakeWarehouse(folder.Path, "w", new[] { "MSGK", "MS(37)GK(55)", "MS(37)GK" });
                var index = new SQLiteProSightDbIndex(folder.Path);
                // Each identifier is joined as set and id, then sorted, because the index's order
                // is not asserted.
                Assert.Equal(new[] { "RESID 37", "RESID 55" },
                    index.GetModificationIdentifiersFromCandidateWarehouse("w").Select(m => m.ModificationSetId + " " + m.ModificationId).OrderBy(s => s));
            }
        }

        [Fact]
        public void PatchIdsComeFromCore()
        {
            TestData.EnsureDefaultFolder();
            var index = new SQLiteProSightDbIndex(Path.GetTempPath());
            Assert.Contains(1, index.GetInstalledPatchIds());
            Assert.Equal(1, index.GetPatchId("core_1"));
            // An unknown patch name gives 0 instead of throwing.
            Assert.Equal(0, index.GetPatchId("no such patch"));
        }
    }
}
