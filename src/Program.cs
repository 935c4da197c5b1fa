using System.ServiceProcess;

namespace SyncAzureCloud
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The process hosts a single service, run through the service control manager.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SyncAzureCloudService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
