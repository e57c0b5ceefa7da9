// Stand-in for the maker's EPNetUtils crash handling, which is not this product's and can't be had.
// The Windows event log and minidumps exist only on Windows: the event log entry goes to the log,
// and the dump file holds the process and thread state as text.
using System;
using System.Diagnostics;
using System.IO;
using EPNetUtils.Helper.Log;

namespace EPNetUtils.Helper.FailureHandling
{
    public static class UnhandledExceptionHelper
    {
        static readonly Type _source = typeof(UnhandledExceptionHelper);

        public static string GetCrashContent(Exception exception, bool isTerminating)
        {
            Process process = Process.GetCurrentProcess();
            return string.Format("Time: {0:O}\nProcess: {1} ({2})\nTerminating: {3}\nException: {4}",
                DateTime.UtcNow, process.ProcessName, process.Id, isTerminating, exception);
        }

        public static void WriteCrashLog(string path, string crashContent, Exception exception)
        {
            File.AppendAllText(path, crashContent + Environment.NewLine);
        }

        public static void WriteCrashEventLog(string source, string crashContent)
        {
            CallbackLogManager.Instance.Error(_source, source + " crashed: " + crashContent);
        }

        // the dump's name carries its time (UTC) as dd-MM-yyyy-HH-mm-ss-fff
        public static void WriteCrashDump(string folder)
        {
            Process process = Process.GetCurrentProcess();
            string name = string.Format("{0}-{1:dd-MM-yyyy-HH-mm-ss-fff}.dmp", process.ProcessName, DateTime.UtcNow);
            File.WriteAllText(Path.Combine(folder, name), string.Format("Process {0}, {1} threads, {2} bytes\n{3}",
                process.Id, process.Threads.Count, process.WorkingSet64, Environment.StackTrace));
        }

        public static void WriteCrashEventLogAndExit(string crashContent, Exception exception)
        {
            CallbackLogManager.Instance.Error(_source, "Process terminates after an unhandled exception: " + crashContent, exception);
            Environment.Exit(1);
        }
    }
}
