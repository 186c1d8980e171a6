using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using TopDown;
using TopDown.Biochemistry;
using TopDown.Interfaces;

namespace ProSightPC.Shared.Retriever
{
  /// <summary>
  /// Factory for creating SqliteCandidateProvider instances.
  /// </summary>
  public class SQLiteCandidateProteoformProviderFactory : ICandidateProteoformProviderFactory
  {
    #region data

    /// <summary>
    /// The database file name.
    /// </summary>
    private readonly string _databaseFile;

    /// <summary>
    /// The standard information provider
    /// </summary>
    private readonly ICoreInformationProvider _infoProvider;

    /// <summary>
    /// Indicates whether to build only the basic proteoform candidates (from gene table) or the full set (from protein+gene).
    /// </summary>
    private readonly bool _onlyBasic;

    /// <summary>
    /// When true, providers built here are asked to translate terminal modifications; the
    /// constructor defaults it to true.
    /// </summary>
    private readonly bool _translateTerminalMods;

    /// <summary>
    /// The number of candidate masses in the database.
    /// </summary>
    private int _candidatesInDatabaseCount;

    /// <summary>
    /// A list of genes to query for.
    /// </summary>
    private readonly ICollection<int> _geneIds;

    /// <summary>
    /// The fixed modification IDs to use in query.
    /// </summary>
    private readonly ICollection<FixedModification> _fixedModifications;

    #endregion

    #region constructors

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="databaseFile">Database file name.</param>
    /// <param name="infoProvider">Standard information provider.</param>
    /// <param name="onlyBasic">if set to <c>true</c> [only basic].</param>
    /// <param name="translateTerminalMods">if set to <c>true</c> [translate terminal mods].</param>
    /// <param name="fixedModifications">The fixed modification IDs to use in query.</param>
    /// <param name="geneIds">A list of specific Gene IDs to search in the database.</param>
    public SQLiteCandidateProteoformProviderFactory(string databaseFile,
                                                    ICoreInformationProvider infoProvider,
                                                    bool onlyBasic = false,
                                                    bool translateTerminalMods = true,
                                                    ICollection<FixedModification> fixedModifications = null,
                                                    ICollection<int> geneIds = null)
    {
      // Settings are only stored here; no connection is opened until a provider or the count is
      // requested.
      _databaseFile = databaseFile;
      _infoProvider = infoProvider;
      _onlyBasic = onlyBasic;
      _translateTerminalMods = translateTerminalMods;
      _fixedModifications = fixedModifications;
      _geneIds = geneIds;
    }

    #endregion

    #region ICandidateProteoformProviderFactory

    /// <summary>
    /// Returns a novel SqliteCandidateProvider
    /// </summary>
    /// <param name="precursorMassType">The precursor mass type.</param>
    /// <returns></returns>
    public ICandidateProteoformProvider GetProvider(MassType precursorMassType)
    {
      // Each call builds a new provider from the same stored settings, so providers share no state
      // with each other or with this factory.
      return new SQLiteCandidateProteoformProvider(_databaseFile, _infoProvider, _onlyBasic, _translateTerminalMods, precursorMassType, _fixedModifications, _geneIds);
    }

    /// <summary>
    /// Returns a novel SqliteCandidateProvider
    /// </summary>
    /// <param name="precursorMass">Precursor Mass.</param>
    /// <param name="precursorMassType">The precursor mass type.</param>
    /// <param name="precursorTolerance">Precursor tolerance.</param>
    /// <returns></returns>
    public ICandidateProteoformProvider GetProvider(double precursorMass, MassType precursorMassType, Tolerance precursorTolerance)
    {
      // Same as the mass-type overload, but also passes the precursor mass and tolerance to the
      // provider.
      return new SQLiteCandidateProteoformProvider(_databaseFile, _infoProvider, _onlyBasic, _translateTerminalMods, precursorMass, precursorMassType, precursorTolerance, _fixedModifications, _geneIds);
    }

    #endregion

    #region public methods

    /// <summary>
    /// Get the total number of candidate masses in the database.
    /// </summary>
    /// <returns></returns>
    public int GetNumberOfCandidatesInDatabase()
    {
      // Zero doubles as "not yet counted", so an empty protein_form table is queried again on
      // every call instead of being cached.
      if(_candidatesInDatabaseCount == 0)
      {
        _candidatesInDatabaseCount = GetNumProteoformsInDatabase();
      }

      return _candidatesInDatabaseCount;
    }

    #endregion

    #region private methods

    /// <summary>
    /// Create the SQL query command
    /// </summary>
    /// <param name="query">The query.</param>
    /// <param name="dbConnection">The db connection.</param>
    /// <returns></returns>
    private IDbCommand GetCommand(string query, IDbConnection dbConnection)
    {
      var command = dbConnection.CreateCommand();
      command.CommandText = query;
      return command;
    }

    /// <summary>
    /// Create the SQLite connection
    /// </summary>
    /// <returns></returns>
    private IDbConnection GetConnection()
    {
      return new SQLiteConnection("DataSource=" + _databaseFile);
    }

    /// <summary>
    /// Given the database settings, determine how many candidate proteoforms are stored.
    /// </summary>
    /// <returns></returns>
    private int GetNumProteoformsInDatabase()
    {
      // Counts every row in protein_form whatever the onlyBasic, gene and fixed-modification
      // settings, so the total can exceed what a provider returns.
      const string query = @"SELECT COUNT(*)
                    FROM protein_form AS PF";

      using(var dbConnection = GetConnection())
      using(var command = GetCommand(query, dbConnection))
      {
        // A timeout of zero means no limit, so a count over a large table is never cut short.
        command.CommandTimeout = 0;
        dbConnection.Open();
        // ExecuteScalar returns the count as a 64-bit value; Convert.ToInt32 throws
        // OverflowException above int.MaxValue.
        var count = Convert.ToInt32(command.ExecuteScalar());
        // The enclosing using blocks dispose the connection and command even if the query throws.
        dbConnection.Close();
        return count;
      }
    }

    #endregion
  }
}
