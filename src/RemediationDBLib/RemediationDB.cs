/*
 * Stores remediation requests and quarantine records in one SQLite file and answers the service's
 * queries about them. Initialize must run first: it sets the database path and moves aside a file
 * that fails its integrity check. ConfigureDB then creates any missing tables. An instance owns
 * one open connection, which the AddRequest overloads and the status update write through. Each
 * static query opens its own short-lived connection through Open and reads every row before
 * closing it. All writes in this process pass through one static lock, and each connection waits
 * on SQLite's busy timeout while another connection holds the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EPNetUtils.Helper.Log;
using Mono.Data.Sqlite;
using RemediationCommon.Entities;
using RemediationServiceContractLib;

namespace RemediationDBLib
{
    public class RemediationDB : IDisposable
    {
        static readonly Type _source = typeof(RemediationDB);
        /// <summary>
        /// Static, so it is shared by every instance and by the static helpers: all INSERT and
        /// UPDATE statements in this process run one at a time. Reads through Query do not take it.
        /// </summary>
        static readonly object _writeLock = new object();
        // DateTimes are stored as DateTime.ToBinary(); masking off the kind bits leaves UTC ticks for comparisons
        const string UtcTicks = " & 4611686018427387903";
        static string _dbPath;
        SqliteConnection _connection;

        /// <summary>
        /// Opens the connection here, so Initialize must already have run or Open throws
        /// InvalidOperationException.
        /// </summary>
        public RemediationDB()
        {
            _connection = Open();
        }

        public static void Initialize(string dataFolder, string workingFolder, string corruptedBackupFolder)
        {
            Directory.CreateDirectory(dataFolder);
            _dbPath = Path.Combine(dataFolder, "Remediation.db");
            if (File.Exists(_dbPath))
            {
                try
                {
                    using (var c = Open())
                    using (var cmd = Command(c, "PRAGMA integrity_check"))
                    {
                        // integrity_check answers the single text "ok" when it finds nothing
                        // wrong; any other text describes the damage.
                        string result = Convert.ToString(cmd.ExecuteScalar());
                        if (result != "ok")
                        {
                            throw new InvalidDataException("integrity_check: " + result);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached on a failed check and also when the file cannot be opened or queried
                    // at all. The using blocks have already closed the connection by now, so the
                    // file can be moved.
                    Directory.CreateDirectory(corruptedBackupFolder);
                    // The local time down to milliseconds keeps successive backups from colliding.
                    string backup = Path.Combine(corruptedBackupFolder, "Remediation_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".db");
                    File.Move(_dbPath, backup);
                    // SQLite's journal and WAL side files move with the main file under the same
                    // backup name plus their suffix, so they are not left next to the database
                    // that replaces it.
                    foreach (string suffix in new[] { "-journal", "-wal", "-shm" })
                    {
                        if (File.Exists(_dbPath + suffix))
                        {
                            File.Move(_dbPath + suffix, backup + suffix);
                        }
                    }
                    // The error is only logged, so startup goes on with no database file, and
                    // ConfigureDB's first connection creates an empty one.
                    CallbackLogManager.Instance.Error(_source, "Corrupted database moved to " + backup, e);
                }
            }
        }

        public static void ConfigureDB()
        {
            // Put's INSERT names no columns, so each AddRequest overload must pass its values in
            // exactly this column order and count.
            string[] tables =
            {
                "Request(Id INTEGER PRIMARY KEY, Type INTEGER, Status INTEGER, DateTime INTEGER, IncidentId TEXT, ClientID INTEGER, ReceivedTime INTEGER, CompletedTime INTEGER, ErrorMessage TEXT)",
                "Quarantine(RequestId INTEGER PRIMARY KEY, ArchivePath TEXT, ArchiveSize INTEGER, MD5 BLOB, Size INTEGER, Attributes INTEGER, LastModificationTime INTEGER, MachineName TEXT, RestoreId INTEGER, DeleteId INTEGER)",
                "QuarantineRequest(RequestId INTEGER PRIMARY KEY, IncidentId TEXT, FilePath TEXT, IsFileStream INTEGER)",
                "DeletionRequest(RequestId INTEGER PRIMARY KEY, FilePath TEXT, IgnoreReputation INTEGER)",
                "RestorationRequest(RequestId INTEGER PRIMARY KEY, QuarantineId INTEGER, CustomRestorePath TEXT, Flags INTEGER)",
                "QuarantinedFileDeletionRequest(RequestId INTEGER PRIMARY KEY, QuarantineId INTEGER)",
                "ProcessTerminationRequest(RequestId INTEGER, Pid INTEGER, Path TEXT, CreationTime INTEGER, IgnoreReputation INTEGER, PRIMARY KEY(RequestId, Pid))"
            };
            using (var c = Open())
            {
                foreach (string table in tables)
                {
                    // IF NOT EXISTS leaves an existing table untouched, even if its columns differ
                    // from these.
                    Execute(c, "CREATE TABLE IF NOT EXISTS " + table);
                }
            }
            CallbackLogManager.Instance.InfoFormat(_source, "Database ready at {0}", _dbPath);
        }

        /// <summary>
        /// Can be called more than once. After it, the instance's write methods have no connection
        /// left to use.
        /// </summary>
        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        /// <summary>
        /// Enums are stored as their int values and times through ToDbValue. A row with the same Id
        /// is replaced, not duplicated.
        /// </summary>
        public void AddRequest(Request r)
        {
            Put("Request", r.Id, (int)r.Type, (int)r.Status, ToDbValue(r.DateTime), r.IncidentId, (int)r.ClientID, ToDbValue(r.ReceivedTime), ToDbValue(r.CompletedTime), r.ErrorMessage);
        }

        public void AddRequest(Quarantine q)
        {
            // The sizes are cast to long to fit SQLite's signed integers; a null MD5 is stored as
            // NULL.
            Put("Quarantine", q.RequestId, q.ArchivePath, (long)q.ArchiveSize, q.MD5 == null ? null : q.MD5.ToArray(), (long)q.Size, (int)q.Attributes, ToDbValue(q.LastModificationTime), q.MachineName, q.RestoreId, q.DeleteId);
        }

        public void AddRequest(QuarantineRequest q)
        {
            Put("QuarantineRequest", q.RequestId, q.IncidentId, q.FilePath, q.IsFileStream);
        }

        public void AddRequest(DeletionRequest d)
        {
            Put("DeletionRequest", d.RequestId, d.FilePath, d.IgnoreReputation);
        }

        public void AddRequest(RestorationRequest r)
        {
            Put("RestorationRequest", r.RequestId, r.QuarantineId, r.CustomRestorePath, (int)r.Flags);
        }

        public void AddRequest(QuarantinedFileDeletionRequest q)
        {
            Put("QuarantinedFileDeletionRequest", q.RequestId, q.QuarantineId);
        }

        /// <summary>
        /// Holds the write lock across the whole batch, so no other write in this process lands
        /// between its rows. Execute takes the same lock again, which Monitor allows on the same
        /// thread. There is no transaction, so rows inserted before a failure stay. A repeated
        /// RequestId and Pid pair replaces the earlier row.
        /// </summary>
        public void AddRequest(ProcessTerminationRequests p)
        {
            lock (_writeLock)
            {
                foreach (var t in p.ProcTerminationRequests)
                {
                    Put("ProcessTerminationRequest", t.RequestId, t.Pid, t.Path, t.CreationTime, t.IgnoreReputation);
                }
            }
        }

        /// <summary>
        /// The out value is always a new object filled by the entity's own GetRequestById, so what
        /// an unknown id does depends on that method.
        /// </summary>
        public void GetRequest(long id, out Request request)
        {
            request = new Request();
            request.GetRequestById(id);
        }

        public void GetQuarantine(long id, out Quarantine quarantine)
        {
            quarantine = new Quarantine();
            quarantine.GetRequestById(id);
        }

        public void UpdateRequestStatusAndSubmit(RequestInfo info)
        {
            Update(_connection, "UPDATE Request SET Status=@p1, ReceivedTime=@p2, CompletedTime=@p3, ErrorMessage=@p4 WHERE Id=@p0",
                info.RequestId, (int)info.Status, ToDbValue(info.ReceivedTime), ToDbValue(info.CompletedTime), info.ErrorMessage);
        }

        /// <summary>
        /// SUM over no matching rows yields NULL, which Scalar turns into 0. Only rows with a NULL
        /// DeleteId count.
        /// </summary>
        public static long GetQuarantineSize()
        {
            return Scalar("SELECT SUM(ArchiveSize) FROM Quarantine WHERE DeleteId IS NULL");
        }

        public static long GetNumberOfNotDeletedQuarantineFiles()
        {
            return Scalar("SELECT COUNT(*) FROM Quarantine WHERE DeleteId IS NULL");
        }

        /// <summary>
        /// Returns the Pending and PendingReboot rows in Id order, each filled by the entity's Fill
        /// from the columns in Request.Columns.
        /// </summary>
        public static IList<Request> GetUnfinishedRequests()
        {
            return Query("SELECT " + Request.Columns + " FROM Request r WHERE Status IN (@p0, @p1) ORDER BY Id", r =>
            {
                var request = new Request();
                request.Fill(r);
                return request;
            }, (int)RequestStatus.Pending, (int)RequestStatus.PendingReboot);
        }

        /// <summary>
        /// Takes not-deleted quarantines oldest first until their archive sizes reach the quota,
        /// and still includes the one that crosses it. Example: a quota of 100 with sizes 60, 50,
        /// 30 takes the first two, because the sum of 110 stops the loop. A quota of 0 or less
        /// takes none. A quarantine with no Request row has a NULL DateTime, which SQLite sorts
        /// ahead of all others, and a NULL size counts as 0.
        /// </summary>
        public static IEnumerable<long> GetQuarantineListByQuota(long quota)
        {
            var ids = new List<long>();
            long sum = 0;
            var rows = Query("SELECT q.RequestId, q.ArchiveSize FROM Quarantine q LEFT JOIN Request r ON r.Id=q.RequestId WHERE q.DeleteId IS NULL ORDER BY (r.DateTime" + UtcTicks + "), q.RequestId",
                r => new KeyValuePair<long, long>(r.GetInt64(0), ReadLong(r, 1) ?? 0));
            foreach (var row in rows)
            {
                if (sum >= quota)
                {
                    break;
                }
                ids.Add(row.Key);
                sum += row.Value;
            }
            return ids;
        }

        public static List<IdAndArchivePath> GetIdAndPathUndeletedQuarantines()
        {
            return Query("SELECT RequestId, ArchivePath FROM Quarantine WHERE DeleteId IS NULL ORDER BY RequestId",
                r => new IdAndArchivePath { RequestId = r.GetInt64(0), ArchivePath = r[1] as string });
        }

        public static long[] GetRequestsList()
        {
            return Ids("SELECT Id FROM Request ORDER BY Id");
        }

        public static long[] GetRequestsList(DateTime from)
        {
            // A Local value is converted to UTC to match the masked column; a Utc or Unspecified
            // value is compared by its ticks as given. Example: 10:00 Local at UTC+2 selects rows
            // stored from 08:00 UTC on.
            return Ids("SELECT Id FROM Request WHERE (DateTime" + UtcTicks + ") >= @p0 ORDER BY Id", (from.Kind == DateTimeKind.Local ? from.ToUniversalTime() : from).Ticks);
        }

        public static long[] GetQuarantineList()
        {
            return Ids("SELECT RequestId FROM Quarantine ORDER BY RequestId");
        }

        public static long[] GetQuarantineListByIncidentId(string incidentId)
        {
            // IS, unlike =, lets a null incidentId match rows whose IncidentId is NULL. Only
            // quarantines that have a QuarantineRequest row are returned.
            return Ids("SELECT q.RequestId FROM Quarantine q JOIN QuarantineRequest qr ON qr.RequestId=q.RequestId WHERE qr.IncidentId IS @p0 ORDER BY q.RequestId", incidentId);
        }

        public static long[] GetQuarantineListByPath(string path)
        {
            // Uses =, so a null path matches nothing, and text compares case-sensitively under
            // SQLite's default collation.
            return Ids("SELECT q.RequestId FROM Quarantine q JOIN QuarantineRequest qr ON qr.RequestId=q.RequestId WHERE qr.FilePath=@p0 ORDER BY q.RequestId", path);
        }

        public static long[] GetQuarantineListByMD5(byte[] md5)
        {
            // Compares the blob byte for byte; a null md5 matches nothing.
            return Ids("SELECT RequestId FROM Quarantine WHERE MD5=@p0 ORDER BY RequestId", md5);
        }

        public static IEnumerable<long> GetNotDeletedQuarantineList()
        {
            return Ids("SELECT RequestId FROM Quarantine WHERE DeleteId IS NULL ORDER BY RequestId");
        }

        public static long[] GetProcessTerminations(string incidentId)
        {
            return Ids("SELECT Id FROM Request WHERE Type=@p0 AND IncidentId IS @p1 ORDER BY Id", (int)RequestType.ProcessTerminate, incidentId);
        }

        public static long[] GetListByClientIncidentAndType(string incidentId, ClientIdentifier client, RequestType type)
        {
            return Ids("SELECT Id FROM Request WHERE IncidentId IS @p0 AND ClientID=@p1 AND Type=@p2 ORDER BY Id", incidentId, (int)client, (int)type);
        }

        void Put(string table, params object[] values)
        {
            // Builds one parameter per value, for example VALUES(@p0, @p1, @p2) for three values.
            // The row's primary key then decides whether the statement adds a row or overwrites
            // one.
            Execute(_connection, "INSERT OR REPLACE INTO " + table + " VALUES(" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values);
        }

        internal static SqliteConnection Open()
        {
            if (_dbPath == null)
            {
                throw new InvalidOperationException("RemediationDB.Initialize was not called");
            }
            var c = new SqliteConnection("Data Source=" + _dbPath + ";Version=3;");
            c.Open();
            // This connection waits up to 30 seconds for another connection's lock before a
            // statement fails as busy.
            using (var cmd = Command(c, "PRAGMA busy_timeout=30000"))
            {
                cmd.ExecuteNonQuery();
            }
            return c;
        }

        static SqliteCommand Command(SqliteConnection c, string sql, params object[] args)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                // Parameters are named by position, matching the @pN names in the SQL strings;
                // null arguments bind as NULL.
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        static int Execute(SqliteConnection c, string sql, params object[] args)
        {
            lock (_writeLock)
            {
                using (var cmd = Command(c, sql, args))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        internal static void Update(SqliteConnection c, string sql, long id, params object[] values)
        {
            // The id is put first, so the SQL must refer to it as @p0 and to the other values from
            // @p1 on.
            if (Execute(c, sql, new object[] { id }.Concat(values).ToArray()) == 0)
            {
                throw NotFound(id);
            }
        }

        /// <summary>
        /// Every row passes through the callback before the connection closes, so the list can be
        /// used afterwards. No rows gives an empty list.
        /// </summary>
        internal static List<T> Query<T>(string sql, Func<IDataRecord, T> read, params object[] args)
        {
            var list = new List<T>();
            using (var c = Open())
            using (var cmd = Command(c, sql, args))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    list.Add(read(r));
                }
            }
            return list;
        }

        internal static void Load(long id, string sql, Action<IDataRecord> fill)
        {
            // The SQL must select by @p0. fill runs once per row, and zero rows throw
            // RequestIDNotFoundException.
            if (Query(sql, r => { fill(r); return true; }, id).Count == 0)
            {
                throw NotFound(id);
            }
        }

        static Exception NotFound(long id)
        {
            return new RequestIDNotFoundException("Request ID " + id + " not found in the database");
        }

        static long Scalar(string sql)
        {
            // Expects a query that always returns one row, as an aggregate does; a NULL result
            // becomes 0.
            return Query(sql, r => ReadLong(r, 0) ?? 0)[0];
        }

        static long[] Ids(string sql, params object[] args)
        {
            return Query(sql, r => r.GetInt64(0), args).ToArray();
        }

        internal static long? ReadLong(IDataRecord r, int i)
        {
            return r.IsDBNull(i) ? (long?)null : Convert.ToInt64(r[i]);
        }

        internal static DateTime? ReadDateTime(IDataRecord r, int i)
        {
            long? v = ReadLong(r, i);
            // Reverses ToDbValue. FromBinary restores the stored Kind, so a Local value comes back
            // as local time.
            return v.HasValue ? DateTime.FromBinary(v.Value) : (DateTime?)null;
        }

        static object ToDbValue(DateTime? d)
        {
            return d.HasValue ? (object)d.Value.ToBinary() : null;
        }
    }
}
