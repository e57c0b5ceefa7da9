using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using EPNetUtils.Helper;
using QuarantineOperationsLib;
using RemediationCommon;
using RemediationServiceContractLib;
using RemediationServiceLib.Engine;
using RemediationServiceLib.Engine.Tasks;
using Xunit;
using static RemediationService.Tests.ServiceFixture;

namespace RemediationService.Tests
{
    // one test a job, through the running service and a client on its pipe
    [Collection("Service")]
    public class JobTests
    {
        /// <summary>
        /// Tests in the one xUnit collection never run side by side, so the shared log, quarantine
        /// folder and policy file are not changed by another of these tests meanwhile.
        /// </summary>
        [Fact]
        public void Start_CreatesFoldersAndDatabase_LogsAndServesThePipe()
        {
            Assert.True(Directory.Exists(PathProvider.QuarantineFolder));
            Assert.True(Directory.Exists(PathProvider.WorkingFolder));
            Assert.True(File.Exists(Path.Combine(PathProvider.DataFolder, "Remediation.db")));
            using (var client = new Client())
            {
                // A request list, even an empty one, must come back as an array, not null, so this
                // proves a full round trip over the pipe.
                Assert.NotNull(client.Get(s => { s.GetRequestsList(out long[] ids); return ids; }));
            }
            // The ping is logged from a timer callback and may come after start has returned, so
            // it is polled for, not asserted at once.
            WaitUntil(() => ReadLog().Contains("Remediation ping"), "the weekly ping ran at start");
            Assert.Contains("Service version", ReadLog());
        }

        [Fact]
        public void EverySubscriberIsNotified_AndAClientThatWentAwayIsDropped()
        {
            using (var first = new Client())
            {
                // Not in a using: it is disposed halfway so the service loses one client while the
                // first stays connected.
                var second = new Client();
                RequestInfo info = first.Run((s, id) => s.RemediateFile(id, NewFile("x"), RemediationType.DELETE, null));
                // The second client never asked for this request, yet it must be told its outcome.
                Assert.Equal(RequestStatus.Succeeded, second.WaitFor(info.RequestId).Status);

                second.Dispose();
                // The next request must go out only after the drop. Its Run on the first client
                // completing shows that notifying goes on after a client has gone.
                WaitUntil(() => ReadLog().Contains("Unregister a client"), "the closed client is unregistered");
                info = first.Run((s, id) => s.RemediateFile(id, NewFile("x"), RemediationType.DELETE, null));
                Assert.False(second.Received(info.RequestId));
            }
        }

        [Fact]
        public void DeleteFile_RemovesIt()
        {
            string path = NewFile("delete me"), immutable = NewFile("can't go");
            // An immutable file cannot be deleted even by root, so this test needs Linux, chattr
            // and the right to set the flag.
            Process.Start("chattr", "+i " + immutable).WaitForExit();
            try
            {
                using (var client = new Client())
                {
                    Assert.Equal(RequestStatus.Succeeded, client.Run((s, id) => s.RemediateFile(id, path, RemediationType.DELETE, "inc")).Status);
                    // no reboot takes it here: the failure stands
                    Assert.Equal(RequestStatus.Failed, client.Run((s, id) => s.RemediateFile(id, immutable, RemediationType.DELETE, "inc")).Status);
                }
            }
            finally
            {
                // In finally so the flag is always cleared; an immutable file would outlive the
                // test and its cleanup.
                Process.Start("chattr", "-i " + immutable).WaitForExit();
            }
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void QuarantineFile_MovesItIntoAnEncryptedArchive_AndIgnoreOnlyBacksUp()
        {
            string path = NewFile("quarantine me");
            // The hash is taken first, as the file is gone once quarantined.
            byte[] md5 = MD5.Create().ComputeHash(File.ReadAllBytes(path));
            string kept = NewFile("keep me");
            using (var client = new Client())
            {
                RequestInfo info = client.Quarantine(path);
                Assert.Equal(RequestStatus.Succeeded, info.Status);
                Assert.False(File.Exists(path));
                Quarantine quarantine = client.GetQuarantine(info.RequestId);
                Assert.Equal(md5, quarantine.MD5);
                Assert.Equal(path, quarantine.OriginalPath);
                // A wrong password must fail, which shows the archive is encrypted and not a plain
                // zip.
                Assert.ThrowsAny<Exception>(() => ZipOperations.GetContent(quarantine.ArchivePath, "wrong"));
                Assert.Equal("quarantine me", System.Text.Encoding.UTF8.GetString(ZipOperations.GetContent(quarantine.ArchivePath, quarantine.Password)));

                // IGNORE still makes an archive but leaves the file in place.
                info = client.Quarantine(kept, null, RemediationType.IGNORE);
                Assert.Equal(RequestStatus.Succeeded, info.Status);
                Assert.True(File.Exists(kept));
                Assert.True(File.Exists(client.GetQuarantine(info.RequestId).ArchivePath));
            }
        }

        [Fact]
        public void QuarantineFileContent_IsBackedUp_AndRestoresIntoTheFileStreamFolder()
        {
            using (var client = new Client())
            {
                // There is no file on disk, only a name and its bytes.
                RequestInfo info = client.Run((s, id) => s.RemediateFileStream(id, "stream.bin", new byte[] { 1, 2, 3 }, "inc"));
                Assert.Equal(RequestStatus.Succeeded, info.Status);
                // Size is the content's length, 3 bytes, not the archive's.
                Assert.Equal(3UL, client.GetQuarantine(info.RequestId).Size);

                // With no path given, a stream has nowhere to return but the file-stream folder.
                Assert.Equal(RequestStatus.Succeeded, client.Run((s, id) => s.RestoreFileFromQuarantine(info.RequestId, id, null, FileRestoreFlags.None)).Status);
                string restored = Path.Combine(SettingsPolicyProvider.Instance.SettingsPolicies.Settings.FolderToRestoreFileStreams, "stream.bin");
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(restored));
            }
        }

        [Fact]
        public void RestoreFile_BringsBackBytesAndTime_AndDeletesTheArchiveWhenAsked()
        {
            string path = NewFile("restore me");
            // A whole-second time, so a file system that keeps coarser times still gives it back
            // unchanged.
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(path, time);
            FileAttributes attributes = File.GetAttributes(path);
            using (var client = new Client())
            {
                long quarantineId = client.Quarantine(path).RequestId;
                RequestInfo info = client.Run((s, id) => s.RestoreFileFromQuarantine(quarantineId, id, null, FileRestoreFlags.DeleteQuarantinedFile));
                Assert.Equal(RequestStatus.Succeeded, info.Status);
                Assert.Equal("restore me", File.ReadAllText(path));
                Assert.Equal(time, File.GetLastWriteTimeUtc(path));
                Assert.Equal(attributes, File.GetAttributes(path));
                Quarantine quarantine = client.GetQuarantine(quarantineId);
                // One request with DeleteQuarantinedFile both restores and deletes, so both ids
                // equal its id.
                Assert.Equal(info.RequestId, quarantine.RestoreId);
                Assert.Equal(info.RequestId, quarantine.DeleteId);
                Assert.False(File.Exists(quarantine.ArchivePath));
            }
        }

        [Fact]
        public void DeleteQuarantinedFile_DeletesItsArchive()
        {
            using (var client = new Client())
            {
                long quarantineId = client.Quarantine(NewFile("x")).RequestId;
                RequestInfo info = client.Run((s, id) => s.DeleteQuarantinedFileById(quarantineId, id));
                Assert.Equal(RequestStatus.Succeeded, info.Status);
                Quarantine quarantine = client.GetQuarantine(quarantineId);
                Assert.Equal(info.RequestId, quarantine.DeleteId);
                Assert.False(File.Exists(quarantine.ArchivePath));
            }
        }

        [Fact]
        public void DeleteAllQuarantinedFiles_EmptiesTheQuarantine()
        {
            using (var client = new Client())
            {
                client.Quarantine(NewFile("a"));
                client.Quarantine(NewFile("b"));
                Assert.Equal(RequestStatus.Succeeded, client.Run((s, id) => s.DeleteAllQuarantinedFiles(id)).Status);
                Assert.Equal(0, client.Get(s => { s.GetNumberOfNotDeletedQuarantineFiles(out long count); return count; }));
                // Delete-all covers every archive, including those other tests left, so the folder
                // must be empty.
                Assert.Empty(Directory.GetFiles(PathProvider.QuarantineFolder));
            }
        }

        [Fact]
        public void QuarantineImport_TakesAnArchiveFromElsewhere_ThatThenRestores()
        {
            using (var client = new Client())
            {
                long quarantineId = client.Quarantine(NewFile("imported")).RequestId;
                // The archive is copied out first, because deleting the quarantine entry removes
                // its file.
                string archive = Path.Combine(Root, "archive.zip");
                File.Copy(client.GetQuarantine(quarantineId).ArchivePath, archive, true);
                client.Run((s, id) => s.DeleteQuarantinedFileById(quarantineId, id));

                long importId = Client.NewId();
                client.Call(s => s.QuarantineImport(importId, archive, true));
                Quarantine imported = client.GetQuarantine(importId);
                string folder = SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.FolderToRestoreImportedFiles;
                // An imported entry's original path lies under the policy's import folder, not
                // where the file first was.
                Assert.Equal(folder, Path.GetDirectoryName(imported.OriginalPath));
                Assert.True(File.Exists(imported.ArchivePath));

                Assert.Equal(RequestStatus.Succeeded, client.Run((s, id) => s.RestoreFileFromQuarantine(importId, id, null, FileRestoreFlags.None)).Status);
                Assert.Equal("imported", File.ReadAllText(imported.OriginalPath));
            }
        }

        [Fact]
        public void TerminateProcess_ByPid_KillsIt()
        {
            var process = StartProcess(out string path);
            using (var client = new Client())
            {
                long id = Client.NewId();
                client.Call(s => s.TerminateProcess(process.Id, process.StartTime.ToUnixTimeInMilliseconds(), id, "inc-pid"));
                Assert.Equal(RequestStatus.Succeeded, client.WaitFor(id).Status);
                // Ten seconds at most; WaitForExit gives false if the process is still running.
                Assert.True(process.WaitForExit(10000));
                Assert.Equal(process.Id, client.Get(s => { s.GetProcessTerminationById(id, out TerminatedProcess[] p); return p; }).Single().ProcessId);
            }
        }

        [Fact]
        public void TerminateProcessByPath_KillsItsProcesses()
        {
            var process = StartProcess(out string path);
            using (var client = new Client())
            {
                long id = Client.NewId();
                client.Call(s => s.TerminateProcessByPath(path, process.StartTime.ToUnixTimeInMilliseconds(), id, null));
                Assert.Equal(RequestStatus.Succeeded, client.WaitFor(id).Status);
                Assert.True(process.WaitForExit(10000));
            }
        }

        [Fact]
        public void Queries_ReadBackRequestsQuarantinesAndTerminations()
        {
            string incident = Guid.NewGuid().ToString();
            string path = NewFile("query me");
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            var process = StartProcess(out string executable);
            using (var client = new Client())
            {
                long id = client.Quarantine(path, incident).RequestId;
                long terminationId = Client.NewId();
                client.Call(s => s.TerminateProcessByPath(executable, 0, terminationId, incident, false));
                // The records are all that is checked here, so the process is ended regardless.
                process.Kill();

                Assert.Contains(id, client.Get(s => { s.GetRequestsList(out long[] ids); return ids; }));
                Assert.Contains(id, client.Get(s => { s.GetQuarantineList(out long[] ids); return ids; }));
                // Equal, not Contains: the incident is a fresh GUID, so no other request shares
                // it.
                Assert.Equal(new[] { id }, client.Get(s => { s.GetQuarantineListByIncidentId(incident, out long[] ids); return ids; }));
                Assert.Equal(new[] { id }, client.Get(s => { s.GetQuarantineListByPath(path, out long[] ids); return ids; }));
                // Contains: the MD5 covers the bytes only, and another quarantined file with the
                // same content would match too.
                Assert.Contains(id, client.Get(s => { s.GetQuarantineListByMD5(md5, out long[] ids); return ids; }));
                Assert.Equal(new[] { terminationId }, client.Get(s => { s.GetProcessTerminationsByIncidentId(incident, out long[] ids); return ids; }));
                Assert.Equal(new[] { id }, client.Get(s => { s.GetListFromDBByIncidentIDClientIDAndType(incident, ClientIdentifier.UI, RequestType.Quarantine, out long[] ids); return ids; }));
                // Other tests' quarantines may still count, so only a lower bound holds.
                Assert.True(client.Get(s => { s.GetNumberOfNotDeletedQuarantineFiles(out long count); return count; }) >= 1);
                Request request = client.Get(s => { s.GetRequestById(id, out Request r); return r; });
                Assert.Equal(RequestType.Quarantine, request.Type);
                Assert.Equal(RequestStatus.Succeeded, request.Status);
                Assert.Equal(incident, client.GetQuarantine(id).IncidentId);
            }
        }

        [Fact]
        public void NewPolicyWithASmallerCap_DeletesTheOldestArchivesDownTo80Percent()
        {
            using (var client = new Client())
            {
                // Cleared first so only these three archives weigh against the cap.
                client.Run((s, id) => s.DeleteAllQuarantinedFiles(id));
                long[] ids = Enumerable.Range(0, 3).Select(i => client.Quarantine(NewFile(new string('x', 1000))).RequestId).ToArray();
                // With three archives of 300 bytes, size is 900, the cap 810 and 80% of it 648:
                // two archives (600) fit, three don't.
                long size = ids.Sum(id => (long)client.GetQuarantine(id).ArchiveSize);
                // 80% of the cap holds two archives: the oldest goes
                WithMaxQuarantineSize(size * 9 / 10, () =>
                {
                    // The new cap takes effect when the service reads the policy file, not within
                    // this call, so it is polled for.
                    WaitUntil(() => client.GetQuarantine(ids[0]).DeleteId != null, "the oldest archive is deleted");
                    Assert.Null(client.GetQuarantine(ids[1]).DeleteId);
                    Assert.Null(client.GetQuarantine(ids[2]).DeleteId);
                    // a policy file caught half written leaves the policy in effect
                    int failed = Regex.Matches(ReadLog(), "Failed to read the policy file").Count;
                    File.WriteAllText(Path.Combine(PathProvider.DataFolder, SettingsPolicyProvider.PolicyFileName), "<SettingsPolicies><EFRPolicy>");
                    WaitUntil(() => Regex.Matches(ReadLog(), "Failed to read the policy file").Count > failed, "the half-written file is read");
                    // the provider reads and applies a file under its own lock
                    lock (SettingsPolicyProvider.Instance)
                    {
                        Assert.Equal(size * 9 / 10, SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.MaxQuarantineSizeBytes);
                    }
                });
            }
        }

        [Fact]
        public void DumpFilesPastTheirCycle_AreDeleted()
        {
            string data = SettingsPolicyProvider.Instance.SettingsPolicies.Settings.DataDirectory;
            // The time in the name is in the dump file's dd-MM-yyyy-HH-mm-ss-fff form, and long
            // past.
            string old = Path.Combine(data, "RemediationService-01-01-2020-10-00-00-000.dmp");
            // Named from the current UTC time, so it is within any cycle.
            string recent = Path.Combine(data, string.Format("RemediationService-{0:dd-MM-yyyy-HH-mm-ss-fff}.dmp", DateTime.UtcNow));
            File.WriteAllText(old, "dump");
            File.WriteAllText(recent, "dump");
            // Run directly rather than waiting for the scheduler.
            new DeleteExpiredDumpFilesTask().Run(null);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void DailyStatistics_PostFiguresOfTheLastDaysRequests()
        {
            using (var client = new Client())
            {
                client.Run((s, id) => s.RemediateFile(id, NewFile("x"), RemediationType.DELETE, null));
            }
            new IncidentStatisticsTask().Run(null);
            // Last, since earlier runs may already have logged statistics.
            string line = ReadLog().Split('\n').Last(l => l.Contains("Remediation statistics"));
            // [1-9] needs a count of at least one; 10 matches too, as only its first digit is
            // checked.
            Assert.Matches("ByType=.*Delete:[1-9]", line);
            Assert.Matches("ByStatus=.*" + RequestStatus.Succeeded + ":[1-9]", line);
        }
    }
}
