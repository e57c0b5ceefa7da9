/*
 * Maps remediation database rows to objects. Each class's GetRequestById passes an id and a query
 * to RemediationDB.Load, with a callback that copies the row's columns into its properties by
 * position. Request reads the shared Request columns through Fill, and Quarantine reads its own
 * columns after them. Because columns are read by ordinal, each query's column order and the table
 * layout must match these indexes exactly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.IO;
using System.Linq;
using RemediationServiceContractLib;

namespace RemediationDBLib
{
    public class Request
    {
        /// <summary>
        /// Fill reads these by position 0 to 8, so this order and Fill's indexes must change
        /// together.
        /// </summary>
        internal const string Columns = "r.Id, r.Type, r.Status, r.DateTime, r.IncidentId, r.ClientID, r.ReceivedTime, r.CompletedTime, r.ErrorMessage";

        public long Id { get; set; }
        public RequestType Type { get; set; }
        public RequestStatus Status { get; set; }
        public DateTime DateTime { get; set; }
        public string IncidentId { get; set; }
        public ClientIdentifier ClientID { get; set; }
        public DateTime? ReceivedTime { get; set; }
        public DateTime? CompletedTime { get; set; }
        public string ErrorMessage { get; set; }

        public virtual void GetRequestById(long id)
        {
            RemediationDB.Load(id, "SELECT " + Columns + " FROM Request r WHERE r.Id=@p0", Fill);
        }

        internal void Fill(IDataRecord r)
        {
            // Where ReadLong or ReadDateTime gives null, numbers fall back to 0 and DateTime to
            // its default; the two optional times stay null.
            Id = RemediationDB.ReadLong(r, 0) ?? 0;
            Type = (RequestType)(RemediationDB.ReadLong(r, 1) ?? 0);
            Status = (RequestStatus)(RemediationDB.ReadLong(r, 2) ?? 0);
            DateTime = RemediationDB.ReadDateTime(r, 3) ?? default(DateTime);
            // as string leaves a database null, or any non-string value, as null.
            IncidentId = r[4] as string;
            ClientID = (ClientIdentifier)(RemediationDB.ReadLong(r, 5) ?? 0);
            ReceivedTime = RemediationDB.ReadDateTime(r, 6);
            CompletedTime = RemediationDB.ReadDateTime(r, 7);
            ErrorMessage = r[8] as string;
        }
    }

    public class Quarantine : Request
    {
        public long RequestId { get; set; }
        public string ArchivePath { get; set; }
        public ulong ArchiveSize { get; set; }
        public Binary MD5 { get; set; }
        public ulong Size { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime LastModificationTime { get; set; }
        public string MachineName { get; set; }
        public long? RestoreId { get; set; }
        public long? DeleteId { get; set; }

        // fills the Request columns too (left join: a quarantine without its Request row still loads)
        public override void GetRequestById(long id)
        {
            // q.* follows the nine Request columns, so the Quarantine table's columns land at 9 to
            // 18 in this order: RequestId, ArchivePath, ArchiveSize, MD5, Size, Attributes,
            // LastModificationTime, MachineName, RestoreId, DeleteId.
            RemediationDB.Load(id, "SELECT " + Columns + ", q.* FROM Quarantine q LEFT JOIN Request r ON r.Id=q.RequestId WHERE q.RequestId=@p0", r =>
            {
                Fill(r);
                // Id is taken from the Quarantine row, which the WHERE clause keeps non-null. It
                // is therefore right even when no Request row joined.
                Id = RequestId = r.GetInt64(9);
                ArchivePath = r[10] as string;
                ArchiveSize = (ulong)(RemediationDB.ReadLong(r, 11) ?? 0);
                // Only a byte array becomes a Binary; a database null gives null.
                MD5 = r[12] is byte[] md5 ? new Binary(md5) : null;
                Size = (ulong)(RemediationDB.ReadLong(r, 13) ?? 0);
                Attributes = (FileAttributes)(RemediationDB.ReadLong(r, 14) ?? 0);
                LastModificationTime = RemediationDB.ReadDateTime(r, 15) ?? default(DateTime);
                MachineName = r[16] as string;
                RestoreId = RemediationDB.ReadLong(r, 17);
                DeleteId = RemediationDB.ReadLong(r, 18);
            });
        }

        public void UpdateDeleteAndRestoreIds()
        {
            using (var c = RemediationDB.Open())
            {
                // Parameters bind by position: @p0 is RequestId, @p1 RestoreId and @p2 DeleteId.
                RemediationDB.Update(c, "UPDATE Quarantine SET RestoreId=@p1, DeleteId=@p2 WHERE RequestId=@p0", RequestId, RestoreId, DeleteId);
            }
        }
    }

    public class QuarantineRequest
    {
        public long RequestId { get; set; }
        public string IncidentId { get; set; }
        public string FilePath { get; set; }
        public bool IsFileStream { get; set; }

        public string GetOriginalFilePath()
        {
            return FilePath;
        }

        public void GetRequestById(long id)
        {
            RemediationDB.Load(id, "SELECT * FROM QuarantineRequest WHERE RequestId=@p0", r =>
            {
                // SELECT * is read by position, so the table's columns must be RequestId,
                // IncidentId, FilePath and IsFileStream, in that order.
                RequestId = r.GetInt64(0);
                IncidentId = r[1] as string;
                FilePath = r[2] as string;
                // Only a stored 1 counts as true; null or any other number gives false.
                IsFileStream = RemediationDB.ReadLong(r, 3) == 1;
            });
        }
    }

    public class DeletionRequest
    {
        public long RequestId { get; set; }
        public string FilePath { get; set; }
        public bool IgnoreReputation { get; set; }

        public void GetRequestById(long id)
        {
            RemediationDB.Load(id, "SELECT * FROM DeletionRequest WHERE RequestId=@p0", r =>
            {
                RequestId = r.GetInt64(0);
                FilePath = r[1] as string;
                // Same rule as IsFileStream: only 1 means true.
                IgnoreReputation = RemediationDB.ReadLong(r, 2) == 1;
            });
        }
    }

    public class RestorationRequest
    {
        public long RequestId { get; set; }
        public long QuarantineId { get; set; }
        public string CustomRestorePath { get; set; }
        public FileRestoreFlags Flags { get; set; }

        public void GetRequestById(long id)
        {
            RemediationDB.Load(id, "SELECT * FROM RestorationRequest WHERE RequestId=@p0", r =>
            {
                RequestId = r.GetInt64(0);
                QuarantineId = RemediationDB.ReadLong(r, 1) ?? 0;
                CustomRestorePath = r[2] as string;
                // The stored number is cast to the flag enum as it is, so unknown bits pass
                // through.
                Flags = (FileRestoreFlags)(RemediationDB.ReadLong(r, 3) ?? 0);
            });
        }
    }

    public class QuarantinedFileDeletionRequest
    {
        public long RequestId { get; set; }
        public long QuarantineId { get; set; }

        public void GetRequestById(long id)
        {
            RemediationDB.Load(id, "SELECT * FROM QuarantinedFileDeletionRequest WHERE RequestId=@p0", r =>
            {
                RequestId = r.GetInt64(0);
                QuarantineId = RemediationDB.ReadLong(r, 1) ?? 0;
            });
        }
    }

    public class ProcessTerminationRequests
    {
        public List<ProcessTerminationRequest> ProcTerminationRequests { get; set; } = new List<ProcessTerminationRequest>();

        // loads every process row of the request; throws only when the Request row itself is unknown
        public void GetRequestById(long id)
        {
            // A fresh list on each call, so loading twice doesn't append to the first result.
            ProcTerminationRequests = new List<ProcessTerminationRequest>();
            // For a known request with no process rows, the left join from Request gives one row
            // of nulls. The IsDBNull check skips that row, leaving an empty list. Rows come in
            // rowid order.
            RemediationDB.Load(id, "SELECT p.* FROM Request r LEFT JOIN ProcessTerminationRequest p ON p.RequestId=r.Id WHERE r.Id=@p0 ORDER BY p.rowid", r =>
            {
                if (!r.IsDBNull(0))
                {
                    ProcTerminationRequests.Add(new ProcessTerminationRequest
                    {
                        RequestId = r.GetInt64(0),
                        Pid = (int)(RemediationDB.ReadLong(r, 1) ?? 0),
                        Path = r[2] as string,
                        CreationTime = RemediationDB.ReadLong(r, 3) ?? 0,
                        IgnoreReputation = RemediationDB.ReadLong(r, 4) == 1
                    });
                }
            });
        }

        // a request that found no process has an empty entry
        public ProcessTerminationRequest GetFirstRequest()
        {
            // An empty entry has Pid 0, a null Path and IgnoreReputation false.
            return ProcTerminationRequests.FirstOrDefault() ?? new ProcessTerminationRequest();
        }

        public class ProcessTerminationRequest
        {
            public long RequestId { get; set; }
            public int Pid { get; set; }
            public string Path { get; set; }
            public long CreationTime { get; set; }
            public bool IgnoreReputation { get; set; }
        }
    }

    public class IdAndArchivePath
    {
        public long RequestId { get; set; }
        public string ArchivePath { get; set; }
    }
}
