/*
 * Restarts one request that the database still holds as unfinished. It picks a handler by request
 * type and runs it inside a Task that the caller starts. Every exception is caught and logged, so
 * the task always ends normally. Unsupported types are logged at Info level rather than as errors.
 */
using System;
using System.Threading.Tasks;

using EPNetUtils.Helper.Log;

using RemediationCommon.Entities;
using RemediationCommon.Misc;

using RemediationDBLib;

using RemediationServiceLib.Entities;

using RemediationServiceContractLib;

using Telemetry;

namespace RemediationServiceLib.Engine.Tasks
{
    public class UnfinishedRequestTask
    {
        static readonly Type _source = typeof(UnfinishedRequestTask);

        RemediationDBLib.Request _request;

        public UnfinishedRequestTask(RemediationDBLib.Request request)
        {
            _request = request;
        }

        public Task Task
        {
            // Each read returns a new, unstarted Task. Callers must start the instance they keep,
            // or nothing runs.
            get { return new Task(() => DoProcess()); }
        }

        public void DoProcess()
        {
            CallbackLogManager.Instance.Debug(_source, "UnfinishedRequestTask is running...");
            try
            {
                // The handler is disposed when ProcessRequest returns or throws.
                using (RequestHandlerBase requestHandler = CreateRequestHandler(_request))
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "[{0}] After reboot restart the request:", _request.Id);
                    requestHandler.ProcessRequest();
                }
            }
            catch (ServiceShutdownException exception)
            {
                CallbackLogManager.Instance.Error(_source, String.Format("Request [{0}:{1}] failed because the service shutdown", _request.Type, _request.Id), exception, TelemetryStability.HandledException);
            }
            catch (IgnoreUnfinishedRequestException exception)
            {
                CallbackLogManager.Instance.Info(_source, exception.Message);
            }
            catch (Exception exception)
            {
               CallbackLogManager.Instance.Error(_source, String.Format("Request [{0}:{1}] failed.", _request.Type, _request.Id), exception, TelemetryStability.HandledException);
            }
        }

        /// <summary>
        /// Supports Delete, Quarantine, Restore and QuarantineDelete. Any other type, such as
        /// ProcessTerminate, throws IgnoreUnfinishedRequestException, so it is skipped rather than
        /// reported as a failure.
        /// </summary>
        RequestHandlerBase CreateRequestHandler(RemediationDBLib.Request request)
        {
            switch (request.Type)
            {
                case RequestType.Delete:
                    return new DeleteHandler(request.Id);

                case RequestType.Quarantine:
                    return new QuarantineHandler(request.Id);

                case RequestType.Restore:
                    return new RestoreHandler(request.Id);

                case RequestType.QuarantineDelete:
                    return new DeleteQuarantinedFileHandler(request.Id);

                default:
                    throw new IgnoreUnfinishedRequestException("Unsupported request type " + request.Type + " for UnfinishedRequestTask");
            }
        }
    }
}
