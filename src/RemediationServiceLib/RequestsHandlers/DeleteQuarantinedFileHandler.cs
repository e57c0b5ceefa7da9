/*
 * Deletes a quarantined archive and records the deleting request's id on its quarantine record.
 * One public constructor resumes an unfinished request by reading the quarantine id from its
 * stored QuarantinedFileDeletionRequest. The other starts a new request for a known quarantine id.
 * The protected constructors take the RequestType so a subclass can reuse the logic under another
 * type. Both paths copy the quarantine id into _requestInfo so it travels with the request's info.
 */
namespace RemediationServiceLib
{
    using System;
    using System.IO;
    using EPNetUtils.Helper.Log;
    using RemediationCommon;
    using RemediationDBLib;
    using RemediationServiceContractLib;

    class DeleteQuarantinedFileHandler : RequestHandlerBase
    {
        protected long _quarantineId;
        private static readonly Type _source = typeof(DeleteQuarantinedFileHandler);

        public DeleteQuarantinedFileHandler(long unfinishedRequestId) :
            this(unfinishedRequestId, RequestType.QUARANTINE_DELETE_FILE)
        { }

        public DeleteQuarantinedFileHandler(long requestId, long quarantineId) :
            this(requestId, quarantineId, RequestType.QUARANTINE_DELETE_FILE)
        { }

        protected DeleteQuarantinedFileHandler(long unfinishedRequestId, RequestType requestType)
            : base(unfinishedRequestId, requestType)
        {
            RemediationDBLib.Request req;
            _db.GetRequest(unfinishedRequestId, out req);
            QuarantinedFileDeletionRequest reqDetails = new QuarantinedFileDeletionRequest();
            reqDetails.GetRequestById(unfinishedRequestId);
            // Resuming relies on the detail row saved by AddRequestDetails when the request was
            // first created.
            _quarantineId = reqDetails.QuarantineId;
            _requestInfo.QuarantineId = _quarantineId;
        }

        protected DeleteQuarantinedFileHandler(long requestId, long quarantineId, RequestType requestType)
            : base(requestId, requestType)
        {
            _quarantineId = quarantineId;
            _requestInfo.QuarantineId = _quarantineId;
        }

        protected override void AddRequestDetails()
        {
            QuarantinedFileDeletionRequest delete = new QuarantinedFileDeletionRequest();
            delete.RequestId = _requestInfo.RequestId;
            delete.QuarantineId = _quarantineId;
            _db.AddRequest(delete);
        }

        protected override void ExecuteOperation()
        {
            CallbackLogManager.Instance.InfoFormat(_source, "ExecuteOperation called for id {0}", _quarantineId);
            RemediationDBLib.Quarantine quarantine;
            _db.GetQuarantine(_quarantineId, out quarantine);
            // The stored ArchivePath is expanded to a full path. FileInfo.Delete does not throw
            // when the file is absent, so the folder sync can use this handler for records whose
            // file is already gone.
            string fullPath = RemediationCommon.PathProvider.QuarantineFullPath(quarantine.ArchivePath);    
            FileInfo qFile = new FileInfo(fullPath);
            qFile.Delete();
            // The quarantine row records which request deleted it, and UpdateDeleteAndRestoreIds
            // writes that id back.
            quarantine.DeleteId = _requestInfo.RequestId;
            quarantine.UpdateDeleteAndRestoreIds();
        }
    }
}
