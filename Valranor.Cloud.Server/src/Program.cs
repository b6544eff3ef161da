using System;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Policy;
using Valranor.Cloud.AppBase;

/// <summary>
/// Main class.
/// </summary>
/// <remarks></remarks>
internal class AppHost
{
    /// <summary>
    /// The application instances.
    /// </summary>
    /// <remarks></remarks>
    private static AppInstance[] oAppInstances = Array.Empty<AppInstance>();

    /// <summary>
    /// Synchronization object
    /// </summary>
    /// <remarks></remarks>
    private static object oSyncRoot = new object();

    /// <summary>
    /// The cancel key handler.
    /// </summary>
    private static ConsoleCancelEventHandler oCancelHandler;

    /// <summary>
    /// Main class.
    /// </summary>
    /// <param name="aArgs">The a arguments.</param>
    private static void Main(string[] aArgs)
    {
        // HttpListener must be supported
        if (!HttpListener.IsSupported) {
            Console.WriteLine(value: "HttpListener is not supported on this OS");
            Console.WriteLine(value: "Host force exit in 3 seconds.");
            Console.WriteLine(value: "Host stopped.");
            return;
        }

        // Check for the configuration file.
        if (File.Exists(path: "AppDomain.exe.config")) {
            // If configuration file does exist, run the loader and show its output
            Console.WriteLine(value: "Launching with the configuration file:");
            var lLoaderOutput = ReadConfigurationFile();
            Console.WriteLine(value: lLoaderOutput);
            Console.WriteLine(value: "Loader finished.");
        }
        else {
            // If configuration file does not exist, alert the user and suggest a correction
            Console.WriteLine(value: "Your host file doesn't exist. Please rename the \"AppDomain.exe.config\" to our application name. For example \"SampleServer.exe.config\" to \"Valranor.Cloud.Server.exe.config\".");
        }

        // Register cancel key handler
        if (oCancelHandler == null) { oCancelHandler = new ConsoleCancelEventHandler(OnCancelKeyPressed); }

        // Register host stop commands
        Console.CancelKeyPress += oCancelHandler;

        LaunchApps();

        Console.WriteLine(value: "Waiting for request. Press Esc to shutdown");

        var keyinfo = default(ConsoleKeyInfo);
        do {
            // ReadKey echoes every key pressed. Only Escape leaves the loop.
            keyinfo = Console.ReadKey();
        }
        while (keyinfo.Key != ConsoleKey.Escape);

        StopApps();
    }

    /// <summary>
    /// Start services
    /// </summary>
    internal static void LaunchApps()
    {
        // Acquire configuration document
        var nvConfigDoc = GetConfiguration(path: "AppDomain.exe.config");

        // Acquire instance configuration section
        var nvInstanceConfigSection = GetConfiguration(path: nvConfigDoc["instances"]);

        // Get application types
        var oAppType = typeof(AppInstance);

        // Get instance names
        var instanceNames = nvConfigDoc["instance_names"];
        // Split instance names into an array
        var lInstances = instanceNames.Split(',');
        oAppInstances = new AppInstance[lInstances.Length];

        // Iterate each instance name to load
        for (var i = 0; i < lInstances.Length; i++) {
            var loopTo = lInstances[i];

            // Get instance url
            var instanceUrl = nvConfigDoc[loopTo + ".url"];
            // Get instance display name
            var instanceName = nvConfigDoc[loopTo + ".name"];
            // Get instance instance path
            var iPath = nvConfigDoc[loopTo + ".path"];
            // Get instance script path
            var scriptPath = nvConfigDoc[loopTo + ".scriptPath"];

            // Ensure the path ends with a directory separator
            if (iPath[iPath.Length - 1] != Path.DirectorySeparatorChar)
            {
                // Append missing separator
                iPath = Path.GetFullPath(path: iPath + Path.DirectorySeparatorChar);
            }
            else {
                // Get fully qualified path
                iPath = Path.GetFullPath(path: iPath);
            }

            var appDomainSetup = new AppDomainSetup();
            // Set application base path
            appDomainSetup.ApplicationBase = iPath;
            // Set application configuration file path
            appDomainSetup.ConfigurationFile = iPath + "AppDomain.exe.config";
            // Configure private binding path
            appDomainSetup.PrivateBinPath = @"bin";
            // Disallow download code.
            appDomainSetup.DisallowCodeDownload = true;

            // Determine cache and application name.
            var appId = "{5420C9B9-4000-4021-9ACA-34CBCAA79785}";
            int configHashCode;
            // Every instance probes from suffix 0 again, so all instances normally share the same
            // cache folder and the same config hash.
            var cachePath = GetVariableCachedPath(out configHashCode);
            // The name is the XOR of three hashes printed as hex. String hashes in .NET Framework
            // are only stable within one process, so the name can change between runs. For
            // example, with a config hash of 2, the last term is 2.
            appDomainSetup.ApplicationName = ((appId.GetHashCode() + 1) ^ (iPath.GetHashCode() + 2) ^ configHashCode).ToString("X");
            appDomainSetup.DynamicBase = appDomainSetup.CachePath = cachePath;
            // Create the cache directory, or clear it for the first instance when it already exists.
            if (!ClearGlobalCache(cachePath) && i == 0)
                ClearTrustCache(path: cachePath);

            // Create instance appdomain
            var evidence = new Evidence(AppDomain.CurrentDomain.Evidence);
            // The domain's friendly name is the instance key, not its display name.
            var appdomain = AppDomain.CreateDomain(loopTo, evidence, appDomainSetup);
            // Set application base
            appdomain.SetData(name: "APPBASE", data: "");
            appdomain.SetData(name: "ASPBasePath", data: iPath);
            appdomain.SetData(name: "CACHEPATH", data: appId);
            // AppName
            appdomain.SetData(name: "APPNAME", data: appDomainSetup.ApplicationName);
            appdomain.SetData(name: "appName", data: appDomainSetup.ApplicationName);
            appdomain.SetData(name: "HOSTTYPE", data: "DOTNETCORE");
            // Create application instance inside the target appdomain
            // and return a proxy to our AppInstance
            var handler = (AppInstance)appdomain.CreateInstanceAndUnwrap(oAppType.Assembly.FullName, oAppType.FullName);

            // Initialize instance appdomain; the name "WEB" hosts a service module, any other a routed one
            handler.Initialize(instanceName, scriptPath);

            // Start the instance appdomain on its url
            handler.Start(instanceUrl, nvInstanceConfigSection);
            // A slot is filled only after Start returns. If an earlier instance throws, the
            // remaining slots stay null.
            oAppInstances[i] = handler;

            Console.WriteLine(format: "Start Instance: {0}", arg0: loopTo);
            Console.WriteLine(instanceName);
        }

        string icon = nvConfigDoc["icon"];

        // If running interactively on Windows and an icon is configured...
        if (!string.IsNullOrEmpty(icon) && Environment.UserInteractive && RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            string loader = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "DEC64ExeLauncher.exe");

            if (File.Exists(loader)) {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // Existence is checked in the Windows folder, and the process is started from
                // that same full path.
                startInfo.FileName = loader;
                // Quotes are removed from the icon value so it cannot close the quoted argument
                // early.
                startInfo.Arguments = "-n:\"console\" -i:\"" + icon.Replace("\"", string.Empty) + "\"";
                Process.Start(startInfo);
            }
        }
    }

    /// <summary>
    /// Execute any post processing instructions or methods.
    /// </summary>
    internal static void StopApps()
    {
        // Each Stop is isolated, so one failing or null instance does not prevent the others from
        // stopping. StopApps can run twice when Ctrl+C is followed by Escape.
        for (int i = 0, j = oAppInstances.Length; i < j; i++) {
            try {
                oAppInstances[i].Stop();
            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }
    }

    /// <summary>
    /// Gets the configuration string from the input path
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    private static NameValueCollection GetConfiguration(string path)
    {
        var configCollection = new NameValueCollection();

        // The reader is disposed in the finally block even if parsing throws. A missing file
        // throws here before the try.
        var reader = new StreamReader(path: path);
        try {
            var line = reader.ReadLine();
            while (line != null) {
                // TrimStart with an empty array trims leading whitespace. Keys are not trimmed on
                // the right, so "a =1" yields the key "a ".
                line = line.TrimStart(new char[] { });
                // Blank lines and lines starting with ';' are skipped.
                if (line.Length > 0 && line[0] != ';') {
                    // Look for = sign
                    var delimiter = line.IndexOf('=');
                    if (delimiter < 0) {
                        // No = sign so add entire line as a key
                        configCollection.Add(name: line, value: "");
                    }
                    else {
                        // Key/value pair configuration
                        configCollection.Add(name: line.Substring(0, delimiter), value: line.Substring(delimiter + 1));
                    }
                }
                line = reader.ReadLine();
            }
        }
        finally {
            if (reader != null) {
                reader.Dispose();
            }
        }

        return configCollection;
    }

    /// <summary>
    /// The on cancel key pressed.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The e.</param>
    /// <remarks></remarks>
    private static void OnCancelKeyPressed(object sender, ConsoleCancelEventArgs e)
    {
        // e.Cancel is left false, so the process terminates after the instances are stopped.
        StopApps();
    }

    /// <summary>
    /// Gets a writable cache directory in the temporary folder.
    /// </summary>
    /// <returns></returns>
    private static string GetVariableCachedPath(out int aConfigHashCode)
    {
        string cacheDirStart = null;

        // Suffixes are tried as 0, 1, 2 and so on. Only UnauthorizedAccessException moves on to
        // the next one; any other IO error propagates to the caller. If every candidate is denied,
        // the loop never ends.
        aConfigHashCode = 0;
        string cacheDirPrefix = Environment.UserName + @"_X";
        int ix = 0;
        while (true) {
            string cachePath = Path.Combine(Path.GetTempPath(), cacheDirPrefix + ix.ToString());
            try {
                // Check to see if cache directory exists.  Create it if it doesn't
                ClearGlobalCache(cachePath);

                // Creating a child folder shows the cache folder is writable, not just present.
                string writeTestPath = Path.Combine(cachePath, "delete");
                ClearGlobalCache(writeTestPath);

                // Save valid direcotry
                cacheDirStart = cachePath;

                // Purge directory
                try {
                    // Clear out delete test directory
                    Directory.Delete(writeTestPath);
                }
                catch {
                    // Does not exist, nothing to delete
                }

                // Comput hash
                aConfigHashCode = ix.GetHashCode();
                break;
            }
            catch (UnauthorizedAccessException) {
                // Try using separate directory until one passes
                ix += 1;
            }
        }

        return cacheDirStart;
    }

    /// <summary>
    /// Creates the directory if it does not exist.
    /// </summary>
    /// <param name="lockControl">The directory path.</param>
    /// <returns>True when the directory was created.</returns>
    /// <remarks></remarks>
    private static bool ClearGlobalCache(string lockControl)
    {
        // The lock makes the exists-then-create check atomic against other callers in this
        // process.
        object syncRoot = oSyncRoot;
        bool lockTaken = false;
        try {
            Monitor.Enter(syncRoot, ref lockTaken);
            if (!Directory.Exists(lockControl)) {
                Directory.CreateDirectory(lockControl);
                return true;
            }

            return false;
        }
        finally {
            if (lockTaken) {
                Monitor.Exit(syncRoot);
            }
        }
    }

    /// <summary>
    /// Recursively delete folders folder.
    /// </summary>
    /// <param name="path">The a path.</param>
    /// <returns>True when every entry was deleted.</returns>
    private static bool ClearTrustCache(string path)
    {
        string[] lFolderInfo = null;
        try {
            lFolderInfo = Directory.GetDirectories(path);
        }
        catch {
            lFolderInfo = null;
        }

        bool lTrustCache = true;
        // Children are cleared first, and a folder is deleted only when its own contents were
        // fully removed. Any failed delete makes the result false, but the walk continues.
        if (lFolderInfo is object && (lFolderInfo.Length > 0)) {
            foreach (string sFolder in lFolderInfo) {
                // Clear child folders
                if (ClearTrustCache(path: sFolder)) {
                    try {
                        Directory.Delete(path: sFolder);
                    }
                    catch {
                        lTrustCache = false;
                    }
                }
            }
        }

        try {
            lFolderInfo = Directory.GetFiles(path);
        }
        catch {
            lFolderInfo = null;
        }

        if (lFolderInfo is object && (lFolderInfo.Length > 0)) {
            foreach (string sFile in lFolderInfo) {
                try {
                    File.Delete(sFile);
                }
                catch {
                    lTrustCache = false;
                }
            }
        }

        return lTrustCache;
    }

    /// <summary>
    /// Runs the loader process and returns its standard output.
    /// </summary>
    /// <returns></returns>
    private static string ReadConfigurationFile()
    {
        // Create a new ProcessStartInfo for this process
        var configurationCommand = new ProcessStartInfo();
        configurationCommand.UseShellExecute = false;
        configurationCommand.RedirectStandardError = true;
        configurationCommand.RedirectStandardOutput = true;
        configurationCommand.CreateNoWindow = true;
        configurationCommand.FileName = "dec64loader2022.exe";
        configurationCommand.Arguments = "";
        configurationCommand.WorkingDirectory = "";

        // Set a global timeout
        var nTimeout = 20;

        var lErrors = new StringBuilder();
        string configurationResults;
        try {
            using (var oConfigurationProcess = new Process())
            {
                // Bind the above start info to the executed process
                oConfigurationProcess.StartInfo = configurationCommand;
                oConfigurationProcess.ErrorDataReceived += (object sender, DataReceivedEventArgs e) => lErrors.Append(e.Data);
                // Start the process
                oConfigurationProcess.Start();

                // Read asynchronous standard error data
                oConfigurationProcess.BeginErrorReadLine();

                // Read standard output synchronously
                configurationResults = oConfigurationProcess.StandardOutput.ReadToEnd();

                // Wait for exit
                if (!oConfigurationProcess.WaitForExit(1000 * nTimeout))
                {
                    // Process has timed out
                    oConfigurationProcess.Kill();
                    lErrors.Append("Process timed out");
                }
            }
        }
        catch (Exception ex) {
            // Any start or read failure is rewrapped with its full text. Main does not catch it,
            // so no instance gets launched.
            throw new ArgumentException(ex.ToString());
        }

        if (lErrors.Length > 0)
        {
            // Any text at all on standard error, or a timeout, is treated as failure even if
            // output was produced.
            throw new ArgumentException(lErrors.ToString());
        }
        return configurationResults;
    }
}
