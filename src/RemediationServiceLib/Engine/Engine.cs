/*
 * Runs the remediation service through one shared Engine. The static constructor registers
 * assembly lookup directories and logging before the instance is first used. Start then prepares
 * folders, telemetry, the database, the policy subscription and the named-pipe WCF host in that
 * order. Requests left unfinished in the database are restarted on pool threads and tracked so
 * Shutdown can wait for them. Periodic jobs are registered with the shared Scheduler and kept in a
 * list so Shutdown can remove them. The quarantine size task also runs directly whenever a
 * received policy's limit is below the current quarantine size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using EPNetAssemblyResolver;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.FailureHandling;
using EPNetUtils.Helper.Tasks;
using EPNetUtils.Helper.Log;

using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationCommon.Misc;
using RemediationCommon.Telemetry;

using RemediationDBLib;

using RemediationServiceContractLib;

using RemediationServiceLib.Engine.Tasks;

using Telemetry;
using Telemetry.Core.Tasks;

namespace RemediationServiceLib.Engine
{
    /// <summary>
    /// Lifecycle stage written by Start and Shutdown. Off is the enum's default value, so a new
    /// Engine reports IsShutdown as true until Start sets Initializing.
    /// </summary>
    public enum EngineStatus
    {
        Off,
        Initializing,
        Running,
        ShuttingDown
    }

    /// <summary>
    /// Service host
    /// Initializes the service, DB, request handling
    /// </summary>
    public class Engine
    {
        // Singleton instance
        static readonly Engine _instance;

        /// <summary>
        /// A static constructor runs once, before the first access to Instance. The empty instance
        /// constructor depends on nothing, so creating _instance before resolver and logging setup
        /// is harmless.
        /// </summary>
        static Engine()
        {
            _instance = new Engine();

            // Registers the lookup directories before InitLogging, so they are known to the
            // resolver before any logging code runs.
            ResolveRemoteDependencies();
            InitLogging();
        }

        /// <summary>
        /// Passed as the source type on every log call made by the engine.
        /// </summary>
        Type _source = typeof(Engine);

        /// <summary>
        /// Set by InitServiceHost, then aborted and cleared in Shutdown. The null check there lets
        /// Shutdown run even if Start failed before the host opened.
        /// </summary>
        static ServiceHost _host;
        EngineStatus _state;
        /// <summary>
        /// Every task handed to Scheduler.instance is also added here, so Shutdown can remove each
        /// one.
        /// </summary>
        List<ScheduledTask> _scheduledTasks = new List<ScheduledTask>();
        /// <summary>
        /// Tasks restarted by ProcessUnfinishedRequests. Shutdown waits on this list.
        /// </summary>
        List<Task> _unfinishedRequests = new List<Task>();

        // Singleton c'tor
        Engine()
        {
        }

        public static Engine Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Any failure is logged and rethrown. _state then stays Initializing, and steps that
        /// already ran, such as an opened host, are not undone here.
        /// </summary>
        public void Start()
        {
            try
            {
                _state = EngineStatus.Initializing;

                CallbackLogManager.Instance.InfoFormat(_source, "-------------- Service version: '{0}' started --------------", AssemblyHelper.GetEntryAssemblyVersion());

                // in debug mode we don't catch unhandled exceptions so the application crashes the process and the debugger attaches.
                if (!Debugger.IsAttached)
                {
                    // this function is triggered when an exception isn't handled (only as the last attempt before the process ends).
                    AppDomain.CurrentDomain.UnhandledException += OnCurrentDomain_UnhandledException;
                }

                // Must come before InitDb, which is given DataFolder and WorkingFolder.
                CreateFolders();
                InitTelemetry();
                InitDb();
                // Subscribing before StartFetchPolicy means a policy delivered by that fetch
                // already reaches OnPolicyReceived.
                SetupCallbacks();
                InitiateGetPolicy();
                InitServiceHost();

                // Pending requests are restarted before the state becomes Running. The scheduled
                // tasks are set up only afterwards.
                ProcessUnfinishedRequests();
                _state = EngineStatus.Running;

                ConfigureTasks();
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.Error(_source, "Service initialization failed", exception, TelemetryStability.HandledException);
                throw;
            }
        }

        void ConfigureTasks()
        {
            ConfigureTelemetryPing();
            ConfigureQuarantineSizeManagement();
            ConfigureDeleteExpiredDumpFiles();
            ConfigureSessionStatistics();
        }

        void InitServiceHost()
        {             
            // The base address is the named-pipe URI. The endpoint's empty address below makes it
            // listen at that base.
            _host = new ServiceHost(typeof(RemediationService), new Uri(RemediationServiceContrac.RemediationPipeUri));
            
             
            // ReceiveTimeout of TimeSpan.MaxValue stops the binding from closing idle client
            // sessions after its default receive timeout.
            _host.AddServiceEndpoint(typeof(IRemediationService),
                                     new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue },
                                     string.Empty);

            _host.Open();
        }

        void InitTelemetry()
        {
            // Reading Instance forces the telemetry singleton to be created at this point in
            // Start. The local variable is not used after that.
            EPTelemetry init = EPTelemetry.Instance;
        }

        static void InitDb()
        {
            // Initialize receives the folders, including the working folder that CreateFolders has
            // just emptied. ConfigureDB runs after Initialize.
            RemediationDB.Initialize(PathProvider.DataFolder, PathProvider.WorkingFolder, PathProvider.CorruptedBackupFolder);
            RemediationDB.ConfigureDB();
        }

        void CreateFolders()
        {
            if (!Directory.Exists(PathProvider.DataFolder))
            {
                Directory.CreateDirectory(PathProvider.DataFolder);
            }

            if (!Directory.Exists(PathProvider.QuarantineFolder))
            {
                Directory.CreateDirectory(PathProvider.QuarantineFolder);
            }

            // The working folder is deleted with its contents and recreated on every start, so
            // nothing from an earlier run stays in it.
            if (Directory.Exists(PathProvider.WorkingFolder))
            {
                DirectoryHelper.ForceDeleteDirectory(PathProvider.WorkingFolder, true);
            }

            Directory.CreateDirectory(PathProvider.WorkingFolder);
        }

        void CheckExecutableSignature()
        {
            string skipSigCheck = EPNetUtils.Helper.RegistryHelper.OpenKey_Software_x86(false, true)
                                                .GetValueByPath("WeldeVel\\Endpoint Security\\Remediation", "SkipSignatureCheck") as string;

            if (skipSigCheck == null)
            {
                Process proc = Process.GetCurrentProcess(); // The process executable
                
                ProcessModule mod = proc.MainModule; // Get the main module (executable) 

                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(mod.FileName));
                string subject = cert.Subject;

                if (subject.Contains("WeldeVel Software Technologies Ltd.") || subject.Contains("Microsoft Corporation"))
                {
                    cert.Verify();
                    return; 
                }
            
                string str = String.Format("{0} does not sign correctly", Process.GetCurrentProcess().ProcessName);
                CallbackLogManager.Instance.Error(_source, str);
                throw new CryptographicException(str);
            }
        }

        void SetupCallbacks()
        {
            SettingsPolicyProvider.Instance.PolicyReceived += OnPolicyReceived;
        }

        void InitiateGetPolicy()
        {
            SettingsPolicyProvider.Instance.StartFetchPolicy();
        }

        /// <summary>
        /// Creates the log helper from the Log4net.config file under %ProgramData% only when no
        /// instance exists yet. It then adds Loghelper.Instance to CallbackLogManager.Instance
        /// through that type's += operator.
        /// </summary>
        static void InitLogging()
        {
            if (!Loghelper.HasInstance())
            {
                Loghelper.CreateInstance(Environment.ExpandEnvironmentVariables(Path.Combine("%ProgramData%\\Weldevel\\Endpoint Security\\Remediation", "Log4net.config")));
            }

            CallbackLogManager instance = CallbackLogManager.Instance;
            instance += Loghelper.Instance;
        }

        /// <summary>
        /// Adds the log4net library path, the common directory, and the InstallDir value read from
        /// a software registry key as places to search for assemblies.
        /// </summary>
        static void ResolveRemoteDependencies()
        {
            AssemblyResolver.AddDirectory(Paths.Log4NetLibraryPath);
            AssemblyResolver.AddDirectory(Paths.TPCommonDirectory);
            AssemblyResolver.AddDirectoryFromSoftwareRegistry("WeldeVel\\Endpoint Security\\Reputation", "InstallDir");
        }

        /// <summary>
        /// Indicate if the service is shutdown
        /// </summary>
        internal bool IsShutdown()
        {
            return _state == EngineStatus.Off;
        }

        #region Crash handling

        /// <summary>
        /// Attached only when no debugger was present at Start. Each crash step runs inside one try
        /// block, so a failure skips the remaining steps, and the error is logged.
        /// </summary>
        void OnCurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;

            // crashContent stays null if GetCrashContent throws. It is still passed to
            // WriteCrashEventLogAndExit, which runs after the try and catch whatever happened
            // inside.
            string crashContent = null;

            try
            {
                // Gather crash information
                crashContent = UnhandledExceptionHelper.GetCrashContent(ex, e.IsTerminating);

                // Commit crash information to log and event log
                UnhandledExceptionHelper.WriteCrashLog(Path.Combine(PathProvider.DataFolder, "RemediationUnhlandledEx.txt"), crashContent, ex);
                UnhandledExceptionHelper.WriteCrashEventLog("RemediationService", crashContent);

                // try to create a dump file in the data directory

                UnhandledExceptionHelper.WriteCrashDump(PathProvider.DataFolder);

                // Only the stack trace, message, terminating flag and HResult carry data. Every
                // other argument is an empty string or zero.
                EPTelemetry.Instance.PostTelemetry(TelemetryStability.UnhandledException,
                    ex.StackTrace,
                    string.Empty, // outExePath
                    ex.Message,
                    e.IsTerminating.ToString(),
                    string.Empty, // myAppVersion
                    string.Empty, // myAppHash
                    string.Empty, // myPid
                    0, // memoryUsage
                    0, // usedCpuRate
                    0, // idleTime
                    0, // kernelTime
                    0, // userTime
                    0, // osCpuRate
                    0, // osAvailableMemory
                    0, // osTotalMemory
                    ex.HResult, // expCode
                    string.Empty); // execParams
            }
            catch (Exception ex2)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred in RemediationServiceHost.CurrentDomain_UnhandledException - Exception={0}", ex2.ToString());
            }

            // Crash!
            UnhandledExceptionHelper.WriteCrashEventLogAndExit(crashContent, ex);
        }

        #endregion

        /// <summary>
        /// Compares the new policy's MaxQuarantineSizeBytes with the size stored in the database.
        /// If the limit is smaller, it runs a one-off QuarantineSizeManagementTask.
        /// </summary>
        void OnPolicyReceived(object sender, EventArgs e)
        {
            long maxSize = SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.MaxQuarantineSizeBytes;

            if (maxSize < RemediationDB.GetQuarantineSize())
            {
                QuarantineSizeManagementTask quarantineSizeManagement = new QuarantineSizeManagementTask();
                quarantineSizeManagement.taskName = "Enforce maximum quarantine size (after policy update)";
                quarantineSizeManagement.startsAt = DateTime.Now;
                quarantineSizeManagement.occurTimes = 1;
                // Run is called directly on the thread that raised PolicyReceived. The task is not
                // given to the Scheduler, so taskName, startsAt and occurTimes are not used here.
                quarantineSizeManagement.Run(null);
            }
        }

        /// <summary>
        /// Runs in this order: mark ShuttingDown, unregister client callbacks, remove scheduled
        /// tasks, abort the host, wait for restarted requests, then mark Off. Any exception is
        /// logged and rethrown, leaving the state at ShuttingDown.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                _state = EngineStatus.ShuttingDown;

                CallbackLogManager.Instance.Info(_source, "Service is shutting down");

                ClientCallback.UnregisterAll();

                // Removes every task added by the Configure methods, so none of them starts again
                // after shutdown.
                _scheduledTasks.ForEach(task => Scheduler.instance.RemoveTask(task, false));

                if (_host != null)
                {
                    // Abort tears down the WCF host at once, without waiting for in-progress calls
                    // to finish as Close would.
                    _host.Abort();
                    _host = null;
                }

                // Waits on the whole list, but only when at least one of its tasks has status
                // Running.
                if (IsUnfinishedRequestsProcessing)
                {
                    Task.WaitAll(_unfinishedRequests.ToArray()); // Waiting for unfinished requests to complete
                }

                _state = EngineStatus.Off;

                CallbackLogManager.Instance.Info(_source, "-------------- Service shutdown -------------- ");
            }
            catch (Exception exception)
            {
                CallbackLogManager.Instance.Error(_source, "Service shutdown failed", exception, TelemetryStability.HandledException);
                throw;
            }
        }

        /// <summary>
        /// Process unfinished requests
        /// After reboot, restart the unfinished requests.
        /// </summary>
        internal void ProcessUnfinishedRequests()
        {
            // Clear drops any tasks tracked from an earlier call. Each stored request gets one
            // task, which is started on the thread pool, so Start does not wait for it.
            IList<RemediationDBLib.Request> requests = RemediationDB.GetUnfinishedRequests();

            _unfinishedRequests.Clear();

            foreach (RemediationDBLib.Request request in requests)
            {
                // The Task getter builds a new, unstarted Task on every read, so it is read once.
                // The same object is then tracked and started.
                Task task = new UnfinishedRequestTask(request).Task;
                _unfinishedRequests.Add(task);

                Task.Factory.StartNew(() => task.Start()); 
            }
        }

        /// <summary>
        /// Only Running counts. Tasks that are waiting to run or already finished do not count.
        /// </summary>
        internal bool IsUnfinishedRequestsProcessing
        {
            get { return _unfinishedRequests.Any(t => t.Status == TaskStatus.Running); }
        }

        /// <summary>
        /// Like the other Configure methods, a scheduling failure is only logged, so the remaining
        /// tasks are still set up. The first run happens at once and repeats every 15 days.
        /// </summary>
        internal void ConfigureDeleteExpiredDumpFiles()
        {
            try
            {
                DeleteExpiredDumpFilesTask deleteDumpFiles = new DeleteExpiredDumpFilesTask();
                deleteDumpFiles.taskName = "Delete expired dump files (bi-monthly)";
                deleteDumpFiles.startsAt = DateTime.Now;
                deleteDumpFiles.occursEach = TimeSpan.FromDays(15);
                // int.MaxValue repetitions make the job repeat for as long as the service runs.
                deleteDumpFiles.occurTimes = int.MaxValue;
                Scheduler.instance.ScheduleTask(deleteDumpFiles);
                _scheduledTasks.Add(deleteDumpFiles);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "Failed to create ScheduleTask for DeleteExpiredDumpFilesTask", ex);
            }
        }

        /// <summary>
        /// Schedules statistics sending to start at once and repeat daily. IncidentStatisticsTask
        /// limits each batch to the last day.
        /// </summary>
        internal void ConfigureSessionStatistics()
        {
            try
            {
                var incidentStatistics = new IncidentStatisticsTask();
                incidentStatistics.taskName = "Send Remediation statistics";
                incidentStatistics.startsAt = DateTime.Now;
                incidentStatistics.occursEach = TimeSpan.FromDays(1);
                incidentStatistics.occurTimes = int.MaxValue;
                Scheduler.instance.ScheduleTask(incidentStatistics);
                _scheduledTasks.Add(incidentStatistics);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "Failed to create ScheduleTask for ConfigureSessionStatistics", ex);
            }
        }

        internal void ConfigureTelemetryPing()
        {
            try
            {
                // The name and the repeat rule come from WeeklyPingTask's constructor.
                // TelemetryStatistics.PingReputation is passed as the second argument.
                var telemetryTask = new WeeklyPingTask("Remediation Telemetry ping (weekly)", TelemetryStatistics.PingReputation);
                Scheduler.instance.ScheduleTask(telemetryTask);
                _scheduledTasks.Add(telemetryTask);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "Failed to create ScheduleTask for TelemetryPingTask", ex);
            }
        }

        internal void ConfigureQuarantineSizeManagement()
        {
            try
            {
                QuarantineSizeManagementTask quarantineSizeManagement = new QuarantineSizeManagementTask();
                quarantineSizeManagement.taskName = "Enforce maximum quarantine size (bi-monthly)";
                // Starts five minutes after ConfigureTasks runs, then repeats every 15 days.
                quarantineSizeManagement.startsAt = DateTime.Now.AddMinutes(5);
                quarantineSizeManagement.occursEach = TimeSpan.FromDays(15);
                quarantineSizeManagement.occurTimes = int.MaxValue;
                Scheduler.instance.ScheduleTask(quarantineSizeManagement);
                _scheduledTasks.Add(quarantineSizeManagement);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "Failed to create ScheduleTask for QuarantineSizeManagementTask", ex);
            }
        }
    }  

    /// <summary>
    /// Shrinks the quarantine when the size stored in the database is above the policy maximum. It
    /// deletes entries until the size is down to 80% of the maximum, not just back under it.
    /// </summary>
    public class QuarantineSizeManagementTask : ScheduledTask
    {
        #region Fields

        /// <summary>
        /// The fraction of the maximum that the quarantine is trimmed down to when the maximum is
        /// exceeded.
        /// </summary>
        static internal double QuarantineSizeThreshold = 0.8;
        Type _source = typeof(QuarantineSizeManagementTask);

        #endregion

        /// <summary>
        /// GetHashCode returns an int between -2^31 and 2^31-1, so the result lies between 2^31 and
        /// 3·2^31-1. It is always above int.MaxValue. For example, a hash of -5 gives 4294967291.
        /// </summary>
        static internal long GetRandomRequestId()
        {
            int uniqueHashCode = Guid.NewGuid().GetHashCode();
            return (1L << 32) + uniqueHashCode;
        }

        #region ScheduledTask override

        public override void Run(object state)
        {
            CallbackLogManager.Instance.Debug(_source, "QuarantineSizeManagementTask is running...");

            // Aligns the database with the quarantine folder before the size is read, so the
            // comparison uses the current contents. The false/true argument differs between this
            // call and the one after deletion.
            QuarantineImportManagement.SyncDbAndQuarantineFolder(false);

            //Get quarantine Size and Max Size
            long maxSize = SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.MaxQuarantineSizeBytes;
            long quarantineSize = RemediationDB.GetQuarantineSize();

            CallbackLogManager.Instance.DebugFormat(_source, string.Format("Current quarantine size: {0} bytes", quarantineSize));

            if (quarantineSize > maxSize)
            {
                //Calculate extra bytes
                double threshold = QuarantineSizeThreshold * maxSize;
                // Example: max 1000 bytes and current 1200 gives a threshold of 800 and extraBytes
                // of 400. If current equals max, nothing is deleted, because the check above uses
                // a strict greater-than.
                long extraBytes = (long)(quarantineSize - threshold);

                CallbackLogManager.Instance.InfoFormat(_source, string.Format("Quarantine storage ({0}) is above maximum size ({1}), clearing {2}",
                    quarantineSize.ToPrettySize(),
                    maxSize.ToPrettySize(),
                    extraBytes.ToPrettySize()));

                // The database picks the entries whose deletion covers extraBytes. A null result
                // is treated as an empty list.
                IEnumerable<long> filesToDelete = RemediationDB.GetQuarantineListByQuota(extraBytes) ?? Enumerable.Empty<long>();
                CallbackLogManager.Instance.Info(_source, string.Format("{0} files will be deleted", filesToDelete.Count()));
                foreach (long file in filesToDelete)
                {
                    // Each entry is deleted through the same handler that serves client delete
                    // requests, using a generated id. The handler is disposed after every file.
                    using (DeleteQuarantinedFileHandler handler = new DeleteQuarantinedFileHandler(GetRandomRequestId(), file))
                    {
                        handler.ProcessIncomingRequest();
                    }
                }

                QuarantineImportManagement.SyncDbAndQuarantineFolder(true);
            }
        }
        #endregion
    }

    /// <summary>
    /// Deletes .dmp files in the top level of the policy's data directory once they are older than
    /// DumpCycleTime, counted in days.
    /// </summary>
    public class DeleteExpiredDumpFilesTask : ScheduledTask
    {
        Type _source = typeof(DeleteExpiredDumpFilesTask);

        public override void Run(object state)
        {
            CallbackLogManager.Instance.Debug(_source, "DeleteDumpFilesTask is running...");

            // The file's age comes from a timestamp embedded in its path, not from file system
            // times. A path without a match gives an empty string, which ParseExact rejects with a
            // FormatException, ending the run.
            var re = new Regex(@"\d{2}-\d{2}-\d{4}-\d{2}-\d{2}-\d{2}-\d{3}");
            string[] filePaths = Directory.GetFiles(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.DataDirectory, "*.dmp", SearchOption.TopDirectoryOnly);
            foreach (string file in filePaths)
            {
                var time = DateTime.ParseExact(re.Match(file).ToString(), "dd-MM-yyyy-HH-mm-ss-fff", System.Globalization.CultureInfo.InvariantCulture);
                // TotalDays can be fractional, so a file is deleted only once its age is strictly
                // greater than DumpCycleTime days.
                if ((DateTime.UtcNow - time).TotalDays > SettingsPolicyProvider.Instance.SettingsPolicies.Settings.DumpCycleTime)
                {
                    File.Delete(file);
                }
            }
        }
    }
}
