// Stand-in for the maker's Telemetry library, which is not this product's and can't be had.
// There is no telemetry server: each record is written, with all its fields, to the log.
using System;
using System.Linq;
using EPNetUtils.Helper.Log;
using EPNetUtils.Helper.Tasks;

namespace Telemetry
{
    public class EPTelemetry
    {
        static readonly Type _source = typeof(EPTelemetry);
        static readonly EPTelemetry _instance = new EPTelemetry();

        public static EPTelemetry Instance
        {
            get { return _instance; }
        }

        public void PostTelemetry(Enum stability, params object[] fields)
        {
            CallbackLogManager.Instance.InfoFormat(_source, "Telemetry [{0}] {1}", stability,
                string.Join(" | ", fields.Select(field => Convert.ToString(field))));
        }
    }

    public static class LogExceptionTelemetryExtension
    {
        public static void Error(this CallbackLogManager log, Type source, string message, Exception exception, Enum stability)
        {
            log.Error(source, message, exception);
            EPTelemetry.Instance.PostTelemetry(stability, exception.StackTrace, string.Empty, message + ": " + exception.Message, source.FullName);
        }
    }
}

namespace Telemetry.Core.Tasks
{
    // runs its action now, then weekly
    public class WeeklyPingTask : ScheduledTask
    {
        readonly Action _action;

        public WeeklyPingTask(string name, Action action)
        {
            _action = action;
            taskName = name;
            startsAt = DateTime.Now;
            occursEach = TimeSpan.FromDays(7);
            occurTimes = int.MaxValue;
        }

        public override void Run(object state)
        {
            _action();
        }
    }
}
