/*
 * Keeps a MySQL index database (DB_index) that lists candidate warehouses and their PTM counts,
 * PTM types and tiers, fixed and terminal modifications, and pufhome entries. It also copies
 * warehouse databases in and out of that index. Every query goes through base-class helpers that
 * take either a database name or an already-open connection. Export writes each warehouse's index
 * rows and related PTM rows to XML, then zips those files with the warehouse folders from the
 * server's data directory. Import goes the other way: it checks PTM types, replaces the index row
 * under a new name, remaps PTM ids by description and copies the files into the data directory.
 * Modification tables are edited through DataTables that adapters fill and then save back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using MySql.Data.MySqlClient;
using TopDown.Biochemistry;

namespace ProSightPC.Shared
{
   public class MySqlProSightDbIndex : MySqlManagerBase, IProSightDbIndex
   {
      /// <summary>
      /// Name of the index database that most queries target; it is also the DataSet name, so
      /// exported XML has DB_index as its root, which the XPath queries in ImportCandidateWarehouse
      /// rely on.
      /// </summary>
      private const string _dbIndexName = "DB_index";

      public MySqlProSightDbIndex(bool pooling = true)
         : base(pooling)
      {
      }

      public MySqlProSightDbIndex(string host, bool pooling = true)
         : base(host, pooling)
      {
      }

      public MySqlProSightDbIndex(string host, int port, bool pooling = true)
         : base(host, port, pooling)
      {
      }

      /// <summary>
      /// ExecuteScalar yields null when the query returns no row, so the result is true only when
      /// db_info holds a row with exactly this name.
      /// </summary>
      public bool IsCandidateWarehouseInstalled(string candidateWarehouseName)
      {
         var sql = "SELECT db_name FROM db_info where db_name=?name";
         IDictionary<string, object> parameters = new Dictionary<string, object>();
         parameters.Add("?name", candidateWarehouseName);
         return ExecuteScalar(_dbIndexName, sql, null, parameters) != null;
      }
      
      /// <summary>
      /// SHOW DATABASES LIKE treats the name as a pattern, so % and _ in it act as wildcards and
      /// can match other databases.
      /// </summary>
      public bool DoesDatabaseExist(string databaseName)
      {
         var sql = "SHOW DATABASES LIKE ?name";
         IDictionary<string, object> parameters = new Dictionary<string, object>();
         parameters.Add("?name", databaseName);
         return ExecuteScalar(_dbIndexName, sql, null, parameters) != null;
      }

      public void FlushTables(string databaseName)
      {
         var sql = "flush tables";
         ExecuteNonQuery(databaseName, sql);
      }
      
      /// <summary>
      /// Convert.ToInt32(null) gives 0, so an unknown patch name returns 0 rather than throwing.
      /// </summary>
      public int GetPatchId(string patchName)
      {
         var sql = "select id from patch_info where name=?name";
         IDictionary<string, object> parameters = new Dictionary<string, object>();
         parameters.Add("?name", patchName);
         return Convert.ToInt32(ExecuteScalar(_dbIndexName, sql, null, parameters));
      }

      /// <summary>
      /// Iterator method: the query runs only when enumeration starts, not when the method is
      /// called.
      /// </summary>
      public IEnumerable<int> GetInstalledPatchIds()
      {
         var sql = "Select * from patch_info";
         foreach (DataRow row in GetDataTableFromQuery(_dbIndexName, sql).Rows)
            yield return Convert.ToInt32(row["id"]);
      }

      public IEnumerable<CandidateWarehouseSummary> GetCandidateWarehouseSummaries()
      {
         var sql = "SELECT * FROM db_info";
         foreach (DataRow row in GetDataTableFromQuery(_dbIndexName, sql).Rows)
         {
            yield return new CandidateWarehouseSummary(
               row["db_name"].ToString(),
               row["description"].ToString(),
               row["organism"].ToString(),
               row["strain"].ToString(),
               row["annotated_by"].ToString(),
               Convert.ToInt32(row["basic_seq"]),
               Convert.ToInt32(row["protein_forms"]),
               Convert.ToDouble(row["size"]),
               Convert.ToDateTime(row["last_update"])
               );
         }
      }

      /// <summary>
      /// The name is escaped and quoted into the SQL text, with null treated as empty; only the
      /// first matching row is turned into a summary, and null comes back when there is none.
      /// </summary>
      public CandidateWarehouseSummary GetCandidateWarehouseSummaryByName(string candidateWarehouseName)
      {
         var sql = string.Format("SELECT * FROM db_info WHERE db_name='{0}'", MySqlHelper.EscapeString(candidateWarehouseName ?? string.Empty));
         foreach (DataRow row in GetDataTableFromQuery(_dbIndexName, sql).Rows)
         {
            return new CandidateWarehouseSummary(
               row["db_name"].ToString(),
               row["description"].ToString(),
               row["organism"].ToString(),
               row["strain"].ToString(),
               row["annotated_by"].ToString(),
               Convert.ToInt32(row["basic_seq"]),
               Convert.ToInt32(row["protein_forms"]),
               Convert.ToDouble(row["size"]),
               Convert.ToDateTime(row["last_update"])
               );
         }
         return null;
      }

      /// <summary>
      /// One connection is opened and switched to each listed pufhome database in turn; because
      /// this is an iterator, that connection stays open until enumeration ends or the enumerator
      /// is disposed.
      /// </summary>
      public IEnumerable<PufHomeSummary> GetPufHomeSummaries()
      {
         using (var pufHomeConnection = GetOpenMySqlConnection(_dbIndexName))
         {
            foreach (DataRow row in GetDataTableFromQuery(_dbIndexName, "SELECT * FROM pufhome").Rows)
            {
               var dbName = (string)row["db_name"];
               var description = (string)row["description"];
               // The count queries use unqualified table names, so the database must be switched
               // before them; each count reads the pufhome database named in the row.
               pufHomeConnection.ChangeDatabase(dbName);
               var projectCount = Convert.ToInt32(ExecuteScalar("SELECT DISTINCT COUNT(*) FROM project", pufHomeConnection));
               var fileCount = Convert.ToInt32(ExecuteScalar("SELECT DISTINCT COUNT(*) FROM file", pufHomeConnection));
               var experimentCount = Convert.ToInt32(ExecuteScalar("SELECT DISTINCT COUNT(*) FROM ms_ms_experiment", pufHomeConnection));
               yield return new PufHomeSummary(dbName, description, projectCount, fileCount, experimentCount);
            }
         }
      }

      /// <summary>
      /// The numeric id must be looked up first, because db_by_ptm rows are keyed by id rather than
      /// name; an unknown name converts to id 0. After that the index rows are removed and the
      /// database is dropped.
      /// </summary>
      public void DeleteCandidateWarehouse(string candidateWarehouseName)
      {
         IDictionary<string, object> parameters = new Dictionary<string, object>();
         parameters.Add("?name", candidateWarehouseName);
         var oldId = Convert.ToInt32(ExecuteScalar(_dbIndexName, "SELECT id FROM db_info where db_name = ?name", null, parameters));

         ExecuteNonQuery(_dbIndexName, string.Format("DELETE FROM db_by_ptm WHERE DB_ID = {0}", oldId));
         ExecuteNonQuery(_dbIndexName, "DELETE FROM db_info WHERE db_name = ?name", null, parameters);
         // Backticks in the name are doubled so it stays one quoted identifier, e.g. a`b becomes
         // `a``b`.
         ExecuteNonQuery(candidateWarehouseName, string.Format("DROP DATABASE IF EXISTS `{0}`", (candidateWarehouseName ?? string.Empty).Replace("`", "``")));
      }

      public void DeletePufHome(string pufHomeName)
      {
         IDictionary<string, object> parameters = new Dictionary<string, object>();
         parameters.Add("?name", pufHomeName);
         ExecuteNonQuery(_dbIndexName, "DELETE FROM pufhome WHERE db_name = ?name", null, parameters);
      }

      /// <summary>
      /// The server's datadir is where each database has a folder named after it; export reads
      /// warehouse folders from here and import writes into it. Returns null when the variable is
      /// not reported.
      /// </summary>
      public string GetDataDirectory()
      {
         var sql = "SHOW VARIABLES LIKE 'datadir'";
         foreach (DataRow row in GetDataTableFromQuery(_dbIndexName, sql).Rows)
         {
            if (row["Variable_name"].ToString() == "datadir")
               return row["Value"].ToString();
         }
         return null;
      }

      /// <summary>
      /// Each warehouse gets its own XML file in tempFolder. The zip then combines those files with
      /// each warehouse's folder under the data directory, and the folders are read through local
      /// file paths. The full zip path is returned.
      /// </summary>
      public string ExportCandidateWarehouses(string tempFolder, string outputFolder, string fileName, ICollection<string> candidateWarehouses)
      {
         Directory.CreateDirectory(tempFolder);
         var fullFilePath = Path.Combine(outputFolder, fileName);
         IList<string> xmlFiles = new List<string>();
         foreach (var database in candidateWarehouses)
         {
            var ds = GetDbInfoDataSet(new[] { database });
            var xmlFile = Path.Combine(tempFolder, database + ".xml");
            ds.WriteXml(xmlFile);
            xmlFiles.Add(xmlFile);
         }

         var dataDirectory = GetDataDirectory();
         var databaseFolders = candidateWarehouses.Select(c => Path.Combine(dataDirectory, c));
         new FileZipper().ZipFiles(xmlFiles.Concat(databaseFolders), fullFilePath);
         // The recursive delete removes everything in tempFolder, not only the XML files written
         // above.
         Directory.Delete(tempFolder, true);

         return fullFilePath;
      }

      /// <summary>
      /// Fills up to four tables in order, each filtered by ids from the previous one. Example:
      /// warehouse id 7 with db_by_ptm rows of nonzero count for PTM types 3 and 5 gives DB_info
      /// for id 7, those DB_by_PTM rows, and PTM_type and PTM_info filtered by "3, 5".
      /// </summary>
      private DataSet GetDbInfoDataSet(IEnumerable<string> candidateWarehouses)
      {
         var dataSet = new DataSet(_dbIndexName);
         var sql = string.Format("SELECT * FROM db_info WHERE db_name IN ({0})", string.Join(", ", candidateWarehouses.Select(c => "'" + MySqlHelper.EscapeString(c ?? string.Empty) + "'")));
         FillDataSet(_dbIndexName, sql, dataSet, "DB_info");

         IList<int> dbIds = new List<int>();
         foreach (DataRow row in dataSet.Tables["DB_info"].Rows)
            dbIds.Add(Convert.ToInt32(row["id"]));

         IList<string> ptmIds = new List<string>();
         // These guards skip the follow-up queries when nothing matched, since an empty IN () list
         // is a MySQL syntax error.
         if (dbIds.Count > 0)
         {
            sql = string.Format("SELECT * FROM db_by_ptm WHERE db_id IN ({0}) AND count != 0", string.Join(", ", dbIds));
            FillDataSet(_dbIndexName, sql, dataSet, "DB_by_PTM");

            foreach (DataRow row in dataSet.Tables["DB_by_PTM"].Rows)
               ptmIds.Add(row["PTM_type"].ToString());

            if (ptmIds.Count > 0)
            {
               // The PTM_type values are joined unquoted, so they are used as numeric ids in both
               // queries.
               var ptmIdText = string.Join(", ", ptmIds);
               sql = string.Format("SELECT * FROM ptm_type WHERE id IN ({0})", ptmIdText);
               FillDataSet(_dbIndexName, sql, dataSet, "PTM_type");
               sql = string.Format("SELECT * FROM ptm_info WHERE ptm_type IN ({0})", ptmIdText);
               FillDataSet(_dbIndexName, sql, dataSet, "PTM_info");
            }
         }

         return dataSet;
      }

      public void ImportCandidateWarehouse(string xmlFile, string databaseFolder, string newName)
      {
         var xmlDoc = new XmlDocument();
         // With no resolver, DTDs and external entities in the file are not fetched while loading.
         xmlDoc.XmlResolver = null;
         xmlDoc.Load(xmlFile);

         using (var connection = GetOpenMySqlConnection(_dbIndexName))
         {
            // This check runs before anything is written, so a file naming a PTM type description
            // that is not in the local ptm_type table changes nothing. Later steps remap PTM ids
            // by this description.
            foreach (XmlElement desc in xmlDoc.SelectNodes("DB_index/PTM_type/simple_desc"))
            {
               var sql = "SELECT count(id) FROM ptm_type WHERE simple_desc = ?desc";
               IDictionary<string, object> descParameters = new Dictionary<string, object>();
               descParameters.Add("?desc", desc.InnerText);
               if (Convert.ToInt32(ExecuteScalar(sql, connection, null, descParameters)) == 0)
                  throw new Exception(string.Format("PTM Type {0} does not exist on your machine.", desc.InnerText));
            }

            IDictionary<string, object> nameParameters = new Dictionary<string, object>();
            nameParameters.Add("?name", newName);
            var result = ExecuteScalar("SELECT id FROM db_info WHERE db_name = ?name", connection, null, nameParameters);
            var dbId = result == null ? 0 : Convert.ToInt32(result);
            // An existing entry with the target name is replaced: its db_info row and db_by_ptm
            // rows are removed first, and its id is reused in the insert below.
            if (dbId != 0)
            {
               ExecuteNonQuery("DELETE FROM db_info WHERE id = " + dbId, connection);
               ExecuteNonQuery("DELETE FROM db_by_ptm WHERE DB_ID = ?id", connection, null, new Dictionary<string, object> { { "?id", dbId } });
            }

            IList<string> columnNames = new List<string>();
            IList<string> values = new List<string>();
            IDictionary<string, object> valueParameters = new Dictionary<string, object>();
            // Every child of DB_info becomes a column with a positional parameter. Example:
            // children id, db_name and description give columns `id`, `db_name`, `description` and
            // values ?p0, ?p1, ?p2.
            foreach (XmlElement el in xmlDoc.SelectSingleNode("DB_index/DB_info").ChildNodes)
            {
               if (el.Name == "id") el.InnerText = dbId.ToString();
               if (el.Name == "db_name") el.InnerText = newName;
               // Everything from the first T onward is cut off, which drops the time part that
               // DataSet XML writes after the date.
               if (el.Name == "last_update") el.InnerText = System.Text.RegularExpressions.Regex.Replace(el.InnerText, "T.*", "");
               columnNames.Add(el.Name);
               var parameterName = "?p" + values.Count;
               values.Add(parameterName);
               valueParameters.Add(parameterName, el.InnerText);
            }

            // Column names come from the file, so each is backtick-quoted; values are passed only
            // as parameters.
            ExecuteNonQuery(string.Format("INSERT INTO db_info ({0}) VALUES ({1})", string.Join(", ", columnNames.Select(QuoteIdentifier)), string.Join(", ", values)), connection, null, valueParameters);
            // The id is read back after the insert rather than assumed, because the DB_by_PTM rows
            // below must point at it.
            dbId = Convert.ToInt32(ExecuteScalar("SELECT id FROM db_info WHERE db_name = ?name", connection, null, nameParameters));

            // Maps the file's PTM type id to the local id with the same simple_desc, e.g. "12" to
            // "4"; Add throws if the file repeats an old id.
            IDictionary<string, string> ptmIds = new Dictionary<string, string>();
            foreach (XmlElement el in xmlDoc.SelectNodes("DB_index/PTM_type"))
            {
               var simpleDesc = el.SelectSingleNode("simple_desc");
               var oldPtmId = el.SelectSingleNode("id").InnerText;
               IDictionary<string, object> descParameters = new Dictionary<string, object>();
               descParameters.Add("?desc", simpleDesc.InnerText);
               var id = ExecuteScalar("SELECT id FROM ptm_type WHERE simple_desc = ?desc", connection, null, descParameters);
               // The description check above ensures a local row matched each description, so id
               // is not null here.
               ptmIds.Add(oldPtmId, id.ToString());
            }

            // Each DB_by_PTM row has its PTM_type remapped, its DB_ID set to the new warehouse id
            // and its id set to 0. A PTM_type value with no PTM_type section in the file throws
            // KeyNotFoundException from the map.
            foreach (XmlElement el in xmlDoc.SelectNodes("DB_index/DB_by_PTM"))
            {
               columnNames = new List<string>();
               values = new List<string>();
               valueParameters = new Dictionary<string, object>();

               foreach (XmlElement child in el.ChildNodes)
               {
                  if (child.Name == "PTM_type")
                     child.InnerText = ptmIds[child.InnerText];
                  else if (child.Name == "DB_ID")
                     child.InnerText = dbId.ToString();
                  else if (child.Name == "id")
                     child.InnerText = "0";
                  
                  columnNames.Add(child.Name);
                  var parameterName = "?p" + values.Count;
                  values.Add(parameterName);
                  valueParameters.Add(parameterName, child.InnerText);
               }

               ExecuteNonQuery(string.Format("INSERT INTO db_by_ptm ({0}) VALUES ({1})", string.Join(", ", columnNames.Select(QuoteIdentifier)), string.Join(", ", values)), connection, null, valueParameters);
            }
         }

         // This runs after the connection is closed. Any existing folder for newName is deleted,
         // then only the top-level files of databaseFolder are copied in; subfolders are not
         // copied.
         var db_dir = Path.Combine(GetDataDirectory(), newName);
         if (Directory.Exists(db_dir))
         {
            Directory.Delete(db_dir, true);
         }

         Directory.CreateDirectory(db_dir);
         foreach (var f in Directory.EnumerateFiles(databaseFolder))
         {
            File.Copy(f, Path.Combine(db_dir, Path.GetFileName(f)));
         }
      }

      /// <summary>
      /// Wraps a name in backticks and doubles any inside it; null becomes an empty quoted name.
      /// </summary>
      private static string QuoteIdentifier(string name)
      {
         return "`" + (name ?? string.Empty).Replace("`", "``") + "`";
      }

      /// <summary>
      /// Sends one parameterized UPDATE per entry over a single open connection; an id with no row
      /// updates nothing and raises no error.
      /// </summary>
      public void UpdatePtmTiers(IDictionary<int, int> idToNewTier)
      {
         var sql = "UPDATE ptm_info SET tier=?tier WHERE id=?id";
        
         using (var connection = GetOpenMySqlConnection(_dbIndexName))
         {
            foreach (var kvp in idToNewTier)
            {
               IDictionary<string, object> parameters = new Dictionary<string, object>();
               parameters.Add("?id", kvp.Key);
               parameters.Add("?tier", kvp.Value);
               ExecuteNonQuery(sql, connection, null, parameters);
            }
         }
      }

      /// <summary>
      /// Matches by name, so every ptm_info row carrying that name gets the new tier.
      /// </summary>
      public void UpdatePtmTiers(IDictionary<string, int> nameToNewTier)
      {
         var sql = "UPDATE ptm_info SET tier = ?tier WHERE name=?name";

         using (var connection = GetOpenMySqlConnection(_dbIndexName))
         {
            foreach (var kvp in nameToNewTier)
            {
               IDictionary<string, object> parameters = new Dictionary<string, object>();
               parameters.Add("?name", kvp.Key);
               parameters.Add("?tier", kvp.Value);
               ExecuteNonQuery(sql, connection, null, parameters);
            }
         }
      }

      /// <summary>
      /// FillSchema loads key and type metadata before the data. The first column (ID) is then
      /// hidden in XML mapping and made read-only and auto-incrementing, so new rows get temporary
      /// ids that users cannot edit.
      /// </summary>
      public DataTable GetFixedModDataTable()
      {
         var table = new DataTable("Fixed Mods");
         var modAdapter = GetFixedModDataAdapter();
         modAdapter.FillSchema(table, SchemaType.Source);

         table.Columns[0].ColumnMapping = MappingType.Hidden;
         table.Columns[0].AutoIncrement = true;
         table.Columns[0].ReadOnly = true;
         modAdapter.Fill(table);

         return table;
      }

      /// <summary>
      /// The SELECT aliases columns to display names, and the command builder in UpdateFixedMods
      /// derives its INSERT, UPDATE and DELETE commands from this query, so it must keep the id key
      /// column.
      /// </summary>
      private MySqlDataAdapter GetFixedModDataAdapter()
      {
         var sql = @"SELECT 
id AS ID, 
pretty_name AS Name,
amino_acid AS 'Amino Acid',
monoMass AS 'Monoisotopic Mass', 
avgMass AS 'Average Mass',
simple_desc AS Description

FROM fixed_mod_info";
         var connection = GetOpenMySqlConnection(_dbIndexName);
         // Closed again, so each fill or update opens it and closes it when done.
         connection.Close();
         return new MySqlDataAdapter(sql, connection);
      }

      /// <summary>
      /// The table should come from GetFixedModDataTable so its columns match the aliased query;
      /// Update applies the table's added, changed and deleted rows to fixed_mod_info.
      /// </summary>
      public void UpdateFixedMods(DataTable fixedModDataTable)
      {
         var modAdapter = GetFixedModDataAdapter();
         var sqlBuilder = new MySqlCommandBuilder(modAdapter);

         modAdapter.InsertCommand = sqlBuilder.GetInsertCommand();
         modAdapter.DeleteCommand = sqlBuilder.GetDeleteCommand();
         modAdapter.UpdateCommand = sqlBuilder.GetUpdateCommand();

         modAdapter.Update(fixedModDataTable);
      }

      /// <summary>
      /// Follows the same schema, hidden key and fill steps as the fixed-modification table, but
      /// reads terminal_mod_info.
      /// </summary>
      public DataTable GetTerminalModDataTable()
      {
         var table = new DataTable("Fixed Mods");
         var modAdapter = GetTerminalModDataAdapter();
         modAdapter.FillSchema(table, SchemaType.Source);

         table.Columns[0].ColumnMapping = MappingType.Hidden;
         table.Columns[0].AutoIncrement = true;
         table.Columns[0].ReadOnly = true;
         modAdapter.Fill(table);

         return table;
      }

      /// <summary>
      /// Same closed-connection adapter pattern as the fixed-modification adapter, over
      /// terminal_mod_info with its own aliases.
      /// </summary>
      private MySqlDataAdapter GetTerminalModDataAdapter()
      {
         var sql = @"SELECT 
id AS ID, 
mod_name AS Name, 
terminus AS Terminus,
monoMass AS 'Monoisotopic Mass',
avMass AS 'Average Mass'
FROM terminal_mod_info";
         var connection = GetOpenMySqlConnection(_dbIndexName);
         // Closed again, so each fill or update opens it and closes it when done.
         connection.Close();
         return new MySqlDataAdapter(sql, connection);
      }

      /// <summary>
      /// Applies the table's added, changed and deleted rows to terminal_mod_info through commands
      /// built from the terminal adapter's SELECT.
      /// </summary>
      public void UpdateTerminalMods(DataTable terminalModDataTable)
      {
         var modAdapter = GetTerminalModDataAdapter();
         var sqlBuilder = new MySqlCommandBuilder(modAdapter);

         modAdapter.InsertCommand = sqlBuilder.GetInsertCommand();
         modAdapter.DeleteCommand = sqlBuilder.GetDeleteCommand();
         modAdapter.UpdateCommand = sqlBuilder.GetUpdateCommand();

         modAdapter.Update(terminalModDataTable);
      }

      /// <summary>
      /// Reads the modification identifiers recorded in a warehouse database.
      /// </summary>
      public IEnumerable<IModificationIdentifier> GetModificationIdentifiersFromCandidateWarehouse(string candidateWarehouse)
      {
         // Queries the named warehouse database rather than DB_index; each row yields the set id
         // as text and the modification id as an int.
         var sql = "SELECT ModificationSetId, ModificationId FROM included_modification";
         foreach (DataRow row in GetDataTableFromQuery(candidateWarehouse, sql).Rows)
            yield return new ModificationIdentifier(row["ModificationSetId"].ToString(), Convert.ToInt32(row["ModificationId"]));
      }

       /// <summary>
       /// Not an iterator: every "&lt;name&gt;.ph.xml" file is written before the method returns,
       /// and the list of paths is returned.
       /// </summary>
       public IEnumerable<string> ExportPufHomeXmls(IEnumerable<string> pufHomes, string xmlFileFolder)
      {
         IList<string> xmlFilePaths = new List<string>();
         foreach (var pufHome in pufHomes)
         {
            var ds = GetPufHomeDataSet(pufHome);
            var xmlFile = Path.Combine(xmlFileFolder, pufHome + ".ph.xml");
            ds.WriteXml(xmlFile);
            xmlFilePaths.Add(xmlFile);
         }
         return xmlFilePaths;
      }

      /// <summary>
      /// The DataSet is named DB_index and holds only the pufhome rows whose db_name matches,
      /// escaped and quoted into the SQL.
      /// </summary>
      private DataSet GetPufHomeDataSet(string pufHome)
      {
         var dataSet = new DataSet(_dbIndexName);
         var sql = string.Format("SELECT * FROM pufhome WHERE db_name = '{0}'", MySqlHelper.EscapeString(pufHome ?? string.Empty));
         FillDataSet(_dbIndexName, sql, dataSet, "pufhome");
         return dataSet;
      }

      /// <summary>
      /// Delete followed by insert keeps a single row per name on repeated calls; the description
      /// is set to the name itself.
      /// </summary>
      public void AddPufHome(string name)
      {
         IDictionary<string, object> parameters = new Dictionary<string, object>();
         parameters.Add("?name", name);
         ExecuteNonQuery(_dbIndexName, "DELETE FROM pufhome WHERE db_name = ?name", null, parameters);
         ExecuteNonQuery(_dbIndexName, "INSERT INTO pufhome (db_name, description) VALUES (?name, ?name)", null, parameters);
      }
   }
}
