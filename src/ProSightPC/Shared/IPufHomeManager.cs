using System.Collections.Generic;
using libPUF;
using RepositoryReports;

namespace ProSightPC.Shared
{

  /// <summary>
  /// Provides an interface for working with the pufhome entities.
  /// </summary>
  public interface IPufHomeManager
  {
    /// <summary>
    /// Gets the projects for a pufhome string.
    /// </summary>
    /// <param name="pufHome">The pufhome string.</param>
    /// <returns>The projects.</returns>
    IDictionary<int, string> GetProjects(string pufHome);

    /// <summary>
    /// Gets the project identifier from the pufhome string and project name.
    /// </summary>
    /// <param name="pufHome">The pufhome string.</param>
    /// <param name="projectName">The project name.</param>
    /// <returns>The project identifier</returns>
    int GetProjectId(string pufHome, string projectName);

    /// <summary>
    /// Gets the file ids mapped to their filenames, for a project id.
    /// </summary>
    /// <param name="pufHome">The pufhome.</param>
    /// <param name="projectId">The project identifier.</param>
    /// <returns>The dictionary of file id mapped to filename.</returns>
    IDictionary<int, string> GetFiles(string pufHome, int projectId = 0);

    /// <summary>
    /// Gets the experiments for a pufhome string and file.
    /// </summary>
    /// <param name="pufHome">The pufhome string.</param>
    /// <param name="fileId">The file identifier.</param>
    /// <returns>The experiments.</returns>
    IDictionary<int, int> GetExperiments(string pufHome, int fileId);

    /// <summary>
    /// Adds a project to the pufhome.
    /// </summary>
    /// <param name="pufHome">The pufhome.</param>
    /// <param name="projectName">Name of the project.</param>
    /// <returns>The project id.</returns>
    int AddProject(string pufHome, string projectName);

    /// <summary>
    /// Adds multiple projects to the pufhome.
    /// </summary>
    /// <param name="pufhome">The pufhome.</param>
    /// <param name="projectNames">The project names.</param>
    void AddProjects(string pufhome, ICollection<string> projectNames);

    /// <summary>
    /// Adds the specified file to the project.
    /// </summary>
    /// <param name="pufHome">The pufhome.</param>
    /// <param name="projectId">The project id.</param>
    /// <param name="file">The file.</param>
    int AddFile(string pufHome, int projectId, string file);

    /// <summary>
    /// Gets the experiment file specified by the fileid and experiment number.
    /// </summary>
    /// <param name="pufHome">The pufhome.</param>
    /// <param name="fileId">The file id.</param>
    /// <param name="exp">The exp number.</param>
    /// <returns></returns>
    Experiment GetExperiment(string pufHome, int fileId, int exp);

    /// <summary>
    /// Adds the experiment to the pufhome, in the file and project specified.
    /// </summary>
    /// <param name="pufHome">The pufhome.</param>
    /// <param name="projectId">The project id.</param>
    /// <param name="fileId">The file id.</param>
    /// <param name="experiment">The experiment.</param>
    void AddExperiment(string pufHome, int projectId, int fileId, Experiment experiment);

    /// <summary>
    /// Deletes the pufhome.
    /// </summary>
    /// <param name="pufHome">The pufhome.</param>
    void DeletePufHome(string pufHome);

    /// <summary>
    /// Imports the pufhome xml at the specified folder using the name provided as the new pufhome name.
    /// </summary>
    /// <param name="name">The name of the pufhome to import.</param>
    /// <param name="folder">The folder.</param>
    void ImportPufHome(string name, string folder);

    /// <summary>
    /// Creates the pufhome.
    /// </summary>
    /// <param name="name">The name of the pufhome to create.</param>
    void CreatePufHome(string name);

    /// <summary>
    /// Creates the pufhome with the specified projects.
    /// </summary>
    /// <param name="name">The name of the pufhome to create.</param>
    /// <param name="projects">The projects to add to the pufhome.</param>
    void CreatePufHome(string name, ICollection<string> projects);

    /// <summary>
    /// Exports the PufHomes to a temporary folder. Returns a list of file names.
    /// </summary>
    /// <param name="tempFolder">The temp folder.</param>
    /// <param name="pufhomes">The pufhomes.</param>
    /// <returns>List of file names in temparary folder.</returns>
    IEnumerable<string> ExportPufHome(string tempFolder, ICollection<string> pufhomes);

    /// <summary>
    /// Creates an <see cref="IonCollection"/> for the specified hitmap and pufhome.
    /// </summary>
    /// <param name="hitMap">The hit map.</param>
    /// <param name="pufHome">The pufhome.</param>
    /// <returns><see cref="IonCollection"/> filled as appropriate.</returns>
    IonCollection GetIons(Dictionary<long, int> hitMap, string pufHome);
  }
}
