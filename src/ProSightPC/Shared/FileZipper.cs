using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ProSightPC.Shared
{
    /// <summary>
    /// Zips files and whole folders into one archive: a file is stored under its own name, a folder
    /// under its name with everything below it.
    /// </summary>
    public class FileZipper
    {
        public void ZipFiles(IEnumerable<string> paths, string zipFile)
        {
            using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (string path in paths)
                {
                    if (Directory.Exists(path))
                    {
                        string folder = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
                        string parent = Path.GetDirectoryName(folder);
                        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                        {
                            string entryName = file.Substring(parent.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                            archive.CreateEntryFromFile(file, entryName);
                        }
                    }
                    else
                    {
                        archive.CreateEntryFromFile(path, Path.GetFileName(path));
                    }
                }
            }
        }
    }
}
