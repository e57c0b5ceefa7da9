/*
 * Base for all request handlers, acting as a template. ProcessIncomingRequest inserts a Pending
 * Request row and lets the subclass add its detail rows, then calls ProcessRequest. ProcessRequest
 * runs the subclass's ExecuteOperation, retrying once under impersonation on
 * FileNotFoundException. It maps the exception raised, if any, to a RequestStatus, posts
 * telemetry, writes the status to the database and notifies the client. ProcessRequest is public,
 * so it can also run without the insert step. The handler owns its RemediationDB, which Dispose
 * releases.
 */
using System;
using System.IO;
using System.ServiceModel;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using Telemetry;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon.Misc;

namespace RemediationServiceLib
{
    // handles a general Request
    // call to fit specific request in derived class
    internal abstract class RequestHandlerBase : IDisposable
    {
        #region fields
        private readonly RequestType _requestType;
        /// <summary>
        /// Created per handler and disposed only through Dispose().
        /// </summary>
        protected readonly RemediationDB _db;

        private bool _disposed;
        /// <summary>
        /// State shared by the whole flow. Subclasses fill in the ids, ProcessRequest fills in the
        /// status, message and times, and then the database and the client callback receive it.
        /// </summary>
        protected RequestInfo _requestInfo;
        #endregion

        #region functions
        protected abstract void AddRequestDetails();
        /// <summary>
        /// May run twice for one request because of the impersonated retry.
        /// </summary>
        protected abstract void ExecuteOperation();

        /// <summary>
        /// The client id comes from the request id; the incident id is often set afterwards by
        /// subclasses.
        /// </summary>
        public RequestHandlerBase(long requestId, RequestType type, string incidentID = null)
        {
            _requestType = type;
            _requestInfo = new RequestInfo()
            {
                RequestId = requestId,
                Status = RequestStatus.Pending,
                ClientId = RequestIdHelper.GetClientFromRequestId(requestId),
                IncidentId = incidentID
            };
            _db = new RemediationDB();
        }

        /// <summary>
        /// Calls Dispose(false), which only sets the flag and does not touch _db.
        /// </summary>
        ~RequestHandlerBase()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing after the first.
            if (!_disposed)
            {
                if (disposing)
                {
                    _db.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// If the insert or the detail rows fail, the error is logged and the status set to Failed.
        /// ProcessRequest is then not run, so no status update or client notification follows. A
        /// ServiceShutdownException rethrown by ProcessRequest also lands in this catch.
        /// </summary>
        public void ProcessIncomingRequest()
        {
            try
            {
                this._db.AddRequest(
                    new RemediationDBLib.Request()
                    {
                        Id = _requestInfo.RequestId,
                        Type = _requestType,
                        Status = RequestStatus.Pending,
                        DateTime = DateTime.UtcNow,
                        IncidentId = _requestInfo.IncidentId,
                        ClientID = _requestInfo.ClientId
                    });

                AddRequestDetails();

                ProcessRequest();
            }
            catch (Exception e)
            {
                LogExceptionTelemetryExtension.Error(CallbackLogManager.Instance, _source, "ProcessIncomingRequest failed", e, TelemetryStability.BACKEND);
                _requestInfo.Status = RequestStatus.Failed;
                _requestInfo.ErrorMessage = e.Message;
            }
        }

        public void ProcessRequest()
        {
            CallbackLogManager.Instance.InfoFormat(_source, "[{0}] Start to process request ({1})", _requestInfo.RequestId, _requestType);

            try
            {
                ExecuteOperationWithRetries();
                // Reached only when no exception escaped, including the retry.
                _requestInfo.Status = RequestStatus.Succeeded;
            }
            catch (RebootRequiredException e)
            {
                _requestInfo.Status = RequestStatus.PendingReboot;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "Reboot Required";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Debug(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (FileNotFoundException e)
            {
                _requestInfo.Status = RequestStatus.FileNotFound;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "File Not Exist";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Debug(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (ProcessNotFoundException e)
            {
                _requestInfo.Status = RequestStatus.ProcessNotFound;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "Process Not Exist";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Debug(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (FalsePositiveTerminationException e)
            {
                _requestInfo.Status = RequestStatus.OperationHaltedAbortedByUser;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "False Positive termination";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Warn(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (FalsePositiveDeletionException e)
            {
                _requestInfo.Status = RequestStatus.OperationHaltedAbortedByUser;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "False Positive deletion";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Warn(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (PartialFailureException e)
            {
                _requestInfo.Status = RequestStatus.PartialFailure;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "Partial Failure";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Error(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (ProcessTerminationFailureException e)
            {
                _requestInfo.Status = RequestStatus.ProcessTerminationFailed;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "Process Termination Failure";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Error(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (ServiceShutdownException e)
            {
                // The status is left unchanged and the exception rethrown. The finally block still
                // posts telemetry, but the database update and client notification below are
                // skipped.
                string telemetryMessage = "Service Shutdown";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                throw;
            }
            catch (RequestIDNotFoundException e)
            {
                _requestInfo.Status = RequestStatus.FileNotFound;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "Request ID not found";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Info(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            catch (Exception e)
            {
                _requestInfo.Status = RequestStatus.Failed;
                _requestInfo.ErrorMessage = e.Message;
                string telemetryMessage = "General Exception";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, e, telemetryMessage);
                CallbackLogManager.Instance.Error(_source, $"[{_requestInfo.RequestId}:{_requestType}] {telemetryMessage}", e);
            }
            finally
            {
                // Runs on every path, including the shutdown rethrow.
                _requestInfo.ReceivedTime = RequestIdHelper.GetTimeFromRequestId(_requestInfo.RequestId);
                _requestInfo.CompletedTime = DateTime.UtcNow;

                TelemetryHelper.Instance.SetRequestInfo(_requestInfo, _requestType);

                TelemetryHelper.Instance.Post();
            }

            try
            {
                // Runs after telemetry has been posted, so telemetry keeps the earlier status even
                // if this update fails.
                _db.UpdateRequestStatusAndSubmit(_requestInfo);
            }
            catch (Exception e)
            {
                // The client is then notified with Failed, even if the operation itself succeeded.
                _requestInfo.Status = RequestStatus.Failed;
                _requestInfo.ErrorMessage = e.Message;
                LogExceptionTelemetryExtension.Error(CallbackLogManager.Instance, _source, $"[{_requestInfo.RequestId}:{_requestType}] update DB failed", e, TelemetryStability.BACKEND);
            }

            CallbackLogManager.Instance.InfoFormat(_source, "[{0}] Finish to process request ({1}) - the status is: {2}", _requestInfo.RequestId, _requestType, _requestInfo.Status);

            // Notification comes last, after the database has been updated.
            ClientCallback.Notify(_requestInfo);
        }

        /// <summary>
        /// Only FileNotFoundException triggers the single retry; other exceptions propagate at
        /// once. If the retry throws, that exception goes to ProcessRequest once the impersonation
        /// scope closes. Steps the first attempt completed before throwing are not undone.
        /// </summary>
        private void ExecuteOperationWithRetries()
        {
            Action operation = () =>
            {
                this.ExecuteOperation();
            };

            try
            {
                operation();
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                // The user performing the operation on his file (quarantine/restore) might be do so by the current user rights (LocalSystem without his identity)
                // In that case, we should retry the operation by impersonating the current logged-on user.
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to find the file during quarantine operation - Retry to execute by impersonating the current logged-in user - Exception={0}", fileNotFoundException.ToString());
                using (new ImpersonatorHelper())
                {
                    operation();
                }
            }
        }

        /// <summary>
        /// Type used to tag this class's log entries.
        /// </summary>
        static readonly Type _source = typeof(RequestHandlerBase);
        #endregion
    }
}
