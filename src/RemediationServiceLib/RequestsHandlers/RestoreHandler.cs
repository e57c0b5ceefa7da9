/*
 * Restores a quarantined file from its archive to a target path: either a custom path, or the
 * original path for ordinary files, or the configured restore folder for file streams. The resume
 * constructor reloads the quarantine id, custom path and flags from the RestorationRequest row
 * that AddRequestDetails saves. The target path is resolved at construction. ExecuteOperation
 * reads the quarantine row, rebuilds the file metadata from the archive, and restores the file. It
 * then optionally deletes the archive and records the restore and delete request ids on the
 * quarantine row.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using QuarantineOperationsLib;
using RemediationCommon.Misc;

namespace RemediationServiceLib
{
    // inherited from RequestHandlerBase, so we can call operations like quarantine/restore
    internal sealed class RestoreHandler : RequestHandlerBase
    {
        /// <summary>
        /// Target path resolved at construction by GetRestorePath.
        /// </summary>
        private string _filePath;
        private readonly FileRestoreFlags _flags;
        private readonly string _customRestorePath;

        // ctor used when loading unfinished request
        public RestoreHandler(long unfinishedRequestId) : base(unfinishedRequestId, RequestType.RestoreFile)
        {
            RemediationDBLib.Request currReq;
            _db.GetRequest(unfinishedRequestId, out currReq);

            // Reads back what AddRequestDetails stored for this request.
            RestorationRequest restoreReq = new RestorationRequest();
            restoreReq.GetRequestById(unfinishedRequestId);
            _requestInfo.QuarantineId = restoreReq.QuarantineId;
            _customRestorePath = restoreReq.CustomRestorePath;
            _flags = restoreReq.Flags;

            _filePath = GetRestorePath(_customRestorePath, _requestInfo.QuarantineId);
        }

        public RestoreHandler(long requestId, long quarantineId, string customRestorePath, FileRestoreFlags flags) : base(requestId, RequestType.RestoreFile)
        {            
            _requestInfo.QuarantineId = quarantineId;
            _flags = flags;
            _customRestorePath = customRestorePath;
            
            _filePath = GetRestorePath(customRestorePath, quarantineId);
        }

        /// <summary>
        /// A custom path is used as given. Otherwise the original path is used, and for file
        /// streams it is combined under the configured restore folder. Example: the relative name
        /// "a.bin" with the folder "C:\R" gives "C:\R\a.bin". For ordinary files a null lookup
        /// result is returned as is.
        /// </summary>
        private string GetRestorePath(string customRestorePath, long quarantineId)
        {
            if (customRestorePath != null)
            {
                return customRestorePath;
            }
            var path = RequestHandlerHelper.GetOriginalFilePath(_db, quarantineId);
            if (RequestHandlerHelper.GetIsFileStream(_db, quarantineId))
            {
                return Path.Combine(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.FolderToRestoreFileStreams, path);
            }
            return path;
        }

        /// <summary>
        /// Saves the fields the resume constructor reads back.
        /// </summary>
        protected override void AddRequestDetails()
        {
            var request = new RestorationRequest
            {
                RequestId = _requestInfo.RequestId,
                QuarantineId = _requestInfo.QuarantineId,
                CustomRestorePath = _customRestorePath,
                Flags = _flags
            };

            _db.AddRequest(request);
        }

        protected override void ExecuteOperation()
        {
            CallbackLogManager.Instance.InfoFormat(_source, "ExecuteOperation called for file {0}", _filePath);

            using (new WowHelper(_filePath))
            {
                // No content and no flags, so symlinks are not followed.
                using (var ops = new QuarantineOperations(_filePath, null, QuarantineOperationsFlags.None))
                {
                    RemediationDBLib.Quarantine quarantine;
                    _db.GetQuarantine(_requestInfo.QuarantineId, out quarantine);

                    // Passed to RestoreFile along with the target path and metadata.
                    var keepOriginalFile = _flags.HasFlag(FileRestoreFlags.KeepOriginalQuarantineFile);

                    var metadata = GetFileMetadataForRestore(quarantine);
                    ops.RestoreFile(
                            _filePath,
                            metadata,
                            keepOriginalFile);
                    
                    TelemetryHelper.Instance.SetFileMetadata(metadata);

                    if (_flags.HasFlag(FileRestoreFlags.DeleteQuarantinedFile))
                    {
                        // The archive is deleted only after RestoreFile returned without throwing.
                        var archiveFullPath = PathProvider.QuarantineFullPath(quarantine.ArchivePath);
                        var fileInfo = new FileInfo(archiveFullPath);
                        fileInfo.Delete();
                        quarantine.DeleteId = _requestInfo.RequestId;
                    }

                    quarantine.RestoreId = _requestInfo.RequestId;
                    // Saves both ids on the quarantine row; DeleteId is set only when the archive
                    // was deleted.
                    quarantine.UpdateDeleteAndRestoreIds();
                }
            }
        }

        /// <summary>
        /// Looks up the quarantine request by the id stored in the quarantine row, to learn whether
        /// the source was a file stream. It reads the metadata from the archive using the
        /// configured password. File streams get default attributes and administrator file
        /// security, and their original path moves under the restore folder, the same way
        /// GetRestorePath does. Ordinary files get security rebuilt from the stored SDDL.
        /// </summary>
        private static FileMetadata GetFileMetadataForRestore(RemediationDBLib.Quarantine quarantine)
        {
            var request = new QuarantineRequest();
            request.GetRequestById(quarantine.RequestId);

            string archiveFullPath = PathProvider.QuarantineFullPath(quarantine.ArchivePath);
            FileMetadata metadata = ZipOperations.GetMetadata(archiveFullPath, SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password);

            // if the original file was a File Stream, we should take different approach
            // if we are not the original user
            if (request.IsFileStream)
            {
                metadata.Attributes = default(FileAttributes);
                metadata.FileSecurity = FileSecurityConverter.MakeAdministratorFileSecurity();
                metadata.OriginalPath = Path.Combine(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.FolderToRestoreFileStreams, metadata.OriginalPath);
                
            }
            else
            {
                metadata.FileSecurity = FileSecurityConverter.MakeFileSecurity(metadata.Sddl);
            } 
            return metadata;
        }

        /// <summary>
        /// Type used to tag this class's log entries.
        /// </summary>
        static readonly Type _source = typeof(RestoreHandler);
    }
}
