/*
 * Collects remediation requests from a recent time window and hands them to StatisticsSender, then
 * records the send time in the registry. The window starts at the later of the last recorded send
 * and one day ago. Each request id from the database is loaded, copied into a contract Request,
 * and given a file path when it is a quarantine or process-termination request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper.Tasks;
using RemediationCommon.Telemetry;
using RemediationDBLib;

namespace RemediationServiceLib.Engine.Tasks
{
    class IncidentStatisticsTask : ScheduledTask
    {
        private static Type _source = typeof(IncidentStatisticsTask);
        /// <summary>
        /// The longest look-back, in days, for one statistics run.
        /// </summary>
        private const int days = 1;

        public override void Run(object state)
        {
            try
            {
                Loghelper.Instance.DebugFormat(_source, "SessionStatisticsTask called");

                DateTime? sendFrom = RemediationCommon.Helper.RegistryHelper.GetLastStatisticsSendTime();
                var sendTo = DateTime.UtcNow - TimeSpan.FromDays(days);
                // Example: a last send three hours ago starts the window there. A last send five
                // days ago, or none, starts it one day ago, so older requests are never sent.
                DateTime fromTime = (sendFrom.HasValue && sendFrom.Value > sendTo) ? sendFrom.Value : sendTo;

                Loghelper.Instance.DebugFormat(_source, "Getting statistics from {0}", fromTime);

                StatisticsSender.CalculateAndSend(GetRequestsForStatistics(fromTime));

                // Runs only after CalculateAndSend returns. On an exception the time is not
                // updated, so the next run covers the same window, still capped at one day.
                RemediationCommon.Helper.RegistryHelper.SetLastStatisticsTime(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                Loghelper.Instance.ErrorFormat(_source, "Incident statistics error {0}", ex.ToString());
            }
        }

        /// <summary>
        /// The id list is read through a static query. Each full record is then loaded through one
        /// RemediationDB instance, which is disposed after the loop.
        /// </summary>
        private static IEnumerable<StatisticsSender.RequestInfo> GetRequestsForStatistics(DateTime fromTime)
        {
            var requestsList = new List<StatisticsSender.RequestInfo>();
            var requests = RemediationDB.GetRequestsList(fromTime);
            using (RemediationDB rdb = new RemediationDB())
            {
                Loghelper.Instance.DebugFormat(_source, "Found {0} requests in db", requests.Count());

                foreach (long reqId in requests)
                {
                    Request dbRequest;
                    rdb.GetRequest(reqId, out dbRequest);

                    var requestInfo = new StatisticsSender.RequestInfo
                    {
                        Request = new RemediationServiceContractLib.Request
                        {
                            Id = dbRequest.Id,
                            Status = dbRequest.Status,
                            Type = dbRequest.Type,
                            DateTime = dbRequest.DateTime,
                            CompletedTime = dbRequest.CompletedTime,
                            ReceivedTime = dbRequest.ReceivedTime,
                            IncidentID = dbRequest.IncidentId,
                            ClientID = dbRequest.ClientID
                        }
                    };

                    // Only quarantine and process-termination requests get a FilePath. For
                    // termination requests it is the path of the first entry, and every other type
                    // leaves it unset.
                    if (dbRequest.Type == RemediationServiceContractLib.RequestType.Quarantine)
                    {
                        var request = new QuarantineRequest();
                        request.GetRequestById(reqId);
                        requestInfo.FilePath = request.FilePath;
                    }

                    if (dbRequest.Type == RemediationServiceContractLib.RequestType.ProcessTerminate)
                    {
                        var request = new ProcessTerminationRequests();
                        request.GetRequestById(reqId);
                        requestInfo.FilePath = request.GetFirstRequest().Path;
                    }

                    requestsList.Add(requestInfo);
                }
            }

            // The list is built fully before it is returned, so callers do not query the database
            // again when they enumerate it.
            return requestsList.AsEnumerable();
        }
    }
}
