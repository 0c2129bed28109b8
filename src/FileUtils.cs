/*
 * File-system helpers for the launcher. MakeFilesManifest walks a tree through CollectFiles, sorts
 * the entries and prefixes a SHA-256 of the seeded listing computed by Sha256Hex. Delete,
 * EnsureJunctionPoint and RemoveJunctions handle junctions as links, so they are removed without
 * walking into their targets. TouchDirectory checks that a directory can be written, and
 * DeleteOldFiles starts background deletions that the caller can wait on.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CodeWithMeDownloader
{
  public static class FileUtils
  {
    /// <summary>
    /// Prepended to the listing before hashing, so the manifest hash differs from a plain SHA-256
    /// of the listing text.
    /// </summary>
    public const string HashSeed = "EE29335C-DAB2-4471-AC85-BE3EE96E651C";

    /// <summary>
    /// Counts files only, not directories, summing Directory.GetFiles over every level below path.
    /// </summary>
    public static int GetNumberOfFilesInDirectoryRecursive(string path)
    {
      var numFiles = Directory.GetFiles(path).Length;
      foreach (var directory in Directory.GetDirectories(path))
      {
        numFiles += GetNumberOfFilesInDirectoryRecursive(directory);
      }

      return numFiles;
    }

    /// <summary>
    /// Appends one line per entry to files, each relative to root. A file becomes "relative-path
    /// size last-write-UTC", for example root "C:\a" and file "C:\a\b\c.txt" of 12 bytes give
    /// "b\c.txt 12 " plus the time. A directory becomes its relative path alone.
    /// </summary>
    private static void CollectFiles(string root, string path, List<string> files, Func<string, bool> skipFileFunc)
    {
      var separatorString = Path.DirectorySeparatorChar.ToString();
      // The trailing separator keeps a sibling such as "C:\ab" from passing the prefix test for
      // root "C:\a", and the separator is removed together with the root when the relative path is
      // cut out.
      var prefix = root + separatorString;

      foreach (var file in Directory.GetFiles(path))
      {
        if (!file.StartsWith(prefix))
        {
          throw new IOException($"Listed a file '{file}' outside of root '{root}'");
        }

        if (!skipFileFunc(file))
        {
          var fi = new FileInfo(file);
          // Invariant culture keeps the size and time text the same on every locale, so the
          // listing and its hash depend only on the files.
          files.Add(file.Substring(prefix.Length) + " " + fi.Length.ToString(CultureInfo.InvariantCulture) + " " +
                    fi.LastWriteTimeUtc.ToString(CultureInfo.InvariantCulture));
        }
      }

      foreach (var dir in Directory.GetDirectories(path))
      {
        if (!dir.StartsWith(prefix))
        {
          throw new IOException($"Listed a directory '{dir}' outside of root '{root}'");
        }

        // skipFileFunc receives the full path; a skipped directory is left out together with
        // everything under it.
        if (!skipFileFunc(dir))
        {
          files.Add(dir.Substring(prefix.Length));
          CollectFiles(root, dir, files, skipFileFunc);
        }
      }
    }


    /// <summary>
    /// Creates an empty file with a fresh GUID name and deletes it again. CreateNew would throw
    /// rather than reuse an existing file, and any failure to write into path surfaces here as an
    /// exception.
    /// </summary>
    public static void TouchDirectory(string path)
    {
      var testfilePath = Path.Combine(path, Guid.NewGuid().ToString());
      using (new FileStream(testfilePath, FileMode.CreateNew))
      {
      }

      File.Delete(testfilePath);
    }

    /// <summary>
    /// Builds the list of files in the path, prefixed with a sha256 hash of the seeded list
    /// </summary>
    public static string MakeFilesManifest(string path, Func<string, bool> skipFileFunc)
    {
      var files = new List<string>();
      CollectFiles(path, path, files, skipFileFunc);
      // Ordinal sorting makes the entry order independent of directory enumeration order and
      // culture, so the same tree always yields the same text and hash.
      files.Sort(StringComparer.Ordinal);

      var filesList = string.Join(Environment.NewLine, files);
      // The result's first line is the 64-character hash of HashSeed plus the joined list, and the
      // list follows on the next lines.
      return Sha256Hex(Encoding.UTF8.GetBytes(HashSeed + filesList)) + Environment.NewLine + filesList;
    }

    /// <summary>
    /// Ensures that junction target is set to specific target
    /// </summary>
    /// <returns>Returns true if junction was recreated</returns>
    public static bool EnsureJunctionPoint(string junctionPath, string targetPath)
    {
      // The target comparison is an exact string match, so a differently written path to the same
      // folder still causes the junction to be recreated.
      if (JunctionPoint.Exists(junctionPath) && JunctionPoint.GetTarget(junctionPath) == targetPath)
        return false;
      // Removes whatever occupies junctionPath, whether it is a junction, a directory or a file,
      // before the new junction is created.
      Delete(junctionPath);
      JunctionPoint.Create(junctionPath, targetPath, false);
      return true;
    }

    public static void Delete(string path)
    {
      if (JunctionPoint.Exists(path))
      {
        JunctionPoint.Delete(path);
        return;
      }
      // Junctions below the directory are removed as links first, so the recursive
      // Directory.Delete then meets only ordinary entries.
      if (Directory.Exists(path)) { 
        RemoveJunctions(path);
        Directory.Delete(path, true);
      }
      // Also reached after a directory was deleted; File.Delete does not throw for a path that no
      // longer exists.
      File.Delete(path);
    }
    
    private static void RemoveJunctions(string path)
    {
      foreach (var subdir in Directory.GetDirectories(path))
      {
        // A junction is deleted as a link and not descended into, so nothing inside its target is
        // visited.
        if (JunctionPoint.Exists(subdir))
        {
          JunctionPoint.Delete(subdir);
        }
        else
        {
          RemoveJunctions(subdir);
        }
      }
    }
    

    /// <summary>
    /// Only files matching mask directly in path are considered, not subdirectories. Each deletion
    /// runs on its own task, and failures are logged rather than thrown. An empty array is returned
    /// when nothing is old enough.
    /// </summary>
    public static Task[] DeleteOldFiles(string path, string mask, TimeSpan minimumAge)
    {
      var tasks = new List<Task>();

      var files = Directory.GetFiles(path, mask);
      foreach (var file in files)
      {
        // Age is measured against the local last-write time; a file exactly minimumAge old is
        // kept.
        var span = DateTime.Now - new FileInfo(file).LastWriteTime;
        if (span <= minimumAge)
          continue;

        Log.Information($"File {file} is too old ({span}) and scheduled for deletion");
        var task = Task.Run(() =>
        {
          try
          {
            File.Delete(file);
          }
          catch (Exception e)
          {
            Log.Information(e, $"Error deleting {file}: ");
          }
        });

        tasks.Add(task);
      }

      return tasks.ToArray();
    }

    public static string Sha256Hex(byte[] data)
    {
      using var sha256 = SHA256.Create();
      // BitConverter gives "AB-CD-..." form; removing the dashes and lowercasing yields 64
      // lowercase hex characters.
      return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", string.Empty).ToLower();
    }
  }
}
