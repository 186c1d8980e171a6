/*
 * Manages a folder of SQLite files of two kinds, candidate warehouses (.pscw) and puf homes
 * (.psph), which callers name without an extension; methods append the extension before opening or
 * deleting. Warehouses are listed from the folder, summarised from their db_metadata rows and
 * queried for included modifications, and puf homes are summarised by row counts. The class also
 * edits the core database: modification tiers, patch records, and the fixed and terminal
 * modification tables. Those two tables make a round trip: GetFixedModDataTable or
 * GetTerminalModDataTable fills a DataTable, the caller edits it, and UpdateFixedMods or
 * UpdateTerminalMods builds a new adapter with the same SELECT to write the changes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using TopDown.Biochemistry;
using TopDown.Tools;

namespace ProSightPC.Shared
{
    public class SQLiteProSightDbIndex : SQLiteManagerBase,
        IProSightDbIndex
    {
        /// <summary>
        /// The core database path comes from the base class default.
        /// </summary>
        public SQLiteProSightDbIndex(string databasesLocation)
            : base(databasesLocation)
        {
        }

        #region file retrieval

        /// <summary>
        /// Lists warehouse names by stripping the folder and extension, so Human.pscw yields
        /// "Human". A missing folder makes Directory.EnumerateFiles throw.
        /// </summary>
        private IEnumerable<string> GetAllCandidateWarehouses()
        {
            foreach (string file in Directory.EnumerateFiles(DatabasesLocation, "*" + WarehouseExtension))
            {
                yield return Path.GetFileNameWithoutExtension(file);
            }
        }

        private IEnumerable<string> GetAllPufHomes()
        {
            //return pufs that exist at this location
            foreach (string file in Directory.EnumerateFiles(DatabasesLocation, "*" + PufHomeExtension))
            {
                yield return Path.GetFileNameWithoutExtension(file);
            }
        }
        
        #endregion

        /// <summary>
        /// The == comparison is case-sensitive, so "human" is not found when the file is
        /// Human.pscw.
        /// </summary>
        public bool IsCandidateWarehouseInstalled(string candidateWarehouseName)
        {
            List<string> candidateWarehouses = GetAllCandidateWarehouses().ToList();
            foreach (string candidate in candidateWarehouses)
            {
                if (candidateWarehouseName == candidate) return true;
            }
            return false;
        }

        /// <summary>
        /// Only warehouses count here; a puf home with the same name returns false.
        /// </summary>
        public bool DoesDatabaseExist(string databaseName)
        {
            return IsCandidateWarehouseInstalled(databaseName);
        }

        /// <summary>
        /// Runs a WAL checkpoint on the warehouse, so that changes held in its write-ahead log are
        /// copied into the main database file.
        /// </summary>
        public void FlushTables(string databaseName)
        {
            const string query = "PRAGMA wal_checkpoint";
            ExecuteNonQuery(databaseName + WarehouseExtension, query);
        }

        /// <summary>
        /// Yields one summary per warehouse file, each read over its own connection. Unknown
        /// metadata keys are ignored, and missing keys keep the defaults below. The databaseName
        /// key sets the name from the file name rather than from the stored value, so a warehouse
        /// without that row gets an empty name.
        /// </summary>
        public IEnumerable<CandidateWarehouseSummary> GetCandidateWarehouseSummaries()
        {
            const string query = "SELECT key, value FROM db_metadata";

            foreach (string candidateWarehouse in GetAllCandidateWarehouses())
            {
                string dbName = "";
                string description = "";
                string organismName = "";
                string relatedStrains = "";
                string owner = "";
                int totalGeneCount = 0;
                int totalFormCount = 0;
                var file = new FileInfo(Path.Combine(DatabasesLocation, candidateWarehouse + WarehouseExtension));
                // Size in units of 1,048,576 bytes: a 5,242,880-byte file gives 5.0.
                double fileSize = (file.Length) / (1024.0 * 1024.0);
                DateTime lastModifyDate = file.LastWriteTime;

                foreach (DataRow row in GetDataTableFromQuery(candidateWarehouse + WarehouseExtension, query).Rows)
                {
                    switch (row["key"].ToString())
                    {
                        case "databaseName":
                            dbName = candidateWarehouse;
                            break;
                        case "description":
                            description = row["value"].ToString();
                            break;
                        case "organism":
                            organismName = row["value"].ToString();
                            break;
                        case "strain":
                            relatedStrains = row["value"].ToString();
                            break;
                        case "owner":
                            owner = row["value"].ToString();
                            break;
                        case "totalGeneCount":
                            // A non-numeric count value makes Convert.ToInt32 throw
                            // FormatException.
                            totalGeneCount = Convert.ToInt32(row["value"]);
                            break;
                        case "totalFormCount":
                            totalFormCount = Convert.ToInt32(row["value"]);
                            break;
                    }
                }
                yield return new CandidateWarehouseSummary(dbName, description, organismName, relatedStrains, owner, totalGeneCount, totalFormCount, fileSize, lastModifyDate);
            }
        }

        public CandidateWarehouseSummary GetCandidateWarehouseSummaryByName(string candidateWarehouseName)
        {
            const string query = "SELECT key, value FROM db_metadata";
            DataRow metaData = GetDataTableFromQuery(candidateWarehouseName + WarehouseExtension, query).Rows[0];

            return new CandidateWarehouseSummary(candidateWarehouseName, candidateWarehouseName, candidateWarehouseName, candidateWarehouseName, candidateWarehouseName, 0, 0, 0, DateTime.Now);
        }

        /// <summary>
        /// Runs a single-row query of three counts over the project, file and ms_ms_experiment
        /// tables, once per puf home file. The puf home name is passed as both of the first two
        /// constructor arguments.
        /// </summary>
        public IEnumerable<PufHomeSummary> GetPufHomeSummaries()
        {
            const string query = @"
select (select count(*) from project) as ProjectCount, 
       (select count(*) from file) as FileCount,
       (select count(*) from ms_ms_experiment) as ExperimentCount";

            foreach (string pufHome in GetAllPufHomes())
            {
                foreach (DataRow row in GetDataTableFromQuery(pufHome + PufHomeExtension, query).Rows)
                {
                    yield return new PufHomeSummary(pufHome, pufHome, row["ProjectCount"].GetSafe(0), row["FileCount"].GetSafe(0), row["ExperimentCount"].GetSafe(0));
                }
            }
        }

        /// <summary>
        /// File.Delete does nothing when the file is already gone, so an unknown name does not
        /// throw; a missing folder does throw.
        /// </summary>
        public void DeleteCandidateWarehouse(string candidateWarehouseName)
        {
            File.Delete(Path.Combine(DatabasesLocation, candidateWarehouseName + WarehouseExtension));

        }

        public void DeletePufHome(string pufHomeName)
        {
            File.Delete(Path.Combine(DatabasesLocation, pufHomeName + PufHomeExtension));
        }

        public string GetDataDirectory()
        {
            return DatabasesLocation;
        }

        public string ExportCandidateWarehouses(string tempFolder, string folder, string fileName, ICollection<string> candidateWarehouses)
        {
            return null;
        }

        public void ImportCandidateWarehouse(string xmlFile, string databaseFolder, string newName)
        {
        }
        
        /// <summary>
        /// Runs one UPDATE per entry on a shared core connection with no transaction, so each row
        /// commits on its own. A failure on the third entry leaves the first two applied, and ids
        /// with no matching row change nothing.
        /// </summary>
        public void UpdatePtmTiers(IDictionary<int, int> idToNewTier)
        {
            const string sqlString = @"UPDATE Modification SET Tier=@tier WHERE Id=@id";

            using (SQLiteConnection connection = GetOpenCoreConnection())
            {
                foreach (var idToTierPair in idToNewTier)
                {
                    IDictionary<string, object> dictionary = new Dictionary<string, object>();
                    dictionary.Add("@id", idToTierPair.Key);
                    dictionary.Add("@tier", idToTierPair.Value);
                    ExecuteNonQuery(sqlString, connection, null, dictionary);
                }
            }
        }

        /// <summary>
        /// Keyed by Name instead of Id: every row with that name gets the new tier.
        /// </summary>
        public void UpdatePtmTiers(IDictionary<string, int> nameToNewTier)
        {
            const string sqlString = @"UPDATE Modification SET Tier = @tier WHERE Name=@name";

            using (SQLiteConnection connection = GetOpenCoreConnection())
            {
                foreach (var nameToTier in nameToNewTier)
                {
                    IDictionary<string, object> dictionary = new Dictionary<string, object>();
                    dictionary.Add("@name", nameToTier.Key);
                    dictionary.Add("@tier", nameToTier.Value);
                    ExecuteNonQuery(sqlString, connection, null, dictionary);
                }
            }
        }

        public DataTable GetFixedModDataTable()
        {
            return GetModDataTable("Fixed Mods", GetFixedModDataAdapter());
        }

        /// <summary>
        /// FillSchema runs before Fill, so column types and the key come from the source table
        /// before any rows arrive. The settings then go by position. Column 0 is the id: it is
        /// hidden, read-only and given generated values for new rows. Columns 1 to 4 reject nulls,
        /// which for fixed mods means Name, Amino Acid and both masses, leaving Xml Tag nullable.
        /// </summary>
        private static DataTable GetModDataTable(string tableName, SQLiteDataAdapter dataAdapter)
        {
            var dataTable = new DataTable(tableName);
            dataAdapter.FillSchema(dataTable, SchemaType.Source);
            dataTable.Columns[0].ColumnMapping = MappingType.Hidden;
            dataTable.Columns[0].AutoIncrement = true;
            dataTable.Columns[0].ReadOnly = true;
            dataTable.Columns[1].AllowDBNull = false;
            dataTable.Columns[2].AllowDBNull = false;
            dataTable.Columns[3].AllowDBNull = false;
            dataTable.Columns[4].AllowDBNull = false;

            dataAdapter.Fill(dataTable);

            return dataTable;
        }

        private SQLiteDataAdapter GetFixedModDataAdapter()
        {
            // The connection is opened here and closed again before it is handed to the adapter,
            // so each fill or update opens it and closes it when done.
            SQLiteConnection connection = GetOpenCoreConnection();
            connection.Close();
            // The aliases become the table's column names, and their order decides which columns
            // GetModDataTable constrains by position.
            return new SQLiteDataAdapter("SELECT id AS ID, pretty_name AS Name, amino_acid AS 'Amino Acid', monoMass AS 'Monoisotopic Mass', avgMass AS 'Average Mass', simple_desc AS 'Xml Tag' FROM fixed_mod_info", connection);
        }


        public void UpdateFixedMods(DataTable fixedModDataTable)
        {
            UpdateMods(GetFixedModDataAdapter(), fixedModDataTable);
        }

        /// <summary>
        /// SQLiteCommandBuilder derives the INSERT, DELETE and UPDATE statements from the adapter's
        /// SELECT, which needs the table's key among the selected columns. Update then writes every
        /// added, changed or deleted row and skips unchanged ones. A changed or deleted row that
        /// matches nothing in the database raises DBConcurrencyException.
        /// </summary>
        private static void UpdateMods(SQLiteDataAdapter dataAdapter, DataTable modDataTable)
        {
            var cb = new SQLiteCommandBuilder(dataAdapter);
            
            dataAdapter.InsertCommand = cb.GetInsertCommand();
            dataAdapter.DeleteCommand = cb.GetDeleteCommand();
            dataAdapter.UpdateCommand = cb.GetUpdateCommand();

            dataAdapter.Update(modDataTable);
        }

        /// <summary>
        /// The twin of GetFixedModDataTable over terminal_mod_info: ID, Name, Terminus, Monoisotopic
        /// Mass, Average Mass. ID is hidden and generated, and the next four columns reject nulls.
        /// </summary>
        public DataTable GetTerminalModDataTable()
        {
            return GetModDataTable("Terminal Mods", GetTerminalModDataAdapter());
        }

        private SQLiteDataAdapter GetTerminalModDataAdapter()
        {
            SQLiteConnection connection = GetOpenCoreConnection();
            connection.Close();
            return new SQLiteDataAdapter("SELECT id AS ID, mod_name AS Name, terminus AS Terminus, monoMass AS 'Monoisotopic Mass', avMass AS 'Average Mass' FROM terminal_mod_info", connection);
        }

        /// <summary>
        /// Takes a table from GetTerminalModDataTable and applies its changes as UpdateFixedMods does.
        /// </summary>
        public void UpdateTerminalMods(DataTable terminalModDataTable)
        {
            UpdateMods(GetTerminalModDataAdapter(), terminalModDataTable);
        }

        /// <summary>
        /// ExecuteScalar yields null when no patch has that name, and Convert.ToInt32(null) is 0,
        /// so an unknown name returns 0. When names are duplicated, the id of whichever row SQLite
        /// returns first is used.
        /// </summary>
        public int GetPatchId(string patchName)
        {
            using (SQLiteConnection connection = GetOpenCoreConnection())
            {
                return Convert.ToInt32(ExecuteScalar("SELECT id FROM patch_info WHERE name=@name", connection, null,
                    new Dictionary<string, object> { { "@name", patchName } }));
            }
        }

        /// <summary>
        /// All patch ids are loaded before the first yield, but the connection stays open until the
        /// enumeration ends or is disposed.
        /// </summary>
        public IEnumerable<int> GetInstalledPatchIds()
        {
            using (SQLiteConnection connection = GetOpenCoreConnection())
            {
                foreach (DataRow row in GetDataTableFromQuery("SELECT id FROM patch_info", connection).Rows)
                {
                    yield return Convert.ToInt32(row["id"]);
                }
            }
        }

        /// <summary>
        /// Reads the modification set and id pairs stored in one warehouse, opened by its name plus
        /// the extension. Nothing is resolved against the core database here.
        /// </summary>
        public IEnumerable<IModificationIdentifier> GetModificationIdentifiersFromCandidateWarehouse(string candidateWarehouse)
        {
            const string query = @"SELECT ModificationSetId, ModificationId FROM included_modification";

            foreach (DataRow dataRow in GetDataTableFromQuery(candidateWarehouse + WarehouseExtension, query).Rows)
            {
                yield return new ModificationIdentifier(dataRow["ModificationSetId"].ToString(),
                                                        Convert.ToInt32(dataRow["ModificationId"]));
            }
        }

        public IEnumerable<string> ExportPufHomeXmls(IEnumerable<string> pufHomes, string xmlFileFolder)
        {
            yield break;
        }

        public void AddPufHome(string name)
        {
        }
    }
}
