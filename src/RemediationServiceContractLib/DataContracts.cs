/*
 * Data contracts the remediation service exchanges with its clients: request outcomes, request and
 * quarantine records, and terminated processes. Only members marked DataMember are serialized by
 * DataContractSerializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace RemediationServiceContractLib
{
    /// <summary>
    /// Carries a request's outcome. UpdateRequestStatusAndSubmit writes its Status, times and
    /// ErrorMessage to the Request row whose Id is RequestId. Its times are not nullable, so an
    /// unset time travels as DateTime's default.
    /// </summary>
    [DataContract]
    public class RequestInfo
    {
        [DataMember] public long RequestId { get; set; }
        [DataMember] public RequestStatus Status { get; set; }
        [DataMember] public ClientIdentifier ClientId { get; set; }
        [DataMember] public string IncidentId { get; set; }
        [DataMember] public long QuarantineId { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
        [DataMember] public DateTime ReceivedTime { get; set; }
        [DataMember] public DateTime CompletedTime { get; set; }
    }

    [DataContract]
    public class Request
    {
        [DataMember] public long Id { get; set; }
        [DataMember] public RequestStatus Status { get; set; }
        [DataMember] public RequestType Type { get; set; }
        [DataMember] public DateTime DateTime { get; set; }
        /// <summary>
        /// Unlike DateTime, the received and completed times may be absent.
        /// </summary>
        [DataMember] public DateTime? CompletedTime { get; set; }
        [DataMember] public DateTime? ReceivedTime { get; set; }
        [DataMember] public string IncidentID { get; set; }
        [DataMember] public ClientIdentifier ClientID { get; set; }
    }

    [DataContract]
    public class Quarantine
    {
        [DataMember] public long Id { get; set; }
        [DataMember] public ClientIdentifier ClientId { get; set; }
        [DataMember] public DateTime DateTime { get; set; }
        [DataMember] public string OriginalPath { get; set; }
        [DataMember] public string ArchivePath { get; set; }
        /// <summary>
        /// Unsigned here, but the database stores sizes as signed long.
        /// </summary>
        [DataMember] public ulong ArchiveSize { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public byte[] MD5 { get; set; }
        [DataMember] public ulong Size { get; set; }
        [DataMember] public FileAttributes Attributes { get; set; }
        [DataMember] public DateTime LastModificationTime { get; set; }
        [DataMember] public string IncidentId { get; set; }
        [DataMember] public long? RestoreId { get; set; }
        /// <summary>
        /// In the database, a quarantine counts as not deleted while its DeleteId column is NULL.
        /// </summary>
        [DataMember] public long? DeleteId { get; set; }
    }

    [DataContract]
    public class TerminatedProcess
    {
        [DataMember] public long Id { get; set; }
        [DataMember] public ClientIdentifier ClientId { get; set; }
        [DataMember] public int ProcessId { get; set; }
        [DataMember] public string Path { get; set; }
        [DataMember] public long CreationTime { get; set; }
    }
}
