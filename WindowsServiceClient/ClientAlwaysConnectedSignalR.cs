/*
 * Keeps one process-wide SignalR connection to the back office and opens it again after each
 * failure or close. InitializeAsync builds the connection and hub proxy and makes the first
 * attempt. After that, Conectar and the one-shot ReconnectTimer take turns until TerminateAsync
 * sets Terminated, which both check before scheduling another attempt. State changes are logged
 * and passed on through StateChanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using SharedUtils;

namespace WindowsServiceClient
{
    /// <summary>
    /// Mantém a conexão SignalR com o Hub "SynchServerHub" da Retaguarda sempre aberta: quando ela
    /// fecha, é iniciada novamente após 5 segundos, até o término do objeto.
    /// </summary>
    /// <remarks>
    /// The lifecycle runs one way only, as in HostWCF_ServiceIPC: initialize once, terminate once.
    /// </remarks>
    public sealed class ClientAlwaysConnectedSignalR
    {
        private bool Terminated;
        private bool Initialized;
        private HubConnection retaguardaHubConnection;
        private readonly System.Timers.Timer ReconnectTimer;
        /// <summary>
        /// Line break that separates the summary from the exception text in error log entries.
        /// </summary>
        private string _ql = Environment.NewLine;

        private ClientAlwaysConnectedSignalR()
        {
            ReconnectTimer = new System.Timers.Timer(5000);
            // With AutoReset off, each close or failed attempt schedules one retry, and only the
            // next close or failure schedules another.
            ReconnectTimer.AutoReset = false;
            ReconnectTimer.Elapsed += (sender, e) => Conectar();
        }

        private static readonly ClientAlwaysConnectedSignalR instance = new ClientAlwaysConnectedSignalR();
        public static ClientAlwaysConnectedSignalR Instance { get { return instance; } }

        /// <summary>
        /// Informa cada mudança no estado da conexão com a Retaguarda.
        /// </summary>
        public event Action<StateChange> StateChanged;

        /// <summary>
        /// The hub on the back-office server, for calls to its methods.
        /// </summary>
        public IHubProxy RetaguardaHubProxy { get; private set; }

        public ConnectionState StatusConexaoRetaguarda_Current
        {
            // Reads as Disconnected until Initialize has created the connection.
            get { return retaguardaHubConnection == null ? ConnectionState.Disconnected : retaguardaHubConnection.State; }
        }

        public Task InitializeAsync(string UrlServidorRetaguarda)
        {
            // Initialize runs on a pool thread, so a second call, or a call after termination,
            // does not throw here; the error comes back as a faulted task.
            return Task.Factory.StartNew(() => Initialize(UrlServidorRetaguarda));
        }

        public Task TerminateAsync()
        {
            return Task.Factory.StartNew(() => Terminate());
        }

        private void Initialize(string UrlServidorRetaguarda)
        {
            if (Initialized) throw new InvalidOperationException("Não é possível inicializar o objeto já foi inicializado anteriormente.");
            if (Terminated) throw new InvalidOperationException("Não é possível inicializar o objeto pois o objeto já foi terminado anteriormente.");
            Initialized = true;

            retaguardaHubConnection = new HubConnection(UrlServidorRetaguarda + "/SignalR");
            // The proxy is created before Conectar starts the connection, because the SignalR
            // client accepts no new hub proxy once the connection has started.
            RetaguardaHubProxy = retaguardaHubConnection.CreateHubProxy("SynchServerHub");
            retaguardaHubConnection.StateChanged += RetaguardaHubConnection_StateChanged;
            retaguardaHubConnection.Closed += () => { if (!Terminated) ReconnectTimer.Start(); };
            Conectar();
        }

        private void Terminate()
        {
            if (!Initialized || Terminated) throw new InvalidOperationException("Não é possível executar esta operação, objeto não inicializado");
            // Terminated is set before Stop so that the Closed event raised by Stop, and a timer
            // firing meanwhile, schedule no further attempt.
            Terminated = true;
            ReconnectTimer.Stop();
            retaguardaHubConnection.Stop();
        }

        /// <summary>
        /// Called from Initialize and from the timer's thread. As an async void method it has no
        /// caller to report to, so every failure of Start is logged here and answered with another
        /// 5-second retry.
        /// </summary>
        private async void Conectar()
        {
            if (Terminated) return;
            try
            {
                LogHelper.Log(LogHelper.LogTarget.EventLog, "Conectando com a Retaguarda em " + retaguardaHubConnection.Url, LogHelper.LogType.Info);
                await retaguardaHubConnection.Start();
            }
            catch (Exception ex)
            {
                LogHelper.Log(LogHelper.LogTarget.EventLog, "Não foi possível conectar com a Retaguarda." + _ql + ex.GetBaseException().Message, LogHelper.LogType.Erro);
                if (!Terminated) ReconnectTimer.Start();
            }
        }

        private void RetaguardaHubConnection_StateChanged(StateChange obj)
        {
            LogHelper.Log(LogHelper.LogTarget.EventLog, "Conexão com a Retaguarda alterada de " + obj.OldState + " para " + obj.NewState, LogHelper.LogType.Info);
            // Subscribers are called synchronously, after the log entry is written.
            StateChanged?.Invoke(obj);
        }
    }
}
