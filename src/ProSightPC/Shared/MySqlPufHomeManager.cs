/*
 * Saves mass-spectrometry experiments, with their instrument data, searches, parameters, results,
 * hits and fragment matches, into MySQL databases that are chosen by name, and reads them back. It
 * can also create, drop, import and export whole databases of this kind. Reading starts at
 * GetExperiment. It opens one connection and hands it down through instrument data, searches,
 * results, hits and matching fragments, and each level queries its child table by the parent row's
 * generated id. Writing starts at AddExperiment. It first removes the row for the same file and
 * experiment number, then inserts the same tree top-down inside one transaction. The tag, type and
 * list strings written on the Add side are the ones the Get side switches on, so both sides must
 * change together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using libPUF;
using MySql.Data.MySqlClient;

namespace ProSightPC.Shared
{
    /// <summary>
    /// Builds on the query helpers inherited from MySqlManagerBase. Most public methods take, as
    /// their first argument, the name of the database to work in.
    /// </summary>
    public class MySqlPufHomeManager : MySqlManagerBase, IPufHomeManager
    {
        /// <summary>
        /// A relative path, so it is resolved against the process's current directory when
        /// CreatePufHome opens it. The file is read as one SQL statement per run of lines ending in
        /// a semicolon.
        /// </summary>
        private const string _sqlFile = "cgi-bin\\config\\pufhome_no_data.sql";

        #region Constructors
        /// <summary>
        /// All three constructors only pass host, port and the pooling flag on to MySqlManagerBase.
        /// The base class decides which server is used when host or port is left out.
        /// </summary>
        public MySqlPufHomeManager(bool pooling = true) : base(pooling) { }

        public MySqlPufHomeManager(string host, bool pooling = true) : base(host, pooling) { }

        public MySqlPufHomeManager(string host, int port, bool pooling = true) : base(host, port, pooling) { }
        #endregion Constructors

        #region GetData
        /// <summary>
        /// Maps each project's row id to its title. An empty project table gives an empty
        /// dictionary. Dictionary.Add throws if the query returns the same id twice.
        /// </summary>
        public IDictionary<int, string> GetProjects(string pufHome)
        {
            IDictionary<int, string> projects = new Dictionary<int, string>();
            var sql = "SELECT ph_project_id, title FROM project";
            var dt = GetDataTableFromQuery(pufHome, sql);
            foreach (DataRow row in dt.Rows)
            {
                projects.Add(Convert.ToInt32(row["ph_project_id"]), row["title"].ToString());
            }
            return projects;
        }

        /// <summary>
        /// The title is bound as a parameter instead of being formatted into the text.
        /// Convert.ToInt32 maps a null scalar to 0, and GetFiles treats 0 as "no project filter".
        /// </summary>
        public int GetProjectId(string pufHome, string projectName)
        {
            var sql = "SELECT ph_project_id FROM project WHERE title = @title";
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@title", projectName);
            return Convert.ToInt32(ExecuteScalar(pufHome, sql, null, parameters));
        }

        /// <summary>
        /// A projectId of 0 or below lists files from every project. A positive id adds a filter;
        /// for example, 3 appends " WHERE ph_project_id = 3".
        /// </summary>
        public IDictionary<int, string> GetFiles(string pufHome, int projectId = 0)
        {
            IDictionary<int, string> files = new Dictionary<int, string>();
            var sql = "SELECT ph_file_id, path FROM file";
            if (projectId > 0)
            {
                sql += string.Format(" WHERE ph_project_id = {0}", projectId);
            }
            var dt = GetDataTableFromQuery(pufHome, sql);
            foreach (DataRow row in dt.Rows)
            {
                files.Add(Convert.ToInt32(row["ph_file_id"]), row["path"].ToString());
            }
            return files;
        }

        /// <summary>
        /// Keys are the experiment rows' database ids, and values are the experiment numbers stored
        /// in exp. GetExperiment takes the value, not the key, together with the same fileId.
        /// </summary>
        public IDictionary<int, int> GetExperiments(string pufHome, int fileId)
        {
            IDictionary<int, int> experiments = new Dictionary<int, int>();
            var sql = string.Format("SELECT ph_ms_ms_experiment_id, exp FROM ms_ms_experiment WHERE ph_file_id = {0}", fileId);
            var dt = GetDataTableFromQuery(pufHome, sql);
            foreach (DataRow row in dt.Rows)
            {
                experiments.Add(Convert.ToInt32(row["ph_ms_ms_experiment_id"]), Convert.ToInt32(row["exp"]));
            }
            return experiments;
        }

        /// <summary>
        /// Opens one connection for the whole read. Every nested query in the private helpers below
        /// runs on it before the using block disposes it.
        /// </summary>
        public Experiment GetExperiment(string pufHome, int fileId, int exp)
        {
            using (var mySqlConnection = GetOpenMySqlConnection(pufHome))
            {
                var experiment = new Experiment();
                var sql = string.Format("SELECT ph_ms_ms_experiment_id, source, comment, fragmentation_method, ion_type FROM ms_ms_experiment WHERE exp = '{0}' AND ph_file_id = {1}", exp, fileId);
                var dt = GetDataTableFromQuery(sql, mySqlConnection);
                // When no row matches the file and experiment number, the method returns null
                // rather than an empty Experiment.
                if (dt.Rows.Count <= 0)
                {
                    return null;
                }

                DataRow row = dt.Rows[0];
                // The ID comes from the argument, which equals the exp column that the WHERE
                // clause matched.
                experiment.ID = exp;
                experiment.Comment = row["comment"].ToString();
                experiment.Source = row["source"].ToString();
                var phExpId = Convert.ToInt32(row["ph_ms_ms_experiment_id"]);
                var fragmentationMethod = row["fragmentation_method"].ToString();
                var ionType = row["ion_type"].ToString();
                // The fragmentation method and ion type are read from the experiment row and
                // passed in. GetInstrumentData then only needs to query observed_ions.
                experiment.InstrumentData = GetInstrumentData(phExpId, mySqlConnection, fragmentationMethod, ionType);

                // GetSearches is an iterator, so its query runs during this loop. The loop has to
                // finish inside the using block while the connection is still open.
                foreach (Search search in GetSearches(phExpId, mySqlConnection))
                {
                    // Analysis rows of type "null" come back as NullSearch placeholders, and they
                    // are dropped here. A returned experiment therefore never contains one.
                    if (!(search is NullSearch))
                    {
                        experiment.Searches.Add(search);
                    }
                }
                return experiment;
            }
        }

        /// <summary>
        /// Converts the observed_ions rows of one experiment into intact and fragment MassNode
        /// lists.
        /// </summary>
        private InstrumentData GetInstrumentData(int phExpId, MySqlConnection mySqlConnection, string fragmentationMethod, string ionType)
        {
            var instrumentData = new InstrumentData();
            // An unknown method string throws here, before any ion row is read.
            instrumentData.FragmentationMethod = GetFragmentationMethod(fragmentationMethod);
            instrumentData.IonPair.Name = ionType;
            var sql = string.Format(@"SELECT type, ion_id, mz_monoisotopic, mz_average, mass_monoisotopic, mass_average, intensity 
                        FROM observed_ions WHERE ph_ms_ms_experiment_id = {0}", phExpId);
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                var mn = new MassNode();
                mn.AverageMass = Convert.ToDouble(row["mass_average"]);
                mn.AverageMZ = Convert.ToDouble(row["mz_average"]);
                mn.MonoisotopicMass = Convert.ToDouble(row["mass_monoisotopic"]);
                mn.MonoisotopicMZ = Convert.ToDouble(row["mz_monoisotopic"]);
                mn.Intensity = Convert.ToDouble(row["intensity"]);
                mn.ID = Convert.ToInt32(row["ion_id"]);
                // Rows typed MZ1 or MS1 become intacts. Every other type becomes a fragment,
                // including the MZ2 that AddInstrumentData writes for fragments.
                if (row["type"].ToString() == "MZ1" || row["type"].ToString() == "MS1")
                {
                    instrumentData.Intacts.Add(mn);
                }
                else
                {
                    instrumentData.Fragments.Add(mn);
                }
            }
            return instrumentData;
        }

        /// <summary>
        /// An exact, case-sensitive match on the stored text, and the inverse of
        /// GetFragmentationMethodString. A new enum value must go into both switches, or saving or
        /// loading it throws.
        /// </summary>
        private FragmentationMethod GetFragmentationMethod(string fragmentationMethod)
        {
            switch (fragmentationMethod)
            {
                case "CID":
                    return FragmentationMethod.CID;
                case "ECD":
                    return FragmentationMethod.ECD;
                case "IRMPD":
                    return FragmentationMethod.IRMPD;
                case "HCD":
                    return FragmentationMethod.HCD;
                case "ETD":
                    return FragmentationMethod.ETD;
                case "EThcD":
                    return FragmentationMethod.EThcD;
                case "UVPD":
                    return FragmentationMethod.UVPD;
                default:
                    throw new Exception(string.Format("Unknown fragmentation method: {0}", fragmentationMethod));
            }
        }

        /// <summary>
        /// Lazily yields one fully loaded Search per analysis row. Each one, including its results
        /// and hits, is built before the next row is handed out.
        /// </summary>
        private IEnumerable<Search> GetSearches(int phExpId, MySqlConnection mySqlConnection)
        {
            var sql = string.Format("SELECT ph_analysis_id, search, type, comment FROM analysis WHERE ph_ms_ms_experiment_id = {0}", phExpId);
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                yield return GetSearch(row, mySqlConnection);
            }
        }

        /// <summary>
        /// Builds one search in this order: type, fields, parameters, results, then tags for
        /// sequence-tag searches. A NullSearch is returned as soon as it is recognised, with
        /// nothing else read.
        /// </summary>
        private Search GetSearch(DataRow dataRow, MySqlConnection mySqlConnection)
        {
            var phAnalysisId = Convert.ToInt32(dataRow["ph_analysis_id"]);
            // Any type string not listed in GetSearchByType throws, which aborts the whole
            // GetExperiment call.
            Search search = GetSearchByType(dataRow["type"].ToString());
            if (search is NullSearch)
            {
                return search;
            }

            // The search column holds the search number that AddSearch wrote from search.ID, not
            // the analysis row id.
            search.ID = Convert.ToInt32(dataRow["search"]);
            search.Comment = dataRow["comment"].ToString();
            // Whatever object getSearchParameters returns is filled in place; the method returns
            // nothing.
            FillSearchParameters(search.getSearchParameters(), phAnalysisId, mySqlConnection);

            Results results = GetResults(phAnalysisId, mySqlConnection);
            // Results is assigned only when at least one results row exists. Otherwise the
            // property keeps whatever the search's constructor set.
            if (results.HitLists.Count > 0)
            {
                search.Results = results;
            }

            if (search is SequenceTagSearch)
            {
                var sequenceTagSearch = search as SequenceTagSearch;
                // The TagList is replaced even when seq_tag has no rows. After loading, a
                // sequence-tag search has an empty list rather than none.
                sequenceTagSearch.TagList = new TagList();
                foreach (Tag tag in GetSequenceTags(phAnalysisId, mySqlConnection))
                {
                    sequenceTagSearch.TagList.Add(tag);
                }
            }
            return search;
        }

        /// <summary>
        /// The strings must be the values that search.Type yields, because AddSearch stores
        /// search.Type in the type column. Each case also creates the matching parameters class,
        /// which later steps fill.
        /// </summary>
        private Search GetSearchByType(string type)
        {
            switch (type)
            {
                case "absolute_mass":
                    return new AbsoluteMassSearch { SearchParameters = new AbsoluteMassSearchParameters() };
                case "biomarker":
                    return new BiomarkerSearch { SearchParameters = new BiomarkerSearchParameters() };
                case "gram":
                    return new GRAMSearch { SearchParameters = new GRAMSearchParameters() };
                case "grbm":
                    return new GRBMSearch { SearchParameters = new GRBMSearchParameters() };
                case "single_protein":
                    return new SingleProteinSearch { SearchParameters = new SingleProteinSearchParameters() };
                case "sequence_tag":
                    return new SequenceTagSearch { SearchParameters = new SequenceTagSearchParameters() };
                case "null":
                    return new NullSearch();
                default:
                    throw new Exception(string.Format("Unknown search type: {0}", type));
            }
        }

        /// <summary>
        /// Attaches empty modification lists before FillModificationLists writes into them, so its
        /// rows land in the objects the parameters hold. The PTM and terminal lists are attached
        /// only when the interfaces allow. Rows for a list that was not attached go into an object
        /// nothing references and are lost.
        /// </summary>
        private void FillSearchParameters(ISearchParameters searchParameters, int phAnalysisId, MySqlConnection mySqlConnection)
        {
            FillBasicSearchParameters(searchParameters, phAnalysisId, mySqlConnection);

            var ptmList = new PTMList();
            var fixedModificationList = new FixedModificationList();
            var terminalModificationList = new TerminalModificationList();
            searchParameters.FixedModificationList = fixedModificationList;
            if (searchParameters is ISpPtmList)
            {
                ((ISpPtmList)searchParameters).PTMList = ptmList;
            }
            if (searchParameters is ISpDatabase)
            {
                ((ISpDatabase)searchParameters).TerminalModificationList = terminalModificationList;
            }
            FillModificationLists(ptmList, fixedModificationList, terminalModificationList, phAnalysisId, mySqlConnection);
        }

        /// <summary>
        /// Allocates every sub-object first, so the tag switch below can assign into Database, the
        /// tolerances, HitCriteria, GeneIDList and Sequence without null checks.
        /// </summary>
        private void FillBasicSearchParameters(ISearchParameters searchParameters, int phAnalysisId, MySqlConnection mySqlConnection)
        {
            if (searchParameters is ISpDatabase)
            {
                ((ISpDatabase)searchParameters).Database = new Warehouse();
            }
            if (searchParameters is ISpAbsoluteMassInput)
            {
                ((ISpAbsoluteMassInput)searchParameters).IntactTolerance = new Tolerance();
            }
            if (searchParameters is ISpFragment)
            {
                ((ISpFragment)searchParameters).FragmentTolerance = new Tolerance();
            }
            if (searchParameters is ISpFilter)
            {
                var hitCriteria = new HitCriteria();
                // HCScore is created up front because the hc_score, hc_score_good and
                // hc_score_type rows set fields on it.
                hitCriteria.Score = new HCScore();
                ((ISpFilter)searchParameters).HitCriteria = hitCriteria;
            }
            if (searchParameters is ISpGRInput)
            {
                ((ISpGRInput)searchParameters).GeneIDList = new GeneIDList();
            }
            if (searchParameters is SingleProteinSearchParameters)
            {
                ((SingleProteinSearchParameters)searchParameters).Sequence = new Sequence();
            }

            // Rows come in no defined order. If a tag appears twice, the later row overwrites the
            // earlier value, except for gene ids, which accumulate.
            var sql = string.Format("SELECT tag, value FROM parameter_list WHERE ph_analysis_id = {0}", phAnalysisId);
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                string tag = row["tag"].ToString();
                // A tag is applied only when the parameter object implements the matching
                // interface. Tags for other search types, and unknown tags, are skipped without
                // error.
                switch (tag)
                {
                    case "display":
                        if (searchParameters is ISpDatabase)
                            ((ISpDatabase)searchParameters).Database.Display = row["value"].ToString();
                        break;
                    case "internal_name":
                        if (searchParameters is ISpDatabase)
                            ((ISpDatabase)searchParameters).Database.InternalName = row["value"].ToString();
                        break;
                    case "fragment_mass_type":
                        if (searchParameters is ISpFragment)
                            ((ISpFragment)searchParameters).FragmentMassType = row["value"].ToString() == "monoisotopic" ? MassType.Monoisotopic : MassType.Average;
                        break;
                    case "fragment_tolerance":
                        if (searchParameters is ISpFragment)
                            ((ISpFragment)searchParameters).FragmentTolerance.Value = Convert.ToDouble(row["value"]);
                        break;
                    case "fragment_tolerance_unit":
                        if (searchParameters is ISpFragment)
                            ((ISpFragment)searchParameters).FragmentTolerance.Unit = row["value"].ToString() == "ppm" ? MassUnit.ppm : MassUnit.Da;
                        break;
                    case "intact_mass_type":
                        if (searchParameters is ISpAbsoluteMass)
                            ((ISpAbsoluteMass)searchParameters).IntactMassType = row["value"].ToString() == "monoisotopic" ? MassType.Monoisotopic : MassType.Average;
                        break;
                    case "intact_tolerance":
                        if (searchParameters is ISpAbsoluteMassInput)
                            ((ISpAbsoluteMassInput)searchParameters).IntactTolerance.Value = Convert.ToDouble(row["value"]);
                        break;
                    case "intact_tolerance_unit":
                        if (searchParameters is ISpAbsoluteMassInput)
                            ((ISpAbsoluteMassInput)searchParameters).IntactTolerance.Unit = row["value"].ToString() == "ppm" ? MassUnit.ppm : MassUnit.Da;
                        break;
                    // Convert.ToBoolean on text accepts "True" or "False" in any case and throws
                    // on other text such as "1". AddSearchParameters writes booleans through
                    // string.Format, which produces "True" and "False".
                    case "delta_m":
                        if (searchParameters is ISpFragment)
                            ((ISpFragment)searchParameters).DeltaM = Convert.ToBoolean(row["value"]);
                        break;
                    case "multiplexing":
                        if (searchParameters is ISpMultiplexing)
                            ((ISpMultiplexing)searchParameters).Multiplexing = Convert.ToBoolean(row["value"]);
                        break;
                    // Both spellings set ITraq. AddSearchParameters writes only "iTraq".
                    case "iTrac":
                    case "iTraq":
                        if (searchParameters is ISpMultiplexing)
                            ((ISpMultiplexing)searchParameters).ITraq = Convert.ToBoolean(row["value"]);
                        break;
                    case "disulfide":
                        if (searchParameters is ISpDisulfide)
                            ((ISpDisulfide)searchParameters).Disulfide = Convert.ToBoolean(row["value"]);
                        break;
                    // Both tag names set MinMatches. AddSearchParameters writes only
                    // hc_minimum_matches_num.
                    case "minimum_matches":
                    case "hc_minimum_matches_num":
                        if (searchParameters is ISpFilter)
                            ((ISpFilter)searchParameters).HitCriteria.MinMatches = Convert.ToInt32(row["value"]);
                        break;
                    case "hc_minimum_matches_percent":
                        if (searchParameters is ISpFilter)
                            ((ISpFilter)searchParameters).HitCriteria.MinMatchesPercent = Convert.ToDouble(row["value"]);
                        break;
                    case "hc_max_hits":
                        if (searchParameters is ISpFilter)
                            ((ISpFilter)searchParameters).HitCriteria.MaxHits = Convert.ToInt32(row["value"]);
                        break;
                    case "hc_score":
                        if (searchParameters is ISpFilter)
                            ((ISpFilter)searchParameters).HitCriteria.Score.Score = row["value"].ToString();
                        break;
                    case "hc_score_good":
                        if (searchParameters is ISpFilter)
                            ((ISpFilter)searchParameters).HitCriteria.Score.Good = row["value"].ToString();
                        break;
                    case "hc_score_type":
                        if (searchParameters is ISpFilter)
                            ((ISpFilter)searchParameters).HitCriteria.Score.Type = row["value"].ToString();
                        break;
                    case "neuro_peptide":
                        if (searchParameters is ISpBiomarker)
                            ((ISpBiomarker)searchParameters).NeuroPeptide = Convert.ToBoolean(row["value"]);
                        break;
                    case "sequence_resid":
                        if (searchParameters is SingleProteinSearchParameters)
                            ((SingleProteinSearchParameters)searchParameters).Sequence.Resid = row["value"].ToString();
                        break;
                    case "sequence_format":
                        if (searchParameters is SingleProteinSearchParameters)
                            ((SingleProteinSearchParameters)searchParameters).Sequence.Format = row["value"].ToString();
                        break;
                    case "sequence_display":
                        if (searchParameters is SingleProteinSearchParameters)
                            ((SingleProteinSearchParameters)searchParameters).Sequence.Display = row["value"].ToString();
                        break;
                    case "compiler_tolerance":
                        if (searchParameters is SequenceTagSearchParameters)
                            ((SequenceTagSearchParameters)searchParameters).CompilerTolerance = Convert.ToDouble(row["value"]);
                        break;
                    case "minimum_tag_score":
                        if (searchParameters is SequenceTagSearchParameters)
                            ((SequenceTagSearchParameters)searchParameters).MinimumTagScore = Convert.ToDouble(row["value"]);
                        break;
                    case "minimum_tag_size":
                        if (searchParameters is SequenceTagSearchParameters)
                            ((SequenceTagSearchParameters)searchParameters).MinimumTagSize = Convert.ToInt32(row["value"]);
                        break;
                    default:
                        // Every tag starting with gene_id_ adds one ID, in the order the query
                        // returns the rows; the query has no ORDER BY. AddSearchParameters writes
                        // them as gene_id_1, gene_id_2 and so on.
                        if (tag.StartsWith("gene_id_") && searchParameters is ISpGRInput)
                        {
                            ((ISpGRInput)searchParameters).GeneIDList.IDs.Add(row["value"].ToString());
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// list_type picks the target list ("ptm", "fml" or "tml"), tag is the key and value the
        /// entry. Rows with any other list_type are ignored, and a repeated tag overwrites the
        /// earlier entry through the indexer.
        /// </summary>
        private void FillModificationLists(PTMList ptmList, FixedModificationList fixedModificationList, TerminalModificationList terminalModificationList, int phAnalysisId, MySqlConnection mySqlConnection)
        {
            var sql = string.Format("SELECT list_type, tag, value FROM modification_list WHERE ph_analysis_id = {0}", phAnalysisId);
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                switch (row["list_type"].ToString())
                {
                    case "ptm":
                        ((ModificationList)ptmList)[row["tag"].ToString()] = row["value"].ToString();
                        break;
                    case "fml":
                        ((ModificationList)fixedModificationList)[row["tag"].ToString()] = row["value"].ToString();
                        break;
                    case "tml":
                        ((ModificationList)terminalModificationList)[row["tag"].ToString()] = row["value"].ToString();
                        break;
                }
            }
        }

        /// <summary>
        /// Lazily yields one Tag per seq_tag row of the analysis.
        /// </summary>
        private IEnumerable<Tag> GetSequenceTags(int phAnalysisId, MySqlConnection mySqlConnection)
        {
            var sql = string.Format("SELECT tag_string, fragments_used FROM seq_tag WHERE ph_analysis_id = {0}", phAnalysisId);
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                var tag = new Tag();
                tag.FragmentsUsed = row["fragments_used"].ToString();
                tag.TagName = row["tag_string"].ToString();
                yield return tag;
            }
        }

        /// <summary>
        /// Builds one HitList per results row, keyed by intact_id. Legend and warning are shared
        /// fields on Results, so they are taken from the first rows that supply them.
        /// </summary>
        private Results GetResults(int phAnalysisId, MySqlConnection mySqlConnection)
        {
            var sql = string.Format("SELECT ph_results_id, intact_id, legend, warning FROM results WHERE ph_analysis_id = {0}", phAnalysisId);
            var results = new Results();
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                // The legend is taken from the first row. If that row holds "no legend", the field
                // is reset to empty, so the next row's legend is tried.
                if (results.Legend == "")
                {
                    results.Legend = row["legend"].ToString();
                    if (results.Legend == "no legend")
                    {
                        results.Legend = "";
                    }
                }
                // The warning is taken from the first row with a non-null warning. AddResults
                // writes the same warning, or NULL, on every row of an analysis.
                if (results.Warning == "" && !(row["warning"] is DBNull))
                {
                    results.Warning = row["warning"].ToString();
                }

                // Each results row's hits are read completely, with their own queries on the
                // shared connection, before the next results row is processed.
                var hitList = new HitList(Convert.ToInt32(row["intact_id"]));
                foreach (IHit hit in GetHits(Convert.ToInt32(row["ph_results_id"]), mySqlConnection))
                {
                    hitList.Add(hit);
                }
                results.HitLists.Add(hitList);
            }
            return results;
        }

        /// <summary>
        /// A non-null seqtag_score marks a sequence-tag hit. AddStandardHit's insert does not list
        /// that column, so standard hits depend on it reading back as NULL.
        /// </summary>
        private IEnumerable<IHit> GetHits(int phResultsId, MySqlConnection mySqlConnection)
        {
            var sql = string.Format(@"SELECT ph_hit_id, theoretical_mass, mass_difference_da, mass_difference_ppm, 
                        score_mcluckey, score_expected, score_p_score, score_lambda, score_z_score, 
                        sequence_length, hit_id, matching_frag_total, matching_gene_id, protein_form, 
                        description, basic_seq, signalp, propep, ms_resid, ms_format, ms_display,
                        seqtag_score
                        FROM hit WHERE ph_results_id = {0}", phResultsId);
            foreach (DataRow dataRow in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                if (dataRow["seqtag_score"] is DBNull)
                {
                    yield return GetStandardHit(mySqlConnection, dataRow);
                }
                else
                {
                    yield return GetSequenceTagHit(mySqlConnection, dataRow);
                }
            }
        }

        /// <summary>
        /// Rebuilds a StandardHit from its hit row, then merges extra scores from other_scores and
        /// finally loads its fragment matches.
        /// </summary>
        private StandardHit GetStandardHit(MySqlConnection mySqlConnection, DataRow dataRow)
        {
            var phHitId = Convert.ToInt32(dataRow["ph_hit_id"]);
            var hit = new StandardHit(Convert.ToInt32(dataRow["hit_id"]), dataRow["description"].ToString());
            hit.MassDifferenceDA = Convert.ToDouble(dataRow["mass_difference_da"]);
            hit.MassDifferencePPM = Convert.ToDouble(dataRow["mass_difference_ppm"]);
            hit.MatchingGeneID = Convert.ToInt32(dataRow["matching_gene_id"]);
            // AddStandardHit stores signalp and propep as the text of bool.ToString, which
            // Convert.ToBoolean reads back.
            hit.Propep = Convert.ToBoolean(dataRow["propep"]);
            hit.ProteinForm = Convert.ToInt32(dataRow["protein_form"]);
            hit.SequenceLength = Convert.ToInt32(dataRow["sequence_length"]);
            hit.SignalP = Convert.ToBoolean(dataRow["signalp"]);
            hit.TheoreticalMass = Convert.ToDouble(dataRow["theoretical_mass"]);
            hit.BasicSeq = dataRow["basic_seq"].ToString();
            hit.MatchingSequence = new Sequence();
            hit.MatchingSequence.Resid = dataRow["ms_resid"].ToString();
            hit.MatchingSequence.Format = dataRow["ms_format"].ToString();
            hit.MatchingSequence.Display = dataRow["ms_display"].ToString();

            hit.Score = new Score();
            // Each fixed score column that is NULL is left out of the Score map. AddStandardHit
            // writes NaN scores as NULL; for example, a NaN p_score reloads with no p_score entry.
            if (dataRow["score_mcluckey"] != DBNull.Value)
                hit.Score["mcluckey_score"] = Convert.ToDouble(dataRow["score_mcluckey"]);
            if (dataRow["score_expected"] != DBNull.Value)
                hit.Score["expected"] = Convert.ToDouble(dataRow["score_expected"]);
            if (dataRow["score_p_score"] != DBNull.Value)
                hit.Score["p_score"] = Convert.ToDouble(dataRow["score_p_score"]);
            if (dataRow["score_lambda"] != DBNull.Value)
                hit.Score["lambda"] = Convert.ToDouble(dataRow["score_lambda"]);
            if (dataRow["score_z_score"] != DBNull.Value)
                hit.Score["z_score"] = Convert.ToDouble(dataRow["score_z_score"]);

            // Extra scores go into the same Score map. A row named like one of the five fixed
            // scores would overwrite the value set above.
            var sql = string.Format("SELECT score, value from other_scores WHERE ph_hit_id = {0}", phHitId);
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                hit.Score[row["score"].ToString()] = Convert.ToDouble(row["value"]);
            }

            // Loaded last because GetMatchingMassList runs its own queries by ph_hit_id.
            hit.MatchingFragmentList = GetMatchingMassList(phHitId, mySqlConnection);
            return hit;
        }

        private SequenceTagHit GetSequenceTagHit(MySqlConnection mySqlConnection, DataRow dataRow)
        {
            var hit = new SequenceTagHit(Convert.ToInt32(dataRow["hit_id"]), dataRow["description"].ToString());
            hit.MatchingGeneID = Convert.ToInt32(dataRow["matching_gene_id"]);
            // A direct unboxing cast, so the column must come back as a boxed double; a float or
            // decimal value would throw InvalidCastException.
            hit.Score = (double)dataRow["seqtag_score"];
            hit.MatchingSequence = new Sequence();
            hit.MatchingSequence.Resid = dataRow["ms_resid"].ToString();
            hit.MatchingSequence.Format = dataRow["ms_format"].ToString();
            hit.MatchingSequence.Display = dataRow["ms_display"].ToString();
            // MatchingTags is always a new list, even when matching_tag_list has no rows for this
            // hit.
            hit.MatchingTags = new ArrayList();

            var sql = string.Format("SELECT matching_tag FROM matching_tag_list WHERE ph_hit_id = {0}", Convert.ToInt32(dataRow["ph_hit_id"]));
            foreach (DataRow row in GetDataTableFromQuery(sql, mySqlConnection).Rows)
            {
                hit.MatchingTags.Add(row["matching_tag"].ToString());
            }
            return hit;
        }

        /// <summary>
        /// Regroups the per-match fragment rows into one MatchingMass per fragment name. When there
        /// are no fragment rows, it instead reads the per-type ion counts stored on the hit row.
        /// </summary>
        private MatchingMassList GetMatchingMassList(int phHitId, MySqlConnection mySqlConnection)
        {
            // ORDER BY name puts all rows with the same name next to each other, which the
            // grouping loop below depends on.
            var sql = string.Format(@"SELECT matching_fragment_id, name, theoretical_mass, mass_difference_da, mass_difference_ppm 
                                            FROM matching_fragments 
                                            WHERE ph_hit_id = {0} 
                                            ORDER BY name", phHitId);
            var matchingMassList = new MatchingMassList();
            var dt = GetDataTableFromQuery(sql, mySqlConnection);
            if (dt.Rows.Count > 0)
            {
                int rowIndex = 0;
                while (rowIndex < dt.Rows.Count)
                {
                    DataRow row = dt.Rows[rowIndex];
                    string name = row["name"].ToString();
                    // The ion type is the first character of the name, which must therefore not be
                    // empty. "Z" is renamed "Zdot" to line up with the "Zdot-Ions" attribute key.
                    string ionType = name[0].ToString();
                    if (ionType == "Z")
                    {
                        ionType = "Zdot";
                    }
                    // Called at the start of every group, so an ion type with several fragment
                    // names is initialised once for each of those names.
                    matchingMassList.InitIonsTypeHash(ionType, true);

                    var matchingMass = new MatchingMass(name, Convert.ToDouble(row["theoretical_mass"]));
                    // Consumes consecutive rows that share the group's name. For names B3, B3, Y2,
                    // the first group collects two matches for B3 and stops at the Y2 row.
                    bool sameName = true;
                    while (sameName)
                    {
                        name = row["name"].ToString();
                        if (matchingMass.Name == name)
                        {
                            var match = new Match(Convert.ToInt32(row["matching_fragment_id"]), Convert.ToDouble(row["mass_difference_da"]), Convert.ToDouble(row["mass_difference_ppm"]));
                            matchingMass.Matches.Add(match);
                            rowIndex++;
                            // After the last row the group is added here, because there is no
                            // following row with a different name to trigger the add.
                            if (rowIndex < dt.Rows.Count)
                            {
                                row = dt.Rows[rowIndex];
                            }
                            else
                            {
                                matchingMassList.Add(matchingMass, ionType);
                                sameName = false;
                            }
                        }
                        else
                        {
                            // A different name closes the current group. rowIndex is left on that
                            // row, so the outer loop starts the next group from it without
                            // skipping it.
                            matchingMassList.Add(matchingMass, ionType);
                            sameName = false;
                        }
                    }
                }
            }
            else
            {
                // This branch runs only when the hit has no fragment rows. The attribute keys
                // match the ones AddStandardHit reads back into b_ion, c_ion, y_ion and z_ion.
                var ionSql = string.Format("SELECT c_ion, b_ion, y_ion, z_ion, matching_frag_total FROM hit WHERE ph_hit_id = {0}", phHitId);
                var ionTable = GetDataTableFromQuery(ionSql, mySqlConnection);
                if (ionTable.Rows.Count > 0)
                {
                    DataRow row = ionTable.Rows[0];
                    // Convert.ToInt32 throws if matching_frag_total is NULL. Only the four ion
                    // count columns are checked for DBNull.
                    matchingMassList.TotalIons = Convert.ToInt32(row["matching_frag_total"]);
                    // AddStandardHit writes 0, not NULL, for a missing count. A saved hit
                    // therefore reloads with all four attributes present, some of them 0.
                    if (!(row["c_ion"] is DBNull))
                        matchingMassList.Attributes.Add("C-Ions", Convert.ToInt32(row["c_ion"]));
                    if (!(row["z_ion"] is DBNull))
                        matchingMassList.Attributes.Add("Zdot-Ions", Convert.ToInt32(row["z_ion"]));
                    if (!(row["b_ion"] is DBNull))
                        matchingMassList.Attributes.Add("B-Ions", Convert.ToInt32(row["b_ion"]));
                    if (!(row["y_ion"] is DBNull))
                        matchingMassList.Attributes.Add("Y-Ions", Convert.ToInt32(row["y_ion"]));
                }
            }
            return matchingMassList;
        }
        #endregion GetData

        #region AddData
        /// <summary>
        /// Both statements run as one command, so LAST_INSERT_ID refers to this insert on the same
        /// connection, and its value is returned.
        /// </summary>
        public int AddProject(string pufHome, string projectName)
        {
            string sql = "INSERT INTO project (title) VALUES (@title); SELECT  LAST_INSERT_ID()";
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@title", projectName);
            return Convert.ToInt32(ExecuteScalar(pufHome, sql, null, parameters));
        }

        public void AddProjects(string pufhome, ICollection<string> projectNames)
        {
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            int cnt = 0;
            foreach (var projectName in projectNames)
            {
                cnt++;
                parameters.Add(string.Format("@title{0}", cnt), projectName);
            }
            // An empty collection returns before any SQL is built, because an INSERT with no value
            // tuples cannot run.
            if (cnt == 0) return;
            var sql = string.Format("INSERT INTO project (title) VALUES {0}", string.Join(", ", parameters.Keys.Select(p => "(" + p + ")")));
            ExecuteNonQuery(pufhome, sql, null, parameters);
        }

        /// <summary>
        /// Returns the new file row's id from the same command, as AddProject does. projectId is
        /// stored exactly as given.
        /// </summary>
        public int AddFile(string pufHome, int projectId, string file)
        {
            string sql = "INSERT INTO file (ph_project_id, path) VALUES (@project, @path); SELECT  LAST_INSERT_ID()";
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("@project", projectId);
            parameters.Add("@path", file);
            return Convert.ToInt32(ExecuteScalar(pufHome, sql, null, parameters));
        }

        /// <summary>
        /// Replaces the experiment: the existing row for this file and experiment number is
        /// deleted, then the whole tree is inserted again. Everything runs inside one transaction
        /// on one connection.
        /// </summary>
        public void AddExperiment(string pufHome, int projectId, int fileId, Experiment experiment)
        {
            using (var mySqlConnection = GetOpenMySqlConnection(pufHome))
            using (var mySqlTransaction = GetMySqlTransaction(mySqlConnection))
            {
                try
                {
                    // Deleting first means saving the same experiment number twice leaves one
                    // experiment row instead of two.
                    var deleteSql = "DELETE FROM ms_ms_experiment WHERE ph_file_id = ?ph_file_id AND exp = ?exp";
                    IDictionary<string, object> deleteParameters = new Dictionary<string, object>();
                    deleteParameters.Add("?ph_file_id", fileId);
                    deleteParameters.Add("?exp", experiment.ID);
                    ExecuteNonQuery(deleteSql, mySqlConnection, mySqlTransaction, deleteParameters);

                    var sql = @"INSERT INTO ms_ms_experiment 
                            (ph_file_id, ms_ms_experiment_hierarchy, exp, source, comment, fragmentation_method, ion_type)
                            VALUES (?ph_file_id, ?ms_ms_experiment_hierarchy, ?exp, ?source, ?comment, ?fragmentation_method, ?ion_type)";

                    // Hierarchy strings are built by appending ids. Project 2 and file 5 give
                    // "2_5". Experiment 7 makes it "2_5_7" for ions and searches. AddSearch then
                    // appends the search ID for results ("2_5_7_1"), and AddResults appends the
                    // intact ID for hits ("2_5_7_1_3").
                    var expHier = projectId + "_" + fileId;

                    IDictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters.Add("?ph_file_id", fileId);
                    parameters.Add("?ms_ms_experiment_hierarchy", expHier);
                    parameters.Add("?exp", experiment.ID);
                    parameters.Add("?source", experiment.Source);
                    parameters.Add("?comment", experiment.Comment);
                    // An unmapped fragmentation method throws here, and the catch below rolls back
                    // the delete as well.
                    parameters.Add("?fragmentation_method", GetFragmentationMethodString(experiment.InstrumentData.FragmentationMethod));
                    parameters.Add("?ion_type", experiment.InstrumentData.IonPair.Name);

                    // The generated experiment id becomes the foreign key for every observed ion
                    // and analysis row inserted below.
                    var phExpId = ExecuteInsertAndGetId(sql, mySqlConnection, mySqlTransaction, parameters);

                    var obsionHier = expHier + "_" + experiment.ID;
                    AddInstrumentData(phExpId, obsionHier, experiment.InstrumentData, mySqlConnection, mySqlTransaction);

                    foreach (Search search in experiment.Searches)
                    {
                        AddSearch(phExpId, obsionHier, search, mySqlConnection, mySqlTransaction);
                    }

                    // Commit happens only after every child insert has succeeded. Until then
                    // nothing from this call, not even the delete, is committed.
                    mySqlTransaction.Commit();
                }
                catch (Exception)
                {
                    // Rolls back and rethrows the original exception, keeping its stack trace.
                    mySqlTransaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes intacts and fragments with one multi-row insert each, and skips the statement for
        /// an empty list.
        /// </summary>
        private void AddInstrumentData(int phExpId, string obsIonHier, InstrumentData instrumentData, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            if (instrumentData.Intacts.Count > 0)
            {
                string sql = @"INSERT INTO observed_ions (ph_ms_ms_experiment_id, observed_ions_hierarchy, type, ion_id, mz_monoisotopic, mz_average, mass_monoisotopic, mass_average, intensity) VALUES";
                foreach (MassNode mn in instrumentData.Intacts)
                {
                    // InvariantCulture keeps '.' as the decimal separator, so 1234.5 is written as
                    // 1234.5 even where the current culture uses a comma. Intacts are typed MS1,
                    // which GetInstrumentData reads as intact.
                    sql += string.Format(CultureInfo.InvariantCulture, " ({0}, '{1}', 'MS1', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}'),", phExpId, obsIonHier, mn.ID, mn.MonoisotopicMZ, mn.AverageMZ, mn.MonoisotopicMass, mn.AverageMass, mn.Intensity);
                }
                // Removes the comma after the last value tuple.
                sql = sql.TrimEnd(',');
                ExecuteNonQuery(sql, mySqlConnection, mySqlTransaction, null);
            }
            if (instrumentData.Fragments.Count > 0)
            {
                string sql = @"INSERT INTO observed_ions (ph_ms_ms_experiment_id, observed_ions_hierarchy, type, ion_id, mz_monoisotopic, mz_average, mass_monoisotopic, mass_average, intensity) VALUES";
                foreach (MassNode mn in instrumentData.Fragments)
                {
                    // Fragments are typed MZ2. GetInstrumentData treats every type other than MZ1
                    // or MS1 as a fragment.
                    sql += string.Format(CultureInfo.InvariantCulture, " ({0}, '{1}', 'MZ2', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}'),", phExpId, obsIonHier, mn.ID, mn.MonoisotopicMZ, mn.AverageMZ, mn.MonoisotopicMass, mn.AverageMass, mn.Intensity);
                }
                sql = sql.TrimEnd(',');
                ExecuteNonQuery(sql, mySqlConnection, mySqlTransaction, null);
            }
        }

        /// <summary>
        /// Inserts one analysis row, then its sequence tags, parameters and results, all under the
        /// new analysis id.
        /// </summary>
        private void AddSearch(int phExpId, string searchHier, Search search, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            // A null comment is stored as an empty string.
            var comment = search.Comment == null ? "" : search.Comment;
            // Single quotes in the type and comment are doubled so the text stays inside its SQL
            // literal; for example, it's becomes 'it''s'.
            var sql = @"INSERT INTO analysis (ph_ms_ms_experiment_id, analysis_hierarchy, search, type, comment)" +
                      "VALUES (" + phExpId + ", '" + searchHier + "', " + search.ID + ", '" + search.Type.Replace("'", "''") + "', '" + comment.Replace("'", "''") + "')";

            var phAnalysisId = ExecuteInsertAndGetId(sql, mySqlConnection, mySqlTransaction);

            if (search is SequenceTagSearch)
            {
                AddSequenceTags(phAnalysisId, ((SequenceTagSearch)search).TagList, mySqlConnection, mySqlTransaction);
            }

            AddSearchParameters(phAnalysisId, search.getSearchParameters(), mySqlConnection, mySqlTransaction);

            // The results hierarchy is the search hierarchy with the search ID appended.
            AddResults(phAnalysisId, searchHier + "_" + search.ID, search.Results, mySqlConnection, mySqlTransaction);
        }

        /// <summary>
        /// Writes every non-null tag in one multi-row insert. A null list, or one holding only null
        /// tags, writes nothing.
        /// </summary>
        private void AddSequenceTags(int phAnalysisId, TagList tagList, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            if (tagList != null)
            {
                string sql = "INSERT INTO seq_tag (ph_analysis_id, tag_string, fragments_used) VALUES";
                bool hasTags = false;
                foreach (Tag tag in tagList)
                {
                    if (tag != null)
                    {
                        hasTags = true;
                        string fragUsed = tag.FragmentsUsed;
                        // A missing FragmentsUsed is stored as "0". GetSequenceTags reads that
                        // back as the string "0", not as null.
                        if (fragUsed == null) fragUsed = "0";
                        sql += " (" + phAnalysisId + ", '" + tag.TagName.Replace("'", "''") + "', '" + fragUsed.Replace("'", "''") + "'),";
                    }
                }
                if (hasTags)
                {
                    sql = sql.TrimEnd(',');
                    ExecuteNonQuery(sql, mySqlConnection, mySqlTransaction, null);
                }
            }
        }

        /// <summary>
        /// Turns the parameter object into tag/value rows, one block per implemented interface, and
        /// writes them in one insert. A second insert writes the PTM, fixed and terminal
        /// modification lists. Tag names must match the switch in FillBasicSearchParameters.
        /// </summary>
        private void AddSearchParameters(int phAnalysisId, ISearchParameters searchParameters, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            // Dictionary.Add throws on a repeated key. Each tag below is added by only one
            // interface block, so a class implementing several interfaces still gets distinct
            // tags.
            IDictionary<string, object> parameters = new Dictionary<string, object>();

            if (searchParameters is ISpDatabase)
            {
                var warehouse = ((ISpDatabase)searchParameters).Database;
                parameters.Add("display", warehouse.Display);
                parameters.Add("internal_name", warehouse.InternalName);
            }
            if (searchParameters is ISpAbsoluteMassInput)
            {
                var tol = ((ISpAbsoluteMassInput)searchParameters).IntactTolerance;
                parameters.Add("intact_tolerance", tol.Value);
                // The unit is written as "Da" or "ppm", the strings FillBasicSearchParameters
                // checks for.
                parameters.Add("intact_tolerance_unit", (tol.Unit == MassUnit.Da ? "Da" : "ppm"));
            }
            if (searchParameters is ISpFragment)
            {
                var fragmentParameters = searchParameters as ISpFragment;
                parameters.Add("delta_m", fragmentParameters.DeltaM);
                parameters.Add("fragment_mass_type", (fragmentParameters.FragmentMassType == MassType.Monoisotopic ? "monoisotopic" : "average"));
                var tol = fragmentParameters.FragmentTolerance;
                parameters.Add("fragment_tolerance", tol.Value);
                parameters.Add("fragment_tolerance_unit", (tol.Unit == MassUnit.Da ? "Da" : "ppm"));
            }
            if (searchParameters is ISpMultiplexing)
            {
                var multiplexingParameters = searchParameters as ISpMultiplexing;
                parameters.Add("multiplexing", multiplexingParameters.Multiplexing);
                parameters.Add("iTraq", multiplexingParameters.ITraq);
            }
            if (searchParameters is ISpDisulfide)
            {
                parameters.Add("disulfide", ((ISpDisulfide)searchParameters).Disulfide);
            }
            if (searchParameters is ISpAbsoluteMass)
            {
                parameters.Add("intact_mass_type", (((ISpAbsoluteMass)searchParameters).IntactMassType == MassType.Monoisotopic ? "monoisotopic" : "average"));
            }
            if (searchParameters is ISpBiomarker)
            {
                parameters.Add("neuro_peptide", ((ISpBiomarker)searchParameters).NeuroPeptide);
            }
            if (searchParameters is ISpGRInput)
            {
                var geneIds = ((ISpGRInput)searchParameters).GeneIDList.IDs;
                // Gene ids are numbered from 1, so three IDs become gene_id_1, gene_id_2 and
                // gene_id_3.
                for (int i = 0; i < geneIds.Count; i++)
                {
                    parameters.Add(string.Format("gene_id_{0}", i + 1), geneIds[i]);
                }
            }
            if (searchParameters is ISpFilter)
            {
                HitCriteria hitCriteria = ((ISpFilter)searchParameters).HitCriteria;
                if (hitCriteria != null)
                {
                    parameters.Add("hc_minimum_matches_num", hitCriteria.MinMatches);
                    parameters.Add("hc_minimum_matches_percent", hitCriteria.MinMatchesPercent);
                    parameters.Add("hc_max_hits", hitCriteria.MaxHits);
                    HCScore hcScore = hitCriteria.Score;
                    // The three score tags are written only when the score object exists and its
                    // Type is not the empty string.
                    if (hcScore != null && hcScore.Type != "")
                    {
                        parameters.Add("hc_score", hcScore.Score);
                        parameters.Add("hc_score_good", hcScore.Good);
                        parameters.Add("hc_score_type", hcScore.Type);
                    }
                }
            }
            if (searchParameters is SingleProteinSearchParameters)
            {
                Sequence seq = ((SingleProteinSearchParameters)searchParameters).Sequence;
                parameters.Add("sequence_resid", seq.Resid);
                parameters.Add("sequence_format", seq.Format);
                parameters.Add("sequence_display", seq.Display);
            }
            if (searchParameters is SequenceTagSearchParameters)
            {
                SequenceTagSearchParameters sequenceTagParameters = (SequenceTagSearchParameters)searchParameters;
                parameters.Add("compiler_tolerance", sequenceTagParameters.CompilerTolerance);
                parameters.Add("minimum_tag_score", sequenceTagParameters.MinimumTagScore);
                parameters.Add("minimum_tag_size", sequenceTagParameters.MinimumTagSize);
            }
            IDictionary<string, object> listParameters = new Dictionary<string, object>();
            // The Select lambda fills listParameters as a side effect. string.Join enumerates it
            // once, before ExecuteNonQuery runs. For analysis 9 with two pairs, this gives "(9,
            // ?tag0, ?value0), (9, ?tag1, ?value1)".
            var paramValues = string.Join(", ", parameters.Select((k, index) =>
            {
                listParameters.Add("?tag" + index, k.Key);
                // Each value is stored as text from string.Format: booleans become "True" or
                // "False", and numbers use the current culture, which the Convert calls on the
                // reading side also use.
                listParameters.Add("?value" + index, string.Format("{0}", k.Value));
                return string.Format("({0}, ?tag{1}, ?value{1})", phAnalysisId, index);
            }));
            var sql = "INSERT INTO parameter_list (ph_analysis_id, tag, value) VALUES " + paramValues;
            ExecuteNonQuery(sql, mySqlConnection, mySqlTransaction, listParameters);

            // One index runs across all three lists, so parameter names stay unique. Two PTM
            // entries and one fixed entry use indices 0 and 1 for "ptm" and 2 for "fml".
            sql = @"INSERT INTO modification_list (ph_analysis_id, list_type, tag, value) VALUES";
            parameters = new Dictionary<string, object>();
            bool hasInsert = false;
            int modificationIndex = 0;
            if (searchParameters is ISpPtmList)
            {
                PTMList ptmList = ((ISpPtmList)searchParameters).PTMList;
                if (ptmList != null)
                {
                    foreach (DictionaryEntry de in (ModificationList)ptmList)
                    {
                        hasInsert = true;
                        sql += " (?ph_analysis_id" + modificationIndex + ", ?list_type" + modificationIndex + ", ?tag" + modificationIndex + ", ?value" + modificationIndex + "),";
                        parameters.Add("?ph_analysis_id" + modificationIndex, phAnalysisId);
                        parameters.Add("?list_type" + modificationIndex, "ptm");
                        parameters.Add("?tag" + modificationIndex, de.Key);
                        parameters.Add("?value" + modificationIndex, de.Value);
                        modificationIndex++;
                    }
                }
            }
            // FixedModificationList is written for every parameter type. The PTM and terminal
            // lists depend on their interfaces, just as FillSearchParameters attaches them.
            if (searchParameters.FixedModificationList != null)
            {
                foreach (DictionaryEntry de in (ModificationList)searchParameters.FixedModificationList)
                {
                    hasInsert = true;
                    sql += " (?ph_analysis_id" + modificationIndex + ", ?list_type" + modificationIndex + ", ?tag" + modificationIndex + ", ?value" + modificationIndex + "),";
                    parameters.Add("?ph_analysis_id" + modificationIndex, phAnalysisId);
                    parameters.Add("?list_type" + modificationIndex, "fml");
                    parameters.Add("?tag" + modificationIndex, de.Key);
                    parameters.Add("?value" + modificationIndex, de.Value);
                    modificationIndex++;
                }
            }
            if (searchParameters is ISpDatabase)
            {
                TerminalModificationList tmlList = ((ISpDatabase)searchParameters).TerminalModificationList;
                if (tmlList != null)
                {
                    foreach (DictionaryEntry de in (ModificationList)tmlList)
                    {
                        hasInsert = true;
                        sql += " (?ph_analysis_id" + modificationIndex + ", ?list_type" + modificationIndex + ", ?tag" + modificationIndex + ", ?value" + modificationIndex + "),";
                        parameters.Add("?ph_analysis_id" + modificationIndex, phAnalysisId);
                        parameters.Add("?list_type" + modificationIndex, "tml");
                        parameters.Add("?tag" + modificationIndex, de.Key);
                        parameters.Add("?value" + modificationIndex, de.Value);
                        modificationIndex++;
                    }
                }
            }
            // The statement runs only if at least one entry from any list was added, after the
            // trailing comma is removed.
            if (hasInsert)
            {
                sql = sql.TrimEnd(',');
                ExecuteNonQuery(sql, mySqlConnection, mySqlTransaction, parameters);
            }
        }

        /// <summary>
        /// Writes one results row per hit list, then that list's hits. A null Results, or one whose
        /// hasResults is false, writes nothing.
        /// </summary>
        private void AddResults(int phAnalysisId, string resultsHier, Results results, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            if (results != null && results.hasResults)
            {
                string sql = @"INSERT INTO results (ph_analysis_id, results_hierarchy, intact_id, legend, warning) VALUES";
                string warning;
                // An empty or null warning is stored as NULL, which GetResults skips when it picks
                // a warning.
                if (!string.IsNullOrEmpty(results.Warning))
                {
                    warning = "'" + results.Warning.Replace("'", "''") + "'";
                }
                else
                {
                    warning = "NULL";
                }

                foreach (HitList hitList in results.HitLists)
                {
                    // Every results row of the analysis repeats the same legend and warning. Only
                    // the intact ID differs between rows.
                    string sqlResults = sql + " (" + phAnalysisId + ", '" + resultsHier + "', " + hitList.IntactID + ", '" + results.Legend.Replace("'", "''") + "', " + warning + ")";
                    int phResultsId = ExecuteInsertAndGetId(sqlResults, mySqlConnection, mySqlTransaction);

                    if (hitList.HitCount > 0)
                    {
                        foreach (IHit hit in hitList.Hits)
                        {
                            // The hit hierarchy appends the hit list's intact ID to the results
                            // hierarchy.
                            AddHit(phResultsId, resultsHier + "_" + hitList.IntactID, hit, mySqlConnection, mySqlTransaction);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every hit that is not a SequenceTagHit is cast to StandardHit. Any other IHit
        /// implementation throws InvalidCastException here.
        /// </summary>
        private void AddHit(int phResultsId, string hitHier, IHit hit, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            if (hit is SequenceTagHit)
            {
                AddSequenceTagHit(phResultsId, hitHier, (SequenceTagHit)hit, mySqlConnection, mySqlTransaction);
            }
            else
            {
                AddStandardHit(phResultsId, hitHier, (StandardHit)hit, mySqlConnection, mySqlTransaction);
            }
        }

        /// <summary>
        /// Inserts the hit row with its five fixed scores and ion counts, then the remaining
        /// scores, then its fragment matches, all keyed by the new hit id.
        /// </summary>
        private void AddStandardHit(int phResultsId, string hitHier, StandardHit hit, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            int bIons = 0;
            int cIons = 0;
            int yIons = 0;
            int zIons = 0;

            // The attributes are unboxed with (int), so they must hold boxed ints, as
            // GetMatchingMassList stores them. Missing keys leave the count at 0.
            if (hit.MatchingFragmentList.Attributes.ContainsKey("C-Ions"))
                cIons = (int)hit.MatchingFragmentList.Attributes["C-Ions"];
            if (hit.MatchingFragmentList.Attributes.ContainsKey("B-Ions"))
                bIons = (int)hit.MatchingFragmentList.Attributes["B-Ions"];
            if (hit.MatchingFragmentList.Attributes.ContainsKey("Zdot-Ions"))
                zIons = (int)hit.MatchingFragmentList.Attributes["Zdot-Ions"];
            if (hit.MatchingFragmentList.Attributes.ContainsKey("Y-Ions"))
                yIons = (int)hit.MatchingFragmentList.Attributes["Y-Ions"];

            // Scores that are NaN are replaced by DBNull, so their columns store NULL.
            // GetStandardHit then leaves them out of the reloaded Score map.
            object mcluckeyS = hit.Score["mcluckey_score"];
            object expectedS = hit.Score["expected"];
            object pscoreS = hit.Score["p_score"];
            object lambdaS = hit.Score["lambda"];
            object zscoreS = hit.Score["z_score"];
            if (double.IsNaN(hit.Score["mcluckey_score"]))
                mcluckeyS = DBNull.Value;
            if (double.IsNaN(hit.Score["expected"]))
                expectedS = DBNull.Value;
            if (double.IsNaN(hit.Score["p_score"]))
                pscoreS = DBNull.Value;
            if (double.IsNaN(hit.Score["lambda"]))
                lambdaS = DBNull.Value;
            if (double.IsNaN(hit.Score["z_score"]))
                zscoreS = DBNull.Value;

            string sql = @"INSERT INTO hit 
                                        (ph_results_id, hit_hierarchy, theoretical_mass, mass_difference_da, mass_difference_ppm, score_mcluckey, 
                                        score_expected, score_p_score, score_lambda, score_z_score, sequence_length, hit_id, matching_frag_total, 
                                        matching_gene_id, protein_form, description, basic_seq, signalp, propep, ms_resid, ms_format, ms_display, b_ion, c_ion, y_ion, z_ion) VALUES";
            sql += @" (?ph_results_id, ?hit_hierarchy, ?theoretical_mass, ?mass_difference_da, ?mass_difference_ppm, ?score_mcluckey, 
                        ?score_expected, ?score_p_score, ?score_lambda, ?score_z_score, ?sequence_length, ?hit_id, ?matching_frag_total, 
                        ?matching_gene_id, ?protein_form, ?description, ?basic_seq, ?signalp, ?propep, ?ms_resid, ?ms_format, ?ms_display, ?b_ion, ?c_ion, ?y_ion, ?z_ion)";
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("?ph_results_id", phResultsId);
            parameters.Add("?hit_hierarchy", hitHier);
            parameters.Add("?theoretical_mass", hit.TheoreticalMass);
            parameters.Add("?mass_difference_da", hit.MassDifferenceDA);
            parameters.Add("?mass_difference_ppm", hit.MassDifferencePPM);
            parameters.Add("?score_mcluckey", mcluckeyS);
            parameters.Add("?score_expected", expectedS);
            parameters.Add("?score_p_score", pscoreS);
            parameters.Add("?score_lambda", lambdaS);
            parameters.Add("?score_z_score", zscoreS);
            parameters.Add("?sequence_length", hit.SequenceLength);
            parameters.Add("?hit_id", hit.ID);
            parameters.Add("?matching_frag_total", hit.MatchingFragmentList.TotalIons);
            parameters.Add("?matching_gene_id", hit.MatchingGeneID);
            parameters.Add("?protein_form", hit.ProteinForm);
            parameters.Add("?description", hit.Description);
            parameters.Add("?basic_seq", hit.BasicSeq);
            // Booleans are stored as "True" or "False" text, which GetStandardHit parses with
            // Convert.ToBoolean.
            parameters.Add("?signalp", hit.SignalP.ToString());
            parameters.Add("?propep", hit.Propep.ToString());
            parameters.Add("?ms_resid", hit.MatchingSequence.Resid);
            parameters.Add("?ms_format", hit.MatchingSequence.Format);
            parameters.Add("?ms_display", hit.MatchingSequence.Display);
            parameters.Add("?b_ion", bIons);
            parameters.Add("?c_ion", cIons);
            parameters.Add("?y_ion", yIons);
            parameters.Add("?z_ion", zIons);
            var phHitId = ExecuteInsertAndGetId(sql, mySqlConnection, mySqlTransaction, parameters);

            sql = "INSERT INTO other_scores (ph_hit_id, score, value) VALUES";
            IDictionary<string, object> scoreParameters = new Dictionary<string, object>();
            scoreParameters.Add("?ph_hit_id", phHitId);
            bool scoreAdded = false;
            int scoreIndex = 0;
            // Every score key other than the five fixed ones goes to other_scores. All tuples
            // share the single ?ph_hit_id parameter, and each key has its own numbered name and
            // value parameters.
            foreach (string key in hit.Score.Keys)
            {
                if (key != "mcluckey_score" && key != "expected" && key != "p_score" && key != "z_score" && key != "lambda")
                {
                    scoreAdded = true;
                    sql += " (?ph_hit_id, ?score" + scoreIndex + ", ?value" + scoreIndex + "),";
                    scoreParameters.Add("?score" + scoreIndex, key);
                    scoreParameters.Add("?value" + scoreIndex, hit.Score[key]);
                    scoreIndex++;
                }
            }

            if (scoreAdded)
            {
                sql = sql.TrimEnd(',');
                ExecuteNonQuery(sql, mySqlConnection, mySqlTransaction, scoreParameters);
            }

            // Runs after the hit insert because the fragment rows need the generated hit id.
            AddMatchingMassList(phHitId, hit.MatchingFragmentList, mySqlConnection, mySqlTransaction);
        }

        /// <summary>
        /// Writes one row per Match, repeating the fragment's name and theoretical mass. A fragment
        /// B3 with two matches gives two B3 rows, which GetMatchingMassList groups back by name. A
        /// list with no matches writes nothing, so reading falls back to the hit's ion count
        /// columns.
        /// </summary>
        private void AddMatchingMassList(int phHitId, MatchingMassList matchingMassList, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            string sql = @"INSERT INTO matching_fragments (ph_hit_id, matching_fragment_id, name, theoretical_mass, mass_difference_da, mass_difference_ppm) VALUES";
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("?ph_hit_id", phHitId);
            bool matchAdded = false;
            int index = 0;
            foreach (MatchingMass matchingMass in matchingMassList)
            {
                foreach (Match match in matchingMass.Matches)
                {
                    matchAdded = true;
                    sql += " (?ph_hit_id, ?id" + index + ", ?name" + index + ", ?tm" + index + ", ?da" + index + ", ?ppm" + index + "),";
                    parameters.Add("?id" + index, match.ID);
                    parameters.Add("?name" + index, matchingMass.Name);
                    parameters.Add("?tm" + index, matchingMass.TheoreticalMass);
                    parameters.Add("?da" + index, match.MassDifferenceDA);
                    parameters.Add("?ppm" + index, match.MassDifferencePPM);
                    index++;
                }
            }
            if (matchAdded)
            {
                sql = sql.TrimEnd(',');
                ExecuteNonQuery(sql, mySqlConnection, mySqlTransaction, parameters);
            }
        }

        /// <summary>
        /// Writes only the columns a sequence-tag hit uses. A value in seqtag_score is what GetHits
        /// checks to rebuild the row as a SequenceTagHit.
        /// </summary>
        private void AddSequenceTagHit(int phResultsId, string hitHier, SequenceTagHit hit, MySqlConnection mySqlConnection, MySqlTransaction mySqlTransaction)
        {
            string sql = @"INSERT INTO hit (ph_results_id, hit_hierarchy, hit_id, description, matching_gene_id, seqtag_score, ms_resid, ms_format, ms_display) VALUES";
            sql += " (?ph_results_id, ?hit_hierarchy, ?hit_id, ?description, ?matching_gene_id, ?seqtag_score, ?ms_resid, ?ms_format, ?ms_display)";
            IDictionary<string, object> parameters = new Dictionary<string, object>();
            parameters.Add("?ph_results_id", phResultsId);
            parameters.Add("?hit_hierarchy", hitHier);
            parameters.Add("?hit_id", hit.ID);
            parameters.Add("?description", hit.Description);
            parameters.Add("?matching_gene_id", hit.MatchingGeneID);
            parameters.Add("?seqtag_score", hit.Score);
            parameters.Add("?ms_resid", hit.MatchingSequence.Resid);
            parameters.Add("?ms_format", hit.MatchingSequence.Format);
            parameters.Add("?ms_display", hit.MatchingSequence.Display);
            var phHitId = ExecuteInsertAndGetId(sql, mySqlConnection, mySqlTransaction, parameters);

            var sqlMT = @"INSERT INTO matching_tag_list (ph_hit_id, matching_tag) VALUES ";
            // Matching tags are inserted in one statement, and only when the hit has any.
            if (hit.MatchingTags.Count > 0)
            {
                IDictionary<string, object> tagParameters = new Dictionary<string, object>();
                tagParameters.Add("?ph_hit_id", phHitId);
                // Cast<string> throws if an entry of MatchingTags is not a string. Two tags give
                // "(?ph_hit_id, ?matching_tag0), (?ph_hit_id, ?matching_tag1)".
                var matchingTags = string.Join(", ", hit.MatchingTags.Cast<string>().Select((s, index) =>
                {
                    tagParameters.Add("?matching_tag" + index, s);
                    return string.Format("(?ph_hit_id, ?matching_tag{0})", index);
                }));
                ExecuteNonQuery(sqlMT + matchingTags, mySqlConnection, mySqlTransaction, tagParameters);
            }
        }

        /// <summary>
        /// The inverse of GetFragmentationMethod. The strings must stay identical to the ones it
        /// switches on.
        /// </summary>
        private string GetFragmentationMethodString(FragmentationMethod fragmentationMethod)
        {
            switch (fragmentationMethod)
            {
                case FragmentationMethod.CID:
                    return "CID";
                case FragmentationMethod.ECD:
                    return "ECD";
                case FragmentationMethod.IRMPD:
                    return "IRMPD";
                case FragmentationMethod.HCD:
                    return "HCD";
                case FragmentationMethod.ETD:
                    return "ETD";
                case FragmentationMethod.UVPD:
                    return "UVPD";
                case FragmentationMethod.EThcD:
                    return "EThcD";
                default:
                    throw new Exception(string.Format("Unknown fragmentation type: {0}", fragmentationMethod.ToString()));
            }
        }
        #endregion AddData

        #region IPufHomeManager
        /// <summary>
        /// Runs on the mysql system database because the database being dropped cannot be the
        /// connection's own. IF EXISTS means a missing database is not an error.
        /// </summary>
        public void DeletePufHome(string pufHome)
        {
            ExecuteNonQuery("mysql", string.Format("DROP DATABASE IF EXISTS {0}", pufHome));
        }

        /// <summary>
        /// Creates the database and its empty tables from the schema script first, because the
        /// table files can only be loaded into tables that already exist.
        /// </summary>
        public void ImportPufHome(string name, string folder)
        {
            CreatePufHome(name, _sqlFile);
            using (var mySqlConnection = GetOpenMySqlConnection(name))
            {
                ImportPufHome(folder, mySqlConnection);
            }
        }

        public void CreatePufHome(string name)
        {
            CreatePufHome(name, _sqlFile);
        }

        /// <summary>
        /// Creates the database, then inserts the given project titles in one statement. An empty
        /// collection creates the database without projects.
        /// </summary>
        public void CreatePufHome(string name, ICollection<string> projects)
        {
            CreatePufHome(name);
            AddProjects(name, projects);
        }

        /// <summary>
        /// CREATE DATABASE has no IF NOT EXISTS, so this throws when the name is already taken. The
        /// schema script is then run on a connection to the new database.
        /// </summary>
        private void CreatePufHome(string name, string sqlFile)
        {
            ExecuteNonQuery("mysql", string.Format("CREATE DATABASE {0}", name));
            using (var mySqlConnection = GetOpenMySqlConnection(name))
            {
                using (var reader = new StreamReader(sqlFile))
                {
                    var sql = new StringBuilder();
                    // Lines are collected until one ends with ";", and then executed as a single
                    // statement. Lines are joined with no separator, so a statement split over
                    // several lines must stay valid when its lines are glued together. Text after
                    // the last semicolon is never executed.
                    while (reader.Peek() != -1)
                    {
                        var line = reader.ReadLine();
                        // Only lines that start with "--" in their first column are skipped. An
                        // indented comment line becomes part of the next statement.
                        if (line.StartsWith("--")) continue;
                        sql.Append(line);
                        if (line.EndsWith(";"))
                        {
                            ExecuteNonQuery(sql.ToString(), mySqlConnection);
                            sql.Clear();
                        }
                    }
                }
            }
        }

        private void ImportPufHome(string folder, MySqlConnection mySqlConnection)
        {
            // Foreign key checks are switched off so table files can load in any order. 1073741824
            // bytes (1 GiB) raises the server-wide packet limit for large loads.
            ExecuteNonQuery("FLUSH TABLES", mySqlConnection);
            ExecuteNonQuery("SET FOREIGN_KEY_CHECKS = 0", mySqlConnection);
            ExecuteNonQuery("SET GLOBAL max_allowed_packet=1073741824", mySqlConnection);

            // Each file is one table. The table name is the second-to-last dot-separated part of
            // the path, so "home1.hit.txt" loads into table hit. This matches the
            // "{database}.{table}.txt" names ExportPufHome writes.
            var puftables = Directory.GetFiles(folder);
            foreach (var puftable in puftables)
            {
                var pieces = puftable.Split('.');
                var table = pieces[pieces.Length - 2];
                // Keys are disabled during each load and re-enabled right after it, one table at a
                // time.
                ExecuteNonQuery(string.Format("ALTER TABLE {0} DISABLE KEYS", table), mySqlConnection);
                // Backslashes are doubled so the Windows path survives as a MySQL string literal.
                // LOAD DATA INFILE reads the file on the database server's host.
                var sql = string.Format("LOAD DATA INFILE '{0}' INTO TABLE {1}", puftable.Replace("\\", "\\\\"), table);
                ExecuteNonQuery(sql, mySqlConnection);
                ExecuteNonQuery(string.Format("ALTER TABLE {0} ENABLE KEYS", table), mySqlConnection);
            }

            // Foreign key checks are turned back on only after every file has loaded.
            ExecuteNonQuery("SET FOREIGN_KEY_CHECKS = 1", mySqlConnection);
        }

        /// <summary>
        /// Dumps each named database into its own subfolder of tempFolder, one text file per table,
        /// and returns the subfolders in input order.
        /// </summary>
        public IEnumerable<string> ExportPufHome(string tempFolder, ICollection<string> pufhomes)
        {
            Directory.CreateDirectory(tempFolder);

            IList<string> outputFolders = new List<string>();
            foreach (var pufhome in pufhomes)
            {
                var puftableFolder = Path.Combine(tempFolder, pufhome);
                Directory.CreateDirectory(puftableFolder);

                using (var mySqlConnection = GetOpenMySqlConnection(pufhome))
                {
                    IList<string> tables = new List<string>();
                    foreach (DataRow row in GetDataTableFromQuery("SHOW TABLES", mySqlConnection).Rows)
                    {
                        // SHOW TABLES returns a single column named "Tables_in_" followed by the
                        // database name.
                        tables.Add(row["Tables_in_" + pufhome].ToString());
                    }

                    // Every table is write-locked before the first dump, so the files reflect one
                    // state across all tables, until UNLOCK TABLES below.
                    ExecuteNonQuery(string.Format("LOCK TABLES {0}", string.Join(", ", tables.Select(t => t + " WRITE"))), mySqlConnection);
                    foreach (var table in tables)
                    {
                        // The file name "{database}.{table}.txt" is what ImportPufHome splits on
                        // dots to find the table. SELECT INTO OUTFILE writes on the server's host
                        // and fails if the file already exists.
                        var file = Path.Combine(puftableFolder, string.Format("{0}.{1}.txt", pufhome, table));
                        var sql = string.Format("SELECT * INTO OUTFILE '{0}' FROM {1}", file.Replace("\\", "\\\\"), table);
                        ExecuteNonQuery(sql, mySqlConnection);
                    }
                    ExecuteNonQuery("UNLOCK TABLES", mySqlConnection);
                }

                outputFolders.Add(puftableFolder);
            }

            return outputFolders;
        }
        #endregion IPufHomeManager

        #region Ions
        /// <summary>
        /// Collects the distinct fragment names and masses of the given hits, in ascending mass
        /// order. Only the map's keys are used. An empty map returns an empty collection without
        /// opening a connection.
        /// </summary>
        public RepositoryReports.IonCollection GetIons(Dictionary<long, int> hitMap, string pufHome)
        {
            RepositoryReports.IonCollection ions = new RepositoryReports.IonCollection();
            if (hitMap.Count <= 0) return ions;
            using (var connection = GetOpenMySqlConnection(pufHome))
            {
                using (var command = connection.CreateCommand())
                {
                    // A CommandTimeout of 0 lets the query run with no time limit.
                    command.CommandTimeout = 0;
                    StringBuilder sb = new StringBuilder(hitMap.Count);
                    int count = 0;
                    foreach (long hitId in hitMap.Keys)
                    {
                        // Each hit id gets its own parameter. The trailing ", " is removed
                        // afterwards, so keys 10 and 11 give "IN (?hit0, ?hit1)".
                        sb.Append("?hit" + count.ToString() + ", ");
                        command.Parameters.AddWithValue("?hit" + count.ToString(), hitId);
                        ++count;
                    }
                    sb.Remove(sb.Length - 2, 2);
                    // DISTINCT collapses the repeated name and mass rows that AddMatchingMassList
                    // writes once per match for the same fragment.
                    command.CommandText = "SELECT DISTINCT ph_hit_id, name, theoretical_mass\r\n" +
                                "FROM matching_fragments\r\n" +
                                "WHERE ph_hit_id IN (" + sb.ToString()
                                + ")\r\nORDER BY theoretical_mass";
                    sb.Length = 0; // trimming the hit id string as we don't need this anymore.
                    sb = null;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The ion type comes from the first letter of the fragment name. A
                            // name that starts with any other letter throws and ends the read.
                            ions.AddVertex(GetIonType(reader["name"].ToString()), reader["name"].ToString(),
                                Convert.ToDouble(reader["theoretical_mass"]), Convert.ToInt64(reader["ph_hit_id"]));
                        }
                    }
                }
            }
            return ions;
        }

        /// <summary>
        /// Switches on the exact first character, upper case only. Unlike GetMatchingMassList, 'Z'
        /// maps straight to ZIon with no Zdot renaming. An empty name throws
        /// IndexOutOfRangeException.
        /// </summary>
        private RepositoryReports.IonType GetIonType(string name)
        {
            switch (name[0])
            {
                case 'A':
                    return RepositoryReports.IonType.AIon;
                case 'X':
                    return RepositoryReports.IonType.XIon;
                case 'B':
                    return RepositoryReports.IonType.BIon;
                case 'Y':
                    return RepositoryReports.IonType.YIon;
                case 'C':
                    return RepositoryReports.IonType.CIon;
                case 'Z':
                    return RepositoryReports.IonType.ZIon;
                default:
                    throw new Exception("Unsupported ion type.");
            }
        }
        #endregion
    }
}
