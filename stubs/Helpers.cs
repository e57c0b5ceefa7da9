// Stand-in for the maker's EPNetUtils helpers, which are not this product's and can't be had.
// 32-bit file-system redirection (WowHelper) and the logged-on user's session (ImpersonatorHelper)
// exist only on Windows: here they switch nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace EPNetUtils.Helper
{
    public static class AssemblyHelper
    {
        public static string GetEntryAssemblyVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version.ToString();
        }
    }

    public static class DirectoryHelper
    {
        public static void ForceDeleteDirectory(string path, bool recursive)
        {
            foreach (string entry in Directory.GetFileSystemEntries(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                File.SetAttributes(entry, File.GetAttributes(entry) & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(path, recursive);
        }
    }

    public static class RegistryHelper
    {
        public static RegistryKey OpenKey_Software_x86(bool writable, bool wow64)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, wow64 ? RegistryView.Registry32 : RegistryView.Default)
                              .OpenSubKey("SOFTWARE", writable);
        }

        public static object GetValueByPath(this RegistryKey key, string path, string name)
        {
            using (RegistryKey subKey = key == null ? null : key.OpenSubKey(path))
            {
                return subKey == null ? null : subKey.GetValue(name);
            }
        }
    }

    public static class ProcessHelper
    {
        public static Process GetProcessById(int processId)
        {
            try
            {
                return Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static IEnumerable<Process> GetProcessByPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            // only Windows paths ignore case
            StringComparison comparison = Environment.OSVersion.Platform == PlatformID.Win32NT ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Process.GetProcesses().Where(process =>
            {
                string processPath;
                return TryGetFullPath(process, out processPath) && string.Equals(processPath, fullPath, comparison);
            }).ToList();
        }

        public static bool TryGetFullPath(Process process, out string path)
        {
            try
            {
                path = process.MainModule.FileName;
                return path != null;
            }
            catch (Exception)
            {
                path = null;
                return false;
            }
        }
    }

    public sealed class WowHelper : IDisposable
    {
        public WowHelper(string path)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class ImpersonatorHelper : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public static class Extensions
    {
        static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static string ToPrettySize(this long size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return string.Format("{0:0.##} {1}", value, units[unit]);
        }

        public static long ToUnixTimeInMilliseconds(this DateTime time)
        {
            return (long)(time.ToUniversalTime() - _epoch).TotalMilliseconds;
        }
    }
}

namespace EPNetUtils.Core
{
    public static class Paths
    {
        public static string Log4NetLibraryPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net"); }
        }

        public static string TPCommonDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Common"); }
        }
    }
}

namespace EPNetAssemblyResolver
{
    // resolves assemblies from the added folders; a missing key or folder is skipped
    public static class AssemblyResolver
    {
        static readonly List<string> _directories = new List<string>();

        static AssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string fileName = new AssemblyName(args.Name).Name + ".dll";
                lock (_directories)
                {
                    string file = _directories.Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists);
                    return file == null ? null : Assembly.LoadFrom(file);
                }
            };
        }

        public static void AddDirectory(string directory)
        {
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                lock (_directories)
                {
                    _directories.Add(directory);
                }
            }
        }

        public static void AddDirectoryFromSoftwareRegistry(string keyPath, string valueName)
        {
            try
            {
                AddDirectory(EPNetUtils.Helper.RegistryHelper.GetValueByPath(EPNetUtils.Helper.RegistryHelper.OpenKey_Software_x86(false, true), keyPath, valueName) as string);
            }
            catch (Exception)
            {
            }
        }
    }
}
