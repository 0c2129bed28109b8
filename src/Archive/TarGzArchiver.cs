/*
 * Extracts a gzip-compressed tar file by streaming it through a gzip decompressor into a
 * SharpZipLib tar reader, counting regular files as entries are reported. The file count is only
 * known once extraction finishes, so the up-front count is -1 and no maximum is sent to the
 * tracker.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace CodeWithMeDownloader.Archive
{
    class TarGzArchiver : IArchiver
    {
        private readonly string _filePath;

        public TarGzArchiver(string filePath)
        {
            _filePath = filePath;
        }

        public int GetNumberOfFiles()
        {
            // TarArchive doesn't provide a way to know number of files.
            return -1;
        }

        public int ExtractWithProgress(string destinationDirectory, IProgressTracker tracker)
        {
            int numberOfFiles = 0;

            // 16 MB buffers
            const int bufferSize = 1 << 24;

            // ReadWrite sharing lets the archive be opened while another handle still holds it for
            // writing.
            using (var stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, 
                FileShare.ReadWrite, bufferSize: bufferSize))
            using (var zip = new GZipInputStream(stream, bufferSize))
            using (var archive = TarArchive.CreateInputTarArchive(zip, System.Text.Encoding.UTF8))
            {
                int entryCount = 0;

                archive.ProgressMessageEvent += (_, entry, message) =>
                {
                    // An entry counts as a file only if it has no message, is not a directory,
                    // symlink or hard link, and its name does not end in a slash; every entry
                    // still advances progress.
                    if (message == null &&
                        entry.TarHeader.TypeFlag != TarHeader.LF_DIR &&
                        entry.TarHeader.TypeFlag != TarHeader.LF_SYMLINK &&
                        entry.TarHeader.TypeFlag != TarHeader.LF_LINK &&
                        !entry.Name.EndsWith("/", StringComparison.Ordinal))
                    {
                        numberOfFiles++;
                    }

                    tracker.OnProgress(++entryCount);
                };

                archive.ExtractContents(destinationDirectory);
            }

            return numberOfFiles;
        }
    }
}
