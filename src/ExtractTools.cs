/*
 * Installs a downloaded archive into a directory and records a manifest of the extracted files, so
 * later runs can tell whether the directory is intact. GetSafeDirectoryToExtractOrUpToDate picks a
 * target from the base name and numbered variants. It reuses one whose manifest still matches,
 * returns one that does not exist, or clears one it can rename away.
 * DownloadAndChecksumAndExtractAsync downloads and verifies the archive, extracts it, checks the
 * file count and writes the manifest last. The same skip function must be passed for writing and
 * for checking, or the two manifests differ.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CodeWithMeDownloader.Archive;

#nullable enable
namespace CodeWithMeDownloader
{
    public static class ExtractTools
    {
        /// <summary>
        /// Pairs the chosen directory with whether it already holds matching content, so the caller
        /// knows whether extraction is needed.
        /// </summary>
        public class IsUpDateResult
        {
            public readonly string SafeDestination;
            public readonly bool IsUpToDate;

            public IsUpDateResult(string safeDestination, bool isUpToDate)
            {
                SafeDestination = safeDestination;
                IsUpToDate = isUpToDate;
            }
        }

        public const string ManifestFileName = "_cwmWindowsLauncherManifest.txt";

        /// <exception cref="Exception"></exception>
        public static IsUpDateResult GetSafeDirectoryToExtractOrUpToDate(string destinationBase, Func<string, bool> skipFileFunc)
        {
            // The process id and the UTC file time make the rename target differ across processes
            // and across runs.
            string suffix = "." + Process.GetCurrentProcess().Id + "." + DateTime.UtcNow.ToFileTimeUtc();
            // Tries destinationBase, then destinationBase-2 up to destinationBase-99; i of 1 maps
            // to the bare name, so no "-1" variant is tried.
            for (int i = 1; i < 100; ++i)
            {
                var destination = i <= 1 ? destinationBase : $"{destinationBase}-{i}";
                if (IsUpToDate(destination, skipFileFunc))
                {
                    Log.Information($"GetSafeDirectoryToExtractOrUpToDate: returning up-to-date {destination}");
                    return new IsUpDateResult(destination, isUpToDate: true);
                }

                if (!File.Exists(destination) && !Directory.Exists(destination))
                {
                    Log.Information($"GetSafeDirectoryToExtractOrUpToDate: destination does not exist, returning {destination}");
                    return new IsUpDateResult(destination, isUpToDate: false);
                }

                var tempName = destination + suffix;
                try
                {
                    // Renaming before deleting frees the original name at once. A directory held
                    // open by another process usually cannot be moved, which sends the loop on to
                    // the next name instead of leaving it half deleted.
                    Directory.Move(destination, tempName);
                }
                catch (Exception e)
                {
                    Log.Verbose(e, "Unable to rename $" + destination + " to '$" + tempName + "'");
                    Log.Information($"GetSafeDirectoryToExtractOrUpToDate: probably {destination} is locked by another process, trying next one");
                    continue;
                }

                try
                {
                    // A failed delete is only logged, because the target name is already free
                    // after the rename.
                    FileUtils.Delete(tempName);
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Unable to delete renamed destination (generally should not happen): " + tempName);
                    /* never block, so it'll work eventually */
                }

                Log.Information($"GetSafeDirectoryToExtractOrUpToDate: destination was deleted, returning {destination}");
                return new IsUpDateResult(destination, isUpToDate: false);
            }

            // Reached only when all 99 names were stale and none could be renamed.
            throw new Exception("Too many retries to get safe destination based on " + destinationBase);
        }

        public static bool IsUpToDate(string destination, Func<string, bool> skipFileFunc)
        {
            var manifestFile = Path.Combine(destination, ManifestFileName);
            if (!File.Exists(manifestFile))
            {
                Log.Information($"IsUpToDate: manifest file is not found at {manifestFile}");
                return false;
            }
            // The manifest file itself and anything the skip function rejects are left out, the
            // same way WriteManifest builds it.
            string actualManifest = FileUtils.MakeFilesManifest(destination, file =>
            {
                return Path.GetFileName(file) == ManifestFileName
                       || skipFileFunc(file);
            });

            string expectedManifest = File.ReadAllText(manifestFile, Encoding.UTF8);
            // Plain string equality, so any added, removed or changed entry marks the directory as
            // stale.
            if (actualManifest == expectedManifest)
            {
                Log.Information($"IsUpToDate: true for {destination}");
                Log.Verbose($"IsUpToDate: manifest at {manifestFile}:\n{actualManifest}");
                return true;
            }

            Log.Information($"IsUpToDate: false for {destination}");
            Log.Verbose($"IsUpToDate: expected manifest from {manifestFile}:\n{expectedManifest}");
            Log.Verbose($"IsUpToDate: actual manifest from iterating {destination}:\n{actualManifest}");

            // The line-by-line difference only feeds the verbose log; blank lines and surrounding
            // whitespace are dropped, and the result stays false.
            var expectedPaths = new HashSet<string>(expectedManifest.Split('\n').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)));
            var actualPaths = new HashSet<string>(actualManifest.Split('\n').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)));

            foreach (var line in expectedPaths.Except(actualPaths))
            {
                Log.Verbose("IsUpToDate: removed line from expected manifest: " + line);
            }
            foreach (var line in actualPaths.Except(expectedPaths))
            {
                Log.Verbose("IsUpToDate: added line to actual manifest: " + line);
            }

            return false;
        }

        /// <summary>
        /// Records the directory's current contents; IsUpToDate later accepts the directory only
        /// while a fresh manifest equals this text.
        /// </summary>
        public static void WriteManifest(string destination, Func<string, bool> skipFileFunc)
        {
            var fileManifest = FileUtils.MakeFilesManifest(destination, file => Path.GetFileName(file) == ManifestFileName
                                                                                || skipFileFunc(file));
            File.WriteAllText(Path.Combine(destination, ManifestFileName),
                fileManifest, Encoding.UTF8);
        }

        public static async Task DownloadAndChecksumAndExtractAsync(
            string url, string sha256Checksum, string destination,
            Action onStartChecksumVerifying,
            Func<IProgressTracker> downloadTracker, Func<IProgressTracker> extractTracker,
            Func<string, bool> skipFileFunc)
        {
            // GetTempFileName creates an empty file; the checked download later replaces it by
            // deleting it and moving the verified file onto its name.
            var tempFile = Path.GetTempFileName();
            try
            {
                await DownloadTools.DownloadFileAndVerifyChecksumAsync(url, sha256Checksum, tempFile,
                    downloadTracker, onStartChecksumVerifying);

                // Both a directory and a plain file at the destination are removed, so extraction
                // starts from an empty path.
                if (Directory.Exists(destination))
                {
                    Log.Information("Directory " + destination + " already exists, deleting recursively");
                    FileUtils.Delete(destination);
                }
                if (File.Exists(destination))
                {
                    Log.Information("File " + destination + " already exists, deleting");
                    File.Delete(destination);
                }

                var manifestFile = Path.Combine(destination, ExtractTools.ManifestFileName);
                // A manifest found here after the deletes would vouch for content this run did not
                // extract, so extraction stops.
                if (File.Exists(manifestFile))
                {
                    throw new Exception($"File should not exist: {manifestFile}");
                }

                // The original URL is passed alongside the temporary path because the temporary
                // name does not carry the archive's extension.
                var archiver = ArchiverTools.GetArchiverByFileName(tempFile, url);
                var filesNumberInArchive = archiver.GetNumberOfFiles();

                var progress = extractTracker();
                progress.SetMaxValue(filesNumberInArchive);
                var countedExtractedFiles = archiver.ExtractWithProgress(destination, progress);
                // Compares the files the archiver counted with a recursive count on disk; 120
                // extracted but 118 present throws.
                var filesNumberInDirectory = FileUtils.GetNumberOfFilesInDirectoryRecursive(destination);
                if (filesNumberInDirectory != countedExtractedFiles)
                {
                    throw new IOException(
                            $"Invalid number of files in directory '{destination}'\n" +
                            $"after extracting {url}.\n" +
                            $"Counted files in archive: {countedExtractedFiles}\n" +
                            $"Files in directory after extraction: {filesNumberInDirectory}");
                }

                // Written only after the count check passes, so a manifest marks a complete
                // extraction.
                WriteManifest(destination, skipFileFunc);
                Log.Information($"Wrote manifest to {manifestFile}:\n" + File.ReadAllText(manifestFile, Encoding.UTF8));
            }
            finally
            {
                // A failed cleanup is only logged, so it does not replace an exception already
                // thrown from the try block.
                try
                {
                    File.Delete(tempFile);
                }
                catch (Exception e)
                {
                    Log.Warning(e, "Unable to delete " + tempFile);
                }
            }
        }
    }
}
