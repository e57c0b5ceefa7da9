/*
 * Numeric codes for request kinds, request outcomes, remediation choices, restore options and
 * calling clients. Several members are aliases that share a value with another name.
 */
using System;

namespace RemediationServiceContractLib
{
    public enum RequestType
    {
        /// <summary>
        /// An alias compares equal to its base member, and ToString of a shared value may return
        /// either name, so code should not depend on which.
        /// </summary>
        Quarantine = 1,
        QuarantineFile = Quarantine,
        QUARANTINE = Quarantine,
        Restore = 2,
        RestoreFile = Restore,
        Delete = 3,
        DELETE = Delete,
        QuarantineDelete = 4,
        QUARANTINE_DELETE_FILE = QuarantineDelete,
        ProcessTerminate = 5,
        TerminateProcess = ProcessTerminate,
        DeleteAllQuarantinedFiles = 6
    }

    public enum RequestStatus
    {
        /// <summary>
        /// Stored as integers in the Request table, so these numbers must stay fixed.
        /// GetUnfinishedRequests selects Pending and PendingReboot.
        /// </summary>
        Pending = 0,
        Succeeded = 1,
        COMPLETED = Succeeded,
        Failed = 2,
        FAILED = Failed,
        PendingReboot = 3,
        FileNotFound = 4,
        ProcessNotFound = 5,
        OperationHaltedAbortedByUser = 6,
        PartialFailure = 7,
        ProcessTerminationFailed = 8,
        CANCELED = 9
    }

    public enum RemediationType
    {
        BackupFileOnly = 0,
        IGNORE = BackupFileOnly,
        QuarantineAndDeleteFile = 1,
        QUARANTINE = QuarantineAndDeleteFile,
        DELETE = 2
    }

    [Flags]
    public enum FileRestoreFlags
    {
        None = 0,
        KeepOriginalQuarantineFile = 1,
        DeleteQuarantinedFile = 2
    }

    // the client that issued a request; a request id carries it
    public enum ClientIdentifier
    {
        Service = 0,
        UI = 1,
        Agent = 2
    }
}
