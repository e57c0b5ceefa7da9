/*
 * Posts two kinds of telemetry: a ping with the entry assembly's version and the machine name, and
 * a summary of a batch of requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPNetUtils.Helper;
using RemediationCommon.Misc;
using Telemetry;

namespace RemediationCommon.Telemetry
{
    public static class TelemetryStatistics
    {
        public static void PingReputation()
        {
            EPTelemetry.Instance.PostTelemetry(TelemetryStability.BACKEND, "Remediation ping", AssemblyHelper.GetEntryAssemblyVersion(), Environment.MachineName);
        }
    }

    public static class StatisticsSender
    {
        public class RequestInfo
        {
            public RemediationServiceContractLib.Request Request { get; set; }
            public string FilePath { get; set; }
        }

        // posts the requests' counts by type and by status, the files they touched and how long they took
        public static void CalculateAndSend(IEnumerable<RequestInfo> requests)
        {
            // The batch is enumerated once into a list, since it is grouped and counted several
            // times.
            List<RequestInfo> list = requests.ToList();
            var durations = list.Where(r => r.Request.CompletedTime.HasValue && r.Request.ReceivedTime.HasValue)
                                .Select(r => (r.Request.CompletedTime.Value - r.Request.ReceivedTime.Value).TotalMilliseconds).ToList();

            EPTelemetry.Instance.PostTelemetry(TelemetryStability.BACKEND, "Remediation statistics",
                "Requests=" + list.Count,
                "ByType=" + string.Join(",", list.GroupBy(r => r.Request.Type).Select(g => g.Key + ":" + g.Count())),
                "ByStatus=" + string.Join(",", list.GroupBy(r => r.Request.Status).Select(g => g.Key + ":" + g.Count())),
                "Files=" + list.Where(r => r.FilePath != null).Select(r => r.FilePath).Distinct().Count(),
                "AverageMs=" + (durations.Count == 0 ? 0 : durations.Average()),
                "MaxMs=" + (durations.Count == 0 ? 0 : durations.Max()));
        }
    }
}
