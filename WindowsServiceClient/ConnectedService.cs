using SharedUtils;
using Topshelf;
using WindowsServiceClient.Util;

namespace WindowsServiceClient
{
    /// <summary>
    /// O serviço hospedado pelo Topshelf: mantém a conexão com a Retaguarda e o Host do IPC.
    /// </summary>
    public class ConnectedService
    {
        /// <summary>
        /// The HostControl given to Start, through which the IPC stops or restarts the service.
        /// </summary>
        public static HostControl _startHostControl;

        /// <summary>
        /// The settings the service started with.
        /// </summary>
        public static ServiceConfigHelper _serviceConfig;

        public bool Start(HostControl hostControl)
        {
            _startHostControl = hostControl;
            LogHelper.Log(LogHelper.LogTarget.EventLog, "Iniciando o Serviço.", LogHelper.LogType.Info);

            _serviceConfig = new ServiceConfigHelper();
            if (!_serviceConfig.LoadAppSettings())
            {
                return false;
            }

            ClientAlwaysConnectedSignalR.Instance.InitializeAsync(_serviceConfig.ServiceConfig.UrlServidorRetaguarda);
            HostWCF_ServiceIPC.Instance.InitializeAsync();
            return true;
        }

        public bool Stop(HostControl hostControl)
        {
            LogHelper.Log(LogHelper.LogTarget.EventLog, "Parando o Serviço.", LogHelper.LogType.Info);
            HostWCF_ServiceIPC.Instance.TerminateAsync().Wait();
            ClientAlwaysConnectedSignalR.Instance.TerminateAsync().Wait();
            LogHelper.Log(LogHelper.LogTarget.EventLog, "Serviço Parado.", LogHelper.LogType.Info);
            return true;
        }
    }
}
