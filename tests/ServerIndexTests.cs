/*
 * Tests the MariaDB-backed index of candidate warehouses and modifications through
 * MySqlProSightDbIndex, and reads core modification data through
 * WrappedMySqlStandardInformationProvider and SQLiteFixedModCoreInfoProviderWrapper.
 * ServerIndexTests registers, exports, imports and deletes warehouses, changes PTM tiers, edits
 * the fixed and terminal modification tables, and checks that a refused import changes nothing.
 * ServerCoreInformationTests looks up PSI-MOD and RESID modifications, PTM groups, fixed
 * modifications and amino acids, including residues changed by a fixed-modification amino acid
 * provider. Both constructors call MariaDb.EnsureDbIndex, and xUnit builds a new instance for each
 * test, so the index exists before every test. Tests that write to the shared index either use
 * names from MariaDb.UniqueName or undo their changes in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ProSightPC.Shared.Retriever;
using TopDown.Biochemistry;
using TopDown.Database.MySql;
using TopDown.Interfaces;
using Xunit;

namespace ProSightPC.Shared.Tests
{
    /// <summary>
    /// All tests here run against the shared DB_index database, so each one removes or restores
    /// what it changed, even when an assertion fails.
    /// </summary>
    public class ServerIndexTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own index object.
        /// </summary>
        private readonly MySqlProSightDbIndex _index = new MySqlProSightDbIndex();

        public ServerIndexTests()
        {
            MariaDb.EnsureDbIndex();
        }

        private static object Index(string sql, params object[] values)
        {
            return MariaDb.Scalar("DB_index", sql, values);
        }

        [Fact]
        public void RegisteredWarehouseIsListedExportedImportedUnderANewNameAndDeleted()
        {
            // Both names are fresh, and copy is never created up front, so looking it up must
            // first return null.
            string name = MariaDb.UniqueName("cw");
            string copy = MariaDb.UniqueName("cw");
            try
            {
                // MyISAM keeps the table's data in files on disk, and the export is expected to
                // carry protein_form.MYD into the zip.
                MariaDb.Execute("mysql", "CREATE DATABASE " + name + "; USE " + name + ";"
                    + " CREATE TABLE protein_form (fid INT, seq VARCHAR(64)) ENGINE=MyISAM;"
                    + " INSERT INTO protein_form VALUES (1, 'MAC(37)DE');");
                // One db_by_ptm row has count 3 for PTM type 2 and the other has count 0 for type
                // 3; only the first should survive the export and import.
                MariaDb.Execute("DB_index", "INSERT INTO db_info (db_name, description, organism, strain, annotated_by, basic_seq, protein_forms, size, last_update)"
                    + " VALUES (@p0, 'test warehouse', 'yeast', 'S288C', 'tester', 1, 1, 0.5, '2024-03-05');"
                    + " INSERT INTO db_by_ptm (DB_ID, PTM_type, count) SELECT id, 2, 3 FROM db_info WHERE db_name = @p0;"
                    + " INSERT INTO db_by_ptm (DB_ID, PTM_type, count) SELECT id, 3, 0 FROM db_info WHERE db_name = @p0;", name);

                Assert.True(_index.IsCandidateWarehouseInstalled(name));
                Assert.True(_index.DoesDatabaseExist(name));
                Assert.Contains(_index.GetCandidateWarehouseSummaries(), s => s.Name == name && s.Organism == "yeast");
                CandidateWarehouseSummary summary = _index.GetCandidateWarehouseSummaryByName(name);
                // The summary comes back typed: FormCount as the int 1, Size as the double 0.5 and
                // LastUpdate as a DateTime.
                Assert.Equal(new object[] { "S288C", "tester", 1, 0.5, new DateTime(2024, 3, 5) },
                    new object[] { summary.Strain, summary.Owner, summary.FormCount, summary.Size, summary.LastUpdate });
                Assert.Null(_index.GetCandidateWarehouseSummaryByName(copy));

                using (var temp = new TempFolder())
                {
                    // FlushTables is called on the source before it is exported, just as it is on
                    // the copy before the copy is queried.
                    _index.FlushTables(name);
                    // The first argument is a working folder that must be gone after the export;
                    // the returned zip holds name.xml and a folder of table files named after the
                    // warehouse.
                    string zip = _index.ExportCandidateWarehouses(temp.File("xml"), temp.Path, "export.zip", new[] { name });
                    Assert.False(Directory.Exists(temp.File("xml")));
                    string unzipped = temp.File("unzipped");
                    ZipFile.ExtractToDirectory(zip, unzipped);
                    Assert.True(File.Exists(Path.Combine(unzipped, name, "protein_form.MYD")));

                    // The extracted XML and table folder are registered under the new name copy,
                    // so the same data is installed a second time beside the original.
                    _index.ImportCandidateWarehouse(Path.Combine(unzipped, name + ".xml"), Path.Combine(unzipped, name), copy);
                    // Imported again under the same name, it still has one set of PTM links.
                    _index.ImportCandidateWarehouse(Path.Combine(unzipped, name + ".xml"), Path.Combine(unzipped, name), copy);
                }
                _index.FlushTables(copy);
                Assert.Equal("MAC(37)DE", MariaDb.Scalar(copy, "SELECT seq FROM protein_form WHERE fid = 1"));
                CandidateWarehouseSummary imported = _index.GetCandidateWarehouseSummaryByName(copy);
                Assert.Equal(new object[] { "test warehouse", "yeast", new DateTime(2024, 3, 5) },
                    new object[] { imported.Description, imported.Organism, imported.LastUpdate });
                // Only the link with a non-zero count travels.
                Assert.Equal("2:3", Index("SELECT GROUP_CONCAT(p.PTM_type, ':', p.count) FROM db_by_ptm p JOIN db_info i ON i.id = p.DB_ID WHERE i.db_name = @p0", copy));

                // The ids are captured before deletion because the db_info rows disappear with it;
                // FIND_IN_SET then checks the comma-joined list for db_by_ptm rows left behind.
                object ids = Index("SELECT GROUP_CONCAT(id) FROM db_info WHERE db_name IN (@p0, @p1)", name, copy);
                _index.DeleteCandidateWarehouse(name);
                _index.DeleteCandidateWarehouse(copy);
                Assert.False(_index.IsCandidateWarehouseInstalled(name) || _index.IsCandidateWarehouseInstalled(copy));
                Assert.False(_index.DoesDatabaseExist(name) || _index.DoesDatabaseExist(copy));
                Assert.Equal(0L, Index("SELECT COUNT(*) FROM db_by_ptm WHERE FIND_IN_SET(DB_ID, @p0)", ids));
            }
            finally
            {
                // Database names cannot be bound as parameters, so they are concatenated into the
                // SQL, while row values still go through @p0 and @p1.
                MariaDb.Execute("DB_index", "DELETE FROM db_by_ptm WHERE DB_ID IN (SELECT id FROM db_info WHERE db_name IN (@p0, @p1));"
                    + " DELETE FROM db_info WHERE db_name IN (@p0, @p1); DROP DATABASE IF EXISTS " + name + "; DROP DATABASE IF EXISTS " + copy + ";", name, copy);
            }
        }

        [Fact]
        public void TiersChangeByNameAndById()
        {
            try
            {
                // Id 76 is N6-methyl-L-lysine, so the update by name sets tier 3 on 76 and the
                // update by id sets tier 1 on 74, while 75 keeps tier 2.
                _index.UpdatePtmTiers(new Dictionary<string, int> { { "N6-methyl-L-lysine", 3 } });
                _index.UpdatePtmTiers(new Dictionary<int, int> { { 74, 1 } });
                Assert.Equal("74:1,75:2,76:3", Index("SELECT GROUP_CONCAT(id, ':', tier ORDER BY id) FROM ptm_info WHERE id IN (74, 75, 76)"));
            }
            finally
            {
                // Sets 76 back to tier 1 and 74 back to tier 2, the values the shared table is
                // restored to.
                MariaDb.Execute("DB_index", "UPDATE ptm_info SET tier = 1 WHERE id = 76; UPDATE ptm_info SET tier = 2 WHERE id = 74;");
            }
        }

        [Fact]
        public void FixedAndTerminalModificationTablesRoundTrip()
        {
            try
            {
                DataTable fixedMods = _index.GetFixedModDataTable();
                Assert.Contains(fixedMods.Rows.Cast<DataRow>(), r => (string)r["Name"] == "Carbamidomethyl cysteine" && (string)r["Amino Acid"] == "C");
                // The values follow the table's column order with a null first column, ending in
                // the description "testfixed" that later steps use to find the row.
                fixedMods.Rows.Add(null, "Test fixed", "K", 1.5, 1.6, "testfixed");
                _index.UpdateFixedMods(fixedMods);
                Assert.Equal("K 1.5 1.6", Index("SELECT CONCAT_WS(' ', amino_acid, monoMass, avgMass) FROM fixed_mod_info WHERE simple_desc = 'testfixed'"));
                // The table is read again so that the row being edited is the stored one and not
                // the row added locally.
                fixedMods = _index.GetFixedModDataTable();
                DataRow added = fixedMods.Rows.Cast<DataRow>().Single(r => (string)r["Description"] == "testfixed");
                added["Monoisotopic Mass"] = 2.5;
                _index.UpdateFixedMods(fixedMods);
                Assert.Equal(2.5, Index("SELECT monoMass FROM fixed_mod_info WHERE simple_desc = 'testfixed'"));
                // DataRow.Delete marks the row as deleted instead of removing it, which lets
                // UpdateFixedMods delete it from fixed_mod_info.
                added.Delete();
                _index.UpdateFixedMods(fixedMods);
                Assert.Equal(0L, Index("SELECT COUNT(*) FROM fixed_mod_info WHERE simple_desc = 'testfixed'"));

                DataTable terminalMods = _index.GetTerminalModDataTable();
                Assert.Contains(terminalMods.Rows.Cast<DataRow>(), r => (string)r["Name"] == "N-terminal acetylation" && (string)r["Terminus"] == "N");
                // Five values in column order: a null first column, the name, terminus C, mass 3.5
                // and average mass 3.6; only the average mass is then changed to 4.5.
                terminalMods.Rows.Add(null, "Test terminal", "C", 3.5, 3.6);
                _index.UpdateTerminalMods(terminalMods);
                terminalMods = _index.GetTerminalModDataTable();
                terminalMods.Rows.Cast<DataRow>().Single(r => (string)r["Name"] == "Test terminal")["Average Mass"] = 4.5;
                _index.UpdateTerminalMods(terminalMods);
                Assert.Equal("C 3.5 4.5", Index("SELECT CONCAT_WS(' ', terminus, monoMass, avMass) FROM terminal_mod_info WHERE mod_name = 'Test terminal'"));

                // Each use gives its connection back to the pool, so no more stay open on the server.
                const string connections = "SELECT VARIABLE_VALUE FROM information_schema.GLOBAL_STATUS WHERE VARIABLE_NAME = 'THREADS_CONNECTED'";
                // Counts the server's connected threads before ten more read-and-update round
                // trips; afterwards the count may not exceed that starting value.
                int connected = Convert.ToInt32(Index(connections));
                for (int i = 0; i < 5; i++)
                {
                    _index.UpdateFixedMods(_index.GetFixedModDataTable());
                    _index.UpdateTerminalMods(_index.GetTerminalModDataTable());
                }
                Assert.InRange(Convert.ToInt32(Index(connections)), 0, connected);
            }
            finally
            {
                MariaDb.Execute("DB_index", "DELETE FROM fixed_mod_info WHERE simple_desc = 'testfixed'; DELETE FROM terminal_mod_info WHERE mod_name = 'Test terminal';");
            }
        }

        [Fact]
        public void ImportWithAnUnknownPtmTypeLeavesTheIndexUnchanged()
        {
            string name = MariaDb.UniqueName("cw");
            using (var temp = new TempFolder())
            {
                // The file registers a type-2 row with the marker count 7777 and a type-9 row
                // described as glycation, which is the type the import refuses.
                string xml = temp.File(name + ".xml");
                File.WriteAllText(xml, "<DB_index><DB_info><id>5</id><db_name>old</db_name><organism>yeast</organism><last_update>2024-03-05T00:00:00+00:00</last_update></DB_info>"
                    + "<DB_by_PTM><id>1</id><DB_ID>5</DB_ID><PTM_type>2</PTM_type><count>7777</count></DB_by_PTM>"
                    + "<DB_by_PTM><id>2</id><DB_ID>5</DB_ID><PTM_type>9</PTM_type><count>1</count></DB_by_PTM>"
                    + "<PTM_type><id>2</id><description>Phosphorylation</description><color>00f</color><simple_desc>phosphorylation</simple_desc></PTM_type>"
                    + "<PTM_type><id>9</id><description>Glycation</description><color>ccc</color><simple_desc>glycation</simple_desc></PTM_type></DB_index>");
                // An empty folder serves as the warehouse's table folder, since the import must
                // fail before any table is needed.
                Directory.CreateDirectory(temp.File("folder"));

                // xUnit's Assert.Throws matches the exact type, so the import must throw a plain
                // Exception and not a subclass.
                Exception refused = Assert.Throws<Exception>(() => _index.ImportCandidateWarehouse(xml, temp.File("folder"), name));
                Assert.Contains("glycation", refused.Message);
                Assert.False(_index.IsCandidateWarehouseInstalled(name) || _index.DoesDatabaseExist(name));
                // No row with the marker count 7777 may appear, so the valid type-2 link was not
                // written before the failure.
                Assert.Equal(0L, Index("SELECT COUNT(*) FROM db_by_ptm WHERE count = 7777"));
            }
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so the DB_index check in the constructor runs
    /// before every test here.
    /// </summary>
    public class ServerCoreInformationTests
    {
        public ServerCoreInformationTests()
        {
            MariaDb.EnsureDbIndex();
        }

        private static WrappedMySqlStandardInformationProvider Provider()
        {
            // Connects to localhost as root with an empty password; each call builds and fills a
            // new provider.
            return WrappedMySqlStandardInformationProvider.GetAndFillCaches("root", "", "localhost");
        }

        [Fact]
        public void WrappedProviderBuildsThePsiModTermsAndReadsResidFromTheIndex()
        {
            WrappedMySqlStandardInformationProvider provider = Provider();
            // PSI-MOD 1458 and 1643 are expected to exist and PSI-MOD 37 not, while RESID 37 is
            // found below.
            IModification acetyl = provider.GetModification("PSI-MOD", 1458);
            IModification removal = provider.GetModification("PSI-MOD", 1643);
            Assert.Equal(new object[] { "PSI-MOD", 1458, "alpha-amino acetylated residue", 42.010565 },
                new object[] { acetyl.ModificationSetId, acetyl.ModificationId, acetyl.Name, acetyl.MonoisotopicMass });
            Assert.Equal(new object[] { "L-methionine removal", -131.040485, -131.19 },
                new object[] { removal.Name, removal.MonoisotopicMass, removal.AverageMass });
            Assert.Null(provider.GetModification("PSI-MOD", 37));

            IModification phosphoSerine = provider.GetModification("RESID", 37);
            Assert.Equal(new object[] { "O-phospho-L-serine", 79.966331, "Phosphorylation" },
                new object[] { phosphoSerine.Name, phosphoSerine.MonoisotopicMass, phosphoSerine.ModificationTypeDescription });
            IProSightExtendedCoreInformationProvider extended = provider;
            // The internal name comes back first and the description second, for example
            // phosphorylation and Phosphorylation for RESID 37.
            Assert.Equal(Tuple.Create("phosphorylation", "Phosphorylation"), extended.GetInternalNameDescriptionFromModification(new ModificationIdentifier("RESID", 37)));
            Assert.Equal(new[] { 37, 38, 39 }, extended.GetModificationsFromDescription("Phosphorylation").Select(m => m.ModificationId).OrderBy(i => i));
            Assert.Equal("f80", extended.GetPtmGroupForResid(581).Color);
        }

        [Fact]
        public void SQLiteWrapperReadsFixedModificationsDescriptionsAndPtmGroupsFromCore()
        {
            // The wrapper built without a core.db path depends on the default test folder, so it
            // is set up first.
            TestData.EnsureDefaultFolder();
            var wrapper = new SQLiteFixedModCoreInfoProviderWrapper(Provider());
            // The carbamidomethyl entry targets cysteine, whose symbol is read as the char 'C'.
            FixedModification carbamidomethyl = wrapper.GetFixedModifications().Single(f => f.Id == "carbamidomethyl");
            Assert.Equal(new object[] { "Carbamidomethyl cysteine", 'C', 57.021464 },
                new object[] { carbamidomethyl.Name, carbamidomethyl.Target.Symbol, carbamidomethyl.MonoisotopicMass });
            Assert.Equal(new[] { 74, 75, 76 }, wrapper.GetModificationsFromDescription("Methylation").Select(m => m.ModificationId).OrderBy(i => i));
            Assert.Equal("N6-methyl-L-lysine", ((IModification)wrapper.GetModificationsFromDescription("Methylation").First(m => m.ModificationId == 76)).Name);
            PtmGroup acetylation = wrapper.GetPtmGroupForResid(55);
            Assert.Equal(new[] { "Acetylation", "f00" }, new[] { acetylation.Name, acetylation.Color });
        }

        [Fact]
        public void AminoAcidProviderReplacesTheResiduesOfBothProviders()
        {
            using (var temp = new TempFolder())
            {
                // The wrapper gets a private copy of core.db so this test cannot affect other
                // tests.
                File.Copy(Path.Combine(TestData.BaseDirectory, "cgi-bin", "config", "core.db"), temp.File("core.db"));
                WrappedMySqlStandardInformationProvider provider = Provider();
                var wrapper = new SQLiteFixedModCoreInfoProviderWrapper(Provider(), temp.File("core.db"));
                foreach (IProSightExtendedCoreInformationProvider info in new IProSightExtendedCoreInformationProvider[] { provider, wrapper })
                {
                    double cysteine = info.GetAminoAcid('C').MonoisotopicMass, alanine = info.GetAminoAcid('A').MonoisotopicMass;
                    List<FixedModification> fixedMods = info.GetFixedModifications().Where(f => f.Id == "carbamidomethyl").ToList();
                    // With the carbamidomethyl provider in place, cysteine gains 57.021464 in both
                    // GetAminoAcid and GetAminoAcids, compared to six decimals, while alanine
                    // keeps its mass.
                    info.AminoAcidProvider = new FixedModAminoAcidProvider(fixedMods, info);
                    Assert.Equal(cysteine + 57.021464, info.GetAminoAcid('C').MonoisotopicMass, 6);
                    Assert.Equal(cysteine + 57.021464, info.GetAminoAcids().Single(r => r.Symbol == 'C').MonoisotopicMass, 6);
                    Assert.Equal(alanine, info.GetAminoAcid('A').MonoisotopicMass);
                    // Setting the provider back to null restores the unmodified cysteine mass.
                    info.AminoAcidProvider = null;
                    Assert.Equal(cysteine, info.GetAminoAcid('C').MonoisotopicMass);
                }
                // The wrapper resolves fixed-modification residues through its own provider.
                wrapper.AminoAcidProvider = new FixedModAminoAcidProvider(wrapper.GetFixedModifications().Where(f => f.Id == "carboxymethyl"), wrapper);
                // Assert.Same demands that the target of the first fixed modification is the same
                // object that GetAminoAcid('C') returns, not just an equal one.
                Assert.Same(wrapper.GetAminoAcid('C'), wrapper.GetFixedModifications().First().Target);
            }
        }

        [Fact]
        public void ResidWithoutAPtmTypeInCoreIsInTheUnknownGroup()
        {
            using (var temp = new TempFolder())
            {
                string core = temp.File("core.db");
                File.Copy(Path.Combine(TestData.BaseDirectory, "cgi-bin", "config", "core.db"), core);
                // Row 900 is a RESID entry with NULL in its last column and row 901 is a PSI-MOD
                // entry with type 2; 12345 has no row at all.
                TestData.Execute(core, "INSERT INTO Modification VALUES (900, 'RESID', 'untyped', 1, NULL); INSERT INTO Modification VALUES (901, 'PSI-MOD', 'typed', 1, 2);");
                var wrapper = new SQLiteFixedModCoreInfoProviderWrapper(Provider(), core);
                foreach (int id in new[] { 900, 901, 12345 })
                {
                    // Each of the three ids, whether untyped, not RESID or missing, falls into the
                    // Unknown group with color 888.
                    PtmGroup group = wrapper.GetPtmGroupForResid(id);
                    Assert.Equal(new[] { "Unknown", "888" }, new[] { group.Name, group.Color });
                }
            }
        }
    }
}
