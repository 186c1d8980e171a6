using System;
using System.IO;
using Xunit;

// Tests share the per-user folder's core.db, DB_index and the server: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProSightPC.Shared.Tests
{
    /// <summary>
    /// A fresh folder under the temporary folder, deleted with everything in it on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prosight-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}

namespace ProSightPC.Shared.Tests
{
    using System.Data.SQLite;

    /// <summary>
    /// The per-user folder of the test run ($HOME is set by test.runsettings) and test data files.
    /// </summary>
    public static class TestData
    {
        private static readonly object DefaultFolderLock = new object();

        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Makes the per-user folder from the install files copied beside the tests, as the
        /// program does at start.
        /// </summary>
        public static void EnsureDefaultFolder()
        {
            lock (DefaultFolderLock)
            {
                ProSightUtility.CreateDefaultFolder(BaseDirectory);
            }
        }

        /// <summary>
        /// Creates an empty repository file with the tables of data/repository.sql.
        /// </summary>
        public static void CreateRepository(string file)
        {
            Execute(file, File.ReadAllText(System.IO.Path.Combine(BaseDirectory, "data", "repository.sql")));
        }

        /// <summary>
        /// Runs the action with the thread's culture set to German, which writes a decimal comma.
        /// </summary>
        public static void InGermanCulture(Action action)
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                action();
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Runs the statements on the file, with the values as parameters @p0, @p1, ...
        /// </summary>
        public static void Execute(string file, string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
