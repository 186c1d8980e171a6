/*
 * Read-only summary of a named home with its description and its counts of projects, files and
 * experiments, set once in the constructor and exposed through private setters.
 */
namespace ProSightPC.Shared
{
    public class PufHomeSummary
    {
        public PufHomeSummary(string name, string description, int projectCount, int fileCount, int experimentCount)
        {
            Name = name;
            Description = description;
            ProjectCount = projectCount;
            FileCount = fileCount;
            ExperimentCount = experimentCount;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public int ProjectCount { get; private set; }

        public int FileCount { get; private set; }

        public int ExperimentCount { get; private set; }
    }
}
