/*
 * Provides shared SQLite access for two kinds of file: named databases inside the
 * DatabasesLocation folder and a single core database at CoreLocation. Most helpers come in pairs.
 * The overload that takes a database name opens a connection for one call and disposes it
 * afterward. The overload that takes a connection runs on the caller's connection and optional
 * transaction and leaves that connection open. Failures while opening a connection or running a
 * query are rethrown as DatabaseException with the original exception inside, while GetCommand and
 * GetTransaction let exceptions pass unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using TopDown.Interfaces;

namespace ProSightPC.Shared
{
    public abstract class SQLiteManagerBase  
    {
        /// <summary>
        /// Derived classes append these to bare names to form file names, so "Human" becomes
        /// "Human.pscw".
        /// </summary>
        public const string WarehouseExtension = ".pscw";
        public const string PufHomeExtension = ".psph";

        /// <summary>
        /// CoreLocation is a complete file path, while DatabasesLocation is a folder that is
        /// combined with a file name on each open. Both are fixed at construction.
        /// </summary>
        protected readonly string CoreLocation;
        protected readonly string DatabasesLocation;

        /// <summary>
        /// The core path comes from ProSightUtility.GetCoreDatabaseFilePath; the overload below
        /// takes it explicitly instead.
        /// </summary>
        protected SQLiteManagerBase(string databaseLocation)
        {
            DatabasesLocation = databaseLocation;
            CoreLocation = ProSightUtility.GetCoreDatabaseFilePath();
        }

        protected SQLiteManagerBase(string databaseLocation, string coreLocation)
        {
            DatabasesLocation = databaseLocation; 
            CoreLocation = coreLocation;
        }

        /// <summary>
        /// databaseName must already carry its extension, because it is combined with the folder as
        /// is. The caller owns the returned open connection and must dispose it.
        /// </summary>
        protected SQLiteConnection GetOpenConnection(string databaseName)
        {
            try
            {
                var connection = new SQLiteConnection("DataSource=" + Path.Combine(DatabasesLocation, databaseName));
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not open connection.", ex);
            }
        }

        protected SQLiteConnection GetOpenCoreConnection()
        {
            try
            {
                var connection = new SQLiteConnection("Data Source=" + CoreLocation);
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not open connection.", ex);
            }
        }

        protected SQLiteCommand GetCommand(SQLiteConnection connection,
            string query, SQLiteTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = query;
            if (transaction != null)
            {
                command.Transaction = transaction;
            }

            if (parameters != null)
            {
                foreach (var tuple in parameters)
                {
                    command.Parameters.AddWithValue(tuple.Key, tuple.Value);
                }
            }

            return command;
        }

        /// <summary>
        /// The caller commits or rolls back the returned transaction, and passes it to the
        /// connection-taking helpers so that their commands join it.
        /// </summary>
        protected SQLiteTransaction GetTransaction(SQLiteConnection dbConnection)
        {
            return dbConnection.BeginTransaction();
        }

        protected void ExecuteNonQuery(string databaseName, string query,
            SQLiteTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            using (SQLiteConnection connection = GetOpenConnection(databaseName))
            {
                ExecuteNonQuery(query, connection, transaction, parameters);
            }
        }

        protected void ExecuteNonQuery(string query, SQLiteConnection connection,
            SQLiteTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            try
            {
                using (SQLiteCommand command = GetCommand(connection, query, transaction, parameters))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }

        protected Int32 ExecuteInsertAndGetId(string databaseName, string query,
            SQLiteTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            using (SQLiteConnection connection = GetOpenConnection(databaseName))
            {
                return ExecuteInsertAndGetId(query, connection, transaction, parameters);
            }
        }

        protected Int32 ExecuteInsertAndGetId(string query, SQLiteConnection sqlConnection,
            SQLiteTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            // The semicolon keeps the appended SELECT a separate statement when the query does not
            // already end with one.
            if (!query.EndsWith(";")) query += ";";
            query += " SELECT last_insert_rowid()";
            return Convert.ToInt32(ExecuteScalar(query, sqlConnection, transaction, parameters));
        }

        protected object ExecuteScalar(string databaseName, string query,
            SQLiteTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            using (SQLiteConnection connection = GetOpenConnection(databaseName))
            {
                return ExecuteScalar(query, connection, transaction, parameters);
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows.
        /// </summary>
        protected object ExecuteScalar(string query, SQLiteConnection connection,
            SQLiteTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            try
            {
                using (SQLiteCommand command = GetCommand(connection, query, transaction, parameters))
                {
                    return command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }

        protected DataTable GetDataTableFromQuery(string databaseName, string query)
        {
            using (SQLiteConnection connection = GetOpenConnection(databaseName))
            {
                return GetDataTableFromQuery(query, connection);
            }
        }

        /// <summary>
        /// The whole result is copied into memory before returning, so the connection can be closed
        /// afterward. If the query yields several result sets, only the first table is returned.
        /// </summary>
        protected DataTable GetDataTableFromQuery(string query, SQLiteConnection sqlConnection)
        {
            try
            {
                using (var adapter = new SQLiteDataAdapter(query, sqlConnection))
                {
                    var dataSet = new DataSet();
                    adapter.Fill(dataSet);
                    return dataSet.Tables[0];
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }

        protected void FillDataSet(string databaseName, string query, DataSet dataSet, string srcTable)
        {
            using (SQLiteConnection connection = GetOpenConnection(databaseName))
            {
                FillDataSet(query, connection, dataSet, srcTable);
            }
        }

        /// <summary>
        /// Fills the table named srcTable in the caller's DataSet, creating it if it is absent.
        /// Rows from repeated calls are added to that same table.
        /// </summary>
        protected void FillDataSet(string query, SQLiteConnection connection,
                                   DataSet dataSet, string srcTable)
        {
            try
            {
                using (SQLiteCommand command = GetCommand(connection, query))
                {
                    using (var adapter = new SQLiteDataAdapter(command))
                    {
                        adapter.Fill(dataSet, srcTable);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }
    }
}
