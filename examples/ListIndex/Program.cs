/*
 * Command-line tool that runs in a fixed order. It checks for exactly one argument, prepares the
 * folder under the program's own base directory, and prints the core database path. It then opens
 * an index over the named folder and prints one line per warehouse summary and per repository
 * summary the index returns. It exits with 1 on bad usage and with 0 when the listing finishes.
 */
using System;
using ProSightPC.Shared;

namespace ListIndex
{
    /// <summary>
    /// Makes the per-user folder from the install files beside this program, then lists the
    /// warehouses (*.pscw) and repositories (*.psph) of the folder given on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Zero arguments or more than one stop here, before any folder is created or read,
            // with the usage text on standard error.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: ListIndex.exe FOLDER");
                return 1;
            }

            ProSightUtility.CreateDefaultFolder(AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine("Core database: " + ProSightUtility.GetCoreDatabaseFilePath());

            // The folder is logged exactly as typed; the path the index actually uses is the one
            // GetDataDirectory prints below.
            Logger.LogInfoMessage("Listing {0}", args[0]);
            var index = new SQLiteProSightDbIndex(args[0]);
            Console.WriteLine("Warehouses in " + index.GetDataDirectory() + ":");
            foreach (CandidateWarehouseSummary warehouse in index.GetCandidateWarehouseSummaries())
            {
                // The {5:0.###} format prints Size with at most three decimals and drops trailing
                // zeros, so a Size of 12.34567 prints as 12.346 and a Size of 2.5 prints as 2.5.
                Console.WriteLine("  {0} ({1}; {2}): {3} genes, {4} forms, {5:0.###} MiB", warehouse.Name, warehouse.Organism,
                    warehouse.Description, warehouse.GeneCount, warehouse.FormCount, warehouse.Size);
            }

            Console.WriteLine("Repositories:");
            foreach (PufHomeSummary repository in index.GetPufHomeSummaries())
            {
                Console.WriteLine("  {0}: {1} projects, {2} files, {3} experiments", repository.Name, repository.ProjectCount,
                    repository.FileCount, repository.ExperimentCount);
            }

            return 0;
        }
    }
}
