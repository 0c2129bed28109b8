using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace CodeWithMeDownloader.Tests
{
  /// <summary>
  /// Jobs 5, 7 and 8: the download folder, the log cleanup and the packed dependencies.
  /// </summary>
  public class StartupTests
  {
    [Fact]
    public void DownloadFolderComesFromAStringRegistryValueElseTheDefault()
    {
      // This writes to the real current-user hive; the finally block removes only the value, not
      // the key.
      var key = Registry.CurrentUser.CreateSubKey(DownloadRegistryInfo.REG_KEY);
      try
      {
        var defaultFolder = DownloadRegistryInfo.DefaultBaseDownloadFolder();
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), defaultFolder);
        Assert.Equal(defaultFolder, DownloadRegistryInfo.GetBaseDownloadFolder());

        // A DWord value is ignored and the default stays; only a string value replaces it.
        key.SetValue(DownloadRegistryInfo.REG_VALUE_NAME, 42, RegistryValueKind.DWord);
        Assert.Equal(defaultFolder, DownloadRegistryInfo.GetBaseDownloadFolder());

        key.SetValue(DownloadRegistryInfo.REG_VALUE_NAME, "/srv/clients");
        Assert.Equal("/srv/clients", DownloadRegistryInfo.GetBaseDownloadFolder());
      }
      finally
      {
        key.DeleteValue(DownloadRegistryInfo.REG_VALUE_NAME, false);
        key.Dispose();
      }
    }

    [Fact]
    public async Task OldLogsAreDeletedAndNewerOnesKept()
    {
      var folder = Path.Combine(Path.GetTempPath(), "log-tests-" + Guid.NewGuid());
      Directory.CreateDirectory(folder);
      try
      {
        foreach (var name in new[] { "old.txt", "new.txt", "old.log" })
          File.WriteAllText(Path.Combine(folder, name), name);
        // Fifteen days is past the fourteen-day limit given to DeleteOldFiles.
        File.SetLastWriteTime(Path.Combine(folder, "old.txt"), DateTime.Now.AddDays(-15));
        File.SetLastWriteTime(Path.Combine(folder, "old.log"), DateTime.Now.AddDays(-15));

        await Task.WhenAll(FileUtils.DeleteOldFiles(folder, "*.txt", TimeSpan.FromDays(14)));

        // old.log survives because only "*.txt" is matched; names are sorted because GetFiles
        // gives no fixed order.
        Assert.Equal(new[] { "new.txt", "old.log" }, Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName).OrderBy(x => x));
      }
      finally
      {
        Directory.Delete(folder, true);
      }
    }

    [Theory]
    [InlineData("Serilog")]
    [InlineData("Serilog.Sinks.File")]
    [InlineData("ICSharpCode.SharpZipLib")]
    [InlineData("Microsoft.WindowsAPICodePack")]
    public void DependenciesArePackedIntoTheExe(string name)
    {
      // Each dependency is embedded under its assembly name plus ".dll"; null means it is not
      // embedded.
      using var stream = typeof(ExtractTools).Assembly.GetManifestResourceStream(name + ".dll");
      Assert.NotNull(stream);
      var data = new byte[stream.Length];
      // A single Read must return every byte; a short read fails the test.
      Assert.Equal(data.Length, stream.Read(data, 0, data.Length));
      Assert.Equal(name, Assembly.Load(data).GetName().Name);
    }
  }
}
