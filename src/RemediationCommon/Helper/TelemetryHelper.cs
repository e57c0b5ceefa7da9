/*
 * Gathers "name=value" strings about the request a thread is handling and sends them in one
 * telemetry post. Each thread has its own instance, so handlers on different threads never mix
 * fields and need no lock. The Set methods only append; Post sends everything gathered since the
 * last Post, then clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EPNetUtils.Helper;
using RemediationCommon.Entities;
using RemediationCommon.Misc;
using RemediationServiceContractLib;
using Telemetry;

namespace RemediationCommon.Helper
{
    // collects what a handler sets about the request it processes (one per thread), then posts it
    public class TelemetryHelper
    {
        /// <summary>
        /// ThreadStatic with no initializer: each thread starts with null, and Instance creates
        /// that thread's copy on first use.
        /// </summary>
        [ThreadStatic]
        static TelemetryHelper _instance;

        readonly List<object> _fields = new List<object>();

        public static TelemetryHelper Instance
        {
            get { return _instance ?? (_instance = new TelemetryHelper()); }
        }

        public void SetRequestStatusException(RequestStatus status, Exception exception, string message)
        {
            // exception must not be null, since its Message is read.
            _fields.AddRange(new object[] { "Status=" + status, "Error=" + message, "Exception=" + exception.Message });
        }

        public void SetRequestInfo(RequestInfo requestInfo, RequestType type)
        {
            _fields.AddRange(new object[] { "Request=" + requestInfo.RequestId, "Type=" + type, "Status=" + requestInfo.Status,
                "Client=" + requestInfo.ClientId, "Incident=" + requestInfo.IncidentId,
                "DurationMs=" + (requestInfo.CompletedTime - requestInfo.ReceivedTime).TotalMilliseconds });
        }

        public void SetFileMetadata(FileMetadata metadata)
        {
            // A null size adds "Size=" with nothing after it.
            _fields.AddRange(new object[] { "File=" + metadata.OriginalPath, "MD5=" + metadata.MD5HashString, "Size=" + metadata.OriginalFileSize });
        }

        public void SetFileInfo(string path)
        {
            _fields.Add("File=" + path);
        }

        public void SetProcessInfo(IEnumerable<Process> processes, long creationTime)
        {
            _fields.Add("Processes=" + string.Join(",", processes.Select(p => p.Id)));
            _fields.Add("CreationTime=" + creationTime);
        }

        public void Post()
        {
            EPTelemetry.Instance.PostTelemetry(TelemetryStability.BACKEND, _fields.ToArray());
            _fields.Clear();
        }
    }
}
