/*
 * Deletes a file from disk as a DELETE request, implementing RequestHandlerBase's
 * AddRequestDetails and ExecuteOperation. A handler is built either from a path for a new request
 * or from the id of an unfinished request. In the second case ExecuteOperation first reloads the
 * path and reputation flag from the stored deletion row. It then requires the file to exist, runs
 * the false-positive check and deletes the file through QuarantineOperations. The existence check
 * and the deletion both happen inside a WowHelper scope for the path.
 */
namespace RemediationServiceLib
{
    using System;
    using System.IO;
    using EPNetUtils.Helper;
    using EPNetUtils.Helper.Log;
    using QuarantineOperationsLib;
    using RemediationCommon.Helper;
    using RemediationDBLib;
    using RemediationServiceContractLib;
    using RemediationServiceLib.Helper;

    sealed class DeleteHandler : RequestHandlerBase
    {
        private static readonly Type _source = typeof(DeleteHandler);

        private bool _ignoreReputation;
        private string _filePath;
        /// <summary>
        /// Stays 0 when the path constructor is used, and that 0 is how ExecuteOperation tells a
        /// new request from one being resumed.
        /// </summary>
        private long _unfinishedRequestId;

        public DeleteHandler(long unfinishedRequestId) : base(unfinishedRequestId, RequestType.DELETE)
        {
            _unfinishedRequestId = unfinishedRequestId;
        }

        public DeleteHandler(string path, bool ignoreReputation, long requestId) : base(requestId, RequestType.DELETE)
        {
            _filePath = path;
            _ignoreReputation = ignoreReputation;
        }

        protected override void AddRequestDetails() 
        {
            DeletionRequest deletion = new DeletionRequest
            {
                RequestId = _requestInfo.RequestId,
                FilePath = _filePath,
                IgnoreReputation = _ignoreReputation
            };
            _db.AddRequest(deletion);
        }

        protected override void ExecuteOperation() 
        {
            // Resuming: this fills _filePath and _ignoreReputation from the database before they
            // are used below.
            if (_unfinishedRequestId != 0)
            {
                HandleUnfinishedRequest();
            }

            CallbackLogManager.Instance.InfoFormat(_source, "ExecuteOperation called for file {0}", _filePath);
            TelemetryHelper.Instance.SetFileInfo(_filePath);
            using (new WowHelper(_filePath))
            {
                if (!File.Exists(_filePath))
                {
                    // A missing file surfaces as FileNotFoundException to the base handler and
                    // ends the operation before any deletion.
                    throw new FileNotFoundException(_filePath);
                }
                using (QuarantineOperations operation = new QuarantineOperations(_filePath))
                {
                    // The reputation check runs before deletion, and _ignoreReputation is passed
                    // to it.
                    operation.CheckFalsePositives(_ignoreReputation);
                    operation.DeleteFile();
                }
            }
        }

        void HandleUnfinishedRequest()
        {
            RemediationDBLib.Request jobRequest;
            _db.GetRequest(_unfinishedRequestId, out jobRequest);
            DeletionRequest deletionRequest = new DeletionRequest();
            deletionRequest.GetRequestById(_unfinishedRequestId);
            // When the stored deletion row has no path, the original path of the quarantine linked
            // to this request is used.
            _filePath = deletionRequest.FilePath ?? RequestHandlerHelper.GetOriginalFilePath(_db, _requestInfo.QuarantineId);
            _ignoreReputation = deletionRequest.IgnoreReputation;

            // Only a CANCELED job is re-evaluated: FAILED if the file still exists, COMPLETED if
            // it is gone. Every other status returns unchanged, and in all cases ExecuteOperation
            // then continues with the reloaded path.
            switch (jobRequest.Status)
            {
                case RequestStatus.CANCELED:
                {
                    using (new WowHelper(_filePath))
                    {
                        jobRequest.Status = File.Exists(_filePath) ? RequestStatus.FAILED : RequestStatus.COMPLETED;
                    }
                }
                break;
                default:
                {
                    return;
                }
            }
        }
    }
}
