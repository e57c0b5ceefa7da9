/*
 * Rebuilds database records for quarantine archives and reconciles the quarantine folder with the
 * database. Import reads an archive's metadata through QuarantineOperationsLib using the settings
 * password. It then writes a completed QUARANTINE request plus its detail rows. When
 * reconciliation gets no metadata for a file, the archive is deleted and counted instead.
 * SyncDbAndQuarantineFolder runs under a static lock and compares file count with the non-deleted
 * row count. When these differ, it marks rows that have no file as deleted and imports files that
 * have no row. deletedFilesCount is static state shared between Import and the sync.
 */
namespace RemediationServiceLib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using EPNetUtils.Helper;
    using EPNetUtils.Helper.Log;
    using RemediationCommon.Entities;
    using RemediationCommon.Helper;
    using RemediationCommon.Misc;
    using RemediationDBLib;
    using RemediationServiceContractLib;
    using Telemetry;

    internal static class QuarantineImportManagement
    {
        /// <summary>
        /// Serializes sync runs only; direct Import calls from the service do not take it.
        /// </summary>
        private static object lock_ = new object();
        /// <summary>
        /// Counts archives that Import deleted because they yielded no metadata. The sync resets it
        /// before and after its import batch and reads it as the number of files it failed to
        /// recover.
        /// </summary>
        private static int deletedFilesCount;
        /// <summary>
        /// Read once when the type is initialized, so a later change to the settings password is
        /// not seen by this class.
        /// </summary>
        private static string zipPassword = RemediationCommon.SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password;

        private static readonly Type _source = typeof(QuarantineImportManagement);

        /// <summary>
        /// Ids for requests created during reconciliation are generated under the UI client
        /// identifier.
        /// </summary>
        private static readonly RequestIdHelper requestIdHelper = new RequestIdHelper(ClientIdentifier.UI);

        /// <summary>
        /// changeOriginalPath is true for imports requested through the service and false when the
        /// sync re-imports a file already sitting in the quarantine folder.
        /// </summary>
        public static void Import(long requestId, string archivePath, bool changeOriginalPath = true)
        {
            string targetPath = RemediationCommon.SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.QuarantineFolder;
            FileMetadata metadata = QuarantineOperationsLib.QuarantineImport.Import(archivePath, zipPassword, RemediationCommon.SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.FolderToRestoreImportedFiles, targetPath, changeOriginalPath);
            // A null result means nothing could be imported. Only on the sync path is the archive
            // then deleted, so folder and database converge. An archive passed in by an external
            // caller is left in place.
            if (metadata == null)
            {
                if (!changeOriginalPath)
                {
                    try
                    {
                        CallbackLogManager.Instance.Info(_source, string.Format("Deleting Archived file {0}", archivePath));
                        System.IO.File.Delete(archivePath);
                        // Incremented only after a successful delete; a failed delete is logged
                        // and not counted.
                        deletedFilesCount++;
                    }
                    catch (Exception e)
                    {
                        CallbackLogManager.Instance.Error(_source, string.Format("Failed deleting Archived file {0}, {1}", archivePath, e.ToString()), e, TelemetryStability.MediumRisk1);
                    }
                }
                return;
            }
            SaveMetadata(requestId, metadata, archivePath);
        }

        /// <summary>
        /// Writes the imported archive as an already completed quarantine request. Each .Value on
        /// the nullable metadata fields throws InvalidOperationException if the archive lacked that
        /// field, and then nothing is written. ArchiveSize is measured from the file at
        /// archivePath, while the stored ArchivePath comes from the metadata.
        /// </summary>
        private static void SaveMetadata(long requestId, FileMetadata metadata, string archivePath)
        {                       
            FileInfo archiveFileInfo = new FileInfo(archivePath);
            // FileInfo.Length is a non-negative long, so the cast to ulong keeps its value.
            ulong archiveSize = (ulong)archiveFileInfo.Length;
            RemediationDBLib.Quarantine quarantine = new RemediationDBLib.Quarantine
            {
                RequestId = requestId,
                ArchivePath = metadata.QuarantinePath,
                ArchiveSize = archiveSize,
                MD5 = StringHelper.HexStringToByteArray(metadata.MD5HashString),
                Size = metadata.OriginalFileSize.Value,
                Attributes = metadata.Attributes.Value,
                LastModificationTime = metadata.LastModificationTime.Value,
                MachineName = metadata.MachineName
            };
            RemediationDBLib.Request request = new RemediationDBLib.Request
            {
                Id = requestId,
                ClientID = metadata.ClientId,
                Type = RequestType.QUARANTINE,
                Status = RequestStatus.COMPLETED,
                DateTime = metadata.QuarantineDate.Value
            };
            QuarantineRequest quarantineRequest = new QuarantineRequest
            {
                RequestId = requestId,
                FilePath = metadata.OriginalPath,
                IsFileStream = metadata.IsFileStream
            };
            // The base Request row is added before the two detail rows that share its Id.
            using (RemediationDB db = new RemediationDB())
            {
                db.AddRequest(request);
                db.AddRequest(quarantineRequest);
                db.AddRequest(quarantine);
            }
        }

        /// <summary>
        /// Compares the count of non-deleted quarantine rows with the number of files in the top
        /// level of the folder, with no subfolders and any extension. For example, 10 rows and 9
        /// files return false, log an error and post telemetry tagged as before or after purging.
        /// </summary>
        public static bool IsDbSizeAndQuarantineFolderSizeMatch(string quarantineFolder, bool afterPurging)
        {
            int dbCount = (int)RemediationDB.GetNumberOfNotDeletedQuarantineFiles();
            int quarantineFolderCount = Directory.GetFiles(quarantineFolder, "*.*", SearchOption.TopDirectoryOnly).Length;
            bool equalSize = dbCount == quarantineFolderCount;
            if (!equalSize)
            {
                CallbackLogManager.Instance.Error(_source, string.Format("DB({0}) and QuarantineFolder({1}) mismatch", dbCount, quarantineFolderCount));
                if (afterPurging)
                {
                    Telemetry.EPTelemetry.Instance.PostTelemetry(TelemetryStability.MediumRisk2, "", "", "DB and QuarantineFolder mismatch after purging", "", "", "", "", dbCount, quarantineFolderCount);
                }
                else
                {
                    Telemetry.EPTelemetry.Instance.PostTelemetry(TelemetryStability.MediumRisk2, "", "", "DB and QuarantineFolder mismatch before purging", "", "", "", "", dbCount, quarantineFolderCount);
                }
            }
            return equalSize;
        }
        
        public static void SyncDbAndQuarantineFolder(bool afterPurging)
        {
            string quarantineFolder = RemediationCommon.SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.QuarantineFolder;
            lock (lock_)
            {
                // Only counts are compared here, so reconciliation runs only when they differ.
                if (IsDbSizeAndQuarantineFolderSizeMatch(quarantineFolder, afterPurging))
                {
                    return;
                }
                List<IdAndArchivePath> undeletedQuarantinesList = RemediationDB.GetIdAndPathUndeletedQuarantines();
                HashSet<string> undeletedQuarantinesPaths = new HashSet<string>();
                Dictionary<string, long> undeletedQuarantineIdAndPath = new Dictionary<string, long>();
                foreach (IdAndArchivePath idAndArchivePath in undeletedQuarantinesList)
                { 
                    undeletedQuarantinesPaths.Add(idAndArchivePath.ArchivePath);
                    // Dictionary.Add throws ArgumentException if two rows share an ArchivePath,
                    // whereas the HashSet above silently drops the duplicate.
                    undeletedQuarantineIdAndPath.Add(idAndArchivePath.ArchivePath, idAndArchivePath.RequestId);
                }

                HashSet<string> quarantineFolderFiles = new HashSet<string>();
                // GetFiles returns paths that start with quarantineFolder, and HashSet<string>
                // compares ordinally and case-sensitively. Stored ArchivePath values therefore
                // only match files when they have exactly that form.
                string[] foldersList = Directory.GetFiles(quarantineFolder);
                foreach (string file in foldersList)
                {
                    quarantineFolderFiles.Add(file);
                }

                // Set differences in both directions: folder {a,b} and database {b,c} give
                // missingInDBFiles {a} and missingInFolderFiles {c}.
                List<string> missingInDBFiles = quarantineFolderFiles.Except(undeletedQuarantinesPaths).ToList();
                List<string> missingInFolderFiles = undeletedQuarantinesPaths.Except(quarantineFolderFiles).ToList();

                if (missingInFolderFiles.Count() > 0)
                {
                    CallbackLogManager.Instance.Info(_source, string.Format("There are {0} files in DB and not in Archive. Updating DB", missingInFolderFiles.Count()));
                    foreach (string file in missingInFolderFiles)
                    {
                        // Each row without a file gets its own delete request with a fresh id.
                        // That handler deletes the (already absent) file and stamps the row's
                        // DeleteId, so the row is recorded as deleted.
                        using (var deleteQuarantinedFileHandler = new DeleteQuarantinedFileHandler(requestIdHelper.GenerateId(), undeletedQuarantineIdAndPath[file]))
                        {
                            deleteQuarantinedFileHandler.ProcessIncomingRequest();
                        }
                    }
                }
                // Reset so the count reflects only the imports below.
                deletedFilesCount = 0;
                if (missingInDBFiles.Count() > 0)
                {
                    CallbackLogManager.Instance.Info(_source, string.Format("There are {0} files in Archive and not in DB. Updating DB", missingInDBFiles.Count()));
                    foreach (string file in missingInDBFiles)
                    {
                        long requestId = requestIdHelper.GenerateId();
                        // Passing false makes Import delete archives it cannot read, and each such
                        // delete is counted.
                        Import(requestId, file, false);
                    }
                    if (deletedFilesCount != 0)
                    {
                        // Example: 2 deleted out of 8 missing files gives (2 / 8) * 100 = 25.
                        double failedPercentage = ((double)deletedFilesCount / missingInDBFiles.Count()) * 100;
                        CallbackLogManager.Instance.Info(_source, String.Format("Couldn't recover {0} files. these files were deleted", deletedFilesCount));
                        Telemetry.EPTelemetry.Instance.PostTelemetry(TelemetryStability.MediumRisk2, "", "", "Couldn't recover all archived files", String.Format("{0}", failedPercentage), "", "", "", 0, 0, deletedFilesCount, missingInDBFiles.Count());
                    }
                    // Leaves the counter at zero for the next run.
                    deletedFilesCount = 0;
                }
            }
        }
    }
}
