/*
 * Launcher window that stays hidden while a thread-pool task does the work. The task reads the
 * download parameters, either built-in demo values or values from CertificateTagExtractor, and
 * ensures the client folder is current, downloading and extracting it through ExtractTools when it
 * is not. When a separate runtime is configured, it prepares that runtime the same way and links
 * it into the client folder as a "jbr" junction, then starts the client with the join link. Every
 * UI change is posted to the Dispatcher through InvokeLater, because the work runs off the UI
 * thread. When the task ends, errors are logged and shown and the window closes.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using CodeWithMeDownloader.Archive;

namespace CodeWithMeDownloader
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    public MainWindow()
    {
      InitializeComponent();
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      // The window stays invisible unless a download starts; DownloadFileAndUnzip makes it
      // visible, so a launch with up-to-date folders shows no window.
      this.Visibility = Visibility.Hidden;

      // The continuation runs on success and on failure alike. It also shows exceptions gathered
      // in App.UnhandledExceptions, and it posts Close through the Dispatcher because it does not
      // run on the UI thread.
      StartMainTask().ContinueWith(task =>
      {
        if (task.Exception != null)
        {
          foreach (var exception in task.Exception.InnerExceptions)
          {
            Log.Error(exception, "Exception");
          }
        }

        var maybeExceptions = task.Exception?.InnerExceptions;
        foreach (var exception in App.UnhandledExceptions.Concat(maybeExceptions ?? Enumerable.Empty<Exception>()))
        {
          ExceptionDialog.Show(exception, App.LogFile);
        }

        InvokeLater(Close);
      });
    }

    private void InvokeLater(Action callback)
    {
      Dispatcher.BeginInvoke(callback);
    }

    private Task StartMainTask()
    {
      return Task.Run(async () =>
      {
        // The set holds the executable path as well as the switches, and matching ignores case, so
        // "/DEMO" counts as "/demo".
        var args = new HashSet<string>(Environment.GetCommandLineArgs(), StringComparer.OrdinalIgnoreCase);
        // Returns before any download or process start; the continuation then closes the window.
        if (args.Contains("/self-check")) {
          return;
        }

        string intelliJClientUrl;
        string intelliJClientDirName;
        string intelliJClientSha256Checksum;
        string jreUrl;
        string jreDirName;
        string jreSha256Checksum;
        string joinLink;
        string oneTimeSessionToken;

        if (args.Contains("/demo"))
        {
          switch (RuntimeInformation.ProcessArchitecture)
          {
            // On x64 the demo client and its runtime come as two separate archives.
            case Architecture.X64:
              intelliJClientUrl =
                "https://downloads.example/idea/code-with-me/IntelliJClient-202.7660.26.portable.zip";
              intelliJClientDirName = "demo-windows-launcher-IntelliJClient-202.7660.26.portable";
              intelliJClientSha256Checksum =
                  "ea98c8443dfc2ffbb2cbef85b74e717161512bb393901840a3a4b36de943689c";

              jreUrl =
                  "https://downloads.example/intellij-jbr/jbr-11_0_7-windows-x64-b944.10.tar.gz";
              jreDirName = "demo-windows-launcher-jbr-11_0_7-windows-x64-b944.10";
              jreSha256Checksum = "a33b081450a17f7fc628838b304dc1b0411d0d3618097f52694c8bb3b039e450";
              joinLink = "https://code-with-me.example/-9vgcZ2hRa2SEK5DZwqXHQ";
              oneTimeSessionToken = "";
              break;
            // The Arm64 demo has empty runtime values, so the runtime download and the junction
            // step below are skipped.
            case Architecture.Arm64:
              intelliJClientUrl =
                "https://downloads.example/idea/code-with-me/JetBrainsClient-232.9921.47-aarch64.jbr.win.zip";
              intelliJClientDirName = "demo-windows-launcher-JetBrainsClient-232.9921.47-aarch64.jbr";
              intelliJClientSha256Checksum = "fccb2d846f5fd5e5d77a821ae2a0a02840d788573ab138c0cc8bdf7e5281274f";
              joinLink = "https://code-with-me.example/-9vgcZ2hRa2SEK5DZwqXHQ";
              jreUrl = "";
              jreDirName = "";
              jreSha256Checksum = "";
              oneTimeSessionToken = "";
              break;
            default:
              throw new InvalidOperationException(
                $"Unsupported processor architecture: {RuntimeInformation.ProcessArchitecture}");
          }
        }
        else
        {
          intelliJClientUrl = CertificateTagExtractor.ExtractClientUrl();
          intelliJClientDirName = CertificateTagExtractor.ExtractClientDirName();
          intelliJClientSha256Checksum = CertificateTagExtractor.ExtractClientSha256Checksum();
          jreUrl = CertificateTagExtractor.ExtractJreUrl();
          jreDirName = CertificateTagExtractor.ExtractJreDirName();
          jreSha256Checksum = CertificateTagExtractor.ExtractJreSha256Checksum();
          joinLink = CertificateTagExtractor.ExtractJoinLink();
          oneTimeSessionToken = CertificateTagExtractor.ExtractOneTimeSessionToken();
        }

        Func<string, bool> skipFilePredicate;
        // With a separate runtime, entries named "jbr" are kept out of the client manifest,
        // because a "jbr" junction is created inside the client folder later and must not make the
        // folder look changed.
        if (string.IsNullOrEmpty(jreDirName))
          skipFilePredicate = _ => false;
        else
          skipFilePredicate = file => Path.GetFileName(file) == "jbr";

        var baseFolder = DownloadRegistryInfo.GetBaseDownloadFolder();
        var intelliJClientFolder = Path.Combine(baseFolder, intelliJClientDirName + LauncherDirSuffix);

        var clientFolderUpToDate = ExtractTools.GetSafeDirectoryToExtractOrUpToDate(intelliJClientFolder, skipFilePredicate);
        // "/clean" forces the client download even when the folder is current; the runtime folder
        // is not affected by it.
        if (!clientFolderUpToDate.IsUpToDate || args.Contains("/clean"))
        {
          await DownloadFileAndUnzip(intelliJClientUrl, intelliJClientSha256Checksum, clientFolderUpToDate.SafeDestination, intelliJClientDirName, skipFilePredicate);
        }

        // Fails with an exception if the chosen client folder cannot be written.
        FileUtils.TouchDirectory(clientFolderUpToDate.SafeDestination);

        if (!string.IsNullOrEmpty(jreDirName))
        {
          var jreFolder = Path.Combine(baseFolder, jreDirName + LauncherDirSuffix);
          var jreFolderUpToDate = ExtractTools.GetSafeDirectoryToExtractOrUpToDate(jreFolder, _ => false);
          if (!jreFolderUpToDate.IsUpToDate)
          {
            await DownloadFileAndUnzip(jreUrl, jreSha256Checksum, jreFolderUpToDate.SafeDestination, "JetBrains Runtime: " + jreDirName, _ => false);
          }

          FileUtils.TouchDirectory(jreFolderUpToDate.SafeDestination);

          var jbrDirectory = GetJbrDirectory(jreFolderUpToDate.SafeDestination);

          var junctionPath = Path.Combine(clientFolderUpToDate.SafeDestination, "jbr");
          Log.Information($"Ensure junction {junctionPath} -> {jbrDirectory}");
          // The junction is replaced only when it is missing or points elsewhere.
          FileUtils.EnsureJunctionPoint(junctionPath, jbrDirectory);
        }

        var binDirectory = Path.Combine(clientFolderUpToDate.SafeDestination, "bin");
        var batFile = Path.Combine(binDirectory, "intellij_client.bat");
        var exeFile = Path.Combine(binDirectory, "intellij_client64.exe");
        var guestExeFile = Path.Combine(binDirectory, "cwm_guest64.exe");
        var transientExeFile = Path.Combine(binDirectory, "jetbrains_client64.exe");


        // The first existing file in this list order is launched; the .bat file is used only when
        // none of the executables exist.
        var batOrExe = new List<string>() { transientExeFile, guestExeFile, exeFile, batFile }.FirstOrDefault(File.Exists);
        if (batOrExe == null)
        {
          throw new Exception($"'{transientExeFile}', '{guestExeFile}', '{exeFile}', '{batFile}' do not exist. JetBrains Client install is corrupted");
        }

        // An empty token leaves the option out entirely.
        var arguments = oneTimeSessionToken == "" ? 
          $"thinClient {joinLink}" :
          $"thinClient {joinLink} --one-time-token={oneTimeSessionToken}";

        var startInfo = new ProcessStartInfo(batOrExe, arguments)
        {
          UseShellExecute = true,
          WorkingDirectory = binDirectory,
        };

        // The token is masked in the log line so it does not end up in the log file.
        Log.Information($"Starting '{startInfo.FileName}' arguments '{startInfo.Arguments.Replace($"--one-time-token={oneTimeSessionToken}", "--one-time-token=(hidden)")}'" +
                        $" working directory {startInfo.WorkingDirectory} " +
                        $"shellExecute {startInfo.UseShellExecute}");

        // The client process is not awaited: once it starts, the task completes and the
        // continuation closes the window.
        Process.Start(startInfo);
      });
    }

    private static string GetJbrDirectory(string rootPath)
    {
      // Returns the first subdirectory whose name starts with "jbr", in the order
      // Directory.GetDirectories gives; entries are full paths.
      var jbrDirectory = Directory.GetDirectories(rootPath).FirstOrDefault(directoryName => Path.GetFileName(directoryName).StartsWith("jbr"));
      if (jbrDirectory == null)
      {
        throw new FileNotFoundException("Unable to find a directory with name starts with 'jbr' in jbr package.");
      }

      return Path.Combine(rootPath, jbrDirectory);
    }

    /// <summary>
    /// Shows the window, then passes ExtractTools callbacks: the verify callback switches the bar
    /// to indeterminate, and the two factories create a fresh tracker for the download and extract
    /// phases. name only labels the status text.
    /// </summary>
    private async Task DownloadFileAndUnzip(string url, string sha256Checksum, string destination, string name, Func<string, bool> skipFileFunc)
    {
      InvokeLater(() =>
      {
        Visibility = Visibility.Visible;
        StatusLabel.Content = $"Connecting to {url}...";
      });

      await ExtractTools.DownloadAndChecksumAndExtractAsync(url, sha256Checksum,
        destination,
        () => InvokeLater(() =>
        {
          MainProgressBar.IsIndeterminate = true;
          StatusLabel.Content = $"Verifying {name}...";
        }),
        () => new DownloadProgressTracker(name, this),
        () => new ExtractProgressTracker(name, this),
        skipFileFunc);
    }

    /// <summary>
    /// Appended to each download folder name, for example dirName "x" gives folder "x-wlauncher"
    /// under the base folder.
    /// </summary>
    private const string LauncherDirSuffix = "-wlauncher";

    private class DownloadProgressTracker : IProgressTracker
    {
      private readonly string _name;
      private readonly MainWindow _window;
      /// <summary>
      /// Started when the tracker is created, so speed and time left are measured from the start of
      /// the download phase.
      /// </summary>
      private readonly Stopwatch _stopwatch;
      private long _maxValue;

      public DownloadProgressTracker(string name, MainWindow window)
      {
        _name = name;
        _window = window;

        _stopwatch = new Stopwatch();
        _stopwatch.Start();

        _window.InvokeLater(() =>
        {
          _window.MainProgressBar.IsIndeterminate = false;
        });
      }

      public void SetMaxValue(long maxValue)
      {
        _maxValue = maxValue;
      }

      /// <summary>
      /// Example: 10 MiB of 50 MiB after 5000 ms gives 20%, a speed of 2097152 B/s shown as "2.0
      /// MB/s", and 5000/10485760*41943040/1000 = 20, shown as "20 seconds" left. _maxValue is read
      /// when the posted update runs, so SetMaxValue should come first.
      /// </summary>
      public void OnProgress(long value)
      {
        _window.InvokeLater(() =>
          {
            var percent = 100.0 * value / _maxValue;
            var downloadedMb = value / 1024.0 / 1024.0;
            var maxMb = _maxValue / 1024.0 / 1024.0;
            var traffic = FormatSpeed(value / (double)_stopwatch.ElapsedMilliseconds * 1000);
            var time = FormatSeconds(_stopwatch.ElapsedMilliseconds / (double)value * (_maxValue - value) / 1000);

            _window.MainProgressBar.Value = percent;
            _window.StatusLabel.Content =
              $"Downloading {_name}: {downloadedMb:0.0} MB of {maxMb:0.#} MB ({traffic}, estimated time left: {time})";
          }
        );
      }

      /// <summary>
      /// Thresholds are powers of 1024; for example 1536 B/s shows as "1.5 kB/s".
      /// </summary>
      private static string FormatSpeed(double bytesPerSecond)
      {
        if (bytesPerSecond < 1024)
          return $"{bytesPerSecond:0.0} B/s";
        else if (bytesPerSecond < 1024 * 1024)
          return $"{bytesPerSecond / 1024:0.0} kB/s";
        else
          return $"{bytesPerSecond / 1024 / 1024:0.0} MB/s";
      }

      /// <summary>
      /// Example: 90 seconds shows as "1.5 minutes", and 42.4 shows as "42 seconds".
      /// </summary>
      private static string FormatSeconds(double seconds)
      {
        if (seconds >= 60)
          return $"{seconds / 60:0.#} minutes";
        else
          return $"{Math.Round(seconds)} seconds";
      }
    }

    private class ExtractProgressTracker : IProgressTracker
    {
      private readonly string _name;
      private readonly MainWindow _window;
      private long _maxValue;

      public ExtractProgressTracker(string name, MainWindow window)
      {
        _name = name;
        _window = window;
      }

      /// <summary>
      /// A maximum of zero or less means the total is unknown, so the bar runs indeterminate and
      /// OnProgress shows a count instead of a percentage.
      /// </summary>
      public void SetMaxValue(long maxValue)
      {
        _window.InvokeLater(() =>
        {
          _window.MainProgressBar.IsIndeterminate = maxValue <= 0;
        });
        _maxValue = maxValue;
      }

      public void OnProgress(long value)
      {
        _window.InvokeLater(() =>
          {
            if (_maxValue > 0)
            {
              var percent = 100.0 * value / _maxValue;

              _window.MainProgressBar.Value = percent;
              _window.StatusLabel.Content = $"Extracting {_name}: {percent:0.0}%";
            }
            else
            {
              // value is shown as a file count here, because no total is known.
              _window.StatusLabel.Content = $"Extracting {_name}: {value} files";
            }
          }
        );
      }
    }
  }
}
