// Stand-in for the maker's EPNetUtils task scheduler, which is not this product's and can't be had:
// a task first runs at startsAt, then every occursEach, occurTimes times in all, on a timer.
using System;
using System.Collections.Generic;
using System.Threading;
using EPNetUtils.Helper.Log;

namespace EPNetUtils.Helper.Tasks
{
    public abstract class ScheduledTask
    {
        public string taskName;
        public DateTime startsAt;
        public TimeSpan occursEach;
        public int occurTimes = 1;

        public abstract void Run(object state);
    }

    public class Scheduler
    {
        static readonly Type _source = typeof(Scheduler);
        public static readonly Scheduler instance = new Scheduler();

        readonly Dictionary<ScheduledTask, Timer> _timers = new Dictionary<ScheduledTask, Timer>();

        public void ScheduleTask(ScheduledTask task)
        {
            int runs = 0;
            Timer timer = null;
            timer = new Timer(state =>
            {
                try
                {
                    CallbackLogManager.Instance.InfoFormat(_source, "Running scheduled task '{0}'", task.taskName);
                    task.Run(null);
                }
                catch (Exception e)
                {
                    CallbackLogManager.Instance.Error(_source, "Scheduled task '" + task.taskName + "' failed", e);
                }
                lock (_timers)
                {
                    if (!_timers.ContainsKey(task))
                    {
                        return;
                    }
                    if (++runs >= task.occurTimes)
                    {
                        RemoveTask(task, false);
                    }
                    else
                    {
                        timer.Change(task.occursEach, Timeout.InfiniteTimeSpan);
                    }
                }
            });
            lock (_timers)
            {
                _timers[task] = timer;
                TimeSpan due = task.startsAt - DateTime.Now;
                timer.Change(due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
            }
        }

        public void RemoveTask(ScheduledTask task, bool runNow)
        {
            lock (_timers)
            {
                Timer timer;
                if (_timers.TryGetValue(task, out timer))
                {
                    timer.Dispose();
                    _timers.Remove(task);
                }
            }
            if (runNow)
            {
                task.Run(null);
            }
        }
    }
}
