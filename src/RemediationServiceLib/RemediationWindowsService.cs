using System.ServiceProcess;

namespace RemediationServiceLib
{
    // the start: the Windows service (mono-service here) that runs the engine
    public class RemediationWindowsService : ServiceBase
    {
        public RemediationWindowsService()
        {
            ServiceName = "RemediationService";
        }

        protected override void OnStart(string[] args)
        {
            Engine.Engine.Instance.Start();
        }

        protected override void OnStop()
        {
            Engine.Engine.Instance.Shutdown();
        }

        static void Main()
        {
            // ServiceBase.Run blocks until the service is stopped; OnStart and OnStop bound the
            // lifetime of the engine singleton.
            ServiceBase.Run(new RemediationWindowsService());
        }
    }
}
