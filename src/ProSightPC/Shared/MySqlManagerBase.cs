/*
 * Gives subclasses two ways to run SQL. The overloads that take a database name open a connection,
 * run one statement and dispose the connection before returning. The overloads that take a
 * connection let the caller run several statements on one connection and transaction, which the
 * caller then commits and disposes. Both kinds build their commands through GetCommand, so every
 * command carries the timeout, transaction and parameter handling set there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace ProSightPC.Shared
{
    /// <summary>
    /// Connection and query helpers for MySQL, the twin of SQLiteManagerBase. Each named database is
    /// a database on the server at Host:Port, reached as root with an empty password. Every failure
    /// is rethrown as DatabaseException with the original exception kept as inner.
    /// </summary>
    public abstract class MySqlManagerBase
    {
        /// <summary>
        /// These defaults are used by the constructors that leave out the host or the port.
        /// </summary>
        public const string DefaultHost = "localhost";
        public const int DefaultPort = 3306;

        /// <summary>
        /// These three values are fixed at construction; every connection string is rebuilt from
        /// them on each open.
        /// </summary>
        protected readonly string Host;
        protected readonly int Port;
        protected readonly bool Pooling;

        protected MySqlManagerBase(bool pooling = true)
            : this(DefaultHost, DefaultPort, pooling)
        {
        }

        protected MySqlManagerBase(string host, bool pooling = true)
            : this(host, DefaultPort, pooling)
        {
        }

        protected MySqlManagerBase(string host, int port, bool pooling = true)
        {
            Host = host;
            Port = port;
            Pooling = pooling;
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it. With Pooling on,
        /// disposing returns the physical connection to the provider's pool instead of closing it.
        /// </summary>
        protected MySqlConnection GetOpenMySqlConnection(string databaseName)
        {
            try
            {
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = Host,
                    Port = (uint)Port,
                    Database = databaseName,
                    UserID = "root",
                    Password = "",
                    Pooling = Pooling,
                    SslMode = MySqlSslMode.None,
                };
                var connection = new MySqlConnection(builder.ConnectionString);
                connection.Open();
                return connection;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown here with the provider's error as the inner exception,
                // whether the host is unreachable, the database does not exist or the login is
                // refused.
                throw new DatabaseException("Could not open connection.", ex);
            }
        }

        /// <summary>
        /// Unlike the other helpers, this method has no try/catch, so a failure here surfaces as
        /// the provider's own exception. The caller must commit or roll back the returned
        /// transaction.
        /// </summary>
        protected MySqlTransaction GetMySqlTransaction(MySqlConnection connection)
        {
            return connection.BeginTransaction();
        }

        protected MySqlCommand GetCommand(MySqlConnection connection, string query,
            MySqlTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            MySqlCommand command = connection.CreateCommand();
            command.CommandText = query;
            // A CommandTimeout of 0 makes ADO.NET wait without limit, so a long query never times
            // out from the client side.
            command.CommandTimeout = 0;
            if (transaction != null)
            {
                command.Transaction = transaction;
            }

            if (parameters != null)
            {
                // Each key must match a placeholder in the query text, for example "@id".
                // AddWithValue infers the database type from the runtime type of each value.
                foreach (var tuple in parameters)
                {
                    command.Parameters.AddWithValue(tuple.Key, tuple.Value);
                }
            }

            return command;
        }

        /// <summary>
        /// These overloads that take a database name open and close a fresh connection on every
        /// call, so any transaction passed in is normally null.
        /// </summary>
        protected void ExecuteNonQuery(string databaseName, string query,
            MySqlTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            // The using block disposes the connection even when the query throws, so the
            // DatabaseException reaches the caller after the connection is closed.
            using (MySqlConnection connection = GetOpenMySqlConnection(databaseName))
            {
                ExecuteNonQuery(query, connection, transaction, parameters);
            }
        }

        protected void ExecuteNonQuery(string query, MySqlConnection connection,
            MySqlTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            try
            {
                using (MySqlCommand command = GetCommand(connection, query, transaction, parameters))
                {
                    // The affected-row count is discarded, so an UPDATE that matches no rows still
                    // counts as success.
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }

        /// <summary>
        /// The id is the one the insert generated on this connection. Convert.ToInt32 throws if it
        /// exceeds Int32.MaxValue.
        /// </summary>
        protected Int32 ExecuteInsertAndGetId(string query, MySqlConnection connection,
            MySqlTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            try
            {
                using (MySqlCommand command = GetCommand(connection, query, transaction, parameters))
                {
                    command.ExecuteNonQuery();
                    // The insert has already run when the conversion happens. An id such as
                    // 3000000000 therefore leaves the row in place, and the OverflowException it
                    // raises is rethrown below as DatabaseException, so inside a transaction the
                    // caller must roll back to undo the insert.
                    return Convert.ToInt32(command.LastInsertedId);
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }

        protected object ExecuteScalar(string databaseName, string query,
            MySqlTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            // The scalar is read before the connection is disposed; the value returned is plain
            // data and does not depend on the open connection.
            using (MySqlConnection connection = GetOpenMySqlConnection(databaseName))
            {
                return ExecuteScalar(query, connection, transaction, parameters);
            }
        }

        protected object ExecuteScalar(string query, MySqlConnection connection,
            MySqlTransaction transaction = null, IDictionary<string, object> parameters = null)
        {
            try
            {
                using (MySqlCommand command = GetCommand(connection, query, transaction, parameters))
                {
                    // Following ADO.NET, this returns null when the query yields no rows and
                    // DBNull.Value when the first cell is SQL NULL, so callers must check for
                    // both.
                    return command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }

        /// <summary>
        /// The table is filled completely in memory, so it stays usable after the connection
        /// closes.
        /// </summary>
        protected DataTable GetDataTableFromQuery(string databaseName, string query)
        {
            using (MySqlConnection connection = GetOpenMySqlConnection(databaseName))
            {
                return GetDataTableFromQuery(query, connection);
            }
        }

        /// <summary>
        /// This overload accepts no parameters or transaction, so any values must already be in the
        /// query text.
        /// </summary>
        protected DataTable GetDataTableFromQuery(string query, MySqlConnection connection)
        {
            try
            {
                using (MySqlCommand command = GetCommand(connection, query))
                using (var adapter = new MySqlDataAdapter(command))
                {
                    var dataTable = new DataTable();
                    adapter.Fill(dataTable);
                    return dataTable;
                }
            }
            catch (Exception ex)
            {
                throw new DatabaseException("Could not execute query.", ex);
            }
        }

        /// <summary>
        /// A failure to open the connection is already wrapped by GetOpenMySqlConnection, outside
        /// the inner try below.
        /// </summary>
        protected void FillDataSet(string databaseName, string query, DataSet dataSet, string srcTable)
        {
            using (MySqlConnection connection = GetOpenMySqlConnection(databaseName))
            {
                try
                {
                    using (MySqlCommand command = GetCommand(connection, query))
                    using (var adapter = new MySqlDataAdapter(command))
                    {
                        // Following DataAdapter.Fill, the rows go into the srcTable table of the
                        // data set, which is created if it is missing. Rows are appended to an
                        // existing table, or matched by primary key when that table has one.
                        adapter.Fill(dataSet, srcTable);
                    }
                }
                catch (Exception ex)
                {
                    throw new DatabaseException("Could not execute query.", ex);
                }
            }
        }
    }
}
