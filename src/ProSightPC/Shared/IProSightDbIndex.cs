/*
 * Declares the operations a ProSight database index offers over named candidate warehouses and
 * PufHomes: existence and installation checks, summaries, deletion, creation and XML export and
 * import. It also offers patch id lookup, the data directory, and PTM tier updates keyed either by
 * id or by name. Fixed and terminal modifications are read and written back as whole DataTable
 * instances through the paired Get and Update members.
 */
using System.Collections.Generic;
using System.Data;
using TopDown.Biochemistry;

namespace ProSightPC.Shared
{
  public interface IProSightDbIndex
  {
    bool IsCandidateWarehouseInstalled(string candidateWarehouseName);

    bool DoesDatabaseExist(string databaseName);

    void FlushTables(string databaseName);

    int GetPatchId(string patchName);

    IEnumerable<int> GetInstalledPatchIds();

    IEnumerable<CandidateWarehouseSummary> GetCandidateWarehouseSummaries();

    CandidateWarehouseSummary GetCandidateWarehouseSummaryByName(string candidateWarehouseName);

    IEnumerable<PufHomeSummary> GetPufHomeSummaries();

    void DeleteCandidateWarehouse(string candidateWarehouseName);

    void DeletePufHome(string pufHomeName);

    string GetDataDirectory();

    /// <summary>
    /// The returned string is the result of the export; it is not described further here.
    /// </summary>
    string ExportCandidateWarehouses(string tempFolder, string folder, string fileName, ICollection<string> candidateWarehouses);

    void ImportCandidateWarehouse(string xmlFile, string databaseFolder, string newName);

    void UpdatePtmTiers(IDictionary<int, int> idToNewTier);

    void UpdatePtmTiers(IDictionary<string, int> nameToNewTier);

    DataTable GetFixedModDataTable();

    void UpdateFixedMods(DataTable fixedModDataTable);

    DataTable GetTerminalModDataTable();

    void UpdateTerminalMods(DataTable terminalModDataTable);

    IEnumerable<IModificationIdentifier> GetModificationIdentifiersFromCandidateWarehouse(string candidateWarehouse);

    IEnumerable<string> ExportPufHomeXmls(IEnumerable<string> pufHomes, string xmlFileFolder);

    void AddPufHome(string name);
  }
}
