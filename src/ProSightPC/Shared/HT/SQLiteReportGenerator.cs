/*
 * Builds a hit report from a SQLite repository, either as a tab-separated file or as rows of a
 * DataTable placed into the caller's DataSet. GenerateReport optionally filters by project and
 * file IDs and reads all hits joined to their results. For each results ID it keeps only the
 * best-scoring rows, which AddRowsToDT then ranks and emits. fillDataRow turns one reader row into
 * a table row, using GetAccessions for accession numbers, getPTM with the RESID names loaded by
 * GetResids for modifications, and getObservedMass for the mass. HitComparer orders kept rows by
 * absolute ppm error and then, through PTMComparer, by where modifications sit in the sequence.
 */
using ProSightPC.Shared;
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using System.Data.SQLite;
using TopDown.Tools;
using TopDown.Interfaces;


namespace ProSightPC.Shared.HT
{
    public class SQLiteReportGenerator : IPufhomeReportGenerator
    {
        #region Fields

        /// <summary>
        /// Repository file name. It is combined with _folder to form the SQLite data source and
        /// written into every row as the repository name.
        /// </summary>
        private String _repo;
        private int _category;
        private IList<int> _files;
        private const string separator = "\t";

        private bool _byCategory;
        private bool _byFiles;

        /// <summary>
        /// An empty string means no file: rows go into the DataTable, and only then does
        /// AddRowToList create them from that table.
        /// </summary>
        private string _outfile;

        /// <summary>
        /// When set, AddRowsToDT emits only the top-ranked row of each results group.
        /// </summary>
        private bool _onlyBestHit;

        private string _folder;

        private ICoreInformationProvider _coreInformationProvider;

        #endregion

        #region Constructors

        public SQLiteReportGenerator(string repoName, int categoryID, IList<int> fileIDs, bool cat, bool file, string outputFile,
            bool bestHit, string folder, ICoreInformationProvider coreInformationProvider)
        {
            _repo = repoName;
            _category = categoryID;
            _files = fileIDs;
            _byCategory = cat;
            _byFiles = file;
            _outfile = outputFile;
            _onlyBestHit = bestHit;
            _folder = folder;
            _coreInformationProvider = coreInformationProvider;
        }

        #endregion

        public event EventHandler<MessageEventArgs> StdOut;

        public void GenerateReport(ref DataSet ds)
        {
            RaiseStdOut("Starting report...");
            String connectionString = "DataSource=" + Path.Combine(_folder, _repo);

            DataTable dt = getEmptyDataTable(); // contains all results, will be returned to frmResults and put in resultsdg

            // The table is added before querying, so the caller's DataSet holds it even when the
            // method returns early with no rows.
            ds.Tables.Add(dt);
            // Loaded once per report, so getPTM can name RESID modifications without asking the
            // provider for every row.
            IDictionary<string, string> resids = GetResids();

            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                SQLiteCommand command = conn.CreateCommand();

                command.CommandTimeout = 0;
                String projectCriterion = "";
                // Both filters are optional. With both set and two files, the criterion reads
                // "project.ph_project_id = @id AND file.ph_file_id IN (@file0, @file1)", with each
                // value bound as a parameter.
                if (_byCategory)
                {
                    projectCriterion = "project.ph_project_id = @id";
                    command.Parameters.AddWithValue("@id", _category); // category id
                }

                if (_byFiles)
                {
                    // An empty file list under the file filter returns before any query, leaving
                    // the table empty and creating no output file.
                    if (_files.Count == 0)
                    {
                        return;
                    }
                    if (_byCategory)
                    {
                        projectCriterion += " AND ";
                    }

                    // One named parameter per file ID, so the IN list carries the values as
                    // parameters, not as text.
                    string[] fileParams = new string[_files.Count];
                    for (int i = 0; i < fileParams.Length; i++)
                    {
                        fileParams[i] = "@file" + i;
                    }

                    projectCriterion += @"file.ph_file_id IN (" + String.Join(", ", fileParams) + ")";

                    for (int i = 0; i < _files.Count; i++)
                    {
                        command.Parameters.AddWithValue("@file" + i, _files[i]);
                    }
                }

                #region Union Select Command

                // The ORDER BY keeps all rows of one results id next to each other, which the
                // grouping loop below relies on; with neither filter set projectCriterion is empty
                // and its AND is left out.
                command.CommandText = @"SELECT DISTINCT
                  project.ph_project_id,
                  project.title,
                  file.path,
                  file.ph_file_id,
                  ms_ms_experiment.exp,
                  ms_ms_experiment.source,
                  ms_ms_experiment.comment,
                  observed_ions.mass_monoisotopic,
                  observed_ions.mass_average,
                  analysis.search,
                  analysis.type,
                  results.intact_id,
                  results.ph_results_id,
                  hit.ph_hit_id,
                  hit.hit_id,
                  hit.matching_gene_id,
                  hit.protein_form,
                  hit.description,
                  hit.score_expected,
                  hit.ms_resid,
                  hit.matching_frag_total,
                  hit.theoretical_mass,
                  hit.mass_difference_da,
                  hit.mass_difference_ppm,
                  hit.score_p_score,
                  hit.seqtag_score,
                  hit.b_ion,
                  hit.c_ion,
                  hit.y_ion,
                  hit.z_ion,
                  other_scores.value as score_c_score
            FROM 
                  project,
                  file,
                  ms_ms_experiment,
                  observed_ions,
                  analysis,
                  results,
                  hit
             LEFT OUTER JOIN other_scores on other_scores.ph_hit_id = hit.ph_hit_id
             WHERE 
                   project.ph_project_id = file.ph_project_id
               AND file.ph_file_id = ms_ms_experiment.ph_file_id
               AND ms_ms_experiment.ph_ms_ms_experiment_id = observed_ions.ph_ms_ms_experiment_id
               AND ms_ms_experiment.ph_ms_ms_experiment_id = analysis.ph_ms_ms_experiment_id
               AND analysis.ph_analysis_id = results.ph_analysis_id
               AND (observed_ions.type = ""MS1"" OR observed_ions.type = ""MZ1"")
               AND results.intact_id = observed_ions.ion_id
               " + (projectCriterion == "" ? "" : "AND " + projectCriterion) + @"
               AND hit.ph_results_id = results.ph_results_id
          ORDER BY
                   file.ph_file_id ASC,
                   CAST(ms_ms_experiment.exp as UNSIGNED) ASC,
                   analysis.search ASC,
                   results.intact_id ASC,
                   ABS(hit.mass_difference_ppm) ASC";
                #endregion

                // Without an output file the writer is null and rows go to the DataTable; using
                // accepts the null resource without error.
                using (StreamWriter outputStreamWriter = GetOutputStreamWriter())
                {
                    if (outputStreamWriter != null)
                    {
                        // The header order must match the write order in AddRowsToDT, which writes
                        // the same 27 columns with C Score last.
                        string[] header = new string[]
                        { "Repository", "Project", "Experiment", "Search Type", "Accession", "E Value", "Sequence", "Matching Forms", "PTMs", "Theoretical Mass", "Observed Mass", "Mass Difference (Da)", "Mass Difference (ppm)", "Description", "Source", "File", "Search", "Intact ID", "Experiment Comment", "Hit Index", "P Score", "SeqTag Score", "B Ions", "C Ions", "Y Ions", "Z Ions", "C Score" };
                        outputStreamWriter.WriteLine(String.Join(separator, header));
                    }

                    // The -1 start makes the first row open a new group, which flushes the
                    // still-empty list that AddRowsToDT ignores.
                    long currentResId = -1;
                    // Best scores of the current group: the lowest E value and the highest
                    // sequence-tag score seen so far.
                    double bestEValue = Double.PositiveInfinity;
                    double bestSeqTag = 0;

                    RaiseStdOut("Querying repository...");
                    List<DataRow> currentRows = new List<DataRow>();

                    using (IDataReader SQLreader = command.ExecuteReader())
                    {
                        RaiseStdOut("Processing data...");
                        while (SQLreader.Read())
                        {
                            long resultsResId = (long)SQLreader["ph_results_id"];
                            // A new results ID flushes the kept rows of the previous group and
                            // resets both best scores.
                            if (resultsResId != currentResId)
                            {
                                // add all rows of old group
                                AddRowsToDT(currentRows, dt, outputStreamWriter);
                                // create a new group
                                currentResId = resultsResId;
                                bestEValue = Double.PositiveInfinity;
                                bestSeqTag = 0;
                                currentRows.Clear();
                            }

                            // Sequence-tag analyses are ranked by highest seqtag score and all
                            // others by lowest E value. Ties are kept, so a group can emit several
                            // rows.
                            if (SQLreader["type"] != DBNull.Value && (String)SQLreader["type"] == "sequence_tag")
                            {
                                // Starting at 0 with >= keeps zero-score rows until a positive
                                // score appears. For example, scores 5, 5, 3, 8 keep the first
                                // two, skip the 3, and then 8 clears them and is kept alone.
                                double currentSeqTag = Utility.GetSafe(SQLreader["seqtag_score"], 0.0);
                                if (currentSeqTag >= bestSeqTag)
                                {
                                    if (currentSeqTag > bestSeqTag)
                                    {
                                        currentRows.Clear();
                                        bestSeqTag = currentSeqTag;
                                    }
                                    AddRowToList(currentRows, dt, SQLreader, resids);
                                }
                            }
                            else
                            {
                                // E values 1e-5, 1e-5, 3e-3, 1e-7 keep the first two, skip 3e-3,
                                // and then 1e-7 clears them and stays alone. When GetSafe returns
                                // the +infinity fallback, that row ties the starting best and is
                                // kept only until a finite E value arrives.
                                double currentEValue = Utility.GetSafe(SQLreader["score_expected"], Double.PositiveInfinity);
                                if (currentEValue <= bestEValue)
                                {
                                    if (currentEValue < bestEValue)
                                    {
                                        // Found a better EValue for this Results
                                        currentRows.Clear();
                                        bestEValue = currentEValue;
                                    }
                                    AddRowToList(currentRows, dt, SQLreader, resids);
                                }
                            }
                        }
                    }

                    // Clear the last group
                    AddRowsToDT(currentRows, dt, outputStreamWriter);
                    currentRows.Clear();
                }
            }
        }

        /// <summary>
        /// Joins all accessions found in a description with ", ", or returns an empty string when
        /// none match.
        /// </summary>
        public String getAccessionNumber(String desc)
        {
            List<string> accessions = GetAccessions(desc);

            return String.Join(", ", accessions.ToArray());
        }

        public static List<string> GetAccessions(string description)
        {
            // Each '|'-separated piece is searched for an accession that follows a comma. For
            // example, "x, Q9XYZ1|y, A0B123" yields Q9XYZ1 and A0B123.
            String[] descs = description.Split(new char[] { '|' });

            List<string> accessions = new List<string>(descs.Length);
            foreach (var s in descs)
            {
                // Group 1 holds the accession, which takes one of two forms. The first is a letter
                // A-N or R-Z, then a digit, a letter, two alphanumerics and a digit. The second is
                // a letter O-Q, then a digit, three alphanumerics and a digit, optionally followed
                // by a hyphen and digits.
                String pattern = @"[^,]*,\s*((?:[A-NR-Z][0-9][A-Z][A-Z0-9]{2}[0-9])|(?:[O-Q][0-9][A-Z0-9]{3}[0-9])(?:-\d*)?)";
                String accession = Regex.Match(s, pattern).Groups[1].Value;

                // An empty group value means the piece had no match.
                if (accession != "")
                {
                    accessions.Add(accession);
                }
            }

            // Only when no piece yields an accession is the whole description searched for a
            // reverse marker directly followed by an accession. That accession is returned with an
            // "R-" prefix; if none is found, the list stays empty.
            if (accessions.Count == 0)
            {
                const string reverseStrings = @"(?:REVERSED|REVERS|>.{2}\|)";
                const string accessionPattern = @"((?:[A-NR-Z][0-9][A-Z][A-Z0-9]{2}[0-9])|(?:[O-Q][0-9][A-Z0-9]{3}[0-9])(?:-\d*)?)";
                // special case should look like: >sp|REVERSED_Q6GZY4|

                const string pattern = reverseStrings + accessionPattern;
                String accession = Regex.Match(description, pattern).Groups[1].Value;

                if (accession != "")
                {
                    accessions.Add("R-" + accession);
                }
            }

            return accessions;
        }

        /// <summary>
        /// Prefers the monoisotopic mass when present and positive, then the average mass, then 0.
        /// For example, monoisotopic 0 and average 12000.5 give 12000.5.
        /// </summary>
        public static double getObservedMass(Object monoisotopic, Object average)
        {
            if (monoisotopic != DBNull.Value)
            {
                double mMass = Convert.ToDouble(monoisotopic);
                if (mMass > 0)
                {
                    return mMass;
                }
            }

            if (average != DBNull.Value)
            {
                return Convert.ToDouble(average);
            }

            return 0.0;
        }

        /// <summary>
        /// Lists a sequence's modifications: parenthesized tokens first, each as its RESID name
        /// followed by the token, then bracketed tokens as written. For example, "A(x)B[y]" gives
        /// resids["(x)"] + " (x), [y]". The order follows these two groups, not positions in the
        /// sequence.
        /// </summary>
        public String getPTM(String seq, IDictionary<string, string> resids)
        {
            String ptms = "";
            // Lazy matches, so adjacent tokens such as "(a)(b)" come out separately.
            Regex residPattern = new Regex(@"\(.*?\)");
            Regex customPattern = new Regex(@"\[.*?\]");
            List<String> residTokens = new List<string>();
            for (Match myMatch = residPattern.Match(seq); myMatch.Success; myMatch = myMatch.NextMatch())
            {
                residTokens.Add(myMatch.ToString());
            }

            List<String> customTokens = new List<string>();
            for (Match myMatch = customPattern.Match(seq); myMatch.Success; myMatch = myMatch.NextMatch())
            {
                customTokens.Add(myMatch.ToString());
            }

            foreach (String s in residTokens)
            {
                // The lookup uses the token with its parentheses, matching the keys built by
                // GetResids. A token missing from the map throws KeyNotFoundException.
                ptms += resids[s] + " " + s + ", ";
            }

            foreach (String s in customTokens)
            {
                ptms += s + ", ";
            }

            // Any non-empty result ends in ", ", which is cut off; an empty string is returned
            // unchanged.
            if (ptms.Length >= 3)
            {
                ptms = ptms.Substring(0, ptms.Length - 2);
            }

            residTokens.Clear();
            customTokens.Clear();

            return ptms;
        }

        private IDictionary<string, string> GetResids()
        {
            IDictionary<string, string> res = new Dictionary<string, string>();
            foreach (var modificationData in _coreInformationProvider.GetModifications())
            {
                if (modificationData.ModificationSetId == "RESID")
                {
                    // Keys are wrapped in parentheses to match the tokens getPTM finds. A repeated
                    // RESID modification ID would make Add throw.
                    res.Add("(" + modificationData.ModificationId + ")", modificationData.Name);
                }
            }

            return res;
        }

        /// <summary>
        /// These column names are the keys fillDataRow and AddRowsToDT use, so renaming a column
        /// needs the same change in both.
        /// </summary>
        public DataTable getEmptyDataTable()
        {
            DataTable dt = new DataTable("Categories");
            // Leading check box column, named with a single space, shown with the caption
            // "Select", and false for new rows.
            DataColumn column = new DataColumn(" ", typeof(bool));
            column.Caption = "Select";
            column.AllowDBNull = true;
            column.ReadOnly = false;
            column.DefaultValue = false;

            dt.Columns.Add(column);
            dt.Columns.Add("Repository Name", typeof(String));
            dt.Columns.Add("Category Name", typeof(String));
            dt.Columns.Add("Experiment Number", typeof(int));
            dt.Columns.Add("Search Type", typeof(String));
            dt.Columns.Add("Accession Number", typeof(String));
            dt.Columns.Add("E Value", typeof(double));
            dt.Columns.Add("Sequence", typeof(String));
            dt.Columns.Add("Number of Matching Fragments", typeof(int));
            dt.Columns.Add("PTMs", typeof(String));
            dt.Columns.Add("Theoretical Mass", typeof(double));
            dt.Columns.Add("Observed Mass Da", typeof(double));
            dt.Columns.Add("Mass Diff Da", typeof(double));
            dt.Columns.Add("Mass Diff ppm", typeof(double));
            dt.Columns.Add("Protein Description", typeof(String));
            dt.Columns.Add("Source", typeof(String));
            dt.Columns.Add("File Name", typeof(String));
            dt.Columns.Add("Search Number", typeof(int));
            dt.Columns.Add("Intact ID", typeof(int));
            dt.Columns.Add("Experiment Comment", typeof(String));
            dt.Columns.Add("Hit Index", typeof(int));
            dt.Columns.Add("P Score", typeof(double));
            dt.Columns.Add("C Score", typeof(double));
            dt.Columns.Add("SeqTag Score", typeof(double));
            dt.Columns.Add("B-ions", typeof(double));
            dt.Columns.Add("C-ions", typeof(double));
            dt.Columns.Add("Y-ions", typeof(double));
            dt.Columns.Add("Z-ions", typeof(double));

            dt.Columns.Add("Project ID", typeof(long));
            dt.Columns.Add("File ID", typeof(long));

            dt.Columns.Add("Hit ID", typeof(long));

            // Hidden copies of E value and P score as the reader's text; a database null becomes
            // an empty string.
            dt.Columns.Add("E_Value", typeof(String));
            dt.Columns["E_Value"].ColumnMapping = MappingType.Hidden;
            dt.Columns.Add("P_Score", typeof(String));
            dt.Columns["P_Score"].ColumnMapping = MappingType.Hidden;

            dt.Columns.Add("Visible", typeof(bool));
            dt.Columns["Visible"].ColumnMapping = MappingType.Hidden;
            return dt;
        }

        public void fillDataRow(ref IDataReader SQLreader, ref DataRow dr, String name, IDictionary<string, string> resids)
        {
            dr["Repository Name"] = name;

            dr["Category Name"] = SQLreader["title"];
            dr["Experiment Number"] = SQLreader["exp"];
            dr["Search Type"] = SQLreader["type"];

            dr["Accession Number"] = getAccessionNumber(SQLreader["description"].ToString());
            // E Value and C Score are set only for non-null values and otherwise stay unset. The
            // other columns take the reader values as they come.
            if (SQLreader["score_expected"] != DBNull.Value)
            {
                dr["E Value"] = Convert.ToDouble(SQLreader["score_expected"]);
            }

            dr["Sequence"] = SQLreader["ms_resid"];
            dr["Number of Matching Fragments"] = SQLreader["matching_frag_total"];
            dr["PTMs"] = getPTM(SQLreader["ms_resid"].ToString(), resids);
            dr["Theoretical Mass"] = SQLreader["theoretical_mass"];
            dr["Observed Mass Da"] = getObservedMass(SQLreader["mass_monoisotopic"], SQLreader["mass_average"]);
            dr["Mass Diff Da"] = SQLreader["mass_difference_da"];
            dr["Mass Diff ppm"] = SQLreader["mass_difference_ppm"];
            dr["Protein Description"] = SQLreader["description"];
            dr["Source"] = SQLreader["source"];
            dr["File Name"] = SQLreader["path"];
            dr["Search Number"] = SQLreader["search"];
            dr["Intact ID"] = SQLreader["intact_id"];
            dr["Experiment Comment"] = SQLreader["comment"];
            dr["P Score"] = SQLreader["score_p_score"];
            dr["SeqTag Score"] = SQLreader["seqtag_score"];
            dr["B-ions"] = SQLreader["b_ion"];
            dr["C-ions"] = SQLreader["c_ion"];
            dr["Y-ions"] = SQLreader["y_ion"];
            dr["Z-ions"] = SQLreader["z_ion"];

            if (SQLreader["score_c_score"] != DBNull.Value)
            {
                dr["C Score"] = Convert.ToDouble(SQLreader["score_c_score"]);
            }

            dr["Project ID"] = SQLreader["ph_project_id"];
            dr["File ID"] = SQLreader["ph_file_id"];

            dr["Hit ID"] = SQLreader["ph_hit_id"];

            dr["E_Value"] = SQLreader["score_expected"].ToString();
            dr["P_Score"] = SQLreader["score_p_score"].ToString();

            dr["Visible"] = true;
        }

        public void AddRowsToDT(List<DataRow> dataRows, DataTable dt, StreamWriter streamWriter)
        {
            if (dataRows == null || dataRows.Count == 0)
                return;

            // Ranking happens before Hit Index is assigned, so index 1 is the best row. For
            // example, ppm errors 0.5, -2 and null sort as 0.5, -2, null and get indices 1, 2, 3.
            dataRows.Sort(new HitComparer());

            DataRowCollection dtRows = dt.Rows;
            for (int i = 0; i < dataRows.Count; i++)
            {
                DataRow dr = dataRows[i];
                dr["Hit Index"] = i + 1;

                // With no writer the rows join the table. With a writer they go to the file only,
                // and the table stays empty.
                if (streamWriter == null)
                {
                    dtRows.Add(dr);
                }
                else
                {
                    streamWriter.Write(dr["Repository Name"] + separator);

                    streamWriter.Write(dr["Category Name"] + separator);
                    streamWriter.Write(dr["Experiment Number"] + separator);
                    streamWriter.Write(dr["Search Type"] + separator);

                    streamWriter.Write(dr["Accession Number"] + separator);
                    streamWriter.Write(dr["E Value"] + separator);
                    streamWriter.Write(dr["Sequence"] + separator);
                    streamWriter.Write(dr["Number of Matching Fragments"] + separator);
                    streamWriter.Write(dr["PTMs"] + separator);
                    streamWriter.Write(dr["Theoretical Mass"] + separator);
                    streamWriter.Write(dr["Observed Mass Da"] + separator);
                    streamWriter.Write(dr["Mass Diff Da"] + separator);
                    streamWriter.Write(dr["Mass Diff ppm"] + separator);
                    streamWriter.Write(dr["Protein Description"] + separator);
                    streamWriter.Write(dr["Source"] + separator);
                    streamWriter.Write(dr["File Name"] + separator);
                    streamWriter.Write(dr["Search Number"] + separator);
                    streamWriter.Write(dr["Intact ID"] + separator);
                    streamWriter.Write(dr["Experiment Comment"] + separator);
                    streamWriter.Write(dr["Hit Index"] + separator);
                    streamWriter.Write(dr["P Score"] + separator);
                    streamWriter.Write(dr["SeqTag Score"] + separator);
                    streamWriter.Write(dr["B-ions"] + separator);
                    streamWriter.Write(dr["C-ions"] + separator);
                    streamWriter.Write(dr["Y-ions"] + separator);
                    streamWriter.Write(dr["Z-ions"] + separator);
                    // C Score comes last without a trailing separator, matching the header.
                    streamWriter.Write(dr["C Score"]);

                    streamWriter.WriteLine();
                }

                // When only the best hit is requested, the loop stops after index 1.
                if (_onlyBestHit)
                {
                    break;
                }
            }
        }

        public void AddRowToList(List<DataRow> dataRows, DataTable dt, IDataReader SQLreader, IDictionary<string, string> resids)
        {
            DataRow dr;
            // Rows bound for a file are created from a schema copy, so they belong to a separate
            // table, not the one the caller receives. Rows for the table are added to it later by
            // AddRowsToDT.
            if (_outfile == "")
            {
                dr = dt.NewRow();
            }
            else
            {
                dr = dt.Clone().NewRow();
            }

            fillDataRow(ref SQLreader, ref dr, _repo, resids);
            dataRows.Add(dr);
        }

        private void RaiseStdOut(String message)
        {
            if (StdOut != null)
            {
                StdOut(this, new MessageEventArgs(message));
            }
        }

        private StreamWriter GetOutputStreamWriter()
        {
            // An empty file name means table output. The writer overwrites any existing file.
            if (_outfile != "")
            {
                return new StreamWriter(_outfile, false);
            }
            return null;
        }
    }

    public class HitComparer : IComparer<DataRow>
    {
        public int Compare(DataRow a, DataRow b)
        {
            // Rows without a ppm error count as infinitely far and sort last. Equal errors,
            // including two missing ones, fall back to comparing modification positions.
            double aPPM = a["Mass Diff ppm"] == DBNull.Value ? Double.PositiveInfinity : Math.Abs((double)a["Mass Diff ppm"]);
            double bPPM = b["Mass Diff ppm"] == DBNull.Value ? Double.PositiveInfinity : Math.Abs((double)b["Mass Diff ppm"]);

            if (aPPM == bPPM)
            {
                PTMComparer ptmComparer = new PTMComparer();
                return ptmComparer.Compare(a["Sequence"].ToString(), b["Sequence"].ToString());
            }

            if (aPPM < bPPM)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
    }

    public class PTMComparer : IComparer<string>
    {
        public int Compare(string s1, string s2)
        {
            // Digits right after '(' are removed, so only where modifications sit matters, not
            // which ones: "A(12)B" becomes "A()B".
            string s1Stripped = Regex.Replace(s1, @"\(\d*", "(");
            string s2Stripped = Regex.Replace(s2, @"\(\d*", "(");

            return ComparePositions(s1Stripped, s2Stripped);
        }

        /// <summary>
        /// Compares successive '(' positions: the sequence whose next modification comes earlier
        /// sorts first. A sequence with no further modification sorts after one that has one, and
        /// when both run out the result is 0. For example, "AB()C" against "A()BC" finds indices 2
        /// and 1 and returns 1.
        /// </summary>
        private int ComparePositions(string s1, string s2)
        {
            //Compare the indices of the open parens.
            int s1OpenParenIndex = s1.IndexOf('(');
            int s2OpenParenIndex = s2.IndexOf('(');

            if (s1OpenParenIndex == -1 || s2OpenParenIndex == -1)
            {
                if (s1OpenParenIndex == -1)
                {
                    if (s2OpenParenIndex == -1)
                    {
                        return 0;
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    return -1;
                }
            }

            //One of the open parens comes before the other
            if (s1OpenParenIndex < s2OpenParenIndex)
            {
                return -1;
            }
            else if (s1OpenParenIndex > s2OpenParenIndex)
            {
                return 1;
            }

            //They're at the same index. 
            return ComparePositions(s1.Substring(s1OpenParenIndex + 1), s2.Substring(s2OpenParenIndex + 1));
        }
    }
}
