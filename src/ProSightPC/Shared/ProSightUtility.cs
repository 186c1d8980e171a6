/*
 * Sets up and locates a per-user working folder named by ProSightPCFolderName inside the user's
 * Personal folder, and reports whether the application domain was started with activation data.
 * CreateDefaultFolder has to run first for the getter paths to point at real files. It copies the
 * configuration files and a demo file from the install tree only where they are missing, so
 * existing copies are left untouched. The three getters rebuild the same paths on each call.
 */
using System;
using System.IO;
using System.Runtime.Hosting;

namespace ProSightPC.Shared
{
    public static class ProSightUtility
    {
        /// <summary>
        /// A mutable static field, so changing it moves every path built afterwards.
        /// </summary>
        public static string ProSightPCFolderName = "ProSightPC";

        /// <summary>
        /// applicationRootPath must hold cgi-bin/config/core.db, cgi-bin/config/config.xml,
        /// search.xml and data/demo.puf, because File.Copy throws when a needed source is missing.
        /// </summary>
        public static void CreateDefaultFolder(string applicationRootPath)
        {
            var prosightPCRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                ProSightPCFolderName);
            if (!Directory.Exists(prosightPCRootPath))
            {
                Directory.CreateDirectory(prosightPCRootPath);
            }

            //Folder
            if (!Directory.Exists(Path.Combine(prosightPCRootPath, "Config")))
            {
                Directory.CreateDirectory(Path.Combine(prosightPCRootPath, "Config"));
            }

            // Copies only when the target is absent; File.Copy without overwrite would throw if it
            // existed.
            if (!File.Exists(Path.Combine(prosightPCRootPath, "Config", "core.db")))
            {
                File.Copy(Path.Combine(applicationRootPath, "cgi-bin", "config", "core.db"),
                    Path.Combine(prosightPCRootPath, "Config", "core.db"));
            }

            if (!File.Exists(Path.Combine(prosightPCRootPath, "Config", "config.xml")))
            {
                File.Copy(Path.Combine(applicationRootPath, "cgi-bin", "config", "config.xml"),
                    Path.Combine(prosightPCRootPath, "Config", "config.xml"));
            }
            if (!File.Exists(Path.Combine(prosightPCRootPath, "Config", "search.xml")))
            {
                File.Copy(Path.Combine(applicationRootPath, "search.xml"),
                    Path.Combine(prosightPCRootPath, "Config", "search.xml"));
            }
            //Demo puf
            if (!File.Exists(Path.Combine(prosightPCRootPath, "demo.puf")))
            {
                File.Copy(Path.Combine(applicationRootPath, "data", "demo.puf"),
                    Path.Combine(prosightPCRootPath, "demo.puf"));
            }
        }

        public static string GetCoreDatabaseFilePath()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                ProSightPCFolderName),
                "Config", "core.db");
        }

        public static string GetConfigFilePath()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                ProSightPCFolderName),
                "Config", "config.xml");
        }

        public static string GetSearchFilePath()
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                ProSightPCFolderName),
                "Config", "search.xml");
        }

        /// <summary>
        /// ActivationArguments is null unless the domain was activated with arguments; the result
        /// is true only for a non-null, non-empty ActivationData array.
        /// </summary>
        public static bool IsThereActivationData()
        {
            var activationArguments = AppDomain.CurrentDomain.SetupInformation.ActivationArguments;
            return activationArguments?.ActivationData != null && activationArguments.ActivationData.Length > 0;
        }
    }
}
