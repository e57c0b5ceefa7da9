/*
 * Builds the service's folders under the common application data folder, working them out again on
 * every read.
 */
using System;
using System.IO;

namespace RemediationCommon
{
    public static class PathProvider
    {
        public static string DataFolder
        {
            get
            {
                // The ProgramData variable wins when set; otherwise the platform's common
                // application data folder is used.
                string programData = Environment.GetEnvironmentVariable("ProgramData");
                if (string.IsNullOrEmpty(programData))
                {
                    programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                }
                return Path.Combine(programData, "WeldeVel", "Endpoint Security", "Remediation");
            }
        }

        public static string QuarantineFolder
        {
            get { return Path.Combine(DataFolder, "Quarantine"); }
        }

        public static string WorkingFolder
        {
            get { return Path.Combine(DataFolder, "Working"); }
        }

        public static string CorruptedBackupFolder
        {
            get { return Path.Combine(DataFolder, "CorruptedBackup"); }
        }

        public static string QuarantineFullPath(string name)
        {
            // A rooted name replaces the quarantine folder in Path.Combine rather than going
            // inside it.
            return Path.Combine(QuarantineFolder, name);
        }
    }
}
