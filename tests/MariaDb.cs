using System;
using System.IO;
using MySql.Data.MySqlClient;

namespace ProSightPC.Shared.Tests
{
    /// <summary>
    /// The tests' access to the MariaDB server the library uses by default (localhost:3306, root,
    /// empty password): unique database names, plain statements, and DB_index loaded from install/.
    /// </summary>
    public static class MariaDb
    {
        private static readonly object IndexLock = new object();
        private static bool _indexLoaded;

        public static string UniqueName(string prefix)
        {
            return prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        public static MySqlConnection Open(string database = "mysql")
        {
            var connection = new MySqlConnection("Server=localhost;Port=3306;Uid=root;Pwd=;SslMode=None;Database=" + database);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A command on the database with the values as parameters @p0, @p1, ...
        /// </summary>
        private static MySqlCommand Command(MySqlConnection connection, string sql, object[] values)
        {
            var command = new MySqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        public static object Scalar(string database, string sql, params object[] values)
        {
            using (MySqlConnection connection = Open(database))
            using (MySqlCommand command = Command(connection, sql, values))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs a script, or, when values are given, statements with them as parameters.
        /// </summary>
        public static void Execute(string database, string sql, params object[] values)
        {
            using (MySqlConnection connection = Open(database))
            {
                if (values.Length == 0)
                {
                    new MySqlScript(connection, sql).Execute();
                    return;
                }
                using (MySqlCommand command = Command(connection, sql, values))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Loads install/cgi-bin/config/DB_index.sql once per run; loading it again changes nothing.
        /// </summary>
        public static void EnsureDbIndex()
        {
            lock (IndexLock)
            {
                if (!_indexLoaded)
                {
                    Execute("mysql", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cgi-bin", "config", "DB_index.sql")));
                    _indexLoaded = true;
                }
            }
        }
    }
}
