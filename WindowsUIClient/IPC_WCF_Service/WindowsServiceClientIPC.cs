/*
 * Keeps a single duplex WCF named-pipe-style channel from this UI process to a Windows service,
 * reconnecting on a timer and exposing both the link state and the service-reported remote
 * connection state. Initialize builds the channel from the exe configuration and starts a one-shot
 * timer; each elapse runs IPCHostConnect, which checks the service and opens the channel, and the
 * channel's Opened, Closed and Faulted handlers update state, re-register the client or rebuild
 * the channel and rearm the timer. The Old/Current state pair and the OnRetaguarda_StateChanged
 * event are shared by the open, close, fault and service-callback paths. Terminate stops the
 * timer, unregisters and closes the channel, and after it neither Initialize nor Terminate can run
 * again.
 */
using System;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using WCF_IPC_Library;
using WCF_IPC_Library.Extensions;

namespace WindowsUIClient.IPC_WCF_Service
{
    public sealed partial class WindowsServiceClientIPC : IServiceIPC_CallBack, System.ComponentModel.INotifyPropertyChanged
    {
        #region Singleton implementation
        /// <summary>
        /// Eager singleton with a private constructor; only the controller and timer exist until
        /// Initialize creates the channel.
        /// </summary>
        private static readonly WindowsServiceClientIPC instance = new WindowsServiceClientIPC();
        #endregion
        #region Internal Objects
        private System.ServiceProcess.ServiceController _serviceController;
        /// <summary>
        /// Together with Initialized this gives a one-way lifecycle: created, initialized,
        /// terminated.
        /// </summary>
        private bool Terminated = false;
        private bool Initialized = false;
        
        /// <summary>
        /// Replaced by CriaCanalComunicacaoServico after every fault, because a faulted or closed
        /// WCF channel cannot be opened again.
        /// </summary>
        private IServiceIPC pipeProxy;
        private ChannelFactory<IServiceIPC> pipeFactory;
        /// <summary>
        /// One-shot timer (AutoReset false) that drives reconnection; it fires again only when some
        /// path calls Start.
        /// </summary>
        private System.Timers.Timer IPCReconnectTimer;
        #endregion
        #region Internal Fire Rules
        #endregion
        #region Public Enum Definition
        /// <summary>
        /// Link states published through WindowsServiceIPCConnection_CurrentState;
        /// ServicoNaoInstalado and ServicoNaoExecutando are set by IPCHostConnect before any Open
        /// is tried.
        /// </summary>
        public enum IPCconnectionState
        {
            Indefinido = 0,
            ServicoNaoInstalado = 1,
            ServicoNaoExecutando = 2,
            Conectando = 3,
            Conectado = 4,
            Desconectando = 5,
            Desconectado = 6
        }
        #endregion
        /// <summary>
        /// True only after Initialize has completed and before Terminate has begun.
        /// </summary>
        private bool CanCallInitializedOperation { get { return Initialized && (!Terminated); } }
        private WindowsServiceClientIPC()
        {
            _serviceController = new System.ServiceProcess.ServiceController("SelnerelSyncClientService");
            // The first connection attempt runs about one second after Initialize; later retries
            // use the 5000 ms interval set on failure, and nothing in this class sets it back to
            // 1000.
            IPCReconnectTimer = new System.Timers.Timer(1000);
            IPCReconnectTimer.Elapsed += IPCReconnectTimer_Elapsed;
            IPCReconnectTimer.AutoReset = false;
        }
        #region Public Properties
        public static WindowsServiceClientIPC Instance { get { return instance; } }

        private WCF_IPC_Library.RetaguardaConnection_State _retaguardaConnection_CurrentState;
        /// <summary>
        /// Raises PropertyChanged only when the value really changes, so assigning the same state
        /// twice notifies once.
        /// </summary>
        public WCF_IPC_Library.RetaguardaConnection_State RetaguardaConnection_CurrentState
        { get { return _retaguardaConnection_CurrentState; } set { if (_retaguardaConnection_CurrentState != value) { _retaguardaConnection_CurrentState = value; var PropertyName = SharedUtils.ReflectionHelpers.GetPropertyName(() => RetaguardaConnection_CurrentState); this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(PropertyName)); } } }

        private WCF_IPC_Library.RetaguardaConnection_State _retaguardaConnection_OldState;
        public WCF_IPC_Library.RetaguardaConnection_State RetaguardaConnection_OldState
        { get { return _retaguardaConnection_OldState; } set { if (_retaguardaConnection_OldState != value) { _retaguardaConnection_OldState = value; var PropertyName = SharedUtils.ReflectionHelpers.GetPropertyName(() => RetaguardaConnection_OldState); this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(PropertyName)); } } }


        private IPCconnectionState _windowsServiceIPCConnection_CurrentState;
        public IPCconnectionState WindowsServiceIPCConnection_CurrentState
        {
            get { return _windowsServiceIPCConnection_CurrentState; }
            set
            {
                if (_windowsServiceIPCConnection_CurrentState != value)
                {
                    // Built before the assignment below so the message holds the previous state as
                    // well as the new one.
                    string _log = "Status de Conexão com Serviço do Windows Alterado de:" + _windowsServiceIPCConnection_CurrentState.ToString() + " para:" + value.ToString();
                    _windowsServiceIPCConnection_CurrentState = value;
                    var PropertyName = SharedUtils.ReflectionHelpers.GetPropertyName(() => WindowsServiceIPCConnection_CurrentState);
                    this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
                    // Each change is written to the event log; these setters can run on the
                    // timer's thread-pool thread, so PropertyChanged subscribers are not called on
                    // the UI thread.
                    SharedUtils.LogHelper.Log(SharedUtils.LogHelper.LogTarget.EventLog, _log, SharedUtils.LogHelper.LogType.Info);
                }
            }
        }
        #endregion
        #region Public Methods
        public void Initialize()
        {
            if (Initialized) throw new InvalidOperationException("Não é possível inicializar o objeto já foi inicializado anteriormente.");
            if (Terminated) throw new InvalidOperationException("Não é possível inicializar o objeto pois o objeto já foi terminado anteriormente.");
            // Runs before Initialized is set, so a missing configuration throws here and leaves
            // the object uninitialized, letting Initialize be called again.
            CriaCanalComunicacaoServico();
            IPCReconnectTimer.Start();
            Initialized = true;
        }
        public async Task Terminate()
        {
            ValidateInicializedOperation();
            if (Terminated) throw new InvalidOperationException("Não é possível executar o método Terminate pois o objeto já foi terminado anteriormente.");
            // Set before closing so that pipeProxyClosed, which checks Terminated, does not reset
            // the remote state or raise OnRetaguarda_StateChanged during shutdown.
            Terminated = true;
            // A reconnect still pending on the timer would open the channel again.
            IPCReconnectTimer.Stop();
            if (pipeProxy != null)
            {
                var _pipeProxy = (IClientChannel)pipeProxy;
                // The service is told to drop this client only when the channel is open or
                // opening; any failure in unregistering or closing is swallowed so Terminate still
                // completes.
                if (_pipeProxy.State == CommunicationState.Opened || _pipeProxy.State == CommunicationState.Opening)
                {
                    try
                    {
                        await CancelarRegistroClientAsync();
                        ((IClientChannel)pipeProxy).Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }
        public System.Threading.Tasks.Task InitializeAsync()
        {
            // Runs Initialize on a thread-pool task, so its exceptions surface through the
            // returned task, not at the call site.
            return System.Threading.Tasks.Task.Factory.StartNew(() => this.Initialize());
        }
        public System.Threading.Tasks.Task TerminateAsync()
        {
            // StartNew on an async lambda yields a Task<Task>; Unwrap makes the returned task
            // finish when Terminate finishes, not when it reaches its first await.
            return System.Threading.Tasks.Task.Factory.StartNew(() => this.Terminate()).Unwrap();
        }
        #endregion
        #region Internal Methods
        private void ValidateInicializedOperation()
        {
            if (!CanCallInitializedOperation) throw new InvalidOperationException("Não é possível executar esta operação, objeto não inicializado");
        }
        private void IPCReconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each elapse makes exactly one attempt; IPCHostConnect or PipeProxyFaulted decides
            // whether to rearm the timer.
            IPCReconnectTimer.Stop();
            IPCHostConnect();
        }
        private void CriaCanalComunicacaoServico()
        {
            // The old factory is held locally and aborted together with the old proxy, because
            // both are always created as a pair below.
            var _pipeFactory = pipeFactory;
            pipeFactory = null;
            // Handlers are detached from the old proxy so late events from it cannot overwrite the
            // state of the replacement channel; then the old channel and its factory are aborted.
            IClientChannel _pipeProxy = (IClientChannel)this.pipeProxy;
            if (_pipeProxy != null)
            {
                _pipeProxy.Closed -= pipeProxyClosed;
                _pipeProxy.Faulted -= PipeProxyFaulted;
                _pipeProxy.Opened -= PipeProxyOpened;
                _pipeProxy.Closing -= pipeProxyClosing;
                _pipeProxy.Opening -= pipeProxy_Opening;
                _pipeProxy.Abort();
                _pipeFactory.Abort();
            }
            var Configuracao = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
            var sectionGroup = ServiceModelSectionGroup.GetSectionGroup(Configuracao);
            if (sectionGroup != null)
            {
                // The factory uses the first client endpoint in the config and this instance as
                // the callback object, so service callbacks land on
                // RetaguardaConnection_StateChanged of the singleton.
                pipeFactory = new DuplexChannelFactory<IServiceIPC>(this, sectionGroup.Client.Endpoints[0].Name);
                pipeProxy = pipeFactory.CreateChannel();
                ((IClientChannel)pipeProxy).Closed += pipeProxyClosed;
                ((IClientChannel)pipeProxy).Faulted += PipeProxyFaulted;
                ((IClientChannel)pipeProxy).Opened += PipeProxyOpened;
                ((IClientChannel)pipeProxy).Closing += pipeProxyClosing;
                ((IClientChannel)pipeProxy).Opening += pipeProxy_Opening;
            }
            else
            {
                // Thrown when the exe configuration gives no serviceModel section group;
                // Initialize then fails, and PipeProxyFaulted would fail at this point too.
                throw new InvalidOperationException("Configuração de comunicação com o serviço não encontrada.");
            }
        }
        private void IPCHostConnect()
        {
            // Conectando is shown for every attempt, even one that ends in ServicoNaoInstalado or
            // ServicoNaoExecutando a moment later.
            WindowsServiceIPCConnection_CurrentState = IPCconnectionState.Conectando;
            IPCconnectionState InitialState = IPCconnectionState.Indefinido;
            if (!this._serviceController.Instalado("SelnerelSyncClientService"))
            {
                InitialState = IPCconnectionState.ServicoNaoInstalado;
            }
            else if (this._serviceController.RefreshedStatus() != System.ServiceProcess.ServiceControllerStatus.Running)
            {
                InitialState = IPCconnectionState.ServicoNaoExecutando;
            }
            // Indefinido here means the service is installed and running; any other value
            // schedules a retry in 5 seconds without touching the channel.
            if (InitialState != IPCconnectionState.Indefinido)
            {
                WindowsServiceIPCConnection_CurrentState = InitialState;
                IPCReconnectTimer.Interval = 5000;
                IPCReconnectTimer.Start();
                return;
            }
            // Open waits at most 5 seconds; its exception is swallowed because a failed Open
            // faults the channel, so recovery continues through PipeProxyFaulted.
            try
            {
                ((IClientChannel)pipeProxy).Open(System.TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
            }
        }
        private void pipeProxy_Opening(object sender, EventArgs e)
        {
            WindowsServiceIPCConnection_CurrentState = IPCconnectionState.Conectando;
        }
        private void pipeProxyClosing(object sender, EventArgs e)
        {
            WindowsServiceIPCConnection_CurrentState = IPCconnectionState.Desconectando;
        }
        private void pipeProxyClosed(object sender, EventArgs e)
        {
            // After Terminate the close is expected, so no state is reset and no event is raised.
            if (!this.Terminated)
            {
                IPCReconnectTimer.Stop();
                WindowsServiceIPCConnection_CurrentState = IPCconnectionState.Desconectado;
                // Old must be assigned before Current, otherwise both items of the tuple would
                // hold Desconhecido.
                RetaguardaConnection_OldState = RetaguardaConnection_CurrentState;
                // Example: if the remote state was X, handlers receive (X, Desconhecido).
                RetaguardaConnection_CurrentState = WCF_IPC_Library.RetaguardaConnection_State.Desconhecido;
                Tuple<WCF_IPC_Library.RetaguardaConnection_State, WCF_IPC_Library.RetaguardaConnection_State> _stateChangedArgs = new Tuple<WCF_IPC_Library.RetaguardaConnection_State, WCF_IPC_Library.RetaguardaConnection_State>(RetaguardaConnection_OldState, RetaguardaConnection_CurrentState);
                this.OnRetaguarda_StateChanged?.Invoke(_stateChangedArgs);
            }
        }
        /// <summary>
        /// Async void because it is an event handler; any exception from either call is caught here
        /// and turned into the fault path.
        /// </summary>
        private async void PipeProxyOpened(object sender, EventArgs e)
        {
            IPCReconnectTimer.Stop();
            // Registration and the state query are started together on thread-pool tasks, then
            // awaited state first.
            var _registraClientTask = RegistrarClientAsync();
            var getCurrentStateTask = GetRetaguardaConnection_CurrentStateAsync();
            try
            {
                var _retaguardaConnection_CurrentState = await getCurrentStateTask;
                await _registraClientTask;
                // Example: after a fault had reset Current to Desconhecido and the service reports
                // X, Old becomes Desconhecido and Current X; on the very first open, Old takes the
                // enum's default value.
                RetaguardaConnection_OldState = RetaguardaConnection_CurrentState;
                RetaguardaConnection_CurrentState = _retaguardaConnection_CurrentState;
                WindowsServiceIPCConnection_CurrentState = IPCconnectionState.Conectado;
            }
            catch (Exception)
            {
                // Called with null sender and args, which PipeProxyFaulted does not read; it
                // rebuilds the channel and schedules a retry.
                PipeProxyFaulted(null, null);
            }
            finally
            {
                // Raised on both paths; after a failure the pair reflects the reset to Desconhecido
                // done by the fault handling.
                Tuple<WCF_IPC_Library.RetaguardaConnection_State, WCF_IPC_Library.RetaguardaConnection_State> _stateChangedArgs = new Tuple<WCF_IPC_Library.RetaguardaConnection_State, WCF_IPC_Library.RetaguardaConnection_State>(RetaguardaConnection_OldState, RetaguardaConnection_CurrentState);
                this.OnRetaguarda_StateChanged?.Invoke(_stateChangedArgs);
            }
        }
        /// <summary>
        /// Handles both real channel faults and failed setup after Open: resets state, notifies,
        /// builds a fresh channel and rearms the timer with a 5 second delay.
        /// </summary>
        private void PipeProxyFaulted(object sender, EventArgs e)
        {
            IPCReconnectTimer.Stop();
            IPCReconnectTimer.Interval = 5000;
            WindowsServiceIPCConnection_CurrentState = IPCconnectionState.Desconectado;
            RetaguardaConnection_OldState = RetaguardaConnection_CurrentState;
            RetaguardaConnection_CurrentState = WCF_IPC_Library.RetaguardaConnection_State.Desconhecido;
            Tuple<WCF_IPC_Library.RetaguardaConnection_State, WCF_IPC_Library.RetaguardaConnection_State> _stateChangedArgs = new Tuple<WCF_IPC_Library.RetaguardaConnection_State, WCF_IPC_Library.RetaguardaConnection_State>(RetaguardaConnection_OldState, RetaguardaConnection_CurrentState);
            this.OnRetaguarda_StateChanged?.Invoke(_stateChangedArgs);
            // The faulted channel cannot be reopened, so a new one must exist before the next
            // timer elapse calls Open.
            CriaCanalComunicacaoServico();
            IPCReconnectTimer.Start();
        }
        /// <summary>
        /// Calls to this method are kept only in builds that define DEBUG.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void ResetInitialIPCConnectionStateInDebug(ref IPCconnectionState InitialState)
        {
            InitialState = IPCconnectionState.Indefinido;
        }
        private System.Threading.Tasks.Task IPCHostConnectAsync()
        {
            // Wraps the blocking connection attempt, including its 5 second Open, in a thread-pool
            // task.
            return System.Threading.Tasks.Task.Factory.StartNew(() => this.IPCHostConnect());
        }
        #endregion
        #region Interfaces Implementations
        #region From IServiceIPC_CallBack
        /// <summary>
        /// Service-pushed change: Item1 is stored as Old and Item2 as Current, then the same tuple
        /// is forwarded to OnRetaguarda_StateChanged.
        /// </summary>
        public void RetaguardaConnection_StateChanged(Tuple<WCF_IPC_Library.RetaguardaConnection_State, WCF_IPC_Library.RetaguardaConnection_State> StateChangeData)
        {
            RetaguardaConnection_OldState = StateChangeData.Item1;
            RetaguardaConnection_CurrentState = StateChangeData.Item2;
            this.OnRetaguarda_StateChanged?.Invoke(StateChangeData);
        }
        public void WindowsService_StateChanged(WindowsService_State NewState)
        {
        }
        #endregion
        #region From INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        #endregion
        #region From IServiceIPC
        public Task<Tuple<bool, string>> TestDataBaseConnectionAsync(string InstanceName, bool WindowsAuthentication, string User, string Password, string Catalog)
        {
            // These wrappers read pipeProxy when the task runs, so a call made after a fault uses
            // whichever channel is current at that moment.
            return System.Threading.Tasks.Task.Factory.StartNew(() => { return this.pipeProxy.TestDataBaseConnection(InstanceName, WindowsAuthentication, User, Password, Catalog); });
        }
        public Task<Tuple<bool, string>> TestUrlAsync(string Url)
        {
            return System.Threading.Tasks.Task.Factory.StartNew(() => { return this.pipeProxy.TestUrl(Url); });
        }
        public Task<Tuple<bool, string>> UtilizarToken(int Endpoint, Guid Token, Guid IdentificadorEndpoint)
        {
            return System.Threading.Tasks.Task.Factory.StartNew(() => { return this.pipeProxy.UtilizarToken(Endpoint, Token, IdentificadorEndpoint); });
        }
        private Task RegistrarClientAsync()
        {
            // Used only by PipeProxyOpened.
            return System.Threading.Tasks.Task.Factory.StartNew(() => this.pipeProxy.RegistrarClient());
        }
        private Task<bool> CancelarRegistroClientAsync()
        {
            // Used only by Terminate, before the channel is closed.
            return System.Threading.Tasks.Task.Factory.StartNew(() => { return this.pipeProxy.CancelarRegistroClient(); });
        }
        private Task<RetaguardaConnection_State> GetRetaguardaConnection_CurrentStateAsync()
        {
            return System.Threading.Tasks.Task.Factory.StartNew(() => { return pipeProxy.GetRetaguardaConnection_CurrentState(); });
        }
        #endregion
        #endregion
        #region Defined Events
        #region From IServiceIPC_CallBack
        /// <summary>
        /// Receives (old, new) remote states from the service callback, from a successful open, and
        /// from the close and fault resets.
        /// </summary>
        public event Action<Tuple<RetaguardaConnection_State, RetaguardaConnection_State>> OnRetaguarda_StateChanged;
        #endregion
        #endregion
    }
}
