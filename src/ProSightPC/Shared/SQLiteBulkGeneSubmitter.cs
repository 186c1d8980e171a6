/*
 * Builds the warehouse file in two stages. The constructor creates the schema and seeds the
 * counters once, on a short-lived connection. Each SubmitGene call then opens its own connection
 * and transaction and writes the gene, its sequence and every form; before each form's row it
 * derives the residue counts, and after the row it records the form's modification ids. Counters
 * in db_metadata are raised in the same transaction as the rows they count, so after each
 * committed gene they match the table contents.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TopDown.Database;

namespace ProSightPC.Shared
{
    /// <summary>
    /// Writes a candidate warehouse file "&lt;folder&gt;/&lt;name&gt;.pscw": genes, their sequences and
    /// their protein forms, with the totals kept in db_metadata. Subclasses may change each form
    /// before its row is written.
    /// </summary>
    public class SQLiteBulkGeneSubmitter
    {
        /// <summary>
        /// The residues counted per form, one column each, which the fixed-modification mass filter
        /// multiplies.
        /// </summary>
        private const string Residues = "ACDEFGHIKLMNPQRSTVWY";

        /// <summary>
        /// Only the path is kept; the constructor and each SubmitGene call open and close their own
        /// connection from it.
        /// </summary>
        private readonly string _connectionString;

        public SQLiteBulkGeneSubmitter(string directory, string databaseName)
        {
            _connectionString = "Data Source=" + Path.Combine(directory, databaseName + SQLiteManagerBase.WarehouseExtension);
            // This yields ", A INTEGER, C INTEGER, …, Y INTEGER", twenty columns in Residues
            // order, appended to the protein_form definition.
            string residueColumns = string.Join("", Residues.Select(r => ", " + r + " INTEGER"));
            // IF NOT EXISTS and INSERT OR IGNORE let an existing file be reopened without losing
            // rows or counters. Because of INSERT OR IGNORE, reopening the file under a different
            // name keeps the databaseName stored first.
            Execute(@"CREATE TABLE IF NOT EXISTS db_metadata (key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE IF NOT EXISTS gene (id INTEGER PRIMARY KEY, description TEXT, ProteinSequenceid INTEGER);
CREATE TABLE IF NOT EXISTS protein_sequence (id INTEGER PRIMARY KEY, Sequence TEXT);
CREATE TABLE IF NOT EXISTS protein_form (fid INTEGER PRIMARY KEY, id INTEGER, seq TEXT, monoMass REAL, avMass REAL, numBases INTEGER, basicSeq INTEGER" + residueColumns + @");
CREATE TABLE IF NOT EXISTS included_modification (ModificationSetId TEXT, ModificationId INTEGER);
INSERT OR IGNORE INTO db_metadata (key, value) VALUES ('databaseName', @name), ('totalGeneCount', '0'), ('totalFormCount', '0');",
                new Dictionary<string, object> { { "@name", databaseName } });
        }

        /// <summary>
        /// Writes one gene with its sequence and protein forms in one transaction. A form is basic
        /// when, as given, it is the gene's sequence without modifications.
        /// </summary>
        public void SubmitGene(int geneId, string description, string sequence, IEnumerable<ProteinForm> forms)
        {
            // Disposing an uncommitted transaction rolls it back, so if any statement for this
            // gene throws, none of its rows or counter increments remain.
            using (var connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    // geneId is used as both the sequence id and the gene id, so submitting the
                    // same id twice breaks a primary key and the whole gene is rolled back. The
                    // value + 1 increment works on the TEXT value because SQLite converts '0' to
                    // the number 0 for the addition and stores the result back as text '1'.
                    Execute(connection, @"INSERT INTO protein_sequence (id, Sequence) VALUES (@id, @sequence);
INSERT INTO gene (id, description, ProteinSequenceid) VALUES (@id, @description, @id);
UPDATE db_metadata SET value = value + 1 WHERE key = 'totalGeneCount';",
                        new Dictionary<string, object> { { "@id", geneId }, { "@sequence", sequence }, { "@description", description } });

                    foreach (ProteinForm form in forms)
                    {
                        // The basic flag is decided before the hook runs, so a hook that rewrites
                        // Sequence does not change it.
                        bool basic = form.Sequence == sequence;
                        ProcessFormBeforeInsert(form);
                        // The "(n)" modification markers are stripped before counting, so
                        // "MA(21)K" gives "MAK" and a numBases of 3.
                        string residues = Regex.Replace(form.Sequence, @"\(\d+\)", string.Empty);
                        var parameters = new Dictionary<string, object>
                        {
                            { "@id", geneId }, { "@seq", form.Sequence }, { "@monoMass", form.MonoMass },
                            { "@avMass", form.AverageMass }, { "@numBases", residues.Length }, { "@basicSeq", basic ? 1 : 0 },
                        };
                        // Only the twenty letters in Residues get a count column; any other letter
                        // still adds to numBases but has no column of its own.
                        foreach (char residue in Residues)
                        {
                            parameters.Add("@" + residue, residues.Count(c => c == residue));
                        }

                        // The VALUES list is built from parameters.Keys, so it relies on the
                        // dictionary keeping insertion order: @id through @basicSeq, then one key
                        // per residue in Residues order, matching the column list. fid is left
                        // out, so SQLite assigns it.
                        Execute(connection, "INSERT INTO protein_form (id, seq, monoMass, avMass, numBases, basicSeq, " + string.Join(", ", Residues.ToCharArray())
                            + ") VALUES (" + string.Join(", ", parameters.Keys) + @");
UPDATE db_metadata SET value = value + 1 WHERE key = 'totalFormCount';", parameters);
                        // Each "(n)" marker adds the RESID id n once across the whole file;
                        // "MA(21)K(21)" adds at most one row for 21. A digit run too long for int
                        // makes int.Parse throw, which rolls back the gene.
                        foreach (Match modification in Regex.Matches(form.Sequence, @"\((\d+)\)"))
                        {
                            Execute(connection, @"INSERT INTO included_modification (ModificationSetId, ModificationId)
SELECT 'RESID', @modification WHERE NOT EXISTS (SELECT 1 FROM included_modification WHERE ModificationSetId = 'RESID' AND ModificationId = @modification);",
                                new Dictionary<string, object> { { "@modification", int.Parse(modification.Groups[1].Value) } });
                        }
                    }

                    // The committed gene's rows, forms, modification ids and both counter
                    // increments all become visible at the same moment.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Called on each form before its row is written; the form's sequence and masses are read
        /// after it returns.
        /// </summary>
        protected virtual void ProcessFormBeforeInsert(ProteinForm isoform)
        {
        }

        /// <summary>
        /// Used only by the constructor; it opens a fresh connection that closes when the statement
        /// finishes.
        /// </summary>
        private void Execute(string sql, IDictionary<string, object> parameters)
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                Execute(connection, sql, parameters);
            }
        }

        /// <summary>
        /// The whole text, which may hold several statements, runs in a single ExecuteNonQuery
        /// call. Every statement in that text sees the same parameter set.
        /// </summary>
        private static void Execute(SQLiteConnection connection, string sql, IDictionary<string, object> parameters)
        {
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }

                command.ExecuteNonQuery();
            }
        }
    }
}
