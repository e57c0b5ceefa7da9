/*
 * Exercises the remediation service through the shared fixture's running engine and the Client
 * helper. Each test sends calls over the named pipe with the required header, waits for the
 * notification keyed by a freshly generated request id, and checks the returned status alongside
 * the file system, the quarantine records or the log. All tests share one engine and one
 * quarantine store, so tests that count archives first delete every quarantined file. A few tests
 * go past the pipe: they write pending rows straight into the database, call the engine's start,
 * shutdown or unfinished-request processing directly, or compile and launch a separate program to
 * watch the crash handling.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using EPNetUtils.Helper;
using RemediationCommon;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Engine;
using Xunit;
using static RemediationService.Tests.ServiceFixture;

namespace RemediationService.Tests
{
    // the rules, branches and error paths the jobs rest on
    [Collection("Service")]
    public class RuleTests
    {
        [Fact]
        public void SecurityCheck_RefusesACallWithoutTheRightHeader()
        {
            using (var client = new Client(false))
            {
                // Called straight on the channel rather than through Call, so the message carries
                // no ClientRequest header and the service answers with a fault.
                Assert.Throws<FaultException>(() => client.Service.GetRequestsList(out long[] ids));
                // a one-way call is refused too: file content sent without the header is not quarantined
                int refused = Regex.Matches(ReadLog(), "ProcessAsyncRequest failed").Count;
                long id = Client.NewId();
                // A one-way call returns before the service handles it, so its refusal cannot
                // surface as an exception here and shows only in the log.
                client.Service.RemediateFileStream(id, "refused.bin", new byte[] { 1 }, null);
                // Compared with the count taken before the call, because the log is shared by the
                // whole run and failures from earlier tests already match the pattern.
                WaitUntil(() => Regex.Matches(ReadLog(), "ProcessAsyncRequest failed").Count > refused, "the file content is refused");
                // Get adds the header, so this fault comes from the id being unknown: the refused
                // call left no request record behind.
                Assert.Throws<FaultException>(() => client.Get(s => { s.GetRequestById(id, out RemediationServiceContractLib.Request r); return r; }));
                using (new OperationContextScope((IContextChannel)client.Service))
                {
                    // Same header name and namespace that Call sends, but a different value, which
                    // the service rejects with the "Unexpected header" fault checked below.
                    OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("ClientRequest", "Remediation", "Now"));
                    var fault = Assert.Throws<FaultException>(() => client.Service.GetRequestsList(out long[] ids));
                    Assert.Equal("Unexpected header", fault.Message);
                }
            }
        }

        [Fact]
        public void UnknownIds_GiveFileNotFoundOrAFault()
        {
            using (var client = new Client())
            {
                // 12345 matches no request or quarantine record; the one-way operations report
                // that as FileNotFound in their notification, while GetRequestById throws a fault
                // instead.
                Assert.Equal(RequestStatus.FileNotFound, client.Run((s, id) => s.RestoreFileFromQuarantine(12345, id, null, FileRestoreFlags.None)).Status);
                Assert.Equal(RequestStatus.FileNotFound, client.Run((s, id) => s.DeleteQuarantinedFileById(12345, id)).Status);
                // A path under Root that is never created gives the same status as an unknown
                // quarantine id.
                Assert.Equal(RequestStatus.FileNotFound, client.Run((s, id) => s.RemediateFile(id, Path.Combine(Root, "missing"), RemediationType.QUARANTINE, null)).Status);
                Assert.Throws<FaultException>(() => client.Get(s => { s.GetRequestById(12345, out RemediationServiceContractLib.Request r); return r; }));
            }
        }

        [Fact]
        public void FalsePositives_AreRefused_UnlessIgnoreReputation()
        {
            // The file is placed in the test's own binary folder, and the assertions below expect
            // the service to refuse it, leaving the file in place.
            string own = NewFile("own", AppDomain.CurrentDomain.BaseDirectory);
            using (var client = new Client())
            {
                Assert.Equal(RequestStatus.OperationHaltedAbortedByUser, client.Quarantine(own).Status);
                Assert.True(File.Exists(own));
                // The trailing true is the ignore-reputation switch named by the test; with it the
                // same file is deleted.
                Assert.Equal(RequestStatus.Succeeded, client.Run((s, id) => s.RemediateFile(id, own, RemediationType.DELETE, null, true)).Status);
                Assert.False(File.Exists(own));

                Process self = Process.GetCurrentProcess();
                long id2 = Client.NewId();
                // The target is the test host itself, identified by its id and start time in Unix
                // milliseconds; the expected refusal is what keeps this test run alive.
                client.Call(s => s.TerminateProcess(self.Id, self.StartTime.ToUnixTimeInMilliseconds(), id2, null));
                Assert.Equal(RequestStatus.OperationHaltedAbortedByUser, client.WaitFor(id2).Status);
            }
        }

        [Fact]
        public void QuarantineOfARunningExecutable_TerminatesItFirst()
        {
            var process = StartProcess(out string path);
            using (var client = new Client())
            {
                // StartProcess copies sleep to a fresh path, so the file being quarantined is the
                // running process's own executable.
                long id = client.Quarantine(path).RequestId;
                Assert.True(process.WaitForExit(10000));
                Assert.False(File.Exists(path));
                // Single asserts that exactly one terminated process is recorded for the
                // quarantine, and it must be the started one.
                Assert.Equal(process.Id, client.Get(s => { s.GetProcessTerminationById(id, out TerminatedProcess[] p); return p; }).Single().ProcessId);
            }
        }

        [Fact]
        public void TerminateProcess_WithAWrongCreationTimeOrAPathOfAnotherCase_IsProcessNotFound()
        {
            var process = StartProcess(out string path);
            try
            {
                using (var client = new Client())
                {
                    long id = Client.NewId();
                    // A creation time 1000 ms after the Unix epoch cannot belong to a process
                    // started just now, so the matching id alone is not enough to terminate it.
                    client.Call(s => s.TerminateProcess(process.Id, 1000, id, null));
                    Assert.Equal(RequestStatus.ProcessNotFound, client.WaitFor(id).Status);

                    id = Client.NewId();
                    // The creation time is right but the path is upper-cased; the expected
                    // ProcessNotFound shows the path comparison is case-sensitive.
                    client.Call(s => s.TerminateProcessByPath(path.ToUpperInvariant(), process.StartTime.ToUnixTimeInMilliseconds(), id, null));
                    Assert.Equal(RequestStatus.ProcessNotFound, client.WaitFor(id).Status);
                    Assert.False(process.HasExited);
                }
            }
            finally
            {
                // Without this the copied sleep would keep running for its full 600 seconds after
                // a failed assertion.
                process.Kill();
            }
        }

        [Fact]
        public void Restore_OverAFileThatMustBeKept_Fails()
        {
            string path = NewFile("original");
            using (var client = new Client())
            {
                // An IGNORE remediation still yields a quarantine record whose archive holds
                // "original", as the last restore proves.
                long quarantineId = client.Quarantine(path, null, RemediationType.IGNORE).RequestId;
                File.WriteAllText(path, "changed");
                // With KeepOriginalQuarantineFile the changed file at the path makes the restore
                // Failed and stays untouched; with None the same restore overwrites it.
                Assert.Equal(RequestStatus.Failed, client.Run((s, id) => s.RestoreFileFromQuarantine(quarantineId, id, null, FileRestoreFlags.KeepOriginalQuarantineFile)).Status);
                Assert.Equal("changed", File.ReadAllText(path));
                Assert.Equal(RequestStatus.Succeeded, client.Run((s, id) => s.RestoreFileFromQuarantine(quarantineId, id, null, FileRestoreFlags.None)).Status);
                Assert.Equal("original", File.ReadAllText(path));
            }
        }

        [Fact]
        public void AnArchiveImportedTwice_GetsTwoArchives_ThatSizeEnforcementStillDeletes()
        {
            using (var client = new Client())
            {
                // Empties the shared quarantine so archives from earlier tests do not count toward
                // the size limit set below.
                client.Run((s, id) => s.DeleteAllQuarantinedFiles(id));
                long quarantineId = client.Quarantine(NewFile("twice")).RequestId;
                string archive = Path.Combine(Root, "twice.zip");
                // Copied out before the record is deleted, so the import below works from an
                // archive that no longer has a quarantine entry.
                File.Copy(client.GetQuarantine(quarantineId).ArchivePath, archive, true);
                client.Run((s, id) => s.DeleteQuarantinedFileById(quarantineId, id));
                long first = Client.NewId(), second = Client.NewId();
                client.Call(s => s.QuarantineImport(first, archive, false));
                client.Call(s => s.QuarantineImport(second, archive, false));
                // Two imports of one archive must yield two records with distinct archive paths.
                Assert.NotEqual(client.GetQuarantine(first).ArchivePath, client.GetQuarantine(second).ArchivePath);
                // With a 100-byte maximum in force, the wait expects size enforcement to delete
                // both imported archives, seen as a DeleteId on each record.
                WithMaxQuarantineSize(100, () => WaitUntil(() => client.GetQuarantine(first).DeleteId != null && client.GetQuarantine(second).DeleteId != null, "both archives are deleted"));
            }
        }

        [Fact]
        public void DeleteAll_WithAnArchiveThatCannotGo_IsAPartialFailure()
        {
            using (var client = new Client())
            {
                client.Run((s, id) => s.DeleteAllQuarantinedFiles(id));
                long stuck = client.Quarantine(NewFile("a")).RequestId;
                long other = client.Quarantine(NewFile("b")).RequestId;
                string archive = client.GetQuarantine(stuck).ArchivePath;
                File.Delete(archive);
                // The archive file is replaced by a folder of the same name holding a file, so
                // removing the archive as a file cannot succeed.
                NewFile("blocks the delete", archive);
                try
                {
                    // One archive removed and one stuck gives PartialFailure rather than Failed or
                    // Succeeded.
                    Assert.Equal(RequestStatus.PartialFailure, client.Run((s, id) => s.DeleteAllQuarantinedFiles(id)).Status);
                    Assert.Null(client.GetQuarantine(stuck).DeleteId);
                    Assert.NotNull(client.GetQuarantine(other).DeleteId);
                }
                finally
                {
                    // Removes the blocking folder recursively so it does not stay in the
                    // quarantine for later tests.
                    Directory.Delete(archive, true);
                }
            }
        }

        [Fact]
        public void RequestIds_ReadBackTheirClientAndTime_AndNeverRepeat()
        {
            var helper = new RequestIdHelper(ClientIdentifier.Agent);
            // 20,000 ids made in one tight loop, so many share the same moment; Distinct matching
            // the length shows none repeat.
            long[] ids = Enumerable.Range(0, 20000).Select(i => helper.GenerateId()).ToArray();
            Assert.Equal(ids.Length, ids.Distinct().Count());
            Assert.Equal(ClientIdentifier.Agent, RequestIdHelper.GetClientFromRequestId(ids.Last()));
            // The time read back from the id must lie within five seconds of now on either side.
            Assert.InRange(RequestIdHelper.GetTimeFromRequestId(ids[0]), DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
        }

        [Fact]
        public void UnfinishedRequests_AreProcessedAgainAtStart()
        {
            string toQuarantine = NewFile("left pending"), toDelete = NewFile("left pending"), toRestore = NewFile("restored");
            // Ids are generated up front because the rows below are written straight into the
            // database, bypassing the service, with Pending status as if never finished.
            long quarantineId = Client.NewId(), deleteId = Client.NewId(), restoreId = Client.NewId(), quarantineDeleteId = Client.NewId(), rebootId = Client.NewId();
            using (var client = new Client())
            {
                // Two real quarantines give the restore row and the quarantine-delete row records
                // to point at.
                long restored = client.Quarantine(toRestore).RequestId, deleted = client.Quarantine(NewFile("x")).RequestId;
                using (var db = new RemediationDB())
                {
                    // Each pending request row is paired with a detail row sharing its id, which
                    // carries the path or quarantine id the engine needs.
                    Action<long, RequestType> pending = (id, type) => db.AddRequest(new RemediationDBLib.Request { Id = id, Type = type, Status = RequestStatus.Pending, DateTime = DateTime.UtcNow });
                    pending(quarantineId, RequestType.QuarantineFile);
                    db.AddRequest(new QuarantineRequest { RequestId = quarantineId, FilePath = toQuarantine });
                    pending(deleteId, RequestType.DELETE);
                    db.AddRequest(new DeletionRequest { RequestId = deleteId, FilePath = toDelete });
                    pending(restoreId, RequestType.RestoreFile);
                    db.AddRequest(new RestorationRequest { RequestId = restoreId, QuarantineId = restored, Flags = FileRestoreFlags.DeleteQuarantinedFile });
                    pending(quarantineDeleteId, RequestType.QUARANTINE_DELETE_FILE);
                    db.AddRequest(new QuarantinedFileDeletionRequest { RequestId = quarantineDeleteId, QuarantineId = deleted });
                    // a quarantine left to the reboot, which removed the file
                    db.AddRequest(new RemediationDBLib.Request { Id = rebootId, Type = RequestType.QuarantineFile, Status = RequestStatus.PendingReboot, DateTime = DateTime.UtcNow });
                    // This path never exists; the test expects the engine to treat the missing
                    // file as the reboot's work and report Succeeded.
                    db.AddRequest(new QuarantineRequest { RequestId = rebootId, FilePath = Path.Combine(Root, "gone at reboot") });
                }

                // Called directly on the running engine; each reprocessed request then notifies
                // subscribed clients as a new one would.
                Engine.Instance.ProcessUnfinishedRequests();
                foreach (long id in new[] { quarantineId, deleteId, restoreId, quarantineDeleteId, rebootId })
                {
                    Assert.Equal(RequestStatus.Succeeded, client.WaitFor(id).Status);
                }
                Assert.False(File.Exists(toQuarantine) || File.Exists(toDelete));
                Assert.NotNull(client.GetQuarantine(quarantineId).ArchivePath);
                Assert.Equal("restored", File.ReadAllText(toRestore));
                // Both the explicit quarantine delete and the restore with DeleteQuarantinedFile
                // mark the record with the id of the request that removed its archive.
                Assert.Equal(quarantineDeleteId, client.GetQuarantine(deleted).DeleteId);
                Assert.Equal(restoreId, client.GetQuarantine(restored).DeleteId);
            }
        }

        [Fact]
        public void Crash_IsWrittenToTheCrashLogAndADump_AndEndsTheProcess()
        {
            // a program of its own that starts the engine and throws on a thread; its own pipe folder (TMPDIR)
            string folder = Path.Combine(Root, "crash");
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(folder);
            // The program starts the engine, then throws on a new thread; the 60-second sleep
            // keeps Main alive so only the unhandled exception can end it in time.
            File.WriteAllText(Path.Combine(folder, "crash.cs"), "class Crash { static void Main() { RemediationServiceLib.Engine.Engine.Instance.Start(); "
                + "new System.Threading.Thread(() => { throw new System.Exception(\"boom\"); }).Start(); System.Threading.Thread.Sleep(60000); } }");
            // Compiled against RemediationService.exe from the test binary folder, waiting for the
            // compiler to finish before launch.
            Process.Start("mcs", string.Format("-out:\"{0}/crash.exe\" -r:\"{1}/RemediationService.exe\" \"{0}/crash.cs\"", folder, bin)).WaitForExit();
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "crash.exe") + "\"") { UseShellExecute = false };
            // ProgramData moves the crashing engine's data folder under the crash folder, TMPDIR
            // gives it a pipe folder apart from the fixture's engine, MONO_PATH lets it load the
            // service assemblies.
            start.EnvironmentVariables["ProgramData"] = folder;
            start.EnvironmentVariables["TMPDIR"] = folder;
            start.EnvironmentVariables["MONO_PATH"] = bin;
            Process crash = Process.Start(start);
            Assert.True(crash.WaitForExit(60000));
            // Exit code 1 shows the crash handling ended the process, since finishing the sleep
            // would give 0.
            Assert.Equal(1, crash.ExitCode);

            string data = Path.Combine(folder, "WeldeVel", "Endpoint Security", "Remediation");
            Assert.Contains("boom", File.ReadAllText(Path.Combine(data, "RemediationUnhlandledEx.txt")));
            // Exactly one dump file is expected beside the crash log.
            Assert.Single(Directory.GetFiles(data, "*.dmp"));
        }

        [Fact]
        public void ShutdownAndStart_SetACorruptDatabaseAside()
        {
            // Stops the shared engine; the Start below brings it back for the tests that follow.
            Engine.Instance.Shutdown();
            Assert.True(Engine.Instance.IsShutdown());
            Assert.Contains("Service shutdown", ReadLog());
            string database = Path.Combine(PathProvider.DataFolder, "Remediation.db");
            // The database is overwritten while the engine is stopped, so the next Start meets a
            // file that is not a database.
            File.WriteAllText(database, "not a database");
            Engine.Instance.Start();

            // The unreadable database must have been set aside into the corrupted-backup folder.
            Assert.NotEmpty(Directory.GetFiles(PathProvider.CorruptedBackupFolder));
            using (var client = new Client())
            {
                // A delete after the restart shows the engine works on a replacement database.
                Assert.Equal(RequestStatus.Succeeded, client.Run((s, id) => s.RemediateFile(id, NewFile("x"), RemediationType.DELETE, null)).Status);
            }
        }
    }
}
