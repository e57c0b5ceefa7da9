/*
 * Terminates processes chosen either by id or by executable path. Each one is terminated only if
 * its start time matches the requested creation time. The processes are captured once, at
 * construction, and the same sequence is used both to record termination rows and to terminate.
 * ExecuteOperation raises ProcessNotFoundException when nothing was found or nothing matched the
 * creation time. RequestHandlerBase turns that into the ProcessNotFound status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;

namespace RemediationServiceLib
{
    internal sealed class TerminateProcessHandler : RequestHandlerBase
    {
        private readonly bool _ignoreReputation;
        private readonly long _creationTime;
        /// <summary>
        /// Fixed at construction; processes that exit later are skipped by the helper's
        /// InvalidOperationException handling.
        /// </summary>
        private readonly IEnumerable<Process> _processes;

        public TerminateProcessHandler(int processId, long creationTime, bool ignoreReputation, string incidentId, long requestId) : base(requestId, RequestType.TerminateProcess)
        {
            _ignoreReputation = ignoreReputation;
            _requestInfo.IncidentId = incidentId;
            _creationTime = creationTime;

            var process = ProcessHelper.GetProcessById(processId);
            // An unknown id gives an empty sequence, which ExecuteOperation reports as not found.
            _processes = process == null ? Enumerable.Empty<Process>() : new[] { process };
        }

        public TerminateProcessHandler(string path, long creationTime, bool ignoreReputation, string incidentId, long requestId) : base(requestId, RequestType.TerminateProcess)
        {
            _ignoreReputation = ignoreReputation;
            _requestInfo.IncidentId = incidentId;
            _creationTime = creationTime;

            _processes = ProcessHelper.GetProcessByPath(path);
        }

        protected override void AddRequestDetails()
        {
            var ptr = new RemediationDBLib.ProcessTerminationRequests();
            string processPath;
            foreach (var process in _processes)
            {
                ProcessHelper.TryGetFullPath(process, out processPath);

                var req = new ProcessTerminationRequests.ProcessTerminationRequest()
                {
                    RequestId = _requestInfo.RequestId,
                    Pid = process.Id,
                    Path = processPath,
                    CreationTime = _creationTime,
                    IgnoreReputation = _ignoreReputation
                };

                ptr.ProcTerminationRequests.Add(req);
            }
                    
            _db.AddRequest(ptr);
        }

        protected override void ExecuteOperation()
        {
            CallbackLogManager.Instance.InfoFormat(_source, "ExecuteOperation called for {0} process", _processes.Count());
            TelemetryHelper.Instance.SetProcessInfo(_processes, _creationTime);
            // Example: no process with the given id gives the first exception. One process whose
            // start time converts to 5000 ms against a requested 6000 reaches the helper, returns
            // false, and gives the second.
            if (_processes.Count() == 0)
            {
                throw new ProcessNotFoundException("No process to terminate");
            }
            // The creation time is always passed as a value, so the start-time check always
            // applies here.
            if (!RequestHandlerHelper.TerminateProcessHelper(_processes, _ignoreReputation, _creationTime))
            {
                throw new ProcessNotFoundException("No process found with given creation time");
            }
        }

        /// <summary>
        /// Type used to tag this class's log entries.
        /// </summary>
        static readonly Type _source = typeof(TerminateProcessHandler);
    }
}
