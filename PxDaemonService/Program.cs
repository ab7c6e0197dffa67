using System.ServiceProcess;

namespace PxDaemonService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Hands the single service to the service control manager and blocks until it stops.
            ServiceBase.Run(new ServiceBase[] 
            { 
                new PxDaemonService() 
            });
        }
    }
}
