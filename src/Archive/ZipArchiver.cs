/*
 * Extracts a zip file entry by entry into a destination directory, reporting progress per entry
 * and returning how many files were written. Each entry's target is resolved to an absolute path
 * and checked against the destination root before anything is created, and an entry resolving
 * outside it stops extraction with an IOException. Entries whose names end in a separator become
 * directories and are not counted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Serilog;

namespace CodeWithMeDownloader.Archive
{
    class ZipArchiver : IArchiver
    {
        private readonly string _filePath;

        public ZipArchiver(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Zip archive can contain entries for directories. This method counts how many entries
        /// refer to files.
        /// </summary>
        public int GetNumberOfFiles()
        {
            using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var archive = new ZipArchive(stream))
            {
                return archive.Entries.Count(entry => 
                    !entry.FullName.EndsWith("/", StringComparison.Ordinal) &&
                    !entry.FullName.EndsWith("\\", StringComparison.Ordinal));
            }
        }

        public int ExtractWithProgress(string destinationDirectory, IProgressTracker tracker)
        {
            int numberOfFiles = 0;

            using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var archive = new ZipArchive(stream))
            {
                int numberOfEntries = archive.Entries.Count;
                tracker.SetMaxValue(numberOfEntries);

                // An empty destination means the current directory, and the trailing separator
                // stops the prefix check from accepting a sibling such as C:\out2 when the root is
                // C:\out\.
                string destinationRoot = Path.GetFullPath(
                    string.IsNullOrEmpty(destinationDirectory) ? "." : destinationDirectory);
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    destinationRoot += Path.DirectorySeparatorChar;
                }

                for (int i = 0; i < numberOfEntries; i++)
                {
                    var entry = archive.Entries[i];
                    string entryPath = GetEntryPath(destinationDirectory, destinationRoot, entry.FullName);

                    // A name ending in a separator gives an empty file name, so only a directory
                    // is created.
                    if (Path.GetFileName(entryPath).Length == 0)
                    {
                        // Archive contains just the directory.
                        Directory.CreateDirectory(entryPath);
                    }
                    else
                    {
                        // A zip need not hold a directory entry for every parent, so the parent is
                        // created first; existing files are then overwritten.
                        Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                        entry.ExtractToFile(entryPath, true);
                        numberOfFiles++;
                    }

                    // Reporting i + 1 makes the last call equal the maximum set above.
                    tracker.OnProgress(i + 1);
                }
            }

            return numberOfFiles;
        }

        private static string GetEntryPath(string destinationDirectory, string destinationRoot, string entryName)
        {
            string entryPath = Path.GetFullPath(Path.Combine(destinationDirectory, entryName));
            // GetFullPath collapses .. segments, so an entry like ../a.txt resolves outside the
            // root and throws, while the second test admits a path equal to the root itself, which
            // lacks the trailing separator.
            if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(entryPath + Path.DirectorySeparatorChar, destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Archive entry is outside the destination directory: " + entryName);
            }

            return entryPath;
        }
    }
}
