/*
 * Runs a machine registration and launch client. Once the window loads, it reads settings, fixes
 * the machine's MAC (from MAC.txt, a saved registration.xml, or the first network adapter with an
 * address) and starts a timer that polls the registration server every RetryPeriod seconds. Each
 * tick first obtains a registration key by posting the MAC. It then either registers the machine
 * (rename, time zone, clock, registration.xml) and reboots, or refreshes the init data and calls
 * DownloadAndLaunchAllApps. That method either hands control to the package download manager or
 * updates, configures and starts every package, then kills its own process. All progress goes
 * through Output to the console, the event log, a trace file and the window's text block, and an
 * Interlocked flag keeps ticks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Timers;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Configuration;
using Ionic.Zip;
using System.Security.AccessControl;

namespace Registration
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Dash-separated hex address read from MAC.txt, a saved registration, or ObtainMAC. It is
        /// sent in the key request and appended to the init data URL.
        /// </summary>
        private string MAC;
        /// <summary>
        /// An empty string means no key has been obtained yet, and the timer handler branches on
        /// that to choose between fetching the key and fetching init data.
        /// </summary>
        private  string RegistrationKey = "";
        /// <summary>
        /// A System.Timers timer raises Elapsed on a thread-pool thread, not the UI thread. The
        /// handler stops it on entry and each retry path starts it again.
        /// </summary>
        private System.Timers.Timer RegistrationTimer;
        /// <summary>
        /// Set in Window_Loaded from RegistrationConfig.GetConfig and supplies getKeyURL and
        /// getInitURL. If reading it fails, the timer is never started, so these URLs are never
        /// used.
        /// </summary>
        RegistrationConfig _RegistrationConfig;
        /// <summary>
        /// Source and Log are assigned in Window_Loaded before any Output call can reach
        /// WriteEntry.
        /// </summary>
        System.Diagnostics.EventLog EventLog1;
        /// <summary>
        /// Directory of the running assembly. registration.xml and MAC.txt are read and written
        /// here.
        /// </summary>
        private readonly string StartupPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        private string Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Path segment placed between the delivery manager host and the package path when
        /// UpdateDeliveryManager builds its download URL.
        /// </summary>
        private string DeliveryManagerPackagesURL;
        /// <summary>
        /// Local prefix that UpdateDeliveryManager strips from a package's UpdatePath to turn the
        /// remainder into a URL path.
        /// </summary>
        private string UpdateDirectory;
        /// <summary>
        /// Seconds between polls. It sets the timer interval (5 gives 5000 ms) and the "retry at"
        /// times shown in messages.
        /// </summary>
        private int RetryPeriod = 5;
        /// <summary>
        /// Counts failed key requests, but only while a saved registration exists. With the maximum
        /// of 3, failures one to four raise it to 4, and the fifth failure sees 4 &gt; 3 and
        /// launches the saved setup.
        /// </summary>
        private int RegistrationKeyRetievalAttempts = 0;
        private int MaxRegistrationKeyRetrievalAttempts = 3;

        /// <summary>
        /// Win32 calls used during registration to rename the computer and set the clock.
        /// </summary>
        internal class NativeMethods
        {
            /// <summary>
            /// Passing the physical DNS host name format changes the name Windows uses after the
            /// next restart, which is why registration ends with RestartMachine.
            /// </summary>
            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            private static extern bool SetComputerNameEx(ComputerNameFormat nameType, string lpBuffer);

            /// <summary>
            /// Eight 16-bit fields in the same order as the Win32 SYSTEMTIME structure, because the
            /// struct is passed by reference to SetLocalTime and is read by position.
            /// </summary>
            internal struct SYSTEMTIME
            {
                public ushort wYear;
                public ushort wMonth;
                public ushort wDayOfWeek;
                public ushort wDay;
                public ushort wHour;
                public ushort wMinute;
                public ushort wSecond;
                public ushort wMilliseconds;
            }

            /// <summary>
            /// Takes the time as local time, so the DateTime given to UpdateTime must already be in
            /// the machine's local zone.
            /// </summary>
            [DllImport("kernel32.dll")]
            public static extern bool SetLocalTime(ref SYSTEMTIME lpSystemTime);

            /// <summary>
            /// Members are numbered from 0 in declaration order and passed to the native call as
            /// integers, so reordering them would change the name type sent;
            /// ComputerNamePhysicalDnsHostname is 5.
            /// </summary>
            enum ComputerNameFormat
            {
                ComputerNameNetBIOS,
                ComputerNameDnsHostname,
                ComputerNameDnsDomain,
                ComputerNameDnsFullyQualified,
                ComputerNamePhysicalNetBIOS,
                ComputerNamePhysicalDnsHostname,
                ComputerNamePhysicalDnsDomain,
                ComputerNamePhysicalDnsFullyQualified
            }

            /// <summary>
            /// Returns false both when the native call reports failure and when calling it throws,
            /// so callers only see a boolean.
            /// </summary>
            public static bool SetCompName(string name)
            {
                bool bSuccess = false;
                try
                {
                    bSuccess = SetComputerNameEx(ComputerNameFormat.ComputerNamePhysicalDnsHostname, name);
                }
                catch (Exception ex)
                {
                    bSuccess = false;
                }

                return bSuccess;
            }

            /// <summary>
            /// Copies each DateTime component into a SYSTEMTIME; DayOfWeek is cast from its enum,
            /// where Sunday is 0. Returns false when SetLocalTime reports failure.
            /// </summary>
            public static bool UpdateTime(DateTime newDateTime)
            {
                bool bSuccess = true;
                NativeMethods.SYSTEMTIME newTime;
                newTime.wYear = (ushort)newDateTime.Year;
                newTime.wMonth = (ushort)newDateTime.Month;
                newTime.wDayOfWeek = (ushort)newDateTime.DayOfWeek;
                newTime.wDay = (ushort)newDateTime.Day;
                newTime.wHour = (ushort)newDateTime.Hour;
                newTime.wMinute = (ushort)newDateTime.Minute;
                newTime.wSecond = (ushort)newDateTime.Second;
                newTime.wMilliseconds = (ushort)newDateTime.Millisecond;
                if (!NativeMethods.SetLocalTime(ref newTime))
                {
                    bSuccess = false;
                }

                return bSuccess;
            }

        }

        /// <summary>
        /// 0 while no timer handler is running and 1 while one is. RegistrationTimer_Elapsed sets
        /// it with Interlocked.CompareExchange so a tick that fires during a long network call
        /// returns at once.
        /// </summary>
        static long timerElapsedMutex;
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Startup runs in this order: event log setup, config read, signal directory, MAC choice,
        /// then the first timer start. The timer only starts when the config read succeeds.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Application.Current.Exit += Current_Exit;
            labelVersion.Content = "v" + Version;
            EventLog1 = new System.Diagnostics.EventLog();

            string clientEventLogName =
                ConfigurationManager.AppSettings["eventLog"];
            string clientEventSource =
                ConfigurationManager.AppSettings["eventSource"];
            string signalfilepath =
                ConfigurationManager.AppSettings["signalfilepath"];
            DeliveryManagerPackagesURL =
                ConfigurationManager.AppSettings["DeliveryManagerPackagesURL"];
            UpdateDirectory =
                ConfigurationManager.AppSettings["UpdateDirectory"];
            // Creating an event source needs administrative rights, so the first run on a machine
            // has to be elevated; later runs find the source already registered.
            if (System.Diagnostics.EventLog.SourceExists(clientEventSource))
            {
                EventLog1.Source = clientEventSource;
                EventLog1.Log = clientEventLogName;
            }
            else
            {
                System.Diagnostics.EventLog.CreateEventSource(clientEventSource, clientEventLogName);
                EventLog1.Source = clientEventSource;
                EventLog1.Log = clientEventLogName;
            }

            // A failed config read is only logged. No MAC is chosen and no timer starts, so the
            // window just shows the error.
            bool readConfigSuccess = false;
            try
            {
                _RegistrationConfig = RegistrationConfig.GetConfig();
                readConfigSuccess = true;
            }
            catch (Exception ex)
            {
                readConfigSuccess = false;
                Output(true, ex.Message);
            }

            if (readConfigSuccess)
            {
                // The signal directory is created here so that UpdateSignalFileAge can enumerate
                // it later without failing on a missing folder.
                if (!System.IO.Directory.Exists(signalfilepath))
                {
                    System.IO.Directory.CreateDirectory(signalfilepath);
                }
                string registrationDataPath = System.IO.Path.Combine(StartupPath, "registration.xml");
                string macDataPath = System.IO.Path.Combine(StartupPath, "MAC.txt");

                // regRead is null both when the file is missing and when ReadInitSettingsFromFile
                // fails to parse it.
                InitializationData regRead = System.IO.File.Exists(registrationDataPath) ? this.ReadInitSettingsFromFile(registrationDataPath) : null;
                // MAC.txt is checked first, then the saved registration, then the hardware. The
                // last two cases write MAC.txt, so later runs keep sending the same address even
                // if adapter order changes.
                if (System.IO.File.Exists(macDataPath))
                {
                    MAC = System.IO.File.ReadAllText(macDataPath);
                    Output(true, "using MAC saved in MAC.txt: " + MAC);
                }
                else if (regRead != null)
                {
                    MAC = regRead.MAC;
                    Output(true, "using MAC saved in registration: " + MAC);
                    WriteMACAddress(MAC);
                }
                else
                {
                    MAC = ObtainMAC();
                    WriteMACAddress(MAC);
                    Output(true, "obtaining MAC from hardware: " + MAC);
                }

                // The time shown is now plus RetryPeriod, which is when the first tick fires.
                Output(true, MAC + Environment.NewLine + "Retrieving registration key at " + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss"));

                // TimeSpan conversion turns RetryPeriod seconds into the milliseconds the timer
                // expects.
                RegistrationTimer = new System.Timers.Timer(TimeSpan.FromSeconds(RetryPeriod).TotalMilliseconds);
                RegistrationTimer.Elapsed += RegistrationTimer_Elapsed;
                RegistrationTimer.Start();
            }
        }

        /// <summary>
        /// Runs on a normal application shutdown, such as one from the window's buttons, and logs
        /// the exit before turning off trace logging.
        /// </summary>
        void Current_Exit(object sender, ExitEventArgs e)
        {
            Output(true, "Shutting down...");
            LogTracing.SetIsLogging(false);
        }




    /// <summary>
    /// Writes every message to the console, and also to the event log and the trace directory when
    /// toLog is set; every call in this class passes true. The text block is updated through
    /// Dispatcher.Invoke because most callers run on timer threads, and that call blocks until the
    /// UI thread applies it. Any exception is printed to the console and dropped, and a failure in
    /// logging skips the text block update.
    /// </summary>
    void Output(bool toLog, string message)
        {
            try
            {
                Console.WriteLine(message);
                if (toLog)
                {
                    EventLog1.WriteEntry(message);
                    LogTracing.AppendToTraceLog(message, @"C:\RegistrationTraceLogs", "Registration");
                }
                Textblock_output.Dispatcher.Invoke((Action)(() =>
                {
                    Textblock_output.Text = message;
                }));
            }
            catch (Exception outputExc)
            {
                Console.WriteLine(outputExc.ToString());
            }
        }

        /// <summary>
        /// Recursively deletes every file whose name does not end in .zip (checked
        /// case-insensitively) but keeps all directories. UpdateSoftware uses it so that only the
        /// package archive remains before extraction. The count passed to a subdirectory is this
        /// directory's running total, and nothing is returned. For example, if the root deletes 3
        /// files and its child deletes 2, the child logs 5 and the root then logs 3.
        /// </summary>
        private void ClearDirectoryForZip(string targetDir, int filecount)
        {
            // Clearing attributes on the directory itself removes read-only and similar flags
            // before its contents are enumerated.
            System.IO.File.SetAttributes(targetDir, System.IO.FileAttributes.Normal);
            string[] files = System.IO.Directory.GetFiles(targetDir);
            string[] dirs = System.IO.Directory.GetDirectories(targetDir);

            int tmpFilecount = filecount;

            foreach (string file in files)
            {
                // Read-only files cannot be deleted, so attributes are reset to Normal first.
                System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                if (!file.ToUpper().EndsWith(".ZIP"))
                {
                    try
                    {
                        System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                        System.IO.File.Delete(file);
                        tmpFilecount++;
                    }
                    catch (Exception ex)
                    {
                        Output(true, "Could not delete " + file + ": " + ex.ToString());
                    }
                }
                else
                {
                    Output(true, "Zipfile " + file + " skipped.");
                }

            }

            foreach (string dir in dirs)
            {
                ClearDirectoryForZip(dir, tmpFilecount);
            }

            Output(true, tmpFilecount + " files deleted from " + targetDir);

        }
        /// <summary>
        /// Deletes all files depth-first, then removes each directory once its children are
        /// handled. A file that fails to delete is only logged, but Directory.Delete without the
        /// recursive flag then throws on the non-empty directory, and that exception reaches the
        /// caller.
        /// </summary>
        private void RecursiveDelete(string targetDir, int filecount)
        {
            System.IO.File.SetAttributes(targetDir, System.IO.FileAttributes.Normal);
            string[] files = System.IO.Directory.GetFiles(targetDir);
            string[] dirs = System.IO.Directory.GetDirectories(targetDir);

            int tmpFilecount = filecount;

            foreach (string file in files)
            {
                try
                {
                    System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                    System.IO.File.Delete(file);
                    tmpFilecount++;
                }
                catch (Exception ex)
                {
                    Output(true, "Could not delete " + file + ": " + ex.ToString());
                }
            }

            foreach (string dir in dirs)
            {
                RecursiveDelete(dir, tmpFilecount);
            }

            System.IO.Directory.Delete(targetDir);

            Output(true, "Delete of " + tmpFilecount + " files from " + targetDir + " complete!");
              
        }
        /// <summary>
        /// Replaces an installed package from its update directory. For Path C:\Apps\Foo\Foo.exe,
        /// targetDir is C:\Apps\Foo and parentDir is C:\Apps. An existing targetDir is fully
        /// deleted, UpdatePath is copied in, and if Foo.zip is then present, every other file is
        /// removed and the archive is extracted. Any exception is logged and not rethrown, so a
        /// failed package does not stop the caller's loop.
        /// </summary>
        private void UpdateSoftware(SoftwareSetValue currApp)
        {
            try
            {
                string targetDir = System.IO.Path.GetDirectoryName(currApp.Path);
                System.IO.DirectoryInfo targetDirInfo = new System.IO.DirectoryInfo(targetDir);
                if (!System.IO.Directory.Exists(targetDir))
                {
                    Output(true, "Creating directory: " + targetDir);
                    System.IO.Directory.CreateDirectory(targetDir);
                }
                else
                {
                    Output(true, "Deleting files for copy from: " + targetDir);
                    // RecursiveDelete removes targetDir itself as well. CopyFilesRecursively
                    // recreates it when it copies the first file or subdirectory.
                    RecursiveDelete(targetDir, 0);
                }
                // Needs a backslash in targetDir. Without one, LastIndexOf returns -1 and
                // Substring throws, which the catch below logs.
                string parentDir = targetDir.Substring(0, targetDir.LastIndexOf('\\'));

                string tmpDir = currApp.UpdatePath;
                Output(true, "Copying from " + tmpDir + " to " + targetDir);


                CopyFilesRecursively(new DirectoryInfo(tmpDir), new DirectoryInfo(targetDir));
                Output(true, "Copying complete.");

                // The archive must be named after the package and sit directly in targetDir,
                // having arrived there through the copy from UpdatePath.
                string zipFilename = System.IO.Path.Combine(targetDir, currApp.PackageName + ".zip");
                if (System.IO.File.Exists(zipFilename))
                {
                    Output(true, "Clearing " + targetDir + " of files prior to unzipping.");

                    ClearDirectoryForZip(targetDir, 0);

                    Output(true, "Unzipping " + zipFilename + " to " + targetDir);
                    int tmpFileCount = 0;
                    using (ZipFile zipFile = new ZipFile(zipFilename))
                    {
                        // Zip library errors are reported through this event and logged by
                        // zf_ZipError.
                        zipFile.ZipError += new EventHandler<ZipErrorEventArgs>(zf_ZipError);
                        Output(true, "Expanding software archive file: " + zipFilename);
                        foreach (ZipEntry e in zipFile.Entries)
                        {
                            // Entries stored under a folder named after the package, such as
                            // "Foo/Foo.exe", are extracted to the parent so they land back in
                            // C:\Apps\Foo instead of C:\Apps\Foo\Foo. All other entries go
                            // straight into targetDir.
                            if (e.FileName.Contains(currApp.PackageName + "/") ||
                                e.FileName.Contains(currApp.PackageName + "\\"))
                            {
                                 e.Extract(parentDir);
                            }
                            else
                            {
                                e.Extract(targetDir);
                            }
                            tmpFileCount++;
                        }
                        Output(true, "Expansion of " + tmpFileCount + " files from " + zipFilename + " complete!");
                    }
                }
            }
            catch (Exception ex_CopyDir)
            {
                Output(true, "Failure copying! " + ex_CopyDir.Message);
            }
        }
        /// <summary>
        /// Decides between handing off to the download manager and launching the installed
        /// software. With no signal file, or when the server reports pending downloads, it starts
        /// the package named with "PackageDownloadManager" and kills this process. Otherwise it
        /// updates every package, writes registration.xml, app configs and sync settings, runs
        /// lodctr, and starts either the updater or all apps before killing itself. Exceptions,
        /// including Single finding zero or several download manager packages, are logged and the
        /// method returns without killing the process.
        /// </summary>
        private void DownloadAndLaunchAllApps(InitializationData initData)
        {
            try
            {
                //We need to update the delivery manager before we launch it
                UpdateDeliveryManager(initData);

                //Check signal file, then launch the apps if the signal file exists
                Output(true, "Checking for existence of signal file");
                // Only the presence of a matching signal file is used here; the timestamp itself
                // is not compared.
                DateTime? signalFileAge = this.UpdateSignalFileAge();
                if (signalFileAge.HasValue)
                {
                    Output(true, "Checking if files require downloading...");
                    // FilesNeedDownloading returns false on any network or parse error, so an
                    // unreachable server leads to launching the software already installed.
                    if (this.FilesNeedDownloading(initData))
                    {
                        System.Threading.Thread.Sleep(3000);
                        // Single throws when no package name, or more than one, contains
                        // "PackageDownloadManager".
                        SoftwareSetValue deliveryManager = initData.SoftwareSet.SoftwareSetValues.Single(p => p.PackageName.Contains("PackageDownloadManager"));
                        Output(true, "Downloading patch, launching " + deliveryManager.Path);

                        //Run the Delivery Manager Package
                        Process.Start(deliveryManager.Path);

                        //Stop the Registration Client
                        Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        //We update the software first.
                        foreach (SoftwareSetValue currApp in initData.SoftwareSet.SoftwareSetValues)
                        {
                            // Every package is refreshed from its UpdatePath before any
                            // configuration is written, so the settings written below land in the
                            // newly copied files.
                            UpdateSoftware(currApp);
                        }

                        // Saving the data being launched makes it the fallback the timer handler
                        // uses when the key server cannot be reached on a later start.
                        WriteRegistrationData(initData);

                        foreach (SoftwareSetValue currApp in initData.SoftwareSet.SoftwareSetValues)
                        {
                            // Also sets TargetDirectory and TargetEXE on the setting, which
                            // WriteAppConfig needs to find the executable's config file.
                            appSetting appconfig = getAppSettingFromSoftwareSetValue(currApp);
                            if (appconfig != null)
                            {
                                Output(true, "Writing application setting for " + currApp.PackageName);

                                WriteAppConfig(appconfig, appconfig.TargetDirectory);
                            }
                            else
                            {
                                Output(true, "No app setting for " + currApp.PackageName);
                            }
                        }

                        // Sync settings are optional in the init data and are only written when
                        // the server supplied them.
                        if (initData.Syncsettings != null)
                        {
                            WriteSyncSettings(initData);
                        }

                        // lodctr /R rebuilds the performance counter registry settings. The
                        // process is run hidden, its output is streamed into the log line by line,
                        // and the method waits for it to finish before launching anything.
                        Output(true, "Executing lodctr...");

                        Process load = new Process();
                        load.StartInfo = new ProcessStartInfo("lodctr", "/R");
                        load.StartInfo.UseShellExecute = false;
                        load.StartInfo.RedirectStandardOutput = true;
                        load.OutputDataReceived += (sender, procargs) => Output(true, procargs.Data);
                        load.Start();
                        load.BeginOutputReadLine();
                        load.WaitForExit();

                        Output(true, "lodctr finished executing.");
                        // When any package name contains "LaunchUpdater", only that updater is
                        // started and the other packages are left for it to handle.
                        if (initData.SoftwareSet.SoftwareSetValues.Any(ss => ss.PackageName.Contains("LaunchUpdater")))
                        {
                            Output(true, "Updater found. Launching...");
                            SoftwareSetValue Updater = initData.SoftwareSet.SoftwareSetValues.FirstOrDefault(ss => ss.PackageName.Contains("LaunchUpdater"));
                            if (Updater != null)
                            {
                                Output(true, "Launching " + Updater.Path);
                                Process.Start(Updater.Path);

                            }
                            else
                            {
                                Output(true, "Invalid updater... exiting...");
                            }
                        }
                        else
                        {
                            Output(true, "Launching all apps...");
                            // Packages are started in the order the init data lists them.
                            foreach (SoftwareSetValue currApp in initData.SoftwareSet.SoftwareSetValues)
                            {
                                // Any package whose path contains WPF_Audio_Player is started only
                                // after a 20 second pause, which also delays every package after
                                // it in the list.
                                if (currApp.Path.Contains("WPF_Audio_Player"))
                                {
                                    Output(true, "Delaying on WPF_Audio_Player...");
                                    System.Threading.Thread.Sleep(20000);
                                }
                                Output(true, "Launching " + currApp.Path);
                                Process.Start(currApp.Path);
                            }
                        }

                        //Stop the Registration Client
                        Process.GetCurrentProcess().Kill();
                    }
                }
                else
                {
                    //There is no signal file, we download all packages
                    Output(true, "No signal file.  Downloading all software...");
                    // Pauses two seconds before the download manager starts, then exits so the
                    // manager can replace files this client would otherwise hold.
                    System.Threading.Thread.Sleep(2000);
                    SoftwareSetValue deliveryManager = initData.SoftwareSet.SoftwareSetValues.Single(p => p.PackageName.Contains("PackageDownloadManager"));
                    Output(true, "Launching delivery manager from "+deliveryManager.Path);
                        
                    //Run the Delivery Manager Package
                    Process.Start(deliveryManager.Path);

                    //Stop the Registration Client
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception ex)
            {
                Output(true, ex.ToString());
            }
        }

        /// <summary>
        /// Handles the zip library's error event during extraction by logging the error message.
        /// </summary>
        void zf_ZipError(object sender, ZipErrorEventArgs e)
        {
            Output(true, "A zip error has occured...");
            Output(true, e.Exception.Message);
        }
        /// <summary>
        /// Runs on a thread-pool thread each time the timer fires. The first ticks obtain the
        /// registration key. Later ticks either compare it with the saved registration and launch,
        /// or, when no matching registration exists, fetch init data and register the machine.
        /// Paths that need another attempt restart the timer explicitly.
        /// </summary>
        private void RegistrationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only the thread that changes the flag from 0 to 1 proceeds; a tick that arrives
            // while another is running is dropped instead of queued.
            if (Interlocked.CompareExchange(ref timerElapsedMutex, 1, 0) == 0)
            {
                try
                {
                    // Stopping first keeps the interval from firing again during slow network
                    // calls.
                    RegistrationTimer.Stop();
                    Output(true, "Registration timer elapsed.  Current Registrationkey: " + this.RegistrationKey);
                    //We check to see if there is registration data.
                    string registrationDataPath = System.IO.Path.Combine(StartupPath, "registration.xml");
                    // The saved registration is re-read on every tick, so a file written by an
                    // earlier tick or another run is seen here.
                    InitializationData regRead = System.IO.File.Exists(registrationDataPath) ? this.ReadInitSettingsFromFile(registrationDataPath) : null;
                    if (RegistrationKey == "")
                    {
                        //We need the Registration Key
                        Output(true, "Retrieving Key...");
                        try
                        {
                            // RetrieveRegistrationKey throws on network or JSON failure, which
                            // leads into the retry logic below.
                            RegistrationKey = this.RetrieveRegistrationKey(new RegistrationData() { MAC = this.MAC });
                        }
                        catch (Exception ex)
                        {
                            // Offline fallback only applies when a saved registration exists.
                            // Without one, the client keeps retrying indefinitely.
                            if (regRead != null)
                            {
                                if (RegistrationKeyRetievalAttempts > MaxRegistrationKeyRetrievalAttempts)
                                {
                                    Output(true, "Cannot reach server, launching last saved initialization.");
                                    this.DownloadAndLaunchAllApps(regRead);
                                    this.Close();
                                }
                                else
                                {
                                    RegistrationKeyRetievalAttempts++;
                                    Output(true, ex.Message + Environment.NewLine + "Server contact attempt: " + RegistrationKeyRetievalAttempts + ". Retry at " + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss"));
                                }
                            }
                            else
                            {
                                Output(true, ex.Message + Environment.NewLine + "Retry at " + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss"));
                                RegistrationKey = "";
                            }

                            //Something went wrong, restart the timer
                            RegistrationTimer.Start();
                        }
                        // Reached in the same tick once a key has been obtained.
                        if (RegistrationKey != "")
                        {
                            // With no saved registration, the restart below leads the next tick
                            // into the branch that fetches init data and registers.
                            if (regRead == null)
                            {
                                Output(true, "Key: " + RegistrationKey + Environment.NewLine + "Retrieving initialization data at: " + Environment.NewLine + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss"));
                                RegistrationTimer.Start();
                            }
                            else
                            {
                                // A matching saved key means the machine is already registered, so
                                // registration and the reboot are skipped.
                                if (regRead.RegistrationKey == RegistrationKey)
                                {
                                    Output(true, "Keys match, updating init data and launching apps...");

                                    InitializationData currInitData = null;
                                    try
                                    {
                                        currInitData = this.retrieveInitData();
                                        // The saved Lastupdate is carried over to the freshly
                                        // downloaded data, so a launch does not change it;
                                        // Register sets a new value.
                                        currInitData.Lastupdate = regRead.Lastupdate;

                                    }
                                    catch (Exception dlex)
                                    {
                                        Output(true, "Failed to retrieve init data update! Using old init data..." + dlex.ToString());
                                        // Falls back to the saved registration so the machine can
                                        // still start its software when the init data request
                                        // fails.
                                        currInitData = regRead;
                                    }

                                    // The timer is not restarted on this path. Launching normally
                                    // kills the process, and if it returns, polling stops.
                                    this.DownloadAndLaunchAllApps(currInitData);
                                }
                                else
                                {
                                    //Keys don't match, we retrieve new init data, but this is handled in the "else" down below
                                    //When regRead is not null, the software updates occur and the registration data is written out.
                                    Output(true, "Key mismatch - Retrieving new init data at: " + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss"));

                                    // On the next tick the key is non-empty, so the handler
                                    // fetches init data and registers again, which renames the
                                    // machine and reboots.
                                    RegistrationTimer.Start();

                                }
                            }
                        }
                    }
                    else
                    {
                        //We obtain the machine data containing the rest of the setup data
                        try
                        {
                            Output(true, "Retrieving Initialization Data...");
                            InitializationData currInitData = this.retrieveInitData();
                            // A null RegisteredName means the server has not assigned this MAC a
                            // name yet, so the handler keeps polling.
                            if (currInitData.RegisteredName != null)
                            {
                                bool regSuccess = this.Register(currInitData);
                                if (!regSuccess)
                                {
                                    Output(true, "Error During Registration." + Environment.NewLine + "Retrying at " + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss"));
                                    RegistrationTimer.Start();
                                }
                                else
                                {
                                    Output(true, "Registration Complete");
                                    RegistrationTimer.Stop();

                                    //Let's reboot now...
                                    RestartMachine();
                                }
                            }
                            else
                            {
                                Output(true, "Registration Key: " + RegistrationKey + Environment.NewLine + "Registration data not yet available." + Environment.NewLine + "Retrying at " + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss"));
                                RegistrationTimer.Start();
                            }
                        }
                        catch (Exception ex)
                        {
                            Output(true, "Failure retrieving initialization data. Retry at " + System.DateTime.Now.AddSeconds(RetryPeriod).ToString("HH:mm:ss") + ": " + Environment.NewLine + ex.Message);
                            RegistrationTimer.Start();
                        }

                    }
                }
                finally
                {
                    // Released in finally so that an exception thrown in any branch still lets
                    // later ticks run.
                    timerElapsedMutex = 0;
                }

            }
        }

        /// <summary>
        /// Splits the package Path at its last backslash and stores both parts on the package's
        /// appSetting object, which is changed in place. For C:\Apps\Foo\Foo.exe this gives
        /// TargetDirectory C:\Apps\Foo and TargetEXE Foo.exe. Returns null when the package has no
        /// settings, and Path must contain a backslash, or Substring throws.
        /// </summary>
        private appSetting getAppSettingFromSoftwareSetValue(SoftwareSetValue inSSV)
        {
            appSetting retval = inSSV.appSetting;
            if (retval != null)
            {
                int slashpos = inSSV.Path.LastIndexOf("\\");
                retval.TargetDirectory = inSSV.Path.Substring(0, slashpos);
                retval.TargetEXE = inSSV.Path.Substring(slashpos + 1, inSSV.Path.Length - (slashpos + 1));
            }
            return retval;
        }

        /// <summary>
        /// Registers the machine in this order: log the init data, update the download manager,
        /// rename, set the time zone, set the clock, stamp Lastupdate and save registration.xml. A
        /// rename failure, or a missing LocalRegisteredTime (Value throws), moves straight to the
        /// catch and returns false. On success it returns early, so the collected uimsgs text is
        /// only logged after a failure.
        /// </summary>
        public bool Register(InitializationData initData)
        {
            WriteRegistrationDatatoLog(initData);
            bool bResult = false;
            StringBuilder uimsgs = new StringBuilder();
            Output(true, "Registering machine " + initData.RegisteredName + "...");
            try
            {
                //We need to update the delivery manager before we launch it, otherwise it loops
                UpdateDeliveryManager(initData);

                //Rename the machine
                uimsgs.Append("Renaming machine...");
                if (!this.RenameMachine(initData.RegisteredName))
                    throw new Exception("Could not rename machine to " + initData.RegisteredName);
                Output(true, "Done!");

                Process tz = new Process();
                tz.StartInfo.FileName = "TZUTIL.exe";
                // Quotes are removed from the zone name so it stays one quoted argument, and a
                // null time zone becomes an empty name. For example, Pacific Standard Time becomes
                // /s "Pacific Standard Time".
                string arg = "/s \"" + (initData.TimeZone ?? "").Replace("\"", "") + "\"";
                tz.StartInfo.Arguments = arg;
                Output(true, "TZUTIL args: " + arg);
                uimsgs.Append("Setting time zone...");
                tz.Start();
                tz.WaitForExit();
                Output(true, "Successfully set time zone.");

                uimsgs.Append("Syncing clock from registration server... ");

                // The server-supplied local time is applied directly. A false result from
                // UpdateTime only produces an empty log line and does not fail registration.
                bool ret = NativeMethods.UpdateTime(initData.LocalRegisteredTime.Value);
                Output(true, ret ? "success synced clock from registration server" : "");

                //Write out the Registered data
                uimsgs.Append("Writing out registration data...");
                // Lastupdate is stamped with the local clock just set from the server time.
                initData.Lastupdate = DateTime.Now;
                // WriteRegistrationData retries until the write succeeds, so this step cannot fail
                // registration, but it can block.
                this.WriteRegistrationData(initData);
                Output(true, "Done!");

                bResult = true;
                Output(true, "Registration complete!");

                return bResult;
            }
            catch (Exception ex)
            {
                Output(true, "Failure!");
                Output(true, ex.ToString());
                bResult = false;
            }

            Output(true, uimsgs.ToString());
            return bResult;
        }

        /// <summary>
        /// Copies subdirectories depth-first before the files at each level. CreateSubdirectory
        /// creates any missing target folders, and files overwrite existing ones. The target
        /// directory is only created when the source has at least one file or subdirectory.
        /// </summary>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
        
            foreach (System.IO.FileInfo file in source.GetFiles())
            {
                if (!System.IO.Directory.Exists(target.FullName))
                {
                    System.IO.Directory.CreateDirectory(target.FullName);
                }
                file.CopyTo(Path.Combine(target.FullName, file.Name), true);
            }
        }

        public static void RestartMachine()
        {
            // /f closes running programs without prompting, /r restarts instead of powering off,
            // and /t 0 removes the delay.
            Process.Start("shutdown", "/f /r /t 0");

        }

        /// <summary>
        /// Opens the .config file belonging to the executable at targetDirectory\TargetEXE,
        /// overwrites keys that already exist, adds missing ones, and saves. When the executable is
        /// missing nothing is written, and config errors are only logged, so the method returns
        /// true in every case.
        /// </summary>
        public bool WriteAppConfig(appSetting inAppSetting, string targetDirectory)
        {
            StringBuilder uimsgs = new StringBuilder();
            Output(true, "Serializing app settings to " + targetDirectory + "...");

            string fullFileName = targetDirectory + "\\" + inAppSetting.TargetEXE;
            if (System.IO.File.Exists(fullFileName))
            {
                try
                {
                    Output(true, "Reading the configuration...");
                    // OpenExeConfiguration is given the executable's path and loads the config
                    // file beside it, not this client's own config.
                    Configuration currConfig = ConfigurationManager.OpenExeConfiguration(fullFileName);
                    foreach (appSettingValue currConfigKey in inAppSetting.appSettingsValues)
                    {
                        if (currConfig.AppSettings.Settings.AllKeys.Contains(currConfigKey.key))
                        {
                            currConfig.AppSettings.Settings[currConfigKey.key].Value = currConfigKey.value;
                        }
                        else
                        {
                            currConfig.AppSettings.Settings.Add(currConfigKey.key, currConfigKey.value);
                        }
                    }
                    currConfig.Save();
                    Output(true, "Configuration saved to " + fullFileName);
                }
                catch (Exception ex)
                {
                    Output(true, "Config edit fail: " + ex.ToString());
                }
            }           

            return true;
        }

        /// <summary>
        /// Serializes the init data's Syncsettings as XML into the file named by
        /// SyncsettingsTargetDir. The value is used as a file path, and an existing file is
        /// overwritten. Failures are logged and not thrown.
        /// </summary>
        public void WriteSyncSettings(InitializationData initData)
        {
            StringBuilder uimsgs = new StringBuilder();

            Output(true, "Writing out syncsettings to " + initData.SyncsettingsTargetDir + "...");

            //write out the sync settings
            try
            {
                XmlSerializer xmlSer = new XmlSerializer(typeof(syncsettings));
                TextWriter writer =
                    new StreamWriter(initData.SyncsettingsTargetDir);


                syncsettings newSettings = initData.Syncsettings;
                xmlSer.Serialize(writer, newSettings);
                writer.Close();
                Output(true, "sync settings saved.");
            }
            catch (Exception ex)
            {
                Output(true, "sync settings save failure: " + ex.ToString());
            }


            // Nothing is appended to uimsgs in this method, so this logs an empty line.
            Output(true, uimsgs.ToString());
        }
        /// <summary>
        /// Returns the newest LastWriteTime among *_updates.sgf files in the configured signal
        /// directory, or null when none exist. For example, files written at 10:00 and 10:05 give
        /// 10:05. Refresh re-reads each file's timestamps before comparing.
        /// </summary>
        public  DateTime? UpdateSignalFileAge()
        {
            DateTime? retval = null;
            string signalfilepath = ConfigurationManager.AppSettings["signalfilepath"];
            
            DirectoryInfo di = new DirectoryInfo(signalfilepath);
            List<FileInfo> fileList = di.EnumerateFiles("*_updates.sgf").ToList<FileInfo>();  // updates only
           

            if (fileList.Count > 0)
            {
                FileInfo maxTimeFile = null;
                long maxTimeTicks = 0; 
                foreach (FileInfo fi in fileList)
                {
                    fi.Refresh();
                    if (fi.LastWriteTime.Ticks > maxTimeTicks)
                    {
                        maxTimeTicks = fi.LastWriteTime.Ticks;
                        maxTimeFile = fi;
                    }
                }
                retval = maxTimeFile.LastWriteTime;
            }
            
            return retval;
        }

        /// <summary>
        /// Serializes the init data to XML in memory and writes it only to the log.
        /// registrationDataPath appears in the message, but no file is written here.
        /// </summary>
        public void WriteRegistrationDatatoLog(InitializationData initData)
        {
            StringBuilder initDataXml = new StringBuilder();
            string registrationDataPath = System.IO.Path.Combine(StartupPath, "registration.xml");

            Output(true, "Writing out init data to: " + registrationDataPath);
            Output(true, "Initdata recieved: ");

            XmlSerializer xmlSer = new XmlSerializer(typeof(InitializationData));

            StringWriter writer =
                new StringWriter(initDataXml);
            xmlSer.Serialize(writer, initData);
            writer.Close();
            Output(true, initDataXml.ToString());
        }

        /// <summary>
        /// Overwrites MAC.txt with the given address. Returns false and logs the error instead of
        /// throwing when the write fails.
        /// </summary>
        public bool WriteMACAddress(string inMAC)
        {
            string macDataPath = System.IO.Path.Combine(StartupPath, "MAC.txt");
            bool rval = false;
            try { 
                Output(true,"Writing out MAC address: "+ inMAC);
                
                System.IO.File.WriteAllText(macDataPath, inMAC);
                rval = true;
            }
            catch (Exception ex)
            {
                Output(true, "Error writing out MAC address: " + ex.Message);
                rval = false;
            }
            return rval;
        }
        /// <summary>
        /// Writes registration.xml, replacing any previous file, and repeats every two seconds
        /// until a write succeeds. Because there is no attempt limit, a file that stays unwritable
        /// blocks the calling thread indefinitely.
        /// </summary>
        public void WriteRegistrationData(InitializationData initData)
        {
            Output(true,"Writing out Registration data...");
            bool repeat = false;
            do
            {
                try
                {
                    //Write out the data in registration.xml
                    XmlSerializer xmlSer = new XmlSerializer(typeof(InitializationData));
                    string registrationDataPath = System.IO.Path.Combine(StartupPath, "registration.xml");
                    TextWriter writer =
                        new StreamWriter(registrationDataPath, false);
                    xmlSer.Serialize(writer, initData);
                    writer.Close();
                    Output(true,"successfully wrote out registration data.");
                    repeat = false;
                }
                catch (Exception ex)
                {
                    Output(true,"failure writing out registration data. Waiting 2 seconds.");
                    Output(true,ex.Message);
                    repeat = true;
                    System.Threading.Thread.Sleep(2000);
                }
            } while (repeat);
        }


        /// <summary>
        /// Deserializes registration.xml and returns null on any failure, including a null path, a
        /// missing file or malformed XML. FileShare.ReadWrite lets the file be read while another
        /// handle has it open for writing.
        /// </summary>
        public InitializationData ReadInitSettingsFromFile(string path)
        {
            InitializationData retval = null;

            try
            {
                if (path != null)
                {
                        Output(true, "Attempting to read the init settings from " + path);
                }
                else
                {
                    throw new Exception("invalid init settings path!");
                }

                XmlSerializer xmlSer = new XmlSerializer(typeof(InitializationData));
                FileStream fs = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite);
                retval =
                    (InitializationData)xmlSer.Deserialize(fs);

                fs.Close();
            }
            catch (Exception ex)
            {
                Output(true, ex.ToString());
            }
            return retval;
        }

        public void UpdateDeliveryManager(InitializationData initData)
        {
            Output(true, "Updating delivery manager...");
            SoftwareSetValue deliveryManager = initData.SoftwareSet.SoftwareSetValues.Single(p => p.PackageName.Contains("PackageDownloadManager"));
            string deliveryManagerPackage = deliveryManager.PackageName + ".zip";
            string URL = "http://" + initData.DeliveryManagerHost + DeliveryManagerPackagesURL;
            // Removing the UpdateDirectory prefix and turning backslashes into slashes makes the
            // local folder layout under UpdateDirectory match the URL path on the server.
            string restOfURL = deliveryManager.UpdatePath.Replace(UpdateDirectory, "").Replace(@"\", @"/") + @"/" + deliveryManagerPackage;
            URL += restOfURL;
            string localPathName = deliveryManager.UpdatePath + @"\" + Path.GetFileName(restOfURL);
            string localTempPathName = localPathName.Replace(".zip", ".temp");
            Output(true, "Downloading delivery manager from " + URL);

            try
            {
                WebClient myWebClient = new WebClient();
                if (!System.IO.Directory.Exists(deliveryManager.UpdatePath))
                {
                    System.IO.Directory.CreateDirectory(deliveryManager.UpdatePath);
                }

                myWebClient.DownloadFile(URL, localTempPathName);
                Output(true, localTempPathName + " downloaded! Overwriting...");
                File.Copy(localTempPathName, localPathName, true);
                Output(true, localTempPathName + " renamed to " + localPathName);


                this.UpdateSoftware(deliveryManager);
                Output(true, "Updating delivery manager complete.");
            }
            catch (System.Exception ex)
            {
                Output(true, "Could not download delivery manager: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the delivery server whether this machine, identified by its RegisteredName, has
        /// pending "updates" downloads. The response is a JSON string, and only the exact value
        /// "true" returns true; any error returns false.
        /// </summary>
        public bool FilesNeedDownloading(InitializationData initData)
        {
            bool bResult = false;
            try
            {
                DataContractJsonSerializer hadPendingJSONSER = new DataContractJsonSerializer(typeof(string));

                WebClient myWebClient = new WebClient();
                myWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                myWebClient.Encoding = System.Text.Encoding.UTF8;

                //Get the data
                string hadPendingURL = "http://" + initData.DeliveryManagerHost + "/DeliverySystemRS/HadPendingDownloadsofPackageType/" + initData.RegisteredName  + @"/updates";
                Output(true, "calling " + hadPendingURL);
                MemoryStream memStreamHadPending = new MemoryStream(myWebClient.DownloadData(hadPendingURL));
                string pendrtn = (string)hadPendingJSONSER.ReadObject(memStreamHadPending);
                Output(true, "call result: " + pendrtn);
                bResult = (pendrtn == "true");
            }
            catch (Exception ex)
            {
                	Output(true, ex.ToString());
            }
            return bResult;
        }
        
        /// <summary>
        /// Appends the MAC directly to getInitURL, performs a GET and deserializes the JSON body
        /// into InitializationData. Network and parse errors reach the caller, which handles them
        /// in the timer handler.
        /// </summary>
        public InitializationData retrieveInitData()
        {
            DataContractJsonSerializer regDataJSONSER = new DataContractJsonSerializer(typeof(InitializationData));

            WebClient myWebClient = new WebClient();
            myWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            myWebClient.Encoding = System.Text.Encoding.UTF8;

            //Get the data
           
            string url = _RegistrationConfig.getInitURL;
            Output(true, "calling: " + url + MAC);
            MemoryStream memStreamRegData = new MemoryStream(myWebClient.DownloadData(url + MAC));
            InitializationData currInitData = (InitializationData)regDataJSONSER.ReadObject(memStreamRegData);
            
            return currInitData;
        }

        /// <summary>
        /// Checks the name with a pattern that requires a letter or digit at both ends and allows
        /// hyphens only in between, so the name needs at least two characters. For example,
        /// KIOSK-01 is accepted, while "A" and "-A" are rejected without any native call. Length is
        /// not checked here. Returns the result of SetCompName, or false when the name is rejected
        /// or an exception occurs.
        /// </summary>
        public bool RenameMachine(string newMachineName)
        {
            StringBuilder uimsgs = new StringBuilder();
            uimsgs.Append("Renaming machine to " + newMachineName + "...");

            bool rval = false;
            try
            {
                Regex r = new Regex("^([a-zA-Z0-9](?:[a-zA-Z0-9-]*[a-zA-Z0-9]))$");
                MatchCollection matches = r.Matches(newMachineName);
                if (matches.Count > 0)
                {
                    rval = NativeMethods.SetCompName(newMachineName);
                    Output(true, rval ? "successfully renamed machine." : "Failure");
                }
                else
                {
                    Output(true, "Failure");
                    Output(true, "Invalid machine name detected, no rename possible.");
                }

            }
            catch (Exception ex)
            {
                Output(true, "Failure");
                Output(true, ex.ToString());
            }
            Output(true, uimsgs.ToString());
            return rval;
            
        }
        /// <summary>
        /// Serializes the RegistrationData (the MAC) to JSON, POSTs it to getKeyURL and returns the
        /// Value of the RegistrationKey object in the response. In type positions, RegistrationKey
        /// names that response type, not the string field. Exceptions reach the timer handler,
        /// which uses them to drive retries.
        /// </summary>
        public string RetrieveRegistrationKey(RegistrationData updata)
        {
            System.Net.WebClient myWebClient = new System.Net.WebClient();
            System.IO.MemoryStream memStreamJson = null;
            System.Runtime.Serialization.Json.DataContractJsonSerializer admJSONser = null; 
            string rtn = "";
            DataContractJsonSerializer adminJSONSER = new DataContractJsonSerializer(typeof(RegistrationData));

            MemoryStream memStreamAdmin = new MemoryStream();
            adminJSONSER.WriteObject(memStreamAdmin, updata);
            byte[] json = memStreamAdmin.ToArray();
                       
            myWebClient.Headers[HttpRequestHeader.ContentType] = "application/json";
            myWebClient.Encoding = System.Text.Encoding.UTF8;

            //Get the data
            string url = _RegistrationConfig.getKeyURL;
            memStreamJson = new System.IO.MemoryStream(myWebClient.UploadData(url,"POST",json));
            admJSONser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(RegistrationKey));
            RegistrationKey returnData = (RegistrationKey)admJSONser.ReadObject(memStreamJson);
            rtn = returnData.Value;


            return rtn;
           
        }


        /// <summary>
        /// Returns the address of the first interface with a non-empty physical address, formatted
        /// as dash-separated upper-case hex pairs; bytes 00 1A 2B 3C 4D 5E become
        /// 00-1A-2B-3C-4D-5E. Returns an empty string when there are no interfaces or none has an
        /// address. Which adapter wins depends on enumeration order, so Window_Loaded saves the
        /// result to MAC.txt.
        /// </summary>
        public String ObtainMAC()
        {
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            if (nics == null || nics.Length < 1)
            {
                Output(true, "  No network interfaces found.");
                return "";
            }
            StringBuilder physicalAddressString = new StringBuilder();
            Output(true, "  Number of interfaces .................... : " + nics.Length);
            int ctr = 1;
            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties properties2 = adapter.GetIPProperties();
                StringBuilder currNetworkAdapterInfo = new StringBuilder();
                currNetworkAdapterInfo.AppendLine("Interface " + ctr + ": ");
                currNetworkAdapterInfo.AppendLine(adapter.NetworkInterfaceType.ToString());
                string mac = adapter.GetPhysicalAddress().ToString();
                currNetworkAdapterInfo.AppendLine(mac);
                Output(true, currNetworkAdapterInfo.ToString());
                ctr++;
                // Interfaces without a hardware address, such as loopback, produce an empty string
                // here and are skipped.
                if (mac.Length > 0)
                {
                    Output(true, "Found valid MAC address");
                    PhysicalAddress address = adapter.GetPhysicalAddress();
                    byte[] bytes = address.GetAddressBytes();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        physicalAddressString.Append(bytes[i].ToString("X2"));
                        if (i != bytes.Length - 1)
                        {
                            physicalAddressString.Append("-");
                        }
                    }
                    break;
                }
                else
                {
                    Output(true, "Not a valid MAC address.");
                }
            }

            Output(true, "FindMAC result: " + physicalAddressString.ToString());
            return physicalAddressString.ToString();
        }

        /// <summary>
        /// Application shutdown raises the Exit event, so Current_Exit logs and turns off tracing.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The touch handler sets ShutdownMode before calling Shutdown, which also raises Exit and
        /// runs Current_Exit.
        /// </summary>
        private void button1_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            Application.Current.Shutdown();

        }
    }
}
