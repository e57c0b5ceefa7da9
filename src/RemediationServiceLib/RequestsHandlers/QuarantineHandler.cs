/*
 * Quarantines a file. It checks for false positives, optionally terminates processes running from
 * the file, backs the file up to the quarantine archive, saves its metadata, and deletes the
 * original unless the type is BackupFileOnly. Client constructors take either a path or the file's
 * bytes. The resume constructor only stores the id, and ExecuteOperation reloads the rest from the
 * database. If the resumed request was waiting for a reboot, the false-positive check, termination
 * and backup are skipped. Only the delete step runs again. RequestHandlerBase drives the order:
 * AddRequestDetails, then ExecuteOperation, then SaveMetadata and the termination rows from inside
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using RemediationCommon;
using Telemetry;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using QuarantineOperationsLib;
using RemediationCommon.Misc;

namespace RemediationServiceLib
{
    // inherited from RequestHandlerBase, so we can call operations like quarantine/restore
    internal sealed class QuarantineHandler : RequestHandlerBase
    {
        /// <summary>
        /// For the bytes constructor this holds the given file name; for resumed requests it is
        /// filled in by HandleUnfinishedRequest.
        /// </summary>
        private string _filePath;
        /// <summary>
        /// When non-null, the stream backup is used and symlinks are not followed.
        /// </summary>
        private byte[] _fileContent;
        private RemediationType _remediationType;
        private readonly bool _ignoreReputation;
        private bool _isFileStream;
        /// <summary>
        /// Non-zero only for resumed requests; the client constructors leave it 0.
        /// </summary>
        private long _unfinishedRequestId;
        /// <summary>
        /// Set only by HandleUnfinishedRequest when the stored status is PendingReboot.
        /// </summary>
        private bool _isDeleteAfterReboot = false;

        /// <summary>
        /// Everything other than the id is loaded later in HandleUnfinishedRequest;
        /// _ignoreReputation stays false.
        /// </summary>
        public QuarantineHandler(long unfinishedRequestId) : base(unfinishedRequestId, RequestType.QuarantineFile)
        {
            _unfinishedRequestId = unfinishedRequestId;
        }

        // ctor for file name only (to be used by client)
        public QuarantineHandler(string path, RemediationType type, bool ignoreReputation, string incidentId, long requestId, bool isFileStream = false) :
            base(requestId, RequestType.QuarantineFile)
        {
            _ignoreReputation = ignoreReputation;
            _filePath = path;
            _requestInfo.IncidentId = incidentId;
            // A new quarantine uses the request's own id as its quarantine id.
            _requestInfo.QuarantineId = requestId;
            _remediationType = type;
            _isFileStream = isFileStream;
        }

        // ctor for file content (to be used by client)
        public QuarantineHandler(string fileName, byte[] fileContent, string incidentId, long requestId, bool isFileStream = false) :
            base(requestId, RequestType.QuarantineFile)
        {
            _requestInfo.IncidentId = incidentId;
            _fileContent = fileContent;
            _requestInfo.QuarantineId = requestId;
            _filePath = fileName;
            _isFileStream = isFileStream;
        }

        /// <summary>
        /// Writes the QuarantineRequest row that later lookups by request id read back for the
        /// path, incident and file-stream flag.
        /// </summary>
        protected override void AddRequestDetails()
        {
            var qr = new QuarantineRequest()
            {
                RequestId = _requestInfo.RequestId,
                IncidentId = _requestInfo.IncidentId,
                FilePath = _filePath,
                IsFileStream = _isFileStream
            };

            _db.AddRequest(qr);
        }

        protected override void ExecuteOperation()
        {
            // Must run first, since everything below reads _filePath and _remediationType.
            if (_unfinishedRequestId != 0)
            {
                HandleUnfinishedRequest();
            }

            CallbackLogManager.Instance.InfoFormat(_source, "ExecuteOperation called for file {0}", _filePath);

            using (new WowHelper(_filePath))
            {
                // Byte content is quarantined without flags, while a path-based request follows
                // symlinks.
                var flags = _fileContent != null ? QuarantineOperationsFlags.None : QuarantineOperationsFlags.FollowSymlinks;
                using (var operations = new QuarantineOperations(_filePath, _fileContent, flags))
                {
                    if (!_isDeleteAfterReboot)
                    {
                        FileMetadata metadata = null;
                        var clientType = RequestIdHelper.GetClientFromRequestId(_requestInfo.RequestId);
                        // Runs before any termination or backup, so if it throws, nothing has been
                        // stopped or copied yet.
                        operations.CheckFalsePositives(_ignoreReputation);
                        // BackupFileOnly leaves both the running processes and the original file
                        // in place.
                        if (_remediationType != RemediationType.BackupFileOnly)
                        {
                            TerminateProcessIfNeeded();
                        }

                        if (_fileContent != null)
                        {
                            metadata = operations.BackupFileStream(clientType);
                        }
                        else
                        {
                            metadata = operations.BackupFile(clientType);
                        }

                        TelemetryHelper.Instance.SetFileMetadata(metadata);
                        // The quarantine row is saved only after the backup has returned metadata.
                        SaveMetadata(metadata);
                    }

                    // Deletion comes last, so a failure here still leaves the archive and its
                    // database row.
                    if (_remediationType != RemediationType.BackupFileOnly)
                    {
                        operations.DeleteFile();
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the stored request. The _requestInfo.RequestId here equals _unfinishedRequestId,
        /// so the quarantine id and the lookups all use the original request id.
        /// </summary>
        private void HandleUnfinishedRequest()
        {
           
            RemediationDBLib.Request currReq;
            _db.GetRequest(_unfinishedRequestId, out currReq);

            QuarantineRequest quarantineReq = new QuarantineRequest();
            quarantineReq.GetRequestById(_unfinishedRequestId);
            _requestInfo.QuarantineId = _requestInfo.RequestId;
            _requestInfo.IncidentId = quarantineReq.IncidentId;

            // If no path is stored, it falls back to the helper lookup, which returns null on
            // failure.
            _filePath = quarantineReq.FilePath ?? RequestHandlerHelper.GetOriginalFilePath(_db,_requestInfo.QuarantineId);
            _isFileStream = RequestHandlerHelper.GetIsFileStream(_db, _requestInfo.QuarantineId);
            // Resumed requests always redo the full quarantine and delete.
            _remediationType = RemediationType.QuarantineAndDeleteFile;

            if (currReq.Status == RequestStatus.PendingReboot)
            {
                _isDeleteAfterReboot = true;
                using (new WowHelper(_filePath))
                {
                    // The file still existing after the reboot counts as Failed. ProcessRequest
                    // later sets the final status from the outcome of ExecuteOperation.
                    currReq.Status = (File.Exists(_filePath)) ? RequestStatus.Failed : RequestStatus.Succeeded;
                }
            }
            _requestInfo.Status = currReq.Status;
        }

        /// <summary>
        /// Builds the quarantine row. It reads the archive's size from disk, so the archive file
        /// must exist. It converts the MD5 hex string to bytes, and stores missing attributes as 0.
        /// </summary>
        public RemediationDBLib.Quarantine MetadataToQuarantine(FileMetadata metadata)
        {
            FileSecurityInfo fsecurity = FileSecurityConverter.ToFileSecurityInfo(metadata.Sddl);

            var fileInfo = new FileInfo(metadata.QuarantinePath);
            var archiveSize = (ulong)fileInfo.Length;

            var q = new RemediationDBLib.Quarantine
            {
                RequestId = _requestInfo.RequestId,
                ArchivePath = metadata.QuarantinePath,
                ArchiveSize = archiveSize,
                MD5 = StringHelper.HexStringToByteArray(metadata.MD5HashString),
                Size = (ulong)metadata.OriginalFileSize,
                Attributes = metadata.Attributes ?? 0,
                LastModificationTime = (DateTime)metadata.LastModificationTime,
                ClientID = metadata.ClientId,
                MachineName = metadata.MachineName,
            };

            return q;
        }

        public void SaveMetadata(FileMetadata metadata)
        {
            var quarantine = MetadataToQuarantine(metadata);
            _db.AddRequest(quarantine);
        }

        /// <summary>
        /// A null creation time means every process found at the path is terminated, whatever its
        /// start time.
        /// </summary>
        private void TerminateProcessIfNeeded()
        {
            IEnumerable<Process> matchProcess = ProcessHelper.GetProcessByPath(_filePath);

            try
            {
                RequestHandlerHelper.TerminateProcessHelper(matchProcess, _ignoreReputation, null);
            }
            finally
            {
                // Runs even when termination throws, so the processes found are recorded either
                // way.
                AddProcessTerminationRequestDetails(matchProcess);
            }
        }

        /// <summary>
        /// Records one row per process, taking the creation time from the process's current
        /// StartTime.
        /// </summary>
        private void AddProcessTerminationRequestDetails(IEnumerable<Process> processes)
        {
            var ptr = new RemediationDBLib.ProcessTerminationRequests();
            foreach (var process in processes)
            {
                var req = new ProcessTerminationRequests.ProcessTerminationRequest()
                {
                    RequestId = _requestInfo.RequestId,
                    Pid = process.Id,
                    Path = _filePath,
                    CreationTime = process.StartTime.ToUnixTimeInMilliseconds(),
                    IgnoreReputation = _ignoreReputation
                };

                ptr.ProcTerminationRequests.Add(req);
            }

            // A single row collection is added, even when no processes were found.
            _db.AddRequest(ptr);
        }

        static readonly Type _source = typeof(QuarantineHandler);
    }
}
