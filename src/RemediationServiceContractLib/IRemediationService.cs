/*
 * Defines the duplex contract between remediation clients and the service over a local pipe, and
 * the callback that clients implement. IsOneWay operations return as soon as the message is sent,
 * so they report neither results nor service errors to the caller. The other operations wait for
 * the reply and hand back data through their out parameters.
 */
using System.ServiceModel;

namespace RemediationServiceContractLib
{
    public static class RemediationServiceContrac
    {
        /// <summary>
        /// PipeChannel.PipeName derives the pipe name from this URI's path, trimming its slashes at
        /// both ends and turning each remaining slash into an underscore.
        /// </summary>
        public const string RemediationPipeUri = "net.pipe://localhost/WeldeVel/Remediation";
    }

    /// <summary>
    /// Clients must implement IRemediationClientCallback. The service reaches it through the
    /// session's callback channel, which OperationContext.GetCallbackChannel returns.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IRemediationClientCallback))]
    public interface IRemediationService
    {
        [OperationContract]
        void Subscribe();

        [OperationContract(IsOneWay = true)]
        void RemediateFile(long requestId, string path, RemediationType type, string incident_id, bool ignoreReputation = false);

        [OperationContract(IsOneWay = true)]
        void RemediateFileStream(long requestId, string fileName, byte[] fileContent, string incident_id);

        [OperationContract(IsOneWay = true)]
        void RestoreFileFromQuarantine(long quarantineId, long requestId, string pathToRestore, FileRestoreFlags flags);

        [OperationContract(IsOneWay = true)]
        void DeleteQuarantinedFileById(long quarantineId, long requestId);

        [OperationContract(IsOneWay = true)]
        void DeleteAllQuarantinedFiles(long requestId);

        [OperationContract]
        void TerminateProcess(int pid, long creationTime, long requestId, string incident_id, bool ignoreReputation = false);

        [OperationContract]
        void TerminateProcessByPath(string executable, long creationTime, long requestId, string incident_id, bool ignoreReputation = false);

        [OperationContract]
        void GetRequestsList(out long[] ids);

        [OperationContract]
        void GetQuarantineList(out long[] ids);

        [OperationContract]
        void GetNumberOfNotDeletedQuarantineFiles(out long count);

        [OperationContract]
        void GetQuarantineListByIncidentId(string incidentId, out long[] ids);

        [OperationContract]
        void GetQuarantineListByPath(string path, out long[] ids);

        [OperationContract]
        void GetQuarantineListByMD5(string md5, out long[] ids);

        [OperationContract]
        void GetProcessTerminationsByIncidentId(string incidentId, out long[] ids);

        [OperationContract]
        void GetListFromDBByIncidentIDClientIDAndType(string incidentId, ClientIdentifier clientID, RequestType type, out long[] ids);

        [OperationContract]
        void GetRequestById(long requestId, out Request request);

        [OperationContract]
        void GetQuarantineById(long id, out Quarantine quarantine);

        [OperationContract]
        void GetProcessTerminationById(long id, out TerminatedProcess[] processes);

        [OperationContract]
        void QuarantineImport(long requestId, string archivePath, bool changeOriginalPath = true);
    }

    /// <summary>
    /// One-way, so the service does not wait while a client handles a notification.
    /// </summary>
    public interface IRemediationClientCallback
    {
        [OperationContract(IsOneWay = true)]
        void Notify(RequestInfo requestInfo);
    }
}
