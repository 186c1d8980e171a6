/*
 * Reads candidate proteoforms from a SQLite database opened read-only and turns each matching
 * protein_form row into a candidate forward/decoy pair. The constructor chosen sets the filters: a
 * basic-only flag, a gene id list and, optionally, precursor masses with a tolerance and fixed
 * modifications. GetFilterString turns these settings into one WHERE clause, which is shared by
 * GetCandidateProteoforms and GetProteoformsSearchedCount. Each query opens its own connection.
 * Candidate forms are produced lazily, so their connection stays open while the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TopDown;
using TopDown.Biochemistry;
using TopDown.Database;
using TopDown.Interfaces;
using TopDown.Results;
using TopDown.Tools;
using MassType = TopDown.MassType;

namespace ProSightPC.Shared.Retriever
{
    public class SQLiteCandidateProteoformProvider : ICandidateProteoformProvider
    {
        private string _databaseFile;
        private readonly ICoreInformationProvider _infoProvider;
        private bool _onlyBasic;
        /// <summary>
        /// Read only when _precursorTolerance is non-null, so it may stay null in the constructor
        /// without masses.
        /// </summary>
        private IEnumerable<double> _precursorMasses;
        private bool _translateNTerminalModification;
        private MassType _precursorMassType;
        /// <summary>
        /// Null means GetFilterString adds no mass clause at all, and _precursorMasses is then
        /// ignored.
        /// </summary>
        private Tolerance _precursorTolerance;

        /// <summary>
        /// Null or empty means no gene filter; otherwise the ids are written as literal numbers
        /// into the SQL text.
        /// </summary>
        private ICollection<int> _geneIds;
        private readonly ICollection<FixedModification> _fixedModifications;

        /// <summary>
        /// Sets only the file path, which is all the row-count query in GetNumProteoformsInDatabase
        /// needs.
        /// </summary>
        private SQLiteCandidateProteoformProvider(string databaseFile)
        {
            _databaseFile = databaseFile;
        }

        /// <summary>
        /// No precursor masses are given and the tolerance is null, so candidates are filtered only
        /// by the basic flag and gene ids.
        /// </summary>
        public SQLiteCandidateProteoformProvider(string databaseFile, ICoreInformationProvider infoProvider, bool onlyBasic, bool translateNTerminalModification, MassType precursorMassType, ICollection<FixedModification> fixedModifications, ICollection<int> geneIds)
        {
            _databaseFile = databaseFile;
            _infoProvider = infoProvider;
            _onlyBasic = onlyBasic;
            _translateNTerminalModification = translateNTerminalModification;
            _precursorMassType = precursorMassType;
            _geneIds = geneIds;
            _precursorTolerance = null;

            _fixedModifications = fixedModifications;
        }

        /// <summary>
        /// Wraps the single mass in a one-element array so GetFilterString handles both mass
        /// constructors the same way.
        /// </summary>
        public SQLiteCandidateProteoformProvider(string databaseFile, ICoreInformationProvider infoProvider, bool onlyBasic, bool translateNTerminalModification, double precursorMass, MassType precursorMassType, Tolerance precursorTolerance, ICollection<FixedModification> fixedModifications, ICollection<int> geneIds)
        {
            _databaseFile = databaseFile;
            _infoProvider = infoProvider;
            _onlyBasic = onlyBasic;
            _precursorMasses = new[] { precursorMass };
            _translateNTerminalModification = translateNTerminalModification;
            _precursorMassType = precursorMassType;
            _precursorTolerance = precursorTolerance;
            _geneIds = geneIds;
            _fixedModifications = fixedModifications;
        }

        /// <summary>
        /// The mass sequence is kept as given and enumerated again on every GetFilterString call.
        /// </summary>
        public SQLiteCandidateProteoformProvider(string databaseFile, ICoreInformationProvider infoProvider, bool onlyBasic, bool translateNTerminalModification, IEnumerable<double> precursorMasses, MassType precursorMassType, Tolerance precursorTolerance, ICollection<FixedModification> fixedModifications, ICollection<int> geneIds)
        {
            _databaseFile = databaseFile;
            _infoProvider = infoProvider;
            _onlyBasic = onlyBasic;
            _precursorMasses = precursorMasses;
            _translateNTerminalModification = translateNTerminalModification;
            _precursorMassType = precursorMassType;
            _precursorTolerance = precursorTolerance;
            _geneIds = geneIds;
            _fixedModifications = fixedModifications;
        }

        /// <summary>
        /// Each call builds a new, unopened connection from a connection string; callers open and
        /// dispose it.
        /// </summary>
        private IDbConnection GetConnection()
        {
            return new SQLiteConnection(new SQLiteConnectionStringBuilder()
            {
                DataSource = _databaseFile,
                DefaultIsolationLevel = IsolationLevel.ReadCommitted,
                JournalMode = SQLiteJournalModeEnum.Default,
                SyncMode = SynchronizationModes.Normal,
                ForeignKeys = true,
                ReadOnly = true
            }.ToString());
        }

        private IDbCommand GetCommand(string query, IDbConnection dbConnection)
        {
            var command = dbConnection.CreateCommand();
            command.CommandText = query;
            return command;
        }

        /// <summary>
        /// The mass column is chosen by mass type and aliased as mass. A null whereClause is
        /// formatted as an empty string, so the query then returns every form joined to a gene.
        /// </summary>
        public IEnumerable<ICandidateProteoformForwardDecoyPair> GetCandidateProteoforms()
        {
            string whereClause = GetFilterString();

            string query = String.Format(@"SELECT PF.fid, PF.id, PF.seq, PF.{0} AS mass, PF.numBases, G.description
                    FROM protein_form AS PF
                    INNER JOIN gene AS G ON G.id = PF.id
                    {1}", _precursorMassType == MassType.Monoisotopic ? "monoMass" : "avMass", whereClause);

            return GetFormsInternal(query);
        }

        /// <summary>
        /// Joins its parts with AND, for example "WHERE basicSeq = 1 AND PF.id IN (3,7) AND (...)".
        /// Returns null when no filter applies.
        /// </summary>
        private string GetFilterString()
        {
            var filter = new List<string>(3);
            if (_onlyBasic)
            {
                filter.Add("basicSeq = 1");
            }
            if (_geneIds != null && _geneIds.Count > 0)
            {
                filter.Add($"PF.id IN ({String.Join(",", _geneIds)})");
            }
            var massBits = new List<string>(3);
            if (_precursorTolerance != null)
            {
                // Each mass becomes a window of plus or minus the tolerance's absolute value for
                // that mass, e.g. 10000 with a tolerance of 1 gives 9999 to 10001.
                var ranges = _precursorMasses.Select(
                    x =>
                    {
                        var tolerance = _precursorTolerance.GetTolerance(x);
                        return new Range(x - tolerance, x + tolerance);
                    }).ToList();
                ICollection<Range> merged = Range.Merge(ranges).ToList();
                //we put an upper limit to the number of ranges that we are willing to search for
                const int maxRanges = 20;
                // For example, 25 merged ranges collapse to one range from the lowest Min to the
                // highest Max. This keeps the SQL short, but forms between distant masses then
                // pass as well.
                if (merged.Count > maxRanges)
                {
                    //if we have more than the maximum amount of ranges, replace it with a single range
                    //spanning the entire min to max of the original ranges
                    merged = new[] { new Range(ranges.Min(x => x.Min), ranges.Max(x => x.Max)) };
                }

                foreach (var massRange in merged)
                {
                    // Stays null when there are no fixed modifications, and it then interpolates
                    // as nothing.
                    string fixedModTerms = null;
                    if (_fixedModifications != null && _fixedModifications.Count > 0)
                    {
                        var sb = new StringBuilder();
                        foreach (var fixedMod in _fixedModifications)
                        {
                            // Each bound is lowered by the form's value in the column named after
                            // the modification's target symbol, times the modification's mass of
                            // the chosen type. The shift is computed per row in SQL, so it differs
                            // between forms.
                            sb.Append(FormattableString.Invariant($" - (PF.{fixedMod.Target.Symbol} * {(_precursorMassType == MassType.Monoisotopic ? fixedMod.MonoisotopicMass : fixedMod.AverageMass)})"));
                        }
                        fixedModTerms = sb.ToString();
                    }
                    // Example: monoisotopic type, range 9999 to 10001, and one modification with
                    // Symbol C and mass 57.02 give "(monoMass >= 9999 - (PF.C * 57.02) AND
                    // monoMass <= 10001 - (PF.C * 57.02))". Invariant formatting keeps a '.'
                    // decimal separator under any culture.
                    massBits.Add(
                        FormattableString.Invariant($"({(_precursorMassType == MassType.Monoisotopic ? "monoMass" : "avMass")} >= {massRange.Min}{fixedModTerms} AND {(_precursorMassType == MassType.Monoisotopic ? "monoMass" : "avMass")} <= {massRange.Max}{fixedModTerms})")
                        );
                }

                // The ranges are ORed inside parentheses so that, as a group, they are ANDed with
                // the other filters.
                filter.Add($"({String.Join(" OR ", massBits)})");
            }
            if (filter.Count <= 0)
            {
                return null;
            }
            return "WHERE " + String.Join(" AND ", filter);
        }

        /// <summary>
        /// This is an iterator. The connection opens on the first MoveNext and is disposed when
        /// enumeration ends or the enumerator is disposed. Each new enumeration runs the query
        /// again.
        /// </summary>
        private IEnumerable<ICandidateProteoformForwardDecoyPair> GetFormsInternal(string query)
        {
            using (var conn = GetConnection())
            {
                var command = GetCommand(query, conn);
                command.CommandTimeout = 0; // infinite timeout
                conn.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The direct casts require non-null description and seq values in every
                        // row.
                        string description = (string)reader["description"];
                        string sequence = (string)reader["seq"];
                        int geneId = reader.GetInt32(reader.GetOrdinal("id"));

                        // Takes the text after '>' up to the first comma as the UniProt id, then
                        // the word characters after optional spaces as the accession. For example,
                        // ">ABC_1, P12345 text" gives "ABC_1" and "P12345". With no match, both
                        // groups are empty strings.
                        Match match = Regex.Match(description, ">(.*?), *([\\w\\d]*)");
                        string uniProtId = match.Groups[1].Value;
                        string accessionNumber = match.Groups[2].Value;

                        // The form's id comes from the fid column, and its structure is built from
                        // the seq string.
                        ChemicalProteoform form = LegacyUtility.CreateProteoformFromResidString(reader.GetInt32(reader.GetOrdinal("fid")), sequence, _infoProvider,
                            _translateNTerminalModification);

                        ProteinEntry proteinEntry = new ProteinEntry
                        {
                            AccessionNumber = accessionNumber,
                            UniProtId = uniProtId,
                            Description = description,
                        };
                        // The isoform is created under the accession number, then given the gene
                        // id, sequence and description from the row.
                        ProteinIsoform proteinIsoform = proteinEntry.CreateIsoform(proteinEntry.AccessionNumber);
                        proteinIsoform.Id = geneId;
                        proteinIsoform.Sequence = sequence;
                        proteinIsoform.Description = proteinEntry.Description;
                        form.AddIsoform(proteinIsoform);

                        // Rows are yielded one at a time while the reader is still open.
                        yield return new CandidateProteoformForwardDecoyPair(CandidateProteoform.Create(form, _infoProvider));
                    }
                    reader.Close();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Uses the same WHERE clause as GetCandidateProteoforms. It counts protein_form rows
        /// without the join to gene, and the PF alias keeps the filter's column references valid.
        /// </summary>
        public int GetProteoformsSearchedCount()
        {
            string whereClause = GetFilterString();

            string query = String.Format(@"SELECT COUNT(1)
                    FROM protein_form AS PF
                    {0}", whereClause);

            using (var conn = GetConnection())
            using (var command = GetCommand(query, conn))
            {
                command.CommandTimeout = 0; // infinite timeout
                conn.Open();
                var searchCount = Convert.ToInt32(command.ExecuteScalar());
                conn.Close();
                return searchCount;
            }
        }

        /// <summary>
        /// Static shortcut that needs only a file path, via the private constructor.
        /// </summary>
        public static int GetNumProteoformsInDatabase(string databaseFilePath)
        {
            return new SQLiteCandidateProteoformProvider(databaseFilePath).GetNumProteoformsInDatabase();
        }

        public int GetNumProteoformsInDatabase()
        {
            // Returns the largest rowid rather than counting rows. MAX yields NULL on an empty
            // table, which GetSafe replaces with 0.
            string query = String.Format(@"SELECT MAX(_ROWID_)
                    FROM protein_form AS PF");

            using (var conn = GetConnection())
            using (var command = GetCommand(query, conn))
            {
                command.CommandTimeout = 0; // infinite timeout
                conn.Open();
                var searchCount = Utility.GetSafe(command.ExecuteScalar(), 0);
                conn.Close();
                return searchCount;
            }
        }

        /// <summary>
        /// Reads every gene that has a sequence, ignoring all filters, and loads the results
        /// eagerly into a list before the connection closes.
        /// </summary>
        public ICollection<GeneSequenceInformation> GetGeneSequenceInformation()
        {
            var query = @"
select g.id, g.Description, s.Sequence
from protein_sequence s
inner join gene g on g.ProteinSequenceid = s.id;";

            List<GeneSequenceInformation> genes = new List<GeneSequenceInformation>();

            using (var conn = GetConnection())
            {
                conn.Open();
                using (var command = GetCommand(query, conn))
                {
                    command.CommandTimeout = 0;

                    using (IDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // A DBNull description or sequence becomes an empty string through
                        // ToString; the gene id falls back to 0 via GetSafe.
                        genes.Add(new GeneSequenceInformation()
                        {
                            GeneId = Utility.GetSafe(reader[0], 0),
                            Description = reader[1]?.ToString(),
                            Sequence = reader[2]?.ToString()
                        });
                    }
                }
                conn.Close();
            }

            return genes;
        }
    }
}
