/*
 * Keeps a single process-wide object that hosts a WCF named-pipe IPC service and relays SignalR
 * connection changes as events. InitializeAsync runs Initialize on a pool thread, which builds the
 * host from the first service and endpoint in the executable's serviceModel configuration and
 * opens it. TerminateAsync later closes or aborts that host. Initialized and Terminated make the
 * lifecycle one-way: initialize once, terminate once, and never initialize again after
 * termination. A failure in hostIPC.Open, or a missing endpoint, is only logged, so initialization
 * still completes and the calling service keeps running.
 */
using SharedUtils;
using System;
using System.Threading.Tasks;
using WCF_IPC_Library;
using WindowsServiceClient.IPC_WCF_Service;

namespace WindowsServiceClient
{
    /// <summary>
    /// Responsavel pelo Gerenciamento do Servico IPC Service.
    /// </summary>
    public sealed class HostWCF_ServiceIPC : IPC_WCF_Service.IHostControllerIPC, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Set once by Terminate and never cleared; with Initialized it blocks a second initialize
        /// or terminate.
        /// </summary>
        private bool Terminated;
        private bool Initialized;
        /// <summary>
        /// Stays null when no service is configured, which is why Terminate uses null-conditional
        /// calls on it.
        /// </summary>
        private System.ServiceModel.ServiceHost hostIPC;
        private bool CanCallInitializedOperation { get { return Initialized && !Terminated; } }

        /// <summary>
        /// Separates each log message from the exception text appended after it.
        /// </summary>
        private string _ql = Environment.NewLine;
        /// <summary>
        /// Private so the static instance below is the only one; subscribing here relays SignalR
        /// state changes from the moment that instance is created, even before InitializeAsync
        /// runs.
        /// </summary>
        private HostWCF_ServiceIPC()
        {
            // Servidor SIGNAL R mantido conectado.
            // Para manter informado o "estado" da conexão.
            ClientAlwaysConnectedSignalR.Instance.StateChanged += ClientAlwaysConnectedSignalR_StateChanged;
        }

        private static readonly HostWCF_ServiceIPC instance = new HostWCF_ServiceIPC();
        public static HostWCF_ServiceIPC Instance { get { return instance; } }

        private async Task Initialize()
        {
            if (Initialized) throw new InvalidOperationException("Não é possível inicializar o objeto já foi inicializado anteriormente.");
            if (Terminated) throw new InvalidOperationException("Não é possível inicializar o objeto pois o objeto já foi terminado anteriormente.");

            await StartWCF_IPCHostAsync();

            // Reached only after the host start task finishes. Because StartWCF_IPCHost logs
            // rather than rethrows errors from Open, this also runs when the host did not open.
            Initialized = true;
        }

        /// <summary>
        /// Termina a execução do Host do WCF_IPC
        /// </summary>
        private void Terminate()
        {
            // Terminate is allowed only after Initialize has finished and before any earlier
            // Terminate.
            ValidateInicializedOperation();
            if (Terminated) throw new InvalidOperationException("Não é possivel executar o método Terminate pois o objeto ja foi terminado anteriormente.");
            // Set before closing, so a Close that throws still leaves the object terminated and
            // blocks a retry.
            Terminated = true;

            // No host without its config section, and a host whose Open failed is faulted and can
            // only be aborted.
            if (hostIPC?.State == System.ServiceModel.CommunicationState.Faulted) hostIPC.Abort(); else hostIPC?.Close();
        }

        private void ValidateInicializedOperation()
        {
            if (!CanCallInitializedOperation) throw new InvalidOperationException("Não é possível executar esta operação, objeto não inicializado");
        }

        /// <summary>
        /// Inicializa o HostIPC.
        /// </summary>
        /// <remarks>
        /// Responsavel por inicializar a comunicação entre o WindowService e o aplicativo cliente do SELNEREL.
        /// </remarks>
        private void StartWCF_IPCHost()
        {
            var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);

            System.ServiceModel.Configuration.ServiceModelSectionGroup serviceModelSectionGroup = System.ServiceModel.Configuration.ServiceModelSectionGroup.GetSectionGroup(config);

            // machine.config declares the section group, so a service file without it still gets
            // one, with no services.
            if (serviceModelSectionGroup != null && serviceModelSectionGroup.Services.Services.Count > 0)
            {
                System.ServiceModel.Configuration.ServiceElement serviceElement = serviceModelSectionGroup.Services.Services[0];

                //net.pipe://localhost
                string baseAddress = serviceElement.Endpoints[0].Address.AbsoluteUri.Replace(serviceElement.Endpoints[0].Address.AbsolutePath, string.Empty);

                SelnerelSyncWCFServiceIPC ipc_Service = new SelnerelSyncWCFServiceIPC(this);
                // Passing an object rather than a type makes the host serve this one instance,
                // which holds a reference back to this controller.
                hostIPC = new System.ServiceModel.ServiceHost(ipc_Service, new Uri(baseAddress));

                // The path is relative to the base address, so the pipe listens at the configured
                // endpoint URI. It uses a default NetNamedPipeBinding, so binding settings in the
                // file are not applied.
                hostIPC.AddServiceEndpoint(typeof(IServiceIPC), new System.ServiceModel.NetNamedPipeBinding(), serviceElement.Endpoints[0].Address.AbsolutePath);

         
                // Open errors are logged to the event log and swallowed, so initialization
                // continues. A host left faulted is aborted later by Terminate.
                try
                {
                    LogHelper.Log(LogHelper.LogTarget.EventLog, "Abrindo Host do IPC.", LogHelper.LogType.Info);
                    hostIPC.Open();
                    LogHelper.Log(LogHelper.LogTarget.EventLog, "Host do IPC aberto com Sucesso.", LogHelper.LogType.Info);
                }
                catch (System.ServiceModel.CommunicationObjectFaultedException fex)
                {
                    LogHelper.Log(LogHelper.LogTarget.EventLog, "Abertura do Host IPC rejeitada:" + _ql + fex.Message, LogHelper.LogType.Erro);
                }
                catch (System.TimeoutException tex)
                {
                    LogHelper.Log(LogHelper.LogTarget.EventLog, "Tempo Excedido para a abertura do Host IPC." + _ql + tex.Message, LogHelper.LogType.Erro);
                }
                catch (Exception ex)
                {
                    LogHelper.Log(LogHelper.LogTarget.EventLog, "Não foi possível abrir Host IPC." + _ql + ex.Message, LogHelper.LogType.Erro);
                }
            }
            else
            {
                LogHelper.Log(LogHelper.LogTarget.EventLog, "Configuração do Endpoint 'Named Pipe' do IPC não encontrado.(Verifique o Arquivo de Configuração do Serviço)" + _ql + "O Serviço continuará em Operação", LogHelper.LogType.Erro);
            }
        }

        private Task StartWCF_IPCHostAsync()
        {
            // Runs the synchronous configuration read and Open on a thread-pool thread so the
            // caller is not blocked.
            return Task.Factory.StartNew(() => StartWCF_IPCHost());
        }

        public Task InitializeAsync()
        {
            // StartNew over an async lambda yields a Task<Task>. Unwrap returns a task that
            // completes only when Initialize finishes, including its awaited host start, and that
            // carries its guard exceptions.
            return Task.Factory.StartNew(() => Initialize()).Unwrap();
        }

        public Task TerminateAsync()
        {
            // Exceptions from Terminate, such as calling it before initialization, surface through
            // the returned task instead of being thrown to the caller.
            return Task.Factory.StartNew(() => Terminate());
        }

        /// <summary>
        /// Responsavel por informar todo o sistema de mudança nos status na conecão com o WebServer.
        /// </summary>
        public event EventHandler<Tuple<RetaguardaConnection_State, RetaguardaConnection_State>>  RetaguardaConnection_State_Changed;

        public event EventHandler<WindowsService_State>             WindowsServiceConnection_State_Changed;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Maps both the old and new SignalR states into RetaguardaConnection_State values and
        /// raises them together as one (old, new) tuple, so subscribers see the whole transition.
        /// </summary>
        void ClientAlwaysConnectedSignalR_StateChanged(Microsoft.AspNet.SignalR.Client.StateChange obj)
        {
            //traduzindo/deduzindo o estado de conexão a partir do status enviados pelo SignalR.
            var TupleStateChange = new Tuple<RetaguardaConnection_State, RetaguardaConnection_State>(
                                        WindowsServiceClient.Util.Utilitarios.SignalRStateToCloudSelnerelState(obj.OldState),
                                        WindowsServiceClient.Util.Utilitarios.SignalRStateToCloudSelnerelState(obj.NewState));

            //informar ao UTI qualquer mudança no estado de conexão.
            RetaguardaConnection_State_Changed?.Invoke(this, TupleStateChange);
        }

    }
}
