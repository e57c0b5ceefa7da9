/*
 * Builds request ids that carry their client and creation time, and reads both back out. The lock
 * and the last value are static, so all instances share one increasing sequence.
 */
using System;
using RemediationServiceContractLib;

namespace RemediationCommon.Helper
{
    // a request id holds its client (bits 56-62) and its time in ms since 1970 (bits 12-55), then a sequence
    public class RequestIdHelper
    {
        const int ClientShift = 56;
        const int TimeShift = 12;
        const long BodyMask = (1L << ClientShift) - 1;
        static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static readonly object _lock = new object();
        static long _lastBody;

        readonly ClientIdentifier _client;

        public RequestIdHelper(ClientIdentifier client)
        {
            _client = client;
        }

        public long GenerateId()
        {
            long body = (long)(DateTime.UtcNow - _epoch).TotalMilliseconds << TimeShift;
            lock (_lock)
            {
                // Two calls in the same millisecond, or a call after the clock steps back, take
                // the last body plus one. For example, time 1000 ms gives 4096000, then 4096001.
                _lastBody = body > _lastBody ? body : _lastBody + 1;
                return ((long)_client << ClientShift) | _lastBody;
            }
        }

        public static ClientIdentifier GetClientFromRequestId(long requestId)
        {
            return (ClientIdentifier)(requestId >> ClientShift);
        }

        public static DateTime GetTimeFromRequestId(long requestId)
        {
            // Masking drops the client bits and the shift drops the 12 sequence bits, so 4096001
            // maps back to 1000 ms.
            return _epoch.AddMilliseconds((requestId & BodyMask) >> TimeShift);
        }
    }
}
