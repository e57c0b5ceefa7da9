/*
 * WCF service implementation: one instance per client session, with concurrent calls allowed. Each
 * operation wraps its work in a delegate and passes it to ProcessAsyncRequest or
 * ProcessSyncRequest. Both first run SecurityCheck, which requires an administrator Windows
 * identity and a fixed ClientRequest header, then invoke the delegate on the calling thread. The
 * async path logs and swallows errors, so the caller learns nothing of a failure. The sync path
 * logs and rethrows as FaultException and returns the delegate's result, which operations copy
 * into their out parameters. Remediation, restore and delete operations run a request handler's
 * ProcessIncomingRequest; query operations read RemediationDB and map entities to contract types.
 */
namespace RemediationServiceLib 
{
    using System;
    using System.Collections.Generic;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using EPNetUtils.Helper;
    using EPNetUtils.Helper.Log;
    using RemediationCommon.Entities;
    using RemediationCommon.Helper;
    using RemediationCommon.Misc;
    using RemediationDBLib;
    using RemediationServiceContractLib;
    using RemediationServiceLib;
    using Telemetry;

    /// <summary>
    /// With PerSession and Multiple, calls from one session can run on the same instance at once.
    /// The class keeps no instance fields, and shared state lives in static classes such as
    /// ClientCallback.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    internal sealed class RemediationService : IRemediationService
    {
        private static readonly Type source = typeof(RemediationService);

        /// <summary>
        /// Work with no result, used by ProcessAsyncRequest.
        /// </summary>
        private delegate void AsyncDelegate();
        /// <summary>
        /// Work returning a value, used by ProcessSyncRequest; operations without a result use
        /// object and return null.
        /// </summary>
        private delegate RetT SyncDelegate<RetT>();

        /// <summary>
        /// Registers this session's callback channel so later notifications reach this client.
        /// </summary>
        public void Subscribe()
        {
            ClientCallback.RegisterClient();
        }

        public void RemediateFile(long requestId, string path, RemediationType type, string incident_id, bool ignoreReputation = false)
        {
            AsyncDelegate asyncDelegate = null;
            // IGNORE and QUARANTINE both go to QuarantineHandler, which receives the type to tell
            // them apart. Any other type leaves the delegate null, and the call returns without
            // running SecurityCheck or reporting anything.
            switch (type)
            {
                case RemediationType.DELETE:
                {
                    asyncDelegate = () =>
                    {
                        // The using disposes the handler once ProcessIncomingRequest returns or
                        // throws.
                        using (var requestHandler = new DeleteHandler(path, ignoreReputation, requestId))
                        {
                            requestHandler.ProcessIncomingRequest();
                        }
                    };
                    break;
                }
                case RemediationType.IGNORE:
                case RemediationType.QUARANTINE:
                {
                    asyncDelegate = () =>
                    {
                        using (var requestHandler = new QuarantineHandler(path, type, ignoreReputation, incident_id, requestId))
                        {
                            requestHandler.ProcessIncomingRequest();
                        }
                    };
                    break;
                }
            }

            if (asyncDelegate != null)
            {
                ProcessAsyncRequest(asyncDelegate);
            }
        }

		/// <summary>
		/// Quarantines content sent as bytes with a file name instead of reading a file from a
		/// local path.
		/// </summary>
		public void RemediateFileStream(long requestId, string fileName, byte[] fileContent, string incident_id)
		{
			ProcessAsyncRequest(() =>
			{
				using (QuarantineHandler quarantineFileHandler = new QuarantineHandler(fileName, fileContent,
															   incident_id, requestId, true))
				{
					quarantineFileHandler.ProcessIncomingRequest();
				}
			});
		}

        /// <summary>
        /// Restores a quarantined archive to pathToRestore, with the flags passed through to
        /// RestoreHandler.
        /// </summary>
        public void RestoreFileFromQuarantine(long quarantineId, long requestId, string pathToRestore, FileRestoreFlags flags) 
        {
            AsyncDelegate asyncDelegate = () =>
            {
                using (var restoreHandler = new RestoreHandler(requestId, quarantineId, pathToRestore, flags))
                {
                    restoreHandler.ProcessIncomingRequest();
                }
            };

            ProcessAsyncRequest(asyncDelegate);
        }

        public void DeleteQuarantinedFileById(long quarantineId, long requestId)
        {
            AsyncDelegate asyncDelegate = () =>
            {
                using (var deleteQuarantinedFileHandler = new DeleteQuarantinedFileHandler(requestId, quarantineId))
                {
                    deleteQuarantinedFileHandler.ProcessIncomingRequest();
                }
            };

            ProcessAsyncRequest(asyncDelegate);
        }

        public void DeleteAllQuarantinedFiles(long requestId)
        {
            AsyncDelegate asyncDelegate = () =>
            {
                using (var deleteAllQuarantineFilesHandler = new RequestsHandlers.DeleteAllQuarantineFilesHandler(requestId))
                {
                    deleteAllQuarantineFilesHandler.ProcessIncomingRequest();
                }
            };

            ProcessAsyncRequest(asyncDelegate);
        }

        /// <summary>
        /// Termination goes through the sync path, so failures reach the caller as FaultException
        /// instead of only being logged.
        /// </summary>
        public void TerminateProcess(int pid, long creationTime, long requestId, string incident_id, bool ignoreReputation = false)
        {
            SyncDelegate<object> syncDelegate = () =>
            {
                using (var requestHandler = new TerminateProcessHandler(pid, creationTime, ignoreReputation, incident_id, requestId))
                {
                    requestHandler.ProcessIncomingRequest();
                    return null;
                }
            };

            ProcessSyncRequest(syncDelegate);
        }

        /// <summary>
        /// Same as TerminateProcess, but the process is identified by its executable path.
        /// </summary>
        public void TerminateProcessByPath(string executable, long creationTime, long requestId, string incident_id, bool ignoreReputation = false) 
        {
            SyncDelegate<object> syncDelegate = () =>
            {
                using (var requestHandler = new TerminateProcessHandler(executable, creationTime, ignoreReputation, incident_id, requestId))
                {
                    requestHandler.ProcessIncomingRequest();
                    return null;
                }
            };

            ProcessSyncRequest(syncDelegate);
        }

		/// <summary>
		/// Query operations of this shape run the database call inside the sync wrapper. On failure
		/// they throw FaultException, so the out array is never observed as a result.
		/// </summary>
		public void GetRequestsList(out long[] ids)
		{
			SyncDelegate<long[]> syncDelegate = () =>
			{
				return RemediationDB.GetRequestsList();
			};

			ids = ProcessSyncRequest(syncDelegate);
		}

		public void GetQuarantineList(out long[] ids)
		{
			SyncDelegate<long[]> syncDelegate = () =>
			{
				return RemediationDB.GetQuarantineList();
			};
			
			ids = ProcessSyncRequest(syncDelegate);
		}

		public void GetNumberOfNotDeletedQuarantineFiles(out long count)
		{
			SyncDelegate<long> syncDelegate = () =>
			{
				return RemediationDB.GetNumberOfNotDeletedQuarantineFiles();
			};
			
			count = ProcessSyncRequest(syncDelegate);
		}

		public void GetQuarantineListByIncidentId(string incidentId, out long[] ids)
		{
			SyncDelegate<long[]> syncDelegate = () =>
			{
				return RemediationDB.GetQuarantineListByIncidentId(incidentId);
			};

			ids = ProcessSyncRequest(syncDelegate);
		}

		public void GetQuarantineListByPath(string path, out long[] ids)
		{
			SyncDelegate<long[]> syncDelegate = () =>
			{
				return RemediationDB.GetQuarantineListByPath(path);
			};

			ids = ProcessSyncRequest(syncDelegate);
		}

		public void GetQuarantineListByMD5(string md5, out long[] ids)
		{
			SyncDelegate<long[]> syncDelegate = () =>
			{
				// The hex text is converted to bytes because the database query takes the MD5 as a
				// byte array.
				return RemediationDB.GetQuarantineListByMD5(StringHelper.HexStringToByteArray(md5));
			};

			ids = ProcessSyncRequest(syncDelegate);
		}
		
		public void GetProcessTerminationsByIncidentId(string incidentId, out long[] ids) 
        {
			SyncDelegate<long[]> syncDelegate = () =>
			{
                return RemediationDB.GetProcessTerminations(incidentId);
			};

			ids = ProcessSyncRequest(syncDelegate);
		}

		public void GetListFromDBByIncidentIDClientIDAndType(string incidentId, ClientIdentifier clientID, RequestType type, out long[] ids)
		{
			SyncDelegate<long[]> syncDelegate = () =>
			{
                return RemediationDB.GetListByClientIncidentAndType(incidentId, clientID, type);
			};

			ids = ProcessSyncRequest(syncDelegate);
		}

        /// <summary>
        /// The entity loads itself by id. Only these six fields are copied into the contract type,
        /// so the client ID, for example, is not returned.
        /// </summary>
        public void GetRequestById(long requestId, out RemediationServiceContractLib.Request request)
        {
			SyncDelegate<RemediationServiceContractLib.Request> syncDelegate = () =>
			{
                RemediationDBLib.Request requestEntity = new RemediationDBLib.Request();
                requestEntity.GetRequestById(requestId);
                return new RemediationServiceContractLib.Request()
                {
                    Id = requestEntity.Id,
                    Status = requestEntity.Status,
                    Type = requestEntity.Type,
                    DateTime = requestEntity.DateTime,
                    CompletedTime = requestEntity.CompletedTime,
                    ReceivedTime = requestEntity.ReceivedTime
                };
			};

			request = ProcessSyncRequest(syncDelegate);
        }

        public void GetQuarantineById(long id, out RemediationServiceContractLib.Quarantine quarantine)
        {
			SyncDelegate<RemediationServiceContractLib.Quarantine> syncDelegate = () =>
			{
                using (var db = new RemediationDB())
                {
                    RemediationDBLib.Quarantine quarantineEntity = new RemediationDBLib.Quarantine();
                    quarantineEntity.GetRequestById(id);
                    RemediationDBLib.Request request = quarantineEntity;
                    RemediationDBLib.QuarantineRequest quarantineRequest = new RemediationDBLib.QuarantineRequest();
                    quarantineRequest.GetRequestById(id);
                    // ArchivePath is expanded with PathProvider to a full path. The archive
                    // password from settings is included so the client can open the archive, and
                    // ToArray copies the MD5 bytes into a new array.
                    return new RemediationServiceContractLib.Quarantine()
                    {
                        Id = quarantineEntity.RequestId,
                        ClientId = quarantineEntity.ClientID,
                        DateTime = request.DateTime,
                        OriginalPath = quarantineRequest.FilePath,
                        ArchivePath = RemediationCommon.PathProvider.QuarantineFullPath(quarantineEntity.ArchivePath),
                        ArchiveSize = quarantineEntity.ArchiveSize,
                        Password = RemediationCommon.SettingsPolicyProvider.Instance.SettingsPolicies.Settings.Password,
                        MD5 = quarantineEntity.MD5.ToArray(),
                        Size = quarantineEntity.Size,
                        Attributes = quarantineEntity.Attributes,
                        LastModificationTime = quarantineEntity.LastModificationTime,
                        IncidentId = quarantineRequest.IncidentId,
                        RestoreId = quarantineEntity.RestoreId,
                        DeleteId = quarantineEntity.DeleteId
                    };
                }
			};

			quarantine = ProcessSyncRequest(syncDelegate);
        }

        /// <summary>
        /// Reads the base request for its client ID, then maps each termination row to a
        /// TerminatedProcess that carries that same client ID.
        /// </summary>
        public void GetProcessTerminationById(long id, out TerminatedProcess[] processes)
        {
            SyncDelegate<List<TerminatedProcess>> syncDelegate = () =>
            {
                using (var db = new RemediationDB())
                {
                    RemediationDBLib.Request termRequest;
                    db.GetRequest(id, out termRequest);
                    List<TerminatedProcess> terminatedProcesses = new List<TerminatedProcess>();
                    RemediationDBLib.ProcessTerminationRequests terminationRequests = new RemediationDBLib.ProcessTerminationRequests();
                    terminationRequests.GetRequestById(id);
                    foreach (RemediationDBLib.ProcessTerminationRequests.ProcessTerminationRequest processTerminationRequest in terminationRequests.ProcTerminationRequests)
                    {
                        terminatedProcesses.Add(new TerminatedProcess()
                        {
                            Id = processTerminationRequest.RequestId,
                            ClientId = termRequest.ClientID,
                            ProcessId = processTerminationRequest.Pid,
                            Path = processTerminationRequest.Path,
                            CreationTime = processTerminationRequest.CreationTime
                        });
                    }
                    return terminatedProcesses;
                }
            };
            
            // ProcessSyncRequest either returns the list or throws, so ToArray runs only on a
            // result.
            processes = ProcessSyncRequest(syncDelegate).ToArray();
        }

        /// <summary>
        /// Import runs synchronously so the caller receives a FaultException when it fails.
        /// </summary>
        public void QuarantineImport(long requestId, string archivePath, bool changeOriginalPath = true)
        {
            SyncDelegate<object> syncDelegate = () =>
            {
                QuarantineImportManagement.Import(requestId, archivePath, changeOriginalPath);
                return null;
            };

            ProcessSyncRequest(syncDelegate);
        }

        /// <summary>
        /// Applies three checks, each throwing a plain Exception. First, a security context must
        /// exist. Second, its Windows identity must be in the built-in Administrators role. Third,
        /// the message must carry a ClientRequest header in the Remediation namespace equal to the
        /// fixed literal. When the header is absent, GetHeader throws MessageHeaderException, which
        /// also ends the call.
        /// </summary>
        private void SecurityCheck()
        {
            if (ServiceSecurityContext.Current == null)
            {
                throw new Exception("Client must be in administrator group");
            }

            WindowsIdentity identity = ServiceSecurityContext.Current.WindowsIdentity;
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new Exception("Client must be in administrator group");
            }
            OperationContext context = OperationContext.Current;
            MessageHeaders headers = context.IncomingMessageHeaders;
            string headerValue = headers.GetHeader<string>("ClientRequest", "Remediation");
            if (headerValue != "Please")
            {
                throw new Exception("Unexpected header");
            }           
        }

        /// <summary>
        /// Runs the delegate synchronously on the calling thread. Any exception, including a failed
        /// SecurityCheck, is logged with telemetry and not rethrown.
        /// </summary>
        private void ProcessAsyncRequest(AsyncDelegate asyncDelegate)
        {
            //// handle async request
            try
            {
                SecurityCheck();
                asyncDelegate();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(source, "ProcessAsyncRequest failed", e, RemediationCommon.Misc.TelemetryStability.MediumRisk);
            }
        }

        /// <summary>
        /// Runs the delegate and returns its result. Any exception is logged and replaced by a
        /// FaultException that carries only the message, which is the fault form WCF sends to
        /// clients.
        /// </summary>
        private RetT ProcessSyncRequest<RetT>(SyncDelegate<RetT> syncDelegate)
        {
            //// handle synchronous request
            try
            {
                SecurityCheck();
                return syncDelegate();
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(source, "ProcessSyncRequest failed", e, RemediationCommon.Misc.TelemetryStability.MediumRisk);
                //// FaultException was predefined and should be thrown, otherwise client will do unexpected behaviors
                throw new FaultException(e.Message);
            }
        }
    }
}
