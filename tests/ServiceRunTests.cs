using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using BackOfficeServer;
using Microsoft.AspNet.SignalR.Client;
using WCF_IPC_Library;
using WCF_IPC_Library.DTO;
using WindowsServiceClient;
using WindowsServiceClient.IPC_WCF_Service;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Classes marked [Collection("Service")] share the settings file, the event log source and the
    /// service singletons, so this collection never runs in parallel with other collections.
    /// </summary>
    [CollectionDefinition("Service", DisableParallelization = true)]
    public class ServiceCollection { }

    /// <summary>
    /// The service as Topshelf runs it: ConnectedService started once with the settings file beside
    /// it pointing at the back-office stand-in (its singletons start once a process).
    /// </summary>
    public sealed class RunningService : IDisposable, Topshelf.HostControl
    {
        /// <summary>
        /// Event log source the service writes to; tests read their assertions back from it.
        /// </summary>
        public const string Source = "SelnerelSyncClientService";
        public readonly string Url = "http://localhost:" + TestSupport.FreePort();
        public readonly Guid Token = Guid.NewGuid();
        public SynchServerHubStandIn BackOffice;
        /// <summary>
        /// Tests compare against these counts, so a test that runs after an earlier Restart must
        /// take a snapshot first.
        /// </summary>
        public int StopCalls, RestartCalls;

        public RunningService()
        {
            TestSupport.UseEventLog(Source);
            File.WriteAllText(TestSupport.ServiceConfigFile,
                "<Nini><Section Name=\"ServidorRetaguarda\"><Key Name=\"UrlServidor\" Value=\"" + Url + "\" /></Section>" +
                "<Section Name=\"EndpointSQLServer\"><Key Name=\"Server\" Value=\".\" /></Section></Nini>");
            StartBackOffice();
        }

        public void StartBackOffice()
        {
            BackOffice = new SynchServerHubStandIn(Url, new Dictionary<int, Guid> { { 7, Token } });
            BackOffice.Start();
        }

        /// <summary>
        /// The service receives this object as its HostControl, so its requests are only counted
        /// and never stop the test process.
        /// </summary>
        public void Stop() { StopCalls++; }
        public void Restart() { RestartCalls++; }

        public void Dispose()
        {
            BackOffice.Stop();
            // Mono's named-pipe listener leaves a thread blocked in WaitForConnection after its host
            // closes; unloading the test AppDomain then may abort the runtime. One connection ends
            // that wait (the listener refuses it, and its loop has stopped).
            using (var pipe = new NamedPipeClientStream(".", "SelnerelSyncWCFServiceEndpointIPC"))
            {
                try { pipe.Connect(5000); } catch (TimeoutException) { }
            }
        }
    }

    /// <summary>
    /// Callbacks run on WCF's own threads and may overlap, so they never wait for the test thread
    /// that is blocked in Next.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class UiCallback : IServiceIPC_CallBack
    {
        /// <summary>
        /// Each callback queues the pair it received; Next returns the pair's second item.
        /// </summary>
        public readonly BlockingCollection<Tuple<RetaguardaConnection_State, RetaguardaConnection_State>> Changes =
            new BlockingCollection<Tuple<RetaguardaConnection_State, RetaguardaConnection_State>>();

        public void RetaguardaConnection_StateChanged(Tuple<RetaguardaConnection_State, RetaguardaConnection_State> StateChangeData)
        {
            Changes.Add(StateChangeData);
        }

        public RetaguardaConnection_State Next()
        {
            Tuple<RetaguardaConnection_State, RetaguardaConnection_State> change;
            // Waits at most 30 seconds; when nothing arrives, the test fails here and does not
            // hang.
            Assert.True(Changes.TryTake(out change, TimeSpan.FromSeconds(30)), "no state change reached the UI");
            return change.Item2;
        }
    }

    /// <summary>
    /// The IPC service object hosted over net.tcp on loopback (Mono has no duplex named pipes),
    /// with one UI connected to it.
    /// </summary>
    public sealed class IpcSession : IDisposable
    {
        private readonly ServiceHost host;
        private readonly DuplexChannelFactory<IServiceIPC> factory;
        public readonly UiCallback Callback = new UiCallback();
        public readonly IServiceIPC Service;

        public IpcSession()
        {
            // Each session gets its own free port, so a session that is still closing cannot
            // collide with the next one.
            var address = new Uri("net.tcp://localhost:" + TestSupport.FreePort() + "/ipc");
            var binding = new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(60) };
            // The service object wraps the same HostWCF_ServiceIPC.Instance that ConnectedService
            // starts, so IPC calls act on the running service's state.
            host = new ServiceHost(new SelnerelSyncWCFServiceIPC(HostWCF_ServiceIPC.Instance));
            host.AddServiceEndpoint(typeof(IServiceIPC), binding, address);
            host.Open();
            // The InstanceContext routes the server's callbacks to this session's UiCallback.
            factory = new DuplexChannelFactory<IServiceIPC>(new InstanceContext(Callback), binding, new EndpointAddress(address));
            Service = factory.CreateChannel();
        }

        public void Dispose()
        {
            factory.Close();
            host.Close();
        }
    }

    /// <summary>
    /// The tests need an order: the first starts the service, the ones in between need it running,
    /// and the last stops it and checks that it cannot start again.
    /// </summary>
    [Collection("Service")]
    [TestCaseOrderer("Tests.DeclarationOrderer", "Tests")]
    public class ServiceRunTests : IClassFixture<RunningService>
    {
        private readonly RunningService service;

        public ServiceRunTests(RunningService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Reads the live state of the shared SignalR client singleton.
        /// </summary>
        private static ConnectionState Link { get { return ClientAlwaysConnectedSignalR.Instance.StatusConexaoRetaguarda_Current; } }

        [Fact]
        public void Start_opens_the_IPC_host_and_connects_the_back_office_link()
        {
            // The fixture is passed as the HostControl; a later test checks that IPC Stop and
            // Restart requests reach it.
            Assert.True(new ConnectedService().Start(service));

            Assert.True(TestSupport.WaitFor(() => TestSupport.EventLogMessages(RunningService.Source).Contains("Host do IPC aberto com Sucesso.")));
            Assert.True(TestSupport.WaitFor(() => Link == ConnectionState.Connected));
            Assert.Contains(TestSupport.EventLogMessages(RunningService.Source), m => m.Contains("Connecting para Connected"));
            // The config loaded at start must come from the file the fixture wrote.
            Assert.Equal(service.Url, ConnectedService._serviceConfig.ServiceConfig.UrlServidorRetaguarda);
        }

        [Fact]
        public void A_registered_UI_gets_each_link_state_until_it_cancels_and_token_needs_the_link()
        {
            using (var ipc = new IpcSession())
            {
                ipc.Service.RegistrarClient();
                Assert.Equal(RetaguardaConnection_State.Conectado, ipc.Service.GetRetaguardaConnection_CurrentState());

                service.BackOffice.Stop();
                Assert.Equal(RetaguardaConnection_State.Reconectando, ipc.Callback.Next());
                Assert.Equal(RetaguardaConnection_State.Reconectando, ipc.Service.GetRetaguardaConnection_CurrentState());
                // While the link is down, even the valid endpoint-token pair is refused, and the
                // refusal carries a message.
                Tuple<bool, string> whileDown = ipc.Service.UtilizarToken(7, service.Token, Guid.NewGuid());
                Assert.False(whileDown.Item1);
                Assert.NotEmpty(whileDown.Item2);

                service.StartBackOffice();
                RetaguardaConnection_State state;
                // The link may pass through other states before it reconnects; all of them are
                // skipped until Conectado arrives.
                do state = ipc.Callback.Next(); while (state != RetaguardaConnection_State.Conectado);

                // After the UI cancels, a full down-and-up cycle of the link must leave its
                // callback queue empty; 60 seconds allows for the reconnect delay.
                Assert.True(ipc.Service.CancelarRegistroClient());
                service.BackOffice.Stop();
                Assert.True(TestSupport.WaitFor(() => Link != ConnectionState.Connected));
                service.StartBackOffice();
                Assert.True(TestSupport.WaitFor(() => Link == ConnectionState.Connected, 60));
                Assert.Empty(ipc.Callback.Changes);
            }
        }

        [Fact]
        public void UtilizarToken_is_accepted_only_for_the_endpoint_token_pair()
        {
            using (var ipc = new IpcSession())
            {
                // A success is (true, ""); the third Guid is arbitrary in both calls.
                Assert.Equal(Tuple.Create(true, ""), ipc.Service.UtilizarToken(7, service.Token, Guid.NewGuid()));
                Tuple<bool, string> refused = ipc.Service.UtilizarToken(7, Guid.NewGuid(), Guid.NewGuid());
                Assert.False(refused.Item1);
                Assert.NotEmpty(refused.Item2);
            }
        }

        [Fact]
        public void TestUrl_connects_to_the_hub_or_says_why_not()
        {
            using (var ipc = new IpcSession())
            {
                Assert.Equal(Tuple.Create(true, ""), ipc.Service.TestUrl(service.Url + "/SignalR"));
                // A free port with nothing listening must fail with a reason.
                Tuple<bool, string> nobody = ipc.Service.TestUrl("http://localhost:" + TestSupport.FreePort() + "/SignalR");
                Assert.False(nobody.Item1);
                Assert.NotEmpty(nobody.Item2);
                Tuple<bool, string> malformed = ipc.Service.TestUrl("retaguarda sem esquema/SignalR");
                Assert.False(malformed.Item1);
                Assert.NotEmpty(malformed.Item2);

                // This listener accepts TCP connections but never answers HTTP, so TestUrl waits
                // until its own timeout and returns that exact message; port 0 lets the system
                // choose the port.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                Assert.Equal(Tuple.Create(false, "Tempo Excedido para a conexão com a Url."),
                    ipc.Service.TestUrl("http://localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/SignalR"));
                silent.Stop();
            }
        }

        [Fact]
        public void Stop_and_restart_over_IPC_reach_the_HostControl_given_to_Start()
        {
            using (var ipc = new IpcSession())
            {
                // Both requests travel over IPC to the HostControl passed to Start, which is the
                // fixture; the counts of 1 hold only if no earlier test called them.
                ipc.Service.StopWindowsService();
                ipc.Service.RestartWindowsService();
            }
            Assert.Equal(1, service.StopCalls);
            Assert.Equal(1, service.RestartCalls);
        }

        [Fact]
        public void SetCurrentConfig_saves_and_restarts_or_keeps_the_running_config()
        {
            // Not in the IPC contract: called on the service object.
            var ipc = new SelnerelSyncWCFServiceIPC(HostWCF_ServiceIPC.Instance);
            string result;
            // Snapshot, because the IPC test above has already counted one restart.
            int restarts = service.RestartCalls;
            ServiceConfig running = ipc.GetCurrentConfig();
            // Starts from the running config's identifier, so only the missing file can make the
            // first save fail.
            var edited = new ServiceConfig { IdentificadorVersaoConfig = running.IdentificadorVersaoConfig, UrlServidorRetaguarda = "http://outra:8088" };

            // A directory under the file's name makes the save fail, which must return false with
            // a reason and leave the running config object in place.
            File.Delete(TestSupport.ServiceConfigFile);
            Directory.CreateDirectory(TestSupport.ServiceConfigFile);
            try
            {
                Assert.False(ipc.SetCurrentConfig(edited, out result));
                Assert.NotEmpty(result);
                Assert.Same(running, ipc.GetCurrentConfig());
            }
            finally
            {
                Directory.Delete(TestSupport.ServiceConfigFile);
            }

            // Copied again before saving; the calls after this show that a config whose identifier
            // no longer matches the running one is refused.
            edited.IdentificadorVersaoConfig = running.IdentificadorVersaoConfig;
            // A successful save asks the HostControl for exactly one restart and makes the edited
            // object the current config.
            Assert.True(ipc.SetCurrentConfig(edited, out result));
            Assert.Equal(restarts + 1, service.RestartCalls);
            Assert.Same(edited, ipc.GetCurrentConfig());
            Assert.False(ipc.SetCurrentConfig(running, out result));
            Assert.NotEmpty(result);
            running.IdentificadorVersaoConfig = edited.IdentificadorVersaoConfig;
            running.UrlServidorRetaguarda = service.Url;
            Assert.True(ipc.SetCurrentConfig(running, out result));
        }

        [Fact]
        public void Stop_ends_the_host_and_the_link_and_a_second_start_is_refused()
        {
            // Runs last; once stopped, the shared singletons stay stopped for the rest of the
            // process.
            Assert.True(new ConnectedService().Stop(service));

            Assert.Equal(ConnectionState.Disconnected, Link);
            // Wait wraps the task's failure, so the InvalidOperationException from a second
            // initialization arrives as the inner exception of an AggregateException.
            var again = Assert.Throws<AggregateException>(() => HostWCF_ServiceIPC.Instance.InitializeAsync().Wait());
            Assert.IsType<InvalidOperationException>(again.InnerException);
            Assert.Throws<AggregateException>(() => ClientAlwaysConnectedSignalR.Instance.InitializeAsync(service.Url).Wait());
            Assert.Contains("Serviço Parado.", TestSupport.EventLogMessages(RunningService.Source));
        }
    }
}
