/*
 * Starts the WPF application. It first registers a resolver that loads dependency assemblies
 * embedded as resources when the runtime cannot find them. With /self-check it constructs one type
 * from each dependency and exits with code 0 or 1. Otherwise it creates a file log, deletes old
 * logs and installs handlers for unhandled exceptions. Those handlers log each exception and add
 * it to UnhandledExceptions, and LogFile holds the active log path once logging works.
 */
using CodeWithMeDownloader;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading.Tasks;

#nullable enable
namespace CodeWithMeDownloader
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Remains null until the logger exists; volatile so other threads read the path once it is
        /// set.
        /// </summary>
        public static volatile string? LogFile = null;

        /// <summary>
        /// A concurrent bag because the handlers below can run on different threads.
        /// </summary>
        public static readonly ConcurrentBag<Exception> UnhandledExceptions = new ConcurrentBag<Exception>();

        /// <summary>
        /// This value tells AttachConsole to use the parent process's console, so self-check output
        /// appears in the terminal that started the launcher.
        /// </summary>
        private const UInt32 ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(UInt32 dwProcessId);

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Matching ignores case, so "/SELF-CHECK" also triggers self-check; the executable
            // path from GetCommandLineArgs is in the set too.
            var args = new HashSet<string>(Environment.GetCommandLineArgs(), StringComparer.OrdinalIgnoreCase);
            var isSelfCheckRequested = args.Contains("/self-check");
            if (isSelfCheckRequested)
            {
                AttachConsole(ATTACH_PARENT_PROCESS);
                Console.WriteLine("Starting up in self-check mode");
            }

            // Registered before self-check and logging, so the library types they touch can be
            // resolved from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            if (isSelfCheckRequested)
            {
                try
                {
                    ResolveAssembliesOrThrow();
                    // Environment.Exit ends the process here, so startup never continues to
                    // logging in self-check mode.
                    Environment.Exit(0);
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc);
                    Environment.Exit(1);
                }
            }

            InitializeLogging();
        }

        /// <summary>
        /// Each step constructs one type from a dependency, which makes the runtime load that
        /// assembly, through OnResolveAssembly when it is not found otherwise. The first one that
        /// cannot load throws, and OnStartup then exits with code 1.
        /// </summary>
        void ResolveAssembliesOrThrow()
        {
            Console.WriteLine("Assembly resolve handler added, starting self-check");

            Console.WriteLine("Loading Serilog");
            var loggingPaths = GetLoggingPaths();
            new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(loggingPaths.LogDirectory);
            Console.WriteLine("Serilog + Serilog.Sinks.File loaded");

            Console.WriteLine("Loading System.Net.Http");
            _ = new System.Net.WebClient();
            Console.WriteLine("System.Net.Http loaded");

            Console.WriteLine("Loading ICSharpCode.SharpZipLib");
            _ = new ICSharpCode.SharpZipLib.Zip.ZipEntry("test");
            Console.WriteLine("ICSharpCode.SharpZipLib loaded");

            Console.WriteLine("Loading Microsoft-WindowsAPICodePack-Core");
            _ = new Microsoft.WindowsAPICodePack.Dialogs.TaskDialog();
            Console.WriteLine("Microsoft-WindowsAPICodePack-Core loaded");
        }

        private LoggingPaths GetLoggingPaths()
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JetBrains",
                "CodeWithMe-WindowsLauncher");
            // CreateDirectory also succeeds when the folder already exists.
            Directory.CreateDirectory(path);
            // The name carries the local time to the second, as launcher-yyyyMMdd-HHmmss.txt.
            return new LoggingPaths(
                LogFile: Path.Combine(path, $"launcher-{DateTime.Now:yyyyMMdd-HHmmss}.txt"),
                LogDirectory: path
            );
        }

        void InitializeLogging()
        {
            try
            {
                var paths = GetLoggingPaths();
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.File(paths.LogFile)
                    .CreateLogger();
                // Set only after the logger was created.
                LogFile = paths.LogFile;
                LogSystemInfo();
                // Waits at most 500 ms for deleting *.txt logs older than 14 days; on timeout
                // WaitAll returns false and startup goes on while the task keeps running.
                Task.WaitAll(
                    FileUtils.DeleteOldFiles(paths.LogDirectory, "*.txt", TimeSpan.FromDays(14)),
                    TimeSpan.FromMilliseconds(500));
            }
            catch (Exception e)
            {
                // Logging setup failure is fatal; the dialog gets no log path because no log
                // exists yet.
                ExceptionDialog.Show(e, null);
                Environment.Exit(1);
            }

            /*
             * DispatcherUnhandledException handles synchronous exceptions in async void handlers
             */
            DispatcherUnhandledException += (_, args) =>
            {
                // Handled keeps WPF from ending the application on this exception.
                args.Handled = true;
                Log.Error(args.Exception, nameof(DispatcherUnhandledException));
                UnhandledExceptions.Add(args.Exception);
            };

            /*
             * Can handle fatal exceptions in the main thread and other threads
             */
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var exception = args.ExceptionObject as Exception;
                Log.Error(exception, "AppDomain.CurrentDomain.UnhandledException");

                // ExceptionObject can be an object that is not an Exception, so it is wrapped to
                // keep the bag typed.
                UnhandledExceptions.Add(exception ?? new Exception($"Non-exception error: {args.ExceptionObject}"));
            };

            /*
             * Handles exceptions in Tasks with no awaiter
             */
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                // We have declared we want to handle this exception, so no need to wait GC
                args.SetObserved();
                // Each inner exception of the AggregateException is logged and stored separately.
                foreach (var exception in args.Exception.InnerExceptions)
                {
                    Log.Error(exception, "TaskScheduler.UnobservedTaskException");
                    UnhandledExceptions.Add(exception);
                }
            };
        }

        private static void LogSystemInfo()
        {
            var osVersion = $"{Environment.OSVersion}";

            try
            {
                // GetValue returns its null default for an absent value; the revision is read as a
                // number and turned into text.
                var osbuild = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", null)?.ToString();
                var updateBuildRevision = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null)?.ToString();

                // The revision is appended only when the build is known, giving a form such as
                // "build 19045.1234".
                if (!string.IsNullOrEmpty(osbuild))
                {
                    osVersion += $" build {osbuild}";
                    if (!string.IsNullOrEmpty(updateBuildRevision))
                    {
                        osVersion += "." + updateBuildRevision;
                    }
                }
            }
            catch (Exception)
            {
                /* Never mind */
            }

            Log.Information($"Code With Me Windows Launcher" +
                $" ver {Assembly.GetExecutingAssembly().GetName().Version}" +
                $" PID {Process.GetCurrentProcess().Id}" +
                $" on {osVersion} ");
        }

        /// <summary>
        /// Maps a requested assembly to a resource named after it plus ".dll", under a culture
        /// folder for non-invariant cultures, so de culture gives "de\Name.dll". A null return
        /// means no such resource, and the runtime goes on with its normal failure.
        /// </summary>
        private static Assembly? OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var assemblyName = new AssemblyName(args.Name);

            var path = assemblyName.Name + ".dll";
            if (!assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
            {
                path = $@"{assemblyName.CultureInfo}\{path}";
            }

            using (var stream = executingAssembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                {
                    return null;
                }

                // The length is cast to int, and the loop keeps reading because a single Read may
                // return fewer bytes than asked.
                var assemblyLength = (int)stream.Length;
                var assemblyData = new byte[assemblyLength];
                int read = 0, bytesRead;
                while (read < assemblyLength && (bytesRead = stream.Read(assemblyData, read, assemblyLength - read)) > 0)
                {
                    read += bytesRead;
                    if (read > assemblyLength)
                    {
                        throw new InvalidOperationException("Assembly stream got longer unexpectedly");
                    }
                }
                // The stream ended before its stated length.
                if (read < assemblyData.Length)
                {
                    throw new InvalidOperationException("Failed to read full bytes of the executing assembly");
                }

                // The assembly is loaded from a byte array, so it has no file location on disk.
                return Assembly.Load(assemblyData);
            }
        }

        /// <summary>
        /// Pairs the timestamped log file with its folder, which is also the folder old-log cleanup
        /// scans.
        /// </summary>
        private record struct LoggingPaths(string LogFile, string LogDirectory);
    }
}
