using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;

namespace CodeWithMeDownloader.Tests
{
  /// <summary>
  /// Jobs 1 to 4: packages go into the cache as MainWindow.StartMainTask takes them there.
  /// </summary>
  public sealed class CacheTests : IDisposable
  {
    private static readonly string[] ClientEntries = { "bin/client64.exe", "lib/x/client.jar", "empty/" };
    /// <summary>
    /// Each xUnit test gets a new instance, so every test has its own temp folder and server.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "cache-tests-" + Guid.NewGuid());
    private readonly PackageServer _server = new PackageServer();
    private int _verifications;

    public CacheTests()
    {
      Directory.CreateDirectory(_temp);
    }

    public void Dispose()
    {
      _server.Dispose();
      Directory.Delete(_temp, true);
    }

    /// <summary>
    /// Entries ending in "/" are empty folders; each file holds its own name.
    /// </summary>
    private static byte[] MakeArchive(bool tarGz, params string[] entries)
    {
      var memory = new MemoryStream();
      if (tarGz)
      {
        // Disposed at the end of this block, so the gzip trailer is written before ToArray reads
        // the bytes; ToArray still works once the MemoryStream is closed.
        using var tar = new TarOutputStream(new GZipOutputStream(memory), Encoding.UTF8);
        foreach (var name in entries)
        {
          var data = name.EndsWith("/") ? new byte[0] : Encoding.UTF8.GetBytes(name);
          var entry = TarEntry.CreateTarEntry(name);
          // The size must be set before PutNextEntry; folder entries carry zero bytes.
          entry.Size = data.Length;
          if (name.EndsWith("/"))
            entry.TarHeader.TypeFlag = TarHeader.LF_DIR;
          tar.PutNextEntry(entry);
          tar.Write(data, 0, data.Length);
          tar.CloseEntry();
        }
      }
      else
      {
        // The zip central directory is written when this is disposed at the end of the block,
        // before ToArray.
        using var zip = new ZipArchive(memory, ZipArchiveMode.Create);
        foreach (var name in entries)
        {
          // The writer is disposed each pass, closing the entry before the next CreateEntry,
          // because a ZipArchive in Create mode allows only one open entry.
          using var writer = new StreamWriter(zip.CreateEntry(name).Open());
          if (!name.EndsWith("/"))
            writer.Write(name);
        }
      }
      return memory.ToArray();
    }

    private Task Download(string url, string sha256Checksum, string destination, Func<string, bool> skipFileFunc = null)
    {
      // The first callback bumps _verifications, so a test can count how often it ran per
      // download.
      return ExtractTools.DownloadAndChecksumAndExtractAsync(url, sha256Checksum, destination,
        () => _verifications++, () => new NullProgressTracker(), () => new NullProgressTracker(),
        skipFileFunc ?? (_ => false));
    }

    private async Task<string> DownloadClient()
    {
      var zip = MakeArchive(false, ClientEntries);
      var destination = Path.Combine(_temp, "client-wlauncher");
      await Download(_server.Add("client.zip", zip), FileUtils.Sha256Hex(zip), destination);
      return destination;
    }

    [Fact]
    public async Task ClientZipIsUnpackedIntoTheCacheAndThenReused()
    {
      var folder = Path.Combine(_temp, "client-wlauncher");
      // The folder does not exist yet, so the folder itself comes back, not marked up to date.
      var first = ExtractTools.GetSafeDirectoryToExtractOrUpToDate(folder, _ => false);
      Assert.Equal(folder, first.SafeDestination);
      Assert.False(first.IsUpToDate);

      await DownloadClient();

      Assert.Equal(1, _verifications);
      Assert.Equal("bin/client64.exe", File.ReadAllText(Path.Combine(folder, "bin", "client64.exe")));
      Assert.True(File.Exists(Path.Combine(folder, "lib", "x", "client.jar")));
      Assert.True(Directory.Exists(Path.Combine(folder, "empty")));
      Assert.True(File.Exists(Path.Combine(folder, ExtractTools.ManifestFileName)));

      var second = ExtractTools.GetSafeDirectoryToExtractOrUpToDate(folder, _ => false);
      Assert.Equal(folder, second.SafeDestination);
      Assert.True(second.IsUpToDate);
      // Only one request reached the server, so the up-to-date check downloads nothing.
      Assert.Equal(1, _server.Requests);
      FileUtils.TouchDirectory(folder);
    }

    [Fact]
    public async Task ClientWithItsOwnRuntimeFolderIsReusedWhenMainWindowSkipsIt()
    {
      // Matches on the last path part only, so a "jbr" entry at any depth is skipped.
      Func<string, bool> skipRuntime = file => Path.GetFileName(file) == "jbr";
      var zip = MakeArchive(false, "bin/client64.exe", "jbr/bin/java.exe");
      var folder = Path.Combine(_temp, "client-wlauncher");

      await Download(_server.Add("client.zip", zip), FileUtils.Sha256Hex(zip), folder, skipRuntime);

      // The check gets the same skip rule as the download, or the runtime folder would make the
      // cache look stale.
      Assert.True(ExtractTools.GetSafeDirectoryToExtractOrUpToDate(folder, skipRuntime).IsUpToDate);
    }

    [Fact]
    public async Task RuntimeTarGzIsUnpackedWithItsNestedFolders()
    {
      var tarGz = MakeArchive(true, "runtime/bin/java.exe", "runtime/lib/server/jvm.dll", "runtime/conf/empty/");
      var folder = Path.Combine(_temp, "runtime-wlauncher");

      await Download(_server.Add("runtime.tar.gz", tarGz), FileUtils.Sha256Hex(tarGz), folder);

      Assert.Equal("runtime/lib/server/jvm.dll", File.ReadAllText(Path.Combine(folder, "runtime", "lib", "server", "jvm.dll")));
      Assert.True(Directory.Exists(Path.Combine(folder, "runtime", "conf", "empty")));
      Assert.True(ExtractTools.IsUpToDate(folder, _ => false));
    }

    [Fact]
    public async Task StaleCacheIsMovedAsideAndDeleted()
    {
      var folder = await DownloadClient();
      var added = Path.Combine(folder, "bin", "added.txt");
      File.WriteAllText(added, "added");
      Assert.False(ExtractTools.IsUpToDate(folder, _ => false));
      // A skipped entry, as MainWindow skips the client's runtime junction, leaves it current.
      Assert.True(ExtractTools.IsUpToDate(folder, file => file == added));
      File.Delete(added);
      File.AppendAllText(Path.Combine(folder, "lib", "x", "client.jar"), "changed");
      Assert.False(ExtractTools.IsUpToDate(folder, _ => false));

      var result = ExtractTools.GetSafeDirectoryToExtractOrUpToDate(folder, _ => false);
      Assert.Equal(folder, result.SafeDestination);
      Assert.False(result.IsUpToDate);
      // After a stale result nothing is left under _temp, neither the folder nor any copy moved
      // aside.
      Assert.Empty(Directory.GetFileSystemEntries(_temp));
    }

    [Fact]
    public async Task CleanDownloadReplacesAnExistingFolder()
    {
      var folder = Path.Combine(_temp, "client-wlauncher");
      Directory.CreateDirectory(Path.Combine(folder, "old"));
      File.WriteAllText(Path.Combine(folder, "old", "stale.txt"), "stale");

      await DownloadClient();

      Assert.False(Directory.Exists(Path.Combine(folder, "old")));
      Assert.True(ExtractTools.IsUpToDate(folder, _ => false));
    }

    [Fact]
    public async Task WrongChecksumIsRefusedAndUppercaseIsAccepted()
    {
      var zip = MakeArchive(false, ClientEntries);
      var url = _server.Add("client.zip", zip);
      var folder = Path.Combine(_temp, "client-wlauncher");

      // A checksum mismatch throws IOException and writes no manifest, so the folder is never
      // taken as current.
      await Assert.ThrowsAsync<IOException>(() => Download(url, new string('0', 64), folder));
      Assert.False(File.Exists(Path.Combine(folder, ExtractTools.ManifestFileName)));

      // Hex case does not matter: the upper-case digest of the same bytes must pass.
      await Download(url, FileUtils.Sha256Hex(zip).ToUpperInvariant(), folder);
      Assert.True(ExtractTools.IsUpToDate(folder, _ => false));
    }

    [Fact]
    public async Task HttpFailuresNameTheUrl()
    {
      var unsized = _server.Add("nolength.zip", MakeArchive(false, ClientEntries));
      // Same server but an unregistered name, so this URL gets a 404.
      var missing = unsized.Replace("nolength", "missing");
      var folder = Path.Combine(_temp, "client-wlauncher");

      foreach (var url in new[] { missing, unsized })
      {
        // A 404 and a reply without Content-Length both fail as HttpRequestException naming the
        // URL.
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => Download(url, "", folder));
        Assert.Contains(url, exception.Message);
      }
      await Assert.ThrowsAsync<UriFormatException>(() => Download("not a url", "", folder));
    }

    [Fact]
    public async Task UnknownSuffixAndEntriesOutsideTheFolderAreRefused()
    {
      // This entry would climb out of the destination into _temp.
      var zip = MakeArchive(false, "../outside.txt");
      var folder = Path.Combine(_temp, "client-wlauncher");

      // The ".rar" suffix alone is refused, even though the bytes are a valid zip.
      await Assert.ThrowsAsync<IOException>(() => Download(_server.Add("client.rar", zip), FileUtils.Sha256Hex(zip), folder));
      await Assert.ThrowsAsync<IOException>(() => Download(_server.Add("client.zip", zip), FileUtils.Sha256Hex(zip), folder));
      // outside.txt would land in _temp, the parent of the destination.
      Assert.False(File.Exists(Path.Combine(_temp, "outside.txt")));
      Assert.False(File.Exists(Path.Combine(folder, ExtractTools.ManifestFileName)));
    }
  }
}
