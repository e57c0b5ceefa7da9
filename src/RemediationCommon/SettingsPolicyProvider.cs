/*
 * Keeps the current settings and policy in one singleton. They are loaded from the policy XML file
 * in the data folder when the singleton is built, and reloaded whenever a watcher sees that file
 * created or changed. Load gives defaults when the file is missing and null when it can't be read;
 * a null keeps the old object. Fetch swaps in the new object and raises PolicyReceived under one
 * lock, which the watcher setup shares.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using EPNetUtils.Helper.Log;

namespace RemediationCommon
{
    // the policy and settings, read from RemediationPolicy.xml in the data folder; defaults where it has none
    public class SettingsPolicyProvider
    {
        static readonly Type _source = typeof(SettingsPolicyProvider);
        static readonly SettingsPolicyProvider _instance = new SettingsPolicyProvider();

        public const string PolicyFileName = "RemediationPolicy.xml";

        FileSystemWatcher _watcher;

        SettingsPolicyProvider()
        {
            // A file that can't be read at start still leaves a usable default object.
            SettingsPolicies = Load() ?? new SettingsPolicies();
        }

        public static SettingsPolicyProvider Instance
        {
            get { return _instance; }
        }

        public SettingsPolicies SettingsPolicies { get; private set; }

        public event EventHandler PolicyReceived;

        // the policy is fetched now and again whenever the policy file is written; a file that can't be read leaves the policy in effect
        public void StartFetchPolicy()
        {
            Task.Run(() =>
            {
                lock (_instance)
                {
                    // The watcher is made only once, so repeated calls just fetch again.
                    if (_watcher == null)
                    {
                        _watcher = new FileSystemWatcher(PathProvider.DataFolder, PolicyFileName);
                        _watcher.Created += (sender, e) => Fetch();
                        _watcher.Changed += (sender, e) => Fetch();
                        _watcher.EnableRaisingEvents = true;
                    }
                }
                // The file is fetched right after the watcher starts, so a write that landed
                // before the watcher existed is not missed.
                Fetch();
            });
        }

        void Fetch()
        {
            lock (_instance)
            {
                SettingsPolicies policies = Load();
                if (policies == null)
                {
                    return;
                }
                // The whole new object is swapped in at once, so readers holding the old one keep
                // a consistent copy.
                SettingsPolicies = policies;
                EventHandler handler = PolicyReceived;
                if (handler != null)
                {
                    // Handlers run on the fetching thread while the lock is held.
                    handler(this, EventArgs.Empty);
                }
            }
        }

        static SettingsPolicies Load()
        {
            string path = Path.Combine(PathProvider.DataFolder, PolicyFileName);
            try
            {
                if (File.Exists(path))
                {
                    // Sharing read, write and delete lets the writer keep the file open while it
                    // is read. A half-written file fails to parse and keeps the old policy.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        return (SettingsPolicies)new XmlSerializer(typeof(SettingsPolicies)).Deserialize(stream);
                    }
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(_source, "Failed to read the policy file " + path, e);
                return null;
            }
            return new SettingsPolicies();
        }
    }

    public class SettingsPolicies
    {
        /// <summary>
        /// Public fields with initial values: XmlSerializer builds each object with its defaults
        /// and overwrites only the elements the file contains.
        /// </summary>
        public EFRPolicy EFRPolicy = new EFRPolicy();
        public Settings Settings = new Settings();
    }

    public class EFRPolicy
    {
        public RemediationPolicy RemediationPolicy = new RemediationPolicy();
    }

    public class RemediationPolicy
    {
        public QuarantinePolicy QuarantinePolicy = new QuarantinePolicy();
    }

    public class QuarantinePolicy
    {
        /// <summary>
        /// 1024 * 1024 * 1024 = 1073741824 bytes.
        /// </summary>
        public long MaxQuarantineSizeBytes = 1024L * 1024 * 1024;
        public string QuarantineFolder = PathProvider.QuarantineFolder;
        public string FolderToRestoreImportedFiles = Path.Combine(PathProvider.DataFolder, "Imported");
    }

    public class Settings
    {
        public string Password = "WeldeVel-Quarantine";
        public string DataDirectory = PathProvider.DataFolder;
        public int DumpCycleTime = 30;
        public string FolderToRestoreFileStreams = Path.Combine(PathProvider.DataFolder, "FileStreams");
    }
}
