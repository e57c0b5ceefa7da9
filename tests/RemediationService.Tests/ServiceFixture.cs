/*
 * Provides the one running service all tests share, plus helpers. The fixture redirects
 * ProgramData into a fresh temporary Root, starts the engine and shuts it down after the whole
 * collection; parallel test runs are disabled so tests never overlap on that engine. Client opens
 * a duplex named-pipe channel, adds the required header to every call made through Call, and
 * stores each notification the service sends back in a dictionary that WaitFor blocks on with
 * Monitor. The remaining helpers create files and processes under Root, read the log while the
 * service still writes it, poll conditions, and swap in a temporary quarantine policy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using RemediationCommon;
using RemediationCommon.Helper;
using RemediationServiceContractLib;
using RemediationServiceLib.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemediationService.Tests
{
    // the service started once for the run, its data in a temporary folder
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per run keeps runs apart; it is static so tests reach it through the using
        /// static import.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "remediation-tests-" + Guid.NewGuid().ToString("N"));

        public ServiceFixture()
        {
            // Set before Start, so the engine's data, log and policy files all land under Root.
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
            Engine.Instance.Start();
        }

        public void Dispose()
        {
            Engine.Instance.Shutdown();
        }

        public static string LogPath
        {
            get { return Path.Combine(Root, "ProgramData", "Weldevel", "Endpoint Security", "Remediation", "Remediation.log"); }
        }

        public static string ReadLog()
        {
            // FileShare.ReadWrite with Delete lets the log be opened while the service holds it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 100 ms up to 300 times, about 30 seconds; the condition is evaluated
            // once more so the assertion reports its final value with the message.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), what);
        }

        public static string NewFile(string content, string folder = null)
        {
            folder = folder ?? Path.Combine(Root, "files");
            Directory.CreateDirectory(folder);
            // A GUID name keeps files apart even when tests write the same content.
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, content);
            return path;
        }

        // a real process to terminate: a copy of sleep, so that its executable path is its own
        public static Process StartProcess(out string path)
        {
            path = Path.Combine(Root, "sleep-" + Guid.NewGuid().ToString("N"));
            File.Copy("/bin/sleep", path);
            // The 600-second argument keeps the process alive longer than any test waits.
            Process process = Process.Start(path, "600");
            WaitUntil(() => process.StartTime != default(DateTime), "process started");
            return process;
        }

        // a policy with this maximum is written while the service runs; the defaults come back after
        public static void WithMaxQuarantineSize(long max, Action check)
        {
            // The policy file goes in the engine's data folder under the name the policy provider
            // reads.
            string policy = Path.Combine(PathProvider.DataFolder, SettingsPolicyProvider.PolicyFileName);
            File.WriteAllText(policy, "<SettingsPolicies><EFRPolicy><RemediationPolicy><QuarantinePolicy><MaxQuarantineSizeBytes>"
                + max + "</MaxQuarantineSizeBytes></QuarantinePolicy></RemediationPolicy></EFRPolicy></SettingsPolicies>");
            try
            {
                check();
            }
            finally
            {
                // An empty policy is written first and the provider polled until it reports the
                // default maximum again, so later tests do not run with the small limit; only then
                // is the file removed.
                File.WriteAllText(policy, "<SettingsPolicies />");
                WaitUntil(() => SettingsPolicyProvider.Instance.SettingsPolicies.EFRPolicy.RemediationPolicy.QuarantinePolicy.MaxQuarantineSizeBytes
                    == new QuarantinePolicy().MaxQuarantineSizeBytes, "the default policy is back");
                File.Delete(policy);
            }
        }
    }

    /// <summary>
    /// Binds the "Service" collection name to the fixture, so every test class marked with it
    /// shares one fixture instance.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    // a client program: calls the service over its pipe with the header and collects its notifications
    public sealed class Client : IRemediationClientCallback, IDisposable
    {
        /// <summary>
        /// Static, so every client draws ids from one generator.
        /// </summary>
        static readonly RequestIdHelper _ids = new RequestIdHelper(ClientIdentifier.UI);
        /// <summary>
        /// Guarded by locking the dictionary itself, since Notify runs on a channel callback thread
        /// while WaitFor waits on the test thread.
        /// </summary>
        readonly Dictionary<long, RequestInfo> _notifications = new Dictionary<long, RequestInfo>();

        public readonly IRemediationService Service;

        public Client(bool subscribe = true)
        {
            // The InstanceContext wraps this object, so service callbacks arrive at Notify.
            Service = new DuplexChannelFactory<IRemediationService>(new InstanceContext(this), new NetNamedPipeBinding(),
                new EndpointAddress(RemediationServiceContrac.RemediationPipeUri)).CreateChannel();
            if (subscribe)
            {
                // Subscribe registers for notifications; Client(false) skips it for tests that
                // send calls without the header.
                Call(s => s.Subscribe());
            }
        }

        public static long NewId()
        {
            return _ids.GenerateId();
        }

        public void Call(Action<IRemediationService> call)
        {
            using (new OperationContextScope((IContextChannel)Service))
            {
                // The header lives only for this scope, so every call through Call gets it added
                // afresh.
                OperationContext.Current.OutgoingMessageHeaders.Add(MessageHeader.CreateHeader("ClientRequest", "Remediation", "Please"));
                call(Service);
            }
        }

        public T Get<T>(Func<IRemediationService, T> call)
        {
            T result = default(T);
            // Call takes an action, so the result is passed out through the captured local.
            Call(s => result = call(s));
            return result;
        }

        // a one-way call, then its notification
        public RequestInfo Run(Action<IRemediationService, long> call)
        {
            // The id is made before the call so the later notification can be matched to it.
            long id = NewId();
            Call(s => call(s, id));
            return WaitFor(id);
        }

        public void Notify(RequestInfo requestInfo)
        {
            lock (_notifications)
            {
                // A later notification for the same id replaces the earlier one; PulseAll wakes
                // every waiter to look for its own id.
                _notifications[requestInfo.RequestId] = requestInfo;
                Monitor.PulseAll(_notifications);
            }
        }

        public bool Received(long requestId)
        {
            lock (_notifications)
            {
                return _notifications.ContainsKey(requestId);
            }
        }

        public RequestInfo WaitFor(long requestId)
        {
            // The 60-second deadline is fixed once, so wake-ups for other ids do not extend it.
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            lock (_notifications)
            {
                RequestInfo info;
                while (!_notifications.TryGetValue(requestId, out info))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, "no notification for request " + requestId);
                    // Wait releases the lock so Notify can add entries, and returns on a pulse or
                    // when the time left runs out.
                    Monitor.Wait(_notifications, left);
                }
                return info;
            }
        }

        public Quarantine GetQuarantine(long id)
        {
            return Get(s => { s.GetQuarantineById(id, out Quarantine q); return q; });
        }

        public RequestInfo Quarantine(string path, string incident = null, RemediationType type = RemediationType.QUARANTINE)
        {
            // Incident defaults to null and type to QUARANTINE; other types reuse the same call
            // and wait.
            return Run((s, id) => s.RemediateFile(id, path, type, incident));
        }

        public void Dispose()
        {
            ((IClientChannel)Service).Close();
        }
    }
}
