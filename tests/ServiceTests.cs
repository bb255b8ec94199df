using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using SqlServerStandIn;
using WCF_IPC_Library;
using WindowsServiceClient;
using WindowsServiceClient.IPC_WCF_Service;
using WindowsServiceClient.Util;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void SignalR_states_map_to_the_contract_states()
        {
            // Each of the four SignalR states maps to its own contract state.
            Assert.Equal(RetaguardaConnection_State.Conectado, Utilitarios.SignalRStateToCloudSelnerelState(ConnectionState.Connected));
            Assert.Equal(RetaguardaConnection_State.Conectando, Utilitarios.SignalRStateToCloudSelnerelState(ConnectionState.Connecting));
            Assert.Equal(RetaguardaConnection_State.Reconectando, Utilitarios.SignalRStateToCloudSelnerelState(ConnectionState.Reconnecting));
            Assert.Equal(RetaguardaConnection_State.Desconectado, Utilitarios.SignalRStateToCloudSelnerelState(ConnectionState.Disconnected));
        }

        [Fact]
        public void TestDataBaseConnection_opens_a_login_the_server_holds_and_reports_the_others()
        {
            int port = TestSupport.FreePort();
            var server = new SqlServerLoginStandIn(port, new List<Tuple<string, string, string>> { Tuple.Create("loja", "s3nha", "LOJA") });
            server.Start();
            try
            {
                // Called directly on the service object, with no ServiceHost or channel involved.
                var ipc = new SelnerelSyncWCFServiceIPC(HostWCF_ServiceIPC.Instance);
                // "host,port" is the form SqlClient uses to reach a given TCP port.
                string instance = "127.0.0.1," + port;

                Assert.Equal(Tuple.Create(true, ""), ipc.TestDataBaseConnection(instance, false, "loja", "s3nha", "LOJA"));

                Tuple<bool, string> wrongPassword = ipc.TestDataBaseConnection(instance, false, "loja", "errada", "LOJA");
                Assert.False(wrongPassword.Item1);
                // The server's login error text is passed back to the caller.
                Assert.Contains("Login failed for user 'loja'.", wrongPassword.Item2);

                Tuple<bool, string> unknownDatabase = ipc.TestDataBaseConnection(instance, false, "loja", "s3nha", "OUTRA");
                Assert.False(unknownDatabase.Item1);
                Assert.Contains("Cannot open database \"OUTRA\"", unknownDatabase.Item2);

                // A second free port with no server behind it; only a nonempty reason is required.
                Tuple<bool, string> nobody = ipc.TestDataBaseConnection("127.0.0.1," + TestSupport.FreePort(), false, "loja", "s3nha", "LOJA");
                Assert.False(nobody.Item1);
                Assert.NotEmpty(nobody.Item2);
            }
            finally
            {
                server.Stop();
            }
        }
    }

    [Collection("Service")]
    public class MachineTokenTests
    {
        /// <summary>
        /// Lives under HKLM, so this test needs rights to write there.
        /// </summary>
        private const string IdentityKey = @"Software\Selnerel\Synchronization Client\Identity";

        [Fact]
        public void GerarGuidToken_writes_LocalToken_once_and_keeps_it()
        {
            object before;
            // The value already present is saved and deleted, so GerarGuidToken starts from a
            // missing token.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IdentityKey))
            {
                before = key.GetValue("LocalToken");
                key.DeleteValue("LocalToken", false);
            }
            try
            {
                WindowsServiceClient.Program.GerarGuidToken();
                string token = (string)Registry.LocalMachine.OpenSubKey(IdentityKey).GetValue("LocalToken");
                Assert.NotEqual(Guid.Empty, Guid.Parse(token));

                // A second call must leave the existing token unchanged.
                WindowsServiceClient.Program.GerarGuidToken();
                Assert.Equal(token, Registry.LocalMachine.OpenSubKey(IdentityKey).GetValue("LocalToken"));
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IdentityKey))
                {
                    // When no token existed before, the one this test generated stays in place.
                    if (before != null) key.SetValue("LocalToken", before);
                }
            }
        }
    }

    /// <summary>ClientSynchService.config beside the service's assembly, as the settings window writes it.</summary>
    [Collection("Service")]
    public class ServiceConfigTests
    {
        /// <summary>
        /// The same path the RunningService fixture writes; these tests overwrite it, which is why
        /// they share the collection.
        /// </summary>
        private readonly string file = TestSupport.ServiceConfigFile;

        public ServiceConfigTests()
        {
            // Sets up the source, so the broken-file test can read back what was logged.
            TestSupport.UseEventLog(RunningService.Source);
        }

        [Fact]
        public void A_missing_file_is_written_with_the_defaults_and_loaded()
        {
            // With no file present, loading writes the defaults to disk and then loads them.
            File.Delete(file);
            var helper = new ServiceConfigHelper();

            Assert.True(helper.LoadAppSettings());

            Assert.Equal("http://localhost:8088", helper.ServiceConfig.UrlServidorRetaguarda);
            Assert.Equal("LOJA", helper.ServiceConfig.InstanciaDataBaseNomeBancoDados);
            Assert.True(helper.ServiceConfig.InstanciaDataBaseAutenticacaoWindows);
            Assert.Contains("<Key Name=\"UrlServidor\" Value=\"http://localhost:8088\" />", File.ReadAllText(file));
        }

        [Fact]
        public void The_file_as_the_window_saves_it_is_loaded()
        {
            // The settings window's format: Nini sections holding Key elements; the backslash in
            // the instance name must survive the round trip.
            File.WriteAllText(file,
                "<Nini><Section Name=\"EndpointSQLServer\"><Key Name=\"Server\" Value=\"PC01\\SQLEXPRESS\" /><Key Name=\"Database\" Value=\"VENDAS\" />" +
                "<Key Name=\"User\" Value=\"sa\" /><Key Name=\"Password\" Value=\"x\" /><Key Name=\"WindowsAuthentication\" Value=\"False\" /></Section>" +
                "<Section Name=\"ServidorRetaguarda\"><Key Name=\"UrlServidor\" Value=\"http://retaguarda:9000\" /></Section></Nini>");
            var helper = new ServiceConfigHelper();

            Assert.True(helper.LoadAppSettings());

            Assert.Equal("http://retaguarda:9000", helper.ServiceConfig.UrlServidorRetaguarda);
            Assert.Equal(@"PC01\SQLEXPRESS", helper.ServiceConfig.InstanciaDataBaseNome);
            Assert.Equal("VENDAS", helper.ServiceConfig.InstanciaDataBaseNomeBancoDados);
            Assert.Equal("sa", helper.ServiceConfig.InstanciaDataBaseUsuario);
            Assert.Equal("x", helper.ServiceConfig.InstanciaDatabaseSenha);
            Assert.False(helper.ServiceConfig.InstanciaDataBaseAutenticacaoWindows);
        }

        [Fact]
        public void SaveAppSettings_writes_what_LoadAppSettings_reads_back()
        {
            // Starts from the defaults, changes three fields and checks that a fresh helper reads
            // them back.
            File.Delete(file);
            var saved = new ServiceConfigHelper();
            saved.LoadAppSettings();
            saved.ServiceConfig.UrlServidorRetaguarda = "http://outro:1234";
            saved.ServiceConfig.InstanciaDataBaseUsuario = "loja";
            saved.ServiceConfig.InstanciaDataBaseAutenticacaoWindows = false;
            Assert.True(saved.SaveAppSettings());

            var loaded = new ServiceConfigHelper();
            Assert.True(loaded.LoadAppSettings());

            Assert.Equal("http://outro:1234", loaded.ServiceConfig.UrlServidorRetaguarda);
            Assert.Equal("loja", loaded.ServiceConfig.InstanciaDataBaseUsuario);
            Assert.False(loaded.ServiceConfig.InstanciaDataBaseAutenticacaoWindows);
        }

        [Fact]
        public void A_broken_file_is_not_loaded_and_is_logged()
        {
            // XML cut off mid-attribute, so parsing fails.
            File.WriteAllText(file, "<Nini><Section Name=");

            Assert.False(new ServiceConfigHelper().LoadAppSettings());

            Assert.Contains(TestSupport.EventLogMessages(RunningService.Source), m => m.StartsWith("Erro ao Carregar Arquivo de Configurações do Serviço."));
        }
    }
}
