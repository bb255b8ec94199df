/*
 * Extension methods through which the UI checks a Windows service and stops or starts it. Stop and
 * start each run on a thread-pool task that sends the command, then blocks until the service
 * reports the target state or TempoEspera runs out, so the caller can await them without freezing.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace WCF_IPC_Library.Extensions
{
    /// <summary>
    /// Queries and commands on the Windows service used by the UI.
    /// </summary>
    public static class ServiceControllerExtensions
    {
        private static readonly TimeSpan TempoEspera = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The instance is not used: every service on the machine is listed and compared with ==,
        /// an exact and case-sensitive match on ServiceName.
        /// </summary>
        public static bool Instalado(this ServiceController serviceController, string NomeServico)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == NomeServico);
        }

        public static ServiceControllerStatus RefreshedStatus(this ServiceController serviceController)
        {
            // Status keeps the value read at the last refresh, so Refresh has to come first.
            serviceController.Refresh();
            return serviceController.Status;
        }

        public static ServiceStartMode StartMode(this ServiceController serviceController)
        {
            return serviceController.StartType;
        }

        public static Task PararAsync(this ServiceController serviceController)
        {
            return Task.Factory.StartNew(() =>
            {
                serviceController.Stop();
                // Past 30 seconds WaitForStatus throws; that exception, like one from Stop, faults
                // the returned task.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TempoEspera);
            });
        }

        public static Task IniciarAsync(this ServiceController serviceController)
        {
            return Task.Factory.StartNew(() =>
            {
                serviceController.Start();
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TempoEspera);
            });
        }
    }
}
