// Plain stand-in for the Windows service control manager, which these machines lack: Mono's
// System.ServiceProcess.ServiceController throws NotImplementedException off Windows. Compiled
// into both services when not building on Windows. Its table of installed services is the folder
// named by SERVICES_DIR: one file per service, named as the service and holding its status
// (Running, Stopped, ...). It starts and stops no process: the table is the whole of it.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    internal class ServiceController : IDisposable
    {
        private const string COMMANDS_SUFFIX = ".commands";

        // A service with a <name>.fails file beside its entry stops while it starts, as one whose
        // program exits at once.
        private const string FAILS_SUFFIX = ".fails";

        private ServiceControllerStatus? mStatus;

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public string DisplayName => ServiceName;

        // Read once and kept, as the real one does, until Refresh.
        public ServiceControllerStatus Status => (mStatus ?? (mStatus = ReadStatus())).Value;

        private static string ServicesDir => Environment.GetEnvironmentVariable("SERVICES_DIR");

        private string EntryPath => Path.Combine(ServicesDir, ServiceName);

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(ServicesDir)
                .Where(path => !path.EndsWith(COMMANDS_SUFFIX) && !path.EndsWith(FAILS_SUFFIX))
                .Select(path => new ServiceController(Path.GetFileName(path)))
                .ToArray();
        }

        // As with the real one, only a stopped service can be started.
        public void Start()
        {
            ServiceControllerStatus status = ReadStatus();
            if (status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is " + status);
            }
            File.WriteAllText(EntryPath, (File.Exists(EntryPath + FAILS_SUFFIX) ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running).ToString());
        }

        public void Stop() => File.WriteAllText(EntryPath, ServiceControllerStatus.Stopped.ToString());

        public void Refresh() => mStatus = ReadStatus();

        public void WaitForStatus(ServiceControllerStatus desiredStatus) => WaitForStatus(desiredStatus, TimeSpan.MaxValue);

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (waited.Elapsed > timeout)
                {
                    throw new System.ServiceProcess.TimeoutException(ServiceName + " did not reach " + desiredStatus + " in " + timeout);
                }
                Thread.Sleep(250);
            }
        }

        public void ExecuteCommand(int command) => File.AppendAllText(EntryPath + COMMANDS_SUFFIX, command + Environment.NewLine);

        public void Dispose()
        {
        }

        private ServiceControllerStatus ReadStatus()
        {
            return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(EntryPath).Trim());
        }
    }
}
