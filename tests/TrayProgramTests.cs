/*
 * Checks the tray program's view models against the real service settings file, the registry and
 * the IPC singleton. Before each settings test, the service helper rewrites the settings file with
 * one back-office URL and copies it into the folder the view model reads. The registry values
 * Endpoint and ServerToken are then cleared, the token generator is called, and a freshly
 * generated view model is loaded. `MessageBoxes` records each message box as caption and text, so
 * a test can take them in order. Both test classes share the "Service" collection, so xUnit does
 * not run them in parallel while they change the same file, key and singleton.
 */
extern alias ui;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using Microsoft.Win32;
using ui::WindowsUIClient.IPC_WCF_Service;
using ui::WindowsUIClient.Util;
using ui::WindowsUIClient.ViewModel;
using WCF_IPC_Library;

using Xunit;
using IPC = ui::WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.IPCconnectionState;

namespace Tests
{
    /// <summary>
    /// The settings window's view model, made as its view makes it, on the service's settings file
    /// (..\Service\ClientSynchService.config from the program's folder) and the Identity key.
    /// </summary>
    [Collection("Service")]
    public class ServiceConfigViewModelTests
    {
        private const string IdentityKey = @"Software\Selnerel\Synchronization Client\Identity";
        private readonly ServiceConfigViewModel viewModel;

        public ServiceConfigViewModelTests()
        {
            var service = new WindowsServiceClient.Util.ServiceConfigHelper();
            // The file is deleted first, so the saved file holds only what `LoadAppSettings`
            // yields with no file plus the URL set below. The first test expects those values to
            // be ".", "LOJA" and Windows authentication.
            File.Delete(TestSupport.ServiceConfigFile);
            service.LoadAppSettings();
            service.ServiceConfig.UrlServidorRetaguarda = "http://retaguarda:8088";
            service.SaveAppSettings();
            string serviceFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Service"));
            Directory.CreateDirectory(serviceFolder);
            // Overwrite is true because each test's constructor replaces the copy left by the
            // previous test.
            File.Copy(TestSupport.ServiceConfigFile, Path.Combine(serviceFolder, "ClientSynchService.config"), true);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IdentityKey))
            {
                // The false argument makes a missing value no error. Clearing both values is why
                // the first test expects `Endpoint` 0 and `Token` `Guid.Empty`.
                key.DeleteValue("Endpoint", false);
                key.DeleteValue("ServerToken", false);
            }
            WindowsServiceClient.Program.GerarGuidToken();

            // `ViewModelSource` builds the generated subclass that raises `PropertyChanged` and
            // supports services, which the tests reach by casting to `INotifyPropertyChanged` and
            // `ISupportServices`.
            viewModel = (ServiceConfigViewModel)new ViewModelSource(typeof(ServiceConfigViewModel)).ProvideValue(null);
            // `Wait` blocks until the asynchronous load ends, so each test starts from loaded
            // values with both change flags off.
            viewModel.LoadData(3).Wait();
        }

        /// <summary>
        /// Reads one property's validation message; null means the field is valid.
        /// </summary>
        private string this[string property] { get { return ((IDataErrorInfo)viewModel)[property]; } }

        [Fact]
        public void Loads_the_file_and_the_key_as_the_service_and_the_installer_write_them()
        {
            Assert.Equal("http://retaguarda:8088", viewModel.UrlServidorRetaguarda);
            Assert.Equal(".", viewModel.InstanciaDataBaseNome);
            Assert.Equal("LOJA", viewModel.InstanciaDataBaseNomeBancoDados);
            Assert.True(viewModel.InstanciaDataBaseAutenticacaoWindows);
            Assert.Equal(0, viewModel.Endpoint);
            Assert.Equal(Guid.Empty, viewModel.Token);
            Assert.False(viewModel.GeralConfigChanged);
            Assert.False(viewModel.TokenConfigChanged);
            Assert.Null(viewModel.Error);
        }

        [Fact]
        public void Validation_rules_of_each_field()
        {
            viewModel.UrlServidorRetaguarda = "retaguarda sem esquema";
            Assert.StartsWith("Url Inválida.", this["UrlServidorRetaguarda"]);
            Assert.Equal("Favor Verificar dados Digitados.", viewModel.Error);
            viewModel.UrlServidorRetaguarda = "http://localhost:8087";
            Assert.Null(this["UrlServidorRetaguarda"]);

            var instances = new Dictionary<string, bool>
            {
                { "", false }, { "PC01", true }, { @"PC01\SQLEXPRESS", true }, { @"\SQLEXPRESS", false },
                { @"PC01\", false }, { @"PC01\SQL EXPRESS", false }, { @"A\B\C", false }, { "127.0.0.1,14330", true }
            };
            foreach (var instance in instances)
            {
                viewModel.InstanciaDataBaseNome = instance.Key;
                Assert.True(instance.Value == (this["InstanciaDataBaseNome"] == null), instance.Key);
            }

            viewModel.InstanciaDataBaseNomeBancoDados = "";
            Assert.Equal("Campo 'Banco de Dados' é Obrigatório.", this["InstanciaDataBaseNomeBancoDados"]);

            Assert.Null(this["InstanciaDataBaseUsuario"]);
            Assert.Null(this["InstanciaDatabaseSenha"]);
            // With Windows authentication on, user and password are not required; turning it off
            // makes both fields mandatory.
            viewModel.InstanciaDataBaseAutenticacaoWindows = false;
            Assert.Equal("Campo 'Usuário' é Obrigatório.", this["InstanciaDataBaseUsuario"]);
            Assert.Equal("Campo 'Senha' é Obrigatório.", this["InstanciaDatabaseSenha"]);
        }

        [Fact]
        public void An_edit_turns_the_change_flags_on_and_a_reload_turns_them_off()
        {
            var changed = new List<string>();
            ((INotifyPropertyChanged)viewModel).PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            viewModel.UrlServidorRetaguarda = "http://outra:8088";
            Assert.True(viewModel.GeralConfigChanged);
            Assert.True(viewModel.CanGeralSave());
            Assert.Contains("GeralConfigChanged", changed);

            viewModel.Endpoint = 7;
            Assert.True(viewModel.TokenConfigChanged);
            // `CanTokenSave` also follows the IPC state, so a pending token change can be saved
            // only while the state is `Conectado`.
            WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState = IPC.Desconectado;
            Assert.False(viewModel.CanTokenSave());
            WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState = IPC.Conectado;
            Assert.True(viewModel.CanTokenSave());

            // `LoadData(1)` clears only the general flag and leaves the token change pending;
            // `LoadData(2)` then clears the token flag.
            viewModel.LoadData(1).Wait();
            Assert.False(viewModel.GeralConfigChanged);
            Assert.False(viewModel.CanGeralSave());
            Assert.True(viewModel.TokenConfigChanged);

            viewModel.LoadData(2).Wait();
            Assert.False(viewModel.TokenConfigChanged);
        }

        [Fact]
        public void A_failing_IPC_call_or_a_missing_machine_token_is_shown_as_a_failure()
        {
            // Registering the recorder sends the view model's message boxes and dispatcher calls
            // to it, and every confirmation is answered OK.
            var boxes = new MessageBoxes();
            ((ISupportServices)viewModel).ServiceContainer.RegisterService(boxes);

            // No channel to the service is open in the tests, so each IPC call fails.
            viewModel.TestarConexaoInstanciaDataBase();
            // Each recorded entry is caption, a space, then text, so the expected prefix can span
            // both.
            Assert.StartsWith("Falha. Teste de Conexão resultou em falha:", boxes.Next());
            viewModel.TestarUrl();
            Assert.StartsWith("Falha. Teste de Conexão com a Url resultou em falha:", boxes.Next());
            Assert.False(viewModel.IsBusy);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IdentityKey))
            {
                // Without the throw-on-missing argument this throws if LocalToken is absent, so
                // the test relies on the constructor's token generation having written it.
                key.DeleteValue("LocalToken");
            }
            viewModel.LoadData(2).Wait();
            viewModel.Endpoint = 7;
            viewModel.TokenSave();
            // `TokenSave` first asks for confirmation, which is answered OK, then reports the
            // failure. `IsBusy` must be off again afterwards.
            Assert.StartsWith("Confirma as Alterações ?", boxes.Next());
            Assert.StartsWith("As Configurações não foram Salvas", boxes.Next());
            Assert.False(viewModel.IsBusy);
        }
    }

    /// <summary>The window's message boxes, each answered OK, and its dispatcher, which runs at once.</summary>
    public class MessageBoxes : IMessageBoxService, IDispatcherService
    {
        /// <summary>
        /// A blocking collection lets `Next` wait for messages shown from other threads; entries
        /// are taken first in, first out, each once.
        /// </summary>
        public readonly BlockingCollection<string> Shown = new BlockingCollection<string>();

        public MessageResult ShowMessage(string messageBoxText, string caption, MessageButton button, MessageIcon icon, MessageResult defaultResult)
        {
            Shown.Add(caption + " " + messageBoxText);
            return MessageResult.OK;
        }

        /// <summary>
        /// Runs the action on the calling thread, so dispatched UI updates happen before
        /// `BeginInvoke` returns.
        /// </summary>
        public void BeginInvoke(Action action) { action(); }

        public string Next()
        {
            string message;
            // Waits up to 20 seconds for the next message and fails the test with "no message was
            // shown" if none comes.
            Assert.True(Shown.TryTake(out message, TimeSpan.FromSeconds(20)), "no message was shown");
            return message;
        }
    }

    [Collection("Service")]
    public class TrayProgramTests
    {
        [Fact]
        public void Status_icon_and_text_follow_the_IPC_and_back_office_states()
        {
            var mainView = (MainViewModel)new ViewModelSource(typeof(MainViewModel)).ProvideValue(null);
            WindowsServiceClientIPC ipc = WindowsServiceClientIPC.Instance;
            // Each row gives an IPC state, a back-office state and the expected icon name. The
            // back-office state only matters while IPC is `Conectado`; `Conectando` and
            // `Desconectado` share one icon, and `Desconhecido` shows as disconnected.
            var expected = new[]
            {
                Tuple.Create(IPC.ServicoNaoInstalado, RetaguardaConnection_State.Conectado, "ServicoNaoInstalado"),
                Tuple.Create(IPC.ServicoNaoExecutando, RetaguardaConnection_State.Conectado, "ServicoParado"),
                Tuple.Create(IPC.Conectando, RetaguardaConnection_State.Conectado, "ServicoDesconectado"),
                Tuple.Create(IPC.Desconectado, RetaguardaConnection_State.Conectado, "ServicoDesconectado"),
                Tuple.Create(IPC.Conectado, RetaguardaConnection_State.Conectado, "RetaguardaConectada"),
                Tuple.Create(IPC.Conectado, RetaguardaConnection_State.Reconectando, "RetaguardaConectando"),
                Tuple.Create(IPC.Conectado, RetaguardaConnection_State.Desconectado, "RetaguardaDesconectada"),
                Tuple.Create(IPC.Conectado, RetaguardaConnection_State.Desconhecido, "RetaguardaDesconectada"),
            };
            foreach (var state in expected)
            {
                ipc.WindowsServiceIPCConnection_CurrentState = state.Item1;
                // The handler gets the current state paired with the new one, as a change
                // notification from the service would.
                ipc.RetaguardaConnection_StateChanged(Tuple.Create(ipc.RetaguardaConnection_CurrentState, state.Item2));

                Assert.Equal(state.Item3, Utilitarios.GetCurrentStatusIconName().Item1);
                // The icon path is the name wrapped in folder and extension, e.g.
                // "../Imagens/ServicoParado.ico".
                Assert.Equal("../Imagens/" + state.Item3 + ".ico", mainView.IconPath);
                Assert.Equal(Utilitarios.GetCurrentStatusIconName().Item2, mainView.StatusDesc);
            }
        }

        [Fact]
        public void Terminate_before_Initialize_is_refused_through_its_task()
        {
            // The call must return a faulted task rather than throw at once; `Wait` then wraps the
            // `InvalidOperationException` in an `AggregateException`.
            var refused = Assert.Throws<AggregateException>(() => WindowsServiceClientIPC.Instance.TerminateAsync().Wait());
            Assert.IsType<InvalidOperationException>(refused.InnerException);
        }

        [Fact]
        public void An_update_is_available_only_from_a_newer_release()
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(AutoUpdateStandAloneHelper).Assembly.CodeBase).LocalPath);
            var settings = ui::WindowsUIClient.Properties.Settings.Default;

            // The setting is changed in memory only. Pointing it at the program's own executable
            // must report no update, and pointing it at another file in the same folder must
            // report one.
            settings["CaminhoInstaladorAtualizacao"] = Path.Combine(folder, "WindowsUIClient.exe");
            Assert.False(AutoUpdateStandAloneHelper.Instance.UpdateAvailable());

            settings["CaminhoInstaladorAtualizacao"] = Path.Combine(folder, "Newtonsoft.Json.dll");
            Assert.True(AutoUpdateStandAloneHelper.Instance.UpdateAvailable());
        }
    }
}
