/*
 * Backs up a file, or bytes handed in, into a password-protected zip in the quarantine folder,
 * deletes the file, and writes an archive's content back out; a static helper beside these kills
 * processes. When bytes are given, CheckFalsePositives and DeleteFile return at once. Both backup
 * methods gather metadata for Backup, which hashes, names and writes the archive through
 * ZipOperations. It uses the settings password, which RestoreFile also reads with. BackupFile
 * reads the file from disk, so it must run before DeleteFile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using EPNetUtils.Helper.Log;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationServiceContractLib;

namespace QuarantineOperationsLib
{
    [Flags]
    public enum QuarantineOperationsFlags
    {
        None = 0,
        FollowSymlinks = 1
    }

    // backs up, deletes and restores one file (or content sent as bytes)
    public sealed class QuarantineOperations : IDisposable
    {
        static readonly Type _source = typeof(QuarantineOperations);
        /// <summary>
        /// With a null new name, MoveFileEx under this flag registers the file for deletion at the
        /// next restart instead of moving it.
        /// </summary>
        const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        readonly string _path;
        /// <summary>
        /// Non-null means stream mode: these bytes are what gets archived, and there is no disk
        /// file to check or delete.
        /// </summary>
        readonly byte[] _content;

        public QuarantineOperations(string path) : this(path, null, QuarantineOperationsFlags.None)
        {
        }

        public QuarantineOperations(string path, byte[] content, QuarantineOperationsFlags flags)
        {
            _content = content;
            // The path is resolved once here, so checks, backup and deletion all act on the link's
            // target, not on the link.
            _path = flags.HasFlag(QuarantineOperationsFlags.FollowSymlinks) ? ResolveLink(path) : path;
        }

        static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        static string Password
        {
            get { return SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password; }
        }

        // the product's own install folder and the operating system's folders, where the platform names them
        public void CheckFalsePositives(bool ignoreReputation)
        {
            if (ignoreReputation || _content != null)
            {
                return;
            }
            // Normalising first lets the prefix test see through relative and ".." segments:
            // "C:\Temp\..\Windows\a.exe" becomes "C:\Windows\a.exe" and is caught.
            string fullPath = Path.GetFullPath(_path);
            string[] protectedFolders =
            {
                AppDomain.CurrentDomain.BaseDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.System)
            };
            // GetFolderPath gives an empty string for a folder the platform lacks; left in, it
            // would become a bare separator prefix that matches every rooted path.
            foreach (string folder in protectedFolders.Where(f => !string.IsNullOrEmpty(f)))
            {
                // Trimming and re-adding one separator makes "C:\Windows" and "C:\Windows\" the
                // same prefix. It also keeps a sibling such as "C:\WindowsApps" from matching;
                // case is ignored.
                if (fullPath.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FalsePositiveDeletionException(string.Format("{0} is a protected file and is not remediated", fullPath));
                }
            }
        }

        public FileMetadata BackupFile(ClientIdentifier client)
        {
            var info = new FileInfo(_path);
            if (!info.Exists)
            {
                throw new FileNotFoundException("Could not find file '" + _path + "'", _path);
            }
            // The whole file is read into memory. Of its security descriptor, only the access
            // rules (DACL) are kept, and only on Windows.
            return Backup(File.ReadAllBytes(_path), new FileMetadata
            {
                OriginalPath = info.FullName,
                Attributes = info.Attributes,
                LastModificationTime = info.LastWriteTimeUtc,
                Sddl = IsWindows ? File.GetAccessControl(_path).GetSecurityDescriptorSddlForm(AccessControlSections.Access) : null
            }, client);
        }

        public FileMetadata BackupFileStream(ClientIdentifier client)
        {
            return Backup(_content, new FileMetadata
            {
                OriginalPath = Path.GetFileName(_path),
                Attributes = FileAttributes.Normal,
                LastModificationTime = DateTime.UtcNow,
                IsFileStream = true
            }, client);
        }

        FileMetadata Backup(byte[] content, FileMetadata metadata, ClientIdentifier client)
        {
            string folder = SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.QuarantineFolder;
            Directory.CreateDirectory(folder);
            using (MD5 md5 = MD5.Create())
            {
                // BitConverter gives "0A-1B-..."; with the dashes removed, the 16-byte MD5 becomes
                // 32 uppercase hex characters.
                metadata.MD5HashString = BitConverter.ToString(md5.ComputeHash(content)).Replace("-", string.Empty);
            }
            // A fresh GUID name ("N": 32 hex digits, no dashes) means backing up the same file
            // twice gives two archives, never one overwritten.
            metadata.QuarantinePath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            metadata.OriginalFileSize = (ulong)content.Length;
            metadata.ClientId = client;
            metadata.MachineName = Environment.MachineName;
            metadata.QuarantineDate = DateTime.UtcNow;
            ZipOperations.Write(metadata.QuarantinePath, Password, content, metadata);
            CallbackLogManager.Instance.InfoFormat(_source, "{0} backed up to {1}", metadata.OriginalPath, metadata.QuarantinePath);
            return metadata;
        }

        // a file that can't go now goes at the next reboot, where Windows takes it; elsewhere the failure stands
        public void DeleteFile()
        {
            if (_content != null)
            {
                return;
            }
            try
            {
                // Clearing the attributes first lets a read-only file be deleted, since
                // File.Delete refuses read-only files.
                File.SetAttributes(_path, FileAttributes.Normal);
                File.Delete(_path);
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                CallbackLogManager.Instance.InfoFormat(_source, "{0} is already gone", _path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // On Windows, a locked or denied file is scheduled for removal, and the caller
                // gets RebootRequiredException with the original error inside. If scheduling
                // fails, or the platform isn't Windows, the original exception is rethrown
                // unchanged.
                if (IsWindows && MoveFileEx(_path, null, MOVEFILE_DELAY_UNTIL_REBOOT))
                {
                    throw new RebootRequiredException(string.Format("{0} is deleted at the next reboot", _path), e);
                }
                throw;
            }
        }

        // an existing file at path is replaced, unless keepOriginalFile
        public void RestoreFile(string path, FileMetadata metadata, bool keepOriginalFile)
        {
            // The archive is read before anything at path is touched, so a missing archive or
            // wrong password leaves an existing file in place.
            byte[] content = ZipOperations.GetContent(metadata.QuarantinePath, Password);
            if (File.Exists(path))
            {
                if (keepOriginalFile)
                {
                    throw new IOException(string.Format("{0} already exists", path));
                }
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            // GetFullPath gives a bare name such as "a.txt" a directory; GetDirectoryName of the
            // bare name is empty, which CreateDirectory rejects.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (FileStream stream = metadata.FileSecurity == null ? File.Create(path) : File.Create(path, 4096, FileOptions.None, metadata.FileSecurity))
            {
                stream.Write(content, 0, content.Length);
            }
            if (metadata.LastModificationTime.HasValue)
            {
                // This is set after writing, since writing the content updates the write time. A
                // Local-kind value is converted to UTC; a Utc one passes unchanged.
                File.SetLastWriteTimeUtc(path, metadata.LastModificationTime.Value.ToUniversalTime());
            }
            if (metadata.Attributes.HasValue && metadata.Attributes.Value != 0)
            {
                File.SetAttributes(path, metadata.Attributes.Value);
            }
        }

        // this service's own process and the system's first processes are never terminated, unless ignoreReputation
        public static void TerminateProcess(Process process, bool ignoreReputation)
        {
            // Refuses the current process and any id of 4 or below; ignoreReputation overrides
            // both.
            if (!ignoreReputation && (process.Id == Process.GetCurrentProcess().Id || process.Id <= 4))
            {
                throw new FalsePositiveTerminationException(string.Format("Process {0} is protected and is not terminated", process.Id));
            }
            process.Kill();
            process.WaitForExit(10000);
        }

        static string ResolveLink(string path)
        {
            if (IsWindows || !File.Exists(path))
            {
                return path;
            }
            // With a null buffer, realpath allocates the result, which must be released with free.
            // A null return on any failure falls back to the original path.
            IntPtr resolved = realpath(path, IntPtr.Zero);
            if (resolved == IntPtr.Zero)
            {
                return path;
            }
            string target = Marshal.PtrToStringAnsi(resolved);
            free(resolved);
            return target;
        }

        public void Dispose()
        {
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        [DllImport("libc")]
        static extern IntPtr realpath(string path, IntPtr resolved);

        [DllImport("libc")]
        static extern void free(IntPtr pointer);
    }
}
