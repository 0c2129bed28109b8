/*
 * Picks an archive reader for archiveFilePath from the ending of fileNameOrUri, ignoring letter
 * case: ".zip" gives a ZipArchiver and ".tar.gz" gives a TarGzArchiver.
 */
using System;
using System.IO;

namespace CodeWithMeDownloader.Archive
{
  public static class ArchiverTools
  {
    public static IArchiver GetArchiverByFileName(string archiveFilePath, string fileNameOrUri)
    {
      if (fileNameOrUri.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
      {
        return new ZipArchiver(archiveFilePath);
      }
      else if (fileNameOrUri.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
      {
        return new TarGzArchiver(archiveFilePath);
      }

      // Any other ending, such as plain ".gz" or ".tar", ends here with an IOException.
      throw new IOException("Could not guess archive type from name: " + fileNameOrUri);
    }
  }
}
