/*
 * Drives a settings window that edits two stores used by a background Windows service: an XML
 * config file in the service's folder, and a registry key holding the endpoint and token identity.
 * Each store is opened twice: one copy is a snapshot taken at load, and the other is a working
 * copy that the bound properties read and write. Comparing the same keys in both copies gives
 * GeralConfigChanged and TokenConfigChanged, which feed the Can* methods and the close prompt.
 * Loading runs on a worker task, and validation through IDataErrorInfo gates saving and the
 * connection tests. Saving writes the working copy, restarts the service and asks for a reload so
 * that both copies agree again; the token path first asks the service over IPC to accept the
 * token.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using System.Windows;
using System.ComponentModel;
using System.ServiceProcess;
using Nini.Config;
using Microsoft.Win32;
using WCF_IPC_Library.Extensions;

namespace WindowsUIClient.ViewModel
{
    /// <summary>
    /// Objetivo             : ViewModel da aba de configurações do Serviço de Sincronia, responsável pelas operações entre o WindowsService e a Interface
    ///                          com o Usuário, englobando inclusive carregamento e tratamento dos dados.
    ///                        Também contém métodos responsáveis por manipulação de configs do Token de Segurança contido no registro do windows.
    /// </summary>

    [POCOViewModel]
    public class ServiceConfigViewModel : IDataErrorInfo
    {
        /// <summary>
        /// Protected so that instances come from Create. In design mode none of the sources, the
        /// controller or the path are created.
        /// </summary>
        protected ServiceConfigViewModel()
        {
            if (!DevExpress.Mvvm.ViewModelBase.IsInDesignMode)
            {
                // The controller is built for the same service name that the install checks in
                // ReiniciaWindowsService and ValidarOperacoesConectadas pass again.
                _windowsService = new ServiceController("SelnerelSyncClientService");

                // Two XML sources on purpose: the first keeps the values as loaded, the second
                // receives edits, and the change flags compare them key by key.
                OnLoadServiceXmlConfig = new XmlConfigSource();
                EditableServiceXmlConfig = new XmlConfigSource();

                // The same snapshot and working pair, for the registry-backed token values.
                // Mappings are added later, in LoadDataCore.
                OnLoadTokenConfig = new RegistryConfigSource();
                EditableTokenConfig = new RegistryConfigSource();

                // The file is looked up one folder above the application base, in a sibling
                // Service folder. For example, a base of <root>\UI\ resolves to
                // <root>\Service\ClientSynchService.config, and GetFullPath collapses the "..".
                PathArquivoServiceConfig = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Service\ClientSynchService.config"));
            }
        }
        /// <summary>
        /// ViewModelSource.Create builds the DevExpress POCO subclass, which supplies the virtual
        /// service properties. Using the constructor directly would leave those getters returning
        /// null.
        /// </summary>
        public static ServiceConfigViewModel Create()
        {
            return ViewModelSource.Create(() => new ServiceConfigViewModel());
        }

        #region ||  Variaveis ||
        /// <summary>
        /// Computed once in the constructor and read by both XML sources on every load of type 1 or
        /// 3.
        /// </summary>
        string PathArquivoServiceConfig;
        string _waitMessage;
        bool _isBusy;
        XmlConfigSource OnLoadServiceXmlConfig;
        XmlConfigSource EditableServiceXmlConfig;

        /// <summary>
        /// Used through the extension methods from WCF_IPC_Library.Extensions (Instalado,
        /// RefreshedStatus, StartMode, PararAsync, IniciarAsync).
        /// </summary>
        public ServiceController _windowsService;
        #region variaveis - RegistryConfigSource
        RegistryConfigSource OnLoadTokenConfig;
        RegistryConfigSource EditableTokenConfig;

        #endregion

        /// <summary>
        /// The null getter is overridden in the POCO subclass at run time. It is used to close the
        /// window after a failed load.
        /// </summary>
        public virtual ICurrentWindowService CurrentWindowService
        {
            get { return null; }
        }
        #endregion
        /// <summary>
        /// PreferParents makes the lookup try the parent view model's services before this one's
        /// own.
        /// </summary>
        [ServiceProperty(SearchMode = ServiceSearchMode.PreferParents)]
        protected virtual IMessageBoxService MessageBoxService
        {
            get { return null; }
        }
        /// <summary>
        /// Lets code running on worker tasks post message boxes back to the UI dispatcher.
        /// </summary>
        [ServiceProperty]
        public virtual IDispatcherService DispatcherService
        {
            get { return null; }
        }
        private IDialogService DialogService
        {
            get { return this.GetService<IDialogService>(); }
        }

        /// <summary>
        /// The setter ignores equal values and raises nothing itself. SetIsBusy raises the
        /// notification after assigning.
        /// </summary>
        public virtual string WaitMessage
        {
            get { return _waitMessage; }
            set
            {
                if (value == _waitMessage) return; _waitMessage = value;
            }
        }
        /// <summary>
        /// The setter has the same pattern as WaitMessage: equal values are skipped, and
        /// notification is left to SetIsBusy.
        /// </summary>
        public virtual bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            set
            {
                if (value == _isBusy) return; _isBusy = value;
            }
        }

        #region ||    Metodos Seção Principal ||
        /// <summary>
        /// Loads both stores (type 3) and does not wait for the returned task.
        /// </summary>
        public void OnLoaded()
        {
            LoadData(3);
        }


        /// <summary>
        /// Tipo selects what to load: 1 is the XML file, 2 is the registry token, 3 is both. The
        /// work runs on a thread-pool task.
        /// </summary>
        public Task LoadData(int Tipo)
        {
            return Task.Factory.StartNew(() => LoadDataCore(Tipo));
        }
        #endregion

        private void LoadDataCore(int Tipo)
        {
            #region || DesignMode ||
            if (DevExpress.Mvvm.ViewModelBase.IsInDesignMode)
            {
                return;
            }
            #endregion
            SetIsBusy(true, "Lendo Configurações...");
            try
            {
                // Trace: Tipo 1 enters only this block, Tipo 2 only the next one, and Tipo 3 both.
                // Any other value loads nothing but still raises the notifications below.
                if (Tipo == 1 || Tipo == 3)
                {
                    // Both sources read the same file, so right after this step every key compares
                    // equal and GeralConfigChanged is false.
                    OnLoadServiceXmlConfig.Load(PathArquivoServiceConfig);
                    EditableServiceXmlConfig.Load(PathArquivoServiceConfig);
                }

                if (Tipo == 2 || Tipo == 3)
                {
                    #region variaveis
                    // Both sources map the same key under HKEY_LOCAL_MACHINE. The token properties
                    // then look the values up as the "Identity" config.
                    OnLoadTokenConfig.AddMapping(Registry.LocalMachine, "Software\\Selnerel\\Synchronization Client\\Identity");
                    EditableTokenConfig.AddMapping(Registry.LocalMachine, "Software\\Selnerel\\Synchronization Client\\Identity");
                    #endregion
                }
            }
            catch (Exception e)
            {

                #region  || Falha ao carregar valores - MessageBox ||
                // This runs on a worker thread, so the error box and the window close are posted
                // to the UI thread. The window closes after the user dismisses the box.
                DispatcherService.BeginInvoke(new Action(() =>
                {
                    MessageBoxService.ShowMessage("Não foi possível Ler dados de Configuração." + Environment.NewLine + e.Message, "Falha",
                                                    MessageButton.OK, MessageIcon.Error);
                    CurrentWindowService.Close();
                }));
                #endregion
            }
            // Raised even after a failure, so every binding rereads the working copies and the
            // field validation runs again.
            this.RaisePropertiesChanged();
            SetIsBusy(false, "");
        }

        /// <summary>
        /// Handles the window closing. The parameter is expected to be a CancelEventArgs; anything
        /// else leaves no way to stop the close.
        /// </summary>
        public void DiscardChangesInCloseConfirmation(object parameter)
        {
            CancelEventArgs e = parameter as CancelEventArgs;
            // The prompt appears only when either store differs from its snapshot; with no changes
            // the close goes ahead silently.
            if (GeralConfigChanged || TokenConfigChanged)
            {
                // No is the default answer, and it keeps the window open. Yes lets the close
                // continue, and the working-copy edits are never saved.
                if (this.GetService<IMessageBoxService>().ShowMessage("Existem alterações não salvas, Deseja sair mesmo assim?", "Atenção - Alterações serão descartadas.", MessageButton.YesNo,
                                                               MessageIcon.Warning, MessageResult.No) == MessageResult.No)
                {
                    if (e != null)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }
            else
            {

                return;
            }
        }

        #region ||    Validações ||
        /// <summary>
        /// Object-level error built from the per-field messages of the five general fields. Null
        /// parts concatenate as empty, so an empty result means every field passed. Token fields
        /// are not checked here, yet CanGeralSave and CanTokenSave both refuse while any general
        /// field has an error.
        /// </summary>
        public string Error
        {
            get
            {
                IDataErrorInfo me = this;

                #region || Geral || 
                if (!String.IsNullOrEmpty(me[BindableBase.GetPropertyName(() => UrlServidorRetaguarda)] +
                                          me[BindableBase.GetPropertyName(() => InstanciaDataBaseNome)] +
                                          me[BindableBase.GetPropertyName(() => InstanciaDataBaseNomeBancoDados)] +
                                          me[BindableBase.GetPropertyName(() => InstanciaDataBaseUsuario)] +
                                          me[BindableBase.GetPropertyName(() => InstanciaDatabaseSenha)]))
                {
                    return "Favor Verificar dados Digitados.";
                }
                #endregion

                return null;
            }
        }
        /// <summary>
        /// Per-property validation that WPF calls with the bound property's name. Names are taken
        /// from expressions, so they stay in step with the properties. Any name not listed returns
        /// null (valid).
        /// </summary>
        public string this[string columnName]
        {
            get
            {

                string _propriedadeUrl = BindableBase.GetPropertyName(() => UrlServidorRetaguarda);
                string _propriedadeInstanciaDataBaseNome = BindableBase.GetPropertyName(() => InstanciaDataBaseNome);
                string _propriedadesInstanciaDataBaseNomeBancoDados = BindableBase.GetPropertyName(() => InstanciaDataBaseNomeBancoDados);
                string _propriedadeInstanciaDataBaseUsuario = BindableBase.GetPropertyName(() => InstanciaDataBaseUsuario);
                string _propriedadeInstanciaDatabaseSenha = BindableBase.GetPropertyName(() => InstanciaDatabaseSenha);

                #region || Geral ||
                System.Uri _uri;
                if (columnName == _propriedadeUrl)
                {
                    if (!Uri.TryCreate(UrlServidorRetaguarda, UriKind.Absolute, out _uri))
                        return "Url Inválida." + Environment.NewLine + @"Exemplo:'http://localhost:8087'";
                }

                // Instance name rules: the name is required; a backslash is optional, but at most
                // one, not at either end; and the text after it may not contain spaces.
                if (columnName == _propriedadeInstanciaDataBaseNome)
                {
                    string _separadorInstancia = @"\";

                    if (String.IsNullOrEmpty(InstanciaDataBaseNome))
                    {
                        return @"Nome da Instância é Obrigatório.";
                    }

                    // Trace: "PC01" has 0 backslashes and is valid. "PC01\SQLEXPRESS" has 1, not
                    // at an edge, with no space after it, and is valid. "PC01\SQL 2" fails on the
                    // space, "\SQLEXPRESS" fails on the edge rule, and "A\B\C" has 2 and fails.
                    int _quantidadeCaracterSeparador = InstanciaDataBaseNome.Count(t => t.ToString() == _separadorInstancia);
                    if (_quantidadeCaracterSeparador > 0)
                    {
                        if (_quantidadeCaracterSeparador == 1)
                        {
                            if (InstanciaDataBaseNome.StartsWith(_separadorInstancia) || InstanciaDataBaseNome.EndsWith(_separadorInstancia))
                            {
                                return "Nome da Instância Inválido(não pode começar e/ou terminar com o carácter " + _separadorInstancia + ".";
                            }
                            int _posiçãoCaracterSeparador = InstanciaDataBaseNome.IndexOf(_separadorInstancia);
                            string _nomeMaquinaInstancia = InstanciaDataBaseNome.Substring(0, _posiçãoCaracterSeparador);
                            // Takes everything after the backslash: in "PC01\SQLEXPRESS" the
                            // backslash sits at index 4, so the substring starts at 5 and has
                            // length 15 - 5 = 10, giving "SQLEXPRESS".
                            string _nomeInstanciaSQL = InstanciaDataBaseNome.Substring(_posiçãoCaracterSeparador + 1, InstanciaDataBaseNome.Length - (_posiçãoCaracterSeparador + 1));
                            if (_nomeInstanciaSQL.Count(t => t.ToString() == " ") > 0)
                            {
                                return "Nome da Instância Inválido, não pode haver carácter do tipo espaço no texto contido após o carácter '\\'";
                            }
                        }
                        else
                        {
                            return "Nome da Instância é Inválido(Somente uma \\ é permitida).";
                        }
                    }

                }

                if (columnName == _propriedadesInstanciaDataBaseNomeBancoDados)
                {
                    if (String.IsNullOrEmpty(InstanciaDataBaseNomeBancoDados))
                    {
                        return @"Campo 'Banco de Dados' é Obrigatório.";
                    }
                }
                if (columnName == _propriedadeInstanciaDataBaseUsuario)
                {
                    // User is required only for SQL authentication. With Windows authentication
                    // on, an empty value passes.
                    if (String.IsNullOrEmpty(InstanciaDataBaseUsuario) && (!InstanciaDataBaseAutenticacaoWindows))
                    {
                        return @"Campo 'Usuário' é Obrigatório.";
                    }
                }
                if (columnName == _propriedadeInstanciaDatabaseSenha)
                {
                    // Password has the same rule as User: it is required only when Windows
                    // authentication is off.
                    if (String.IsNullOrEmpty(InstanciaDatabaseSenha) && (!InstanciaDataBaseAutenticacaoWindows))
                    {
                        return @"Campo 'Senha' é Obrigatório.";
                    }
                }
                #endregion

                return null;
            }
        }

        #region ||      Métodos       ||

        /// <summary>
        /// Compares one key between the snapshot and the working copy. A missing source or section
        /// counts as unchanged. A key absent from both copies reads null on both sides and also
        /// counts as unchanged. The strings are compared by value.
        /// </summary>
        bool IsGeralConfigChanged(string SectionName, string ConfigName)
        {
            if (OnLoadServiceXmlConfig == null || EditableServiceXmlConfig == null)
            {
                return false;
            }
            if (OnLoadServiceXmlConfig.Configs[SectionName] == null || EditableServiceXmlConfig.Configs[SectionName] == null)
            {
                return false;
            }
            return ((OnLoadServiceXmlConfig.Configs[SectionName].Get(ConfigName)) != (EditableServiceXmlConfig.Configs[SectionName].Get(ConfigName)));
        }
        /// <summary>
        /// The registry counterpart of IsGeralConfigChanged, with the same rules for missing
        /// sources, sections and keys.
        /// </summary>
        bool IsTokenConfigChanged(string SectionName, string ConfigName)
        {
            if (OnLoadTokenConfig == null || EditableTokenConfig == null)
            {
                return false;
            }
            if (OnLoadTokenConfig.Configs[SectionName] == null || EditableTokenConfig.Configs[SectionName] == null)
            {
                return false;
            }
            return ((OnLoadTokenConfig.Configs[SectionName].Get(ConfigName)) != (EditableTokenConfig.Configs[SectionName].Get(ConfigName)));
        }
        /// <summary>
        /// Método utilizado para sinalizar a View que a janela deve ter o seu
        /// comportamento feito ao usuário como busy, ou seja, bloqueando comportamento da interface até o final da operação.
        /// 
        /// Caso seja passado um valor em WaitMessage (MsgPopup) com IsBusy = true, o mesmo será exibido para o usuário; com IsBusy = false
        /// o texto é ignorado.
        /// </summary>
        void SetIsBusy(bool IsBusy, string WaitMessage = "")
        {
            // The message is replaced only when turning busy on. Turning busy off leaves the
            // previous text in WaitMessage.
            if (IsBusy)
            {
                this.WaitMessage = WaitMessage;
                this.RaisePropertyChanged(vm => vm.WaitMessage);
            }

            this.IsBusy = IsBusy;
            this.RaisePropertyChanged(vm => vm.IsBusy);
        }

        /// <summary>
        /// Returns true (meaning block) only when the service is installed and the IPC state is not
        /// Conectado, and in that case it also shows an error. When the service is not installed it
        /// returns false without a message.
        /// </summary>
        bool ValidarOperacoesConectadas()
        {
            bool _bloquearOperacoesIPC = false;
            if (_windowsService.Instalado("SelnerelSyncClientService") &&
                    (WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState != WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.IPCconnectionState.Conectado))
            {
                _bloquearOperacoesIPC = true;
                MessageBoxService.ShowMessage("Serviço do Windows não conectado.", "Operação Inválida",
                                                MessageButton.OK, MessageIcon.Error);
            }
            return _bloquearOperacoesIPC;
        }

        #endregion
        #endregion

        #region || Seção Geral ||

        /// <summary>
        /// True when any of the six keys the view edits differs between snapshot and working copy.
        /// Each setter below raises this property so the Save command and the close prompt
        /// re-evaluate.
        /// </summary>
        public virtual bool GeralConfigChanged
        {
            get
            {
                return IsGeralConfigChanged("EndpointSQLServer", "Server")
                            || IsGeralConfigChanged("EndpointSQLServer", "Database")
                                || IsGeralConfigChanged("EndpointSQLServer", "User")
                                    || IsGeralConfigChanged("EndpointSQLServer", "Password")
                                        || IsGeralConfigChanged("EndpointSQLServer", "WindowsAuthentication")
                                        || IsGeralConfigChanged("ServidorRetaguarda", "UrlServidor");
            }
        }

        public virtual string UrlServidorRetaguarda
        {
            get
            {
                // A missing section reads as an empty string, which the URL rule then reports as
                // invalid.
                if (EditableServiceXmlConfig.Configs["ServidorRetaguarda"] == null)
                {
                    return "";
                }
                return EditableServiceXmlConfig.Configs["ServidorRetaguarda"].GetString(@"UrlServidor", "");
            }
            set
            {
                // The setter expects the section to exist after load and writes only to the
                // working copy. It compares against GetString with no default, so a missing key
                // reads null and any non-null value counts as a change.
                if (value != EditableServiceXmlConfig.Configs["ServidorRetaguarda"].GetString(@"UrlServidor"))
                {
                    EditableServiceXmlConfig.Configs["ServidorRetaguarda"].Set(@"UrlServidor", value);
                    this.RaisePropertyChanged(vm => vm.GeralConfigChanged);
                }
            }
        }

        public virtual string InstanciaDataBaseNome
        {
            get
            {
                if (EditableServiceXmlConfig.Configs["EndpointSQLServer"] == null)
                {
                    return "";
                }
                // Backed by the Server key of EndpointSQLServer. Missing section or key gives an
                // empty string, which validation rejects as required.
                return EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"Server", "");
            }
            set
            {
                // The same write pattern as the URL: the section must exist, and only the working
                // copy changes before the flag is raised.
                if (value != EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"Server"))
                {
                    EditableServiceXmlConfig.Configs["EndpointSQLServer"].Set(@"Server", value);
                    this.RaisePropertyChanged(vm => vm.GeralConfigChanged);
                }
            }
        }
        public virtual string InstanciaDataBaseNomeBancoDados
        {
            get
            {
                if (EditableServiceXmlConfig.Configs["EndpointSQLServer"] == null)
                {
                    return "";
                }
                // Backed by the Database key; an empty string makes the required-field rule fail.
                return EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"Database", "");
            }
            set
            {
                // This setter follows the shared pattern: it writes to the working copy only and
                // raises GeralConfigChanged.
                if (value != EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"Database"))
                {
                    EditableServiceXmlConfig.Configs["EndpointSQLServer"].Set(@"Database", value);
                    this.RaisePropertyChanged(vm => vm.GeralConfigChanged);
                }
            }
        }
        public virtual bool InstanciaDataBaseAutenticacaoWindows
        {
            get
            {
                // A missing section or key reads as Windows authentication, as the service reads
                // it, which also makes User and Password optional in validation.
                if (EditableServiceXmlConfig.Configs["EndpointSQLServer"] == null)
                {
                    return true;
                }
                return EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetBoolean(@"WindowsAuthentication", true);
            }
            set
            {
                // Uses the same default of true as the getter, so assigning true while the key is
                // absent writes nothing and leaves the store unchanged.
                if (value != EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetBoolean(@"WindowsAuthentication", true))
                {
                    EditableServiceXmlConfig.Configs["EndpointSQLServer"].Set(@"WindowsAuthentication", value);
                    // Raises its own change as well as the flag, so bindings on this property
                    // reread the stored value.
                    this.RaisePropertyChanged(vm => vm.InstanciaDataBaseAutenticacaoWindows);
                    this.RaisePropertyChanged(vm => vm.GeralConfigChanged);
                }
            }
        }
        public virtual string InstanciaDataBaseUsuario
        {
            get
            {
                if (EditableServiceXmlConfig.Configs["EndpointSQLServer"] == null)
                {
                    return "";
                }
                // Backed by the User key; its validation depends on
                // InstanciaDataBaseAutenticacaoWindows.
                return EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"User", "");
            }
            set
            {
                if (value != EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"User"))
                {
                    EditableServiceXmlConfig.Configs["EndpointSQLServer"].Set(@"User", value);
                    this.RaisePropertyChanged(vm => vm.GeralConfigChanged);
                }
            }
        }
        public virtual string InstanciaDatabaseSenha
        {
            get
            {
                if (EditableServiceXmlConfig.Configs["EndpointSQLServer"] == null)
                {
                    return "";
                }
                // Backed by the Password key, and it is read from and written to the config file
                // as plain text.
                return EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"Password", "");
            }
            set
            {
                if (value != EditableServiceXmlConfig.Configs["EndpointSQLServer"].GetString(@"Password"))
                {
                    EditableServiceXmlConfig.Configs["EndpointSQLServer"].Set(@"Password", value);
                    this.RaisePropertyChanged(vm => vm.GeralConfigChanged);
                }
            }
        }

        /// <summary>
        /// In design mode result stays true. Otherwise it is false while any general field has an
        /// error, and true only when something has changed.
        /// </summary>
        public bool CanGeralSave()
        {
            bool result = true;
            #region  || DesignMode ||
            if (!DevExpress.Mvvm.ViewModelBase.IsInDesignMode)
            {
                #endregion
                if (!String.IsNullOrEmpty(this.Error))
                {
                    result = false;
                    return result;
                }

                else if (GeralConfigChanged)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
                #region DesignMode
            }
            #endregion


            return result;
        }
        public void GeralSave()
        {
            GeralSaveCore();
        }
        /// <summary>
        /// Steps: confirm with the user, write the file, restart the service, report success, then
        /// reload the XML so the change flag clears. A cancelled prompt returns before anything is
        /// written.
        /// </summary>
        private async void GeralSaveCore()
        {
            #region  || DesignMode ||
            if (DevExpress.Mvvm.ViewModelBase.IsInDesignMode)
            {
                return;
            }
            #endregion

            bool _salvouConfiguracoes = false;
            string _result = "";
            if (MessageBoxService.ShowMessage("Deseja confirmar as Alterações ? (Caso o serviço esta em execução, o mesmo será reiniciado).", "Confirma as Alterações ?",
                                                MessageButton.OKCancel, MessageIcon.Warning, MessageResult.OK) == MessageResult.Cancel)
            {
                return;
            }
            SetIsBusy(true, "Salvando Configurações...");
            try
            {
                // Writes the working copy back to the file it was loaded from. The snapshot keeps
                // the old values until LoadData(1).
                EditableServiceXmlConfig.Save();
                _salvouConfiguracoes = true;
            }
            catch (Exception ex)
            {
                _salvouConfiguracoes = false;
                _result = ex.Message;
            }
            // Busy is cleared before either outcome box is shown, so the error box does not appear
            // over a busy overlay.
            SetIsBusy(false, "");

            if (!_salvouConfiguracoes)
            {
                MessageBoxService.ShowMessage(_result, "As Configurações não foram Salvas, Segue retorno do Serviço.", MessageButton.OK, MessageIcon.Error);
                return;
            }
            // Reached only after a successful save. Restart, start prompt or install warning
            // depend on the service state.
            await ReiniciaWindowsService();


            // Clears the busy state that the stop and start steps in ReiniciaWindowsService set
            // without clearing.
            SetIsBusy(false, "");



            MessageBoxService.ShowMessage("Configurações Salvas com Sucesso!", "Salvando Configurações", MessageButton.OK, MessageIcon.Information);

            // Reloads only the XML file. Both copies reread the saved file, so GeralConfigChanged
            // falls back to false.
            await LoadData(1);
        }

        private async Task ReiniciaWindowsService()
        {
            // Not installed leads to an error box only; nothing is started.
            if (_windowsService.Instalado("SelnerelSyncClientService"))
            {
                // Running means stop then start, each awaited, with the wait message updated
                // before each step.
                if (_windowsService.RefreshedStatus() == ServiceControllerStatus.Running)
                {
                    SetIsBusy(true, "Parando o Serviço...");
                    await _windowsService.PararAsync();

                    SetIsBusy(true, "Iniciando o Serviço...");
                    await _windowsService.IniciarAsync();

                }
                else if (_windowsService.RefreshedStatus() == ServiceControllerStatus.Stopped)
                {
                    // For a stopped service: a disabled service gets a warning and no start
                    // attempt, and otherwise the user is asked whether to start it. States other
                    // than Running or Stopped match neither branch and nothing happens.
                    if (_windowsService.StartMode() == ServiceStartMode.Disabled)
                    {
                        MessageBoxService.ShowMessage("Serviço de Sincronização Desabilitado", "Atenção",
                                                        MessageButton.OK, MessageIcon.Warning);
                    }
                    else
                    {
                        if (MessageBoxService.ShowMessage("Serviço de Sincronização esta instalado nesse computador, porém não esta em execução, Deseja tentar inicia-lo ?", "Atenção",
                                                            MessageButton.YesNo, MessageIcon.Warning) == MessageResult.Yes)
                        {
                            SetIsBusy(true, "Iniciando Serviço...");
                            await _windowsService.IniciarAsync();
                        }
                    }
                }
            }
            else
            {
                MessageBoxService.ShowMessage("Serviço de Sincronização não esta instalado nesse computador, contate o Administrador", "Atenção",
                                                MessageButton.OK, MessageIcon.Error);
            }
        }
        #endregion

        #region ||  DataBase ||
        /// <summary>
        /// Checks only the four database fields (the URL is ignored) and requires the IPC state
        /// Conectado. Design mode always answers false.
        /// </summary>
        public bool CanTestarConexaoInstanciaDataBase()
        {
            #region  || DesignMode ||
            if (DevExpress.Mvvm.ViewModelBase.IsInDesignMode)
            {
                return false;
            }
            #endregion

            IDataErrorInfo me = this;
            return (String.IsNullOrEmpty(me[BindableBase.GetPropertyName(() => InstanciaDataBaseNome)] +
                                          me[BindableBase.GetPropertyName(() => InstanciaDataBaseNomeBancoDados)] +
                                          me[BindableBase.GetPropertyName(() => InstanciaDataBaseUsuario)] +
                                          me[BindableBase.GetPropertyName(() => InstanciaDatabaseSenha)]) &&
                                          (WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState == WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.IPCconnectionState.Conectado));
        }
        /// <summary>
        /// Runs the test on a thread-pool task.
        /// </summary>
        public Task TestarConexaoInstanciaDataBase()
        {
            return Task.Factory.StartNew(() => TestarConexaoInstanciaDataBaseCore());
        }

        /// <summary>
        /// Sends the current working-copy values, including unsaved edits, to the service over IPC,
        /// which performs the test. The result tuple is success first and message second.
        /// </summary>
        private async void TestarConexaoInstanciaDataBaseCore()
        {
            SetIsBusy(true, "Testando Conexão...");

            Tuple<bool, string> _testeConexao;
            try
            {
                _testeConexao = await WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.Instance.TestDataBaseConnectionAsync(InstanciaDataBaseNome,
                                                                                                                                                       InstanciaDataBaseAutenticacaoWindows,
                                                                                                                                                       InstanciaDataBaseUsuario,
                                                                                                                                                       InstanciaDatabaseSenha,
                                                                                                                                                       InstanciaDataBaseNomeBancoDados);
            }
            catch (Exception ex)
            {
                // A failed IPC call is a failed test.
                _testeConexao = new Tuple<bool, string>(false, ex.Message);
            }
                                                                                                
            
            // Item1 decides success; Item2 carries the service's text, shown only on failure.
            bool _result = _testeConexao.Item1;
            string _resultMessage = _testeConexao.Item2;

            SetIsBusy(false, "");
            MessageIcon _iconeMessageBox;
            string _caption;
            string _message;
            if (_result)
            {
                _iconeMessageBox = MessageIcon.Information;
                _caption = "Sucesso";
                _message = "Teste de Conexão efetuado com Sucesso!";
            }
            else
            {
                _iconeMessageBox = MessageIcon.Error;
                _caption = "Falha.";
                _message = "Teste de Conexão resultou em falha:" + Environment.NewLine + _resultMessage;
            }
            // Posted through the dispatcher because this code may run off the UI thread.
            DispatcherService.BeginInvoke(new Action(() => MessageBoxService.ShowMessage(_message, _caption, MessageButton.OK, _iconeMessageBox)));
        }
        #endregion

        #region ||  Url ||
        /// <summary>
        /// Enabled only when the URL passes validation and the IPC state is Conectado.
        /// </summary>
        public bool CanTestarUrl()
        {
            #region  || DesignMode ||
            if (DevExpress.Mvvm.ViewModelBase.IsInDesignMode)
            {
                return false;
            }
            #endregion

            return (String.IsNullOrEmpty(this[BindableBase.GetPropertyName(() => UrlServidorRetaguarda)]) &&
                    WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState == WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.IPCconnectionState.Conectado);
        }

        public Task TestarUrl()
        {
            return Task.Factory.StartNew(() => TestarUrlCore());
        }
        private async void TestarUrlCore()
        {
            SetIsBusy(true, "Testando Url...");
            bool _result = false;
            Tuple<bool, string> _testeUrl;
            try
            {
                _testeUrl = await WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.Instance.TestUrlAsync(UrlServidorRetaguarda + "/SignalR");
            }
            catch (Exception ex)
            {
                // An exception from the IPC call becomes a failed result, so the same error box
                // shows its message.
                _testeUrl = new Tuple<bool, string>(false, ex.Message);
            }

            _result = _testeUrl.Item1;
            string _resultMessage = _testeUrl.Item2;

            SetIsBusy(false, "");
            MessageIcon _iconeMessageBox;
            string _caption;
            string _message;
            if (_result)
            {
                _iconeMessageBox = MessageIcon.Information;
                _caption = "Sucesso";
                _message = "Teste de Conexão com a Url efetuado com Sucesso!";
            }
            else
            {
                _iconeMessageBox = MessageIcon.Error;
                _caption = "Falha.";
                _message = "Teste de Conexão com a Url resultou em falha:" + Environment.NewLine + _resultMessage;
            }
            // As in the database test, the result box is posted to the UI dispatcher.
            DispatcherService.BeginInvoke(new Action(() => MessageBoxService.ShowMessage(_message, _caption, MessageButton.OK, _iconeMessageBox)));
        }
        #endregion
        #region ||    Token de Acesso ||
        /// <summary>
        /// Integer Endpoint from the Identity registry config. A missing section or key reads 0.
        /// </summary>
        public virtual int Endpoint
        {
            get
            {
                if (EditableTokenConfig.Configs["Identity"] == null)
                {
                    return 0;
                }
                return EditableTokenConfig.Configs["Identity"].GetInt(@"Endpoint", 0);
            }
            set
            {
                // The setter expects the Identity config to exist, then writes the working copy
                // and raises TokenConfigChanged.
                if (value != EditableTokenConfig.Configs["Identity"].GetInt(@"Endpoint", 0))
                {
                    EditableTokenConfig.Configs["Identity"].Set(@"Endpoint", value);
                    this.RaisePropertyChanged(vm => vm.TokenConfigChanged);
                }
            }
        }
        /// <summary>
        /// A missing section, missing key or unparsable text all read as Guid.Empty.
        /// </summary>
        public virtual Guid Token
        {
            get
            {
                if (EditableTokenConfig.Configs["Identity"] == null)
                {
                    return Guid.Empty;
                }
                Guid _tokenRetorno;
                if(!Guid.TryParse(EditableTokenConfig.Configs["Identity"].GetString(@"ServerToken", Guid.Empty.ToString()),out _tokenRetorno))
                {
                    _tokenRetorno = Guid.Empty;
                }
                return _tokenRetorno;
            }
            set
            {
                Guid _tokenRetorno;
                // Compares with the stored text parsed the same way as in the getter. So assigning
                // Guid.Empty over unparsable text counts as no change and leaves that text in
                // place.
                if (!Guid.TryParse(EditableTokenConfig.Configs["Identity"].GetString(@"ServerToken", Guid.Empty.ToString()), out _tokenRetorno))
                {
                    _tokenRetorno = Guid.Empty;
                }
                if (value != _tokenRetorno)
                {
                    // Stored as Guid text in the default hyphenated form, for example 8-4-4-4-12
                    // hex digits.
                    EditableTokenConfig.Configs["Identity"].Set(@"ServerToken", value.ToString());
                    this.RaisePropertyChanged(vm => vm.TokenConfigChanged);
                }
            }
        }
        /// <summary>
        /// Only ServerToken and Endpoint count. LocalToken is read but never edited here.
        /// </summary>
        public virtual bool TokenConfigChanged
        {
            get
            {
                return IsTokenConfigChanged("Identity", "ServerToken")
                            || IsTokenConfigChanged("Identity", "Endpoint");
            }
        }
        public void TokenSave()
        {
            TokenSaveCore();
        }
        /// <summary>
        /// Steps: confirm, ask the service over IPC to accept the endpoint and tokens, persist the
        /// registry only if it accepts, restart the service, then reload the token store.
        /// </summary>
        public async void TokenSaveCore()
        {
            // LocalToken must be present and hold a valid Guid text. new Guid throws otherwise, in
            // the try block below, and the failure is shown like a refusal.
            Guid TokenMaquina;

            bool _salvouConfiguracoes = false;
            string _result = "";
            if (MessageBoxService.ShowMessage("Deseja confirmar as Alterações ? (Caso o serviço esta em execução, o mesmo será reiniciado).", "Confirma as Alterações ?",
                                                MessageButton.OKCancel, MessageIcon.Warning, MessageResult.OK) == MessageResult.Cancel)
            {
                return;
            }
            SetIsBusy(true, "Salvando Configurações...");
            try
            {
                TokenMaquina = new Guid(EditableTokenConfig.Configs["Identity"].GetString("LocalToken"));
                // Sends the working-copy Endpoint and Token with the machine's LocalToken. Item1
                // is acceptance and Item2 the service's reason.
                Tuple<bool, string> _retornoServico = await WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.Instance.UtilizarToken(Endpoint, Token, TokenMaquina);
                if (_retornoServico.Item1)
                {
                    // The registry is written only after acceptance. A refusal leaves it untouched
                    // and TokenConfigChanged stays true.
                    EditableTokenConfig.Save();
                    _salvouConfiguracoes = true;
                }
                else
                {
                    _salvouConfiguracoes = false;
                    _result = _retornoServico.Item2;
                }

            }
            catch (Exception ex)
            {
                _salvouConfiguracoes = false;
                _result = ex.Message;
            }
            // Busy is cleared before the outcome box, as in GeralSaveCore.
            SetIsBusy(false, "");

            if (!_salvouConfiguracoes)
            {
                MessageBoxService.ShowMessage(_result, "As Configurações não foram Salvas, Segue retorno do Serviço.", MessageButton.OK, MessageIcon.Error);
                return;
            }
            // Same restart logic as the general save, reached only when the registry was written.
            await ReiniciaWindowsService();
            SetIsBusy(false, "");
            MessageBoxService.ShowMessage("Configurações Salvas com Sucesso!", "Salvando Configurações", MessageButton.OK, MessageIcon.Information);

            // Asks for a reload of the token store only (type 2).
            await LoadData(2);
        }
        /// <summary>
        /// In design mode result stays true. Otherwise it is false while any general field has an
        /// error, and true only when a token value changed and the IPC state is Conectado.
        /// </summary>
        public bool CanTokenSave()
        {
            bool result = true;
            #region  || DesignMode ||
            if (!DevExpress.Mvvm.ViewModelBase.IsInDesignMode)
            {
                #endregion
                if (!String.IsNullOrEmpty(this.Error))
                {
                    result = false;
                    return result;
                }

                else if (TokenConfigChanged && (WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState == WindowsUIClient.IPC_WCF_Service.WindowsServiceClientIPC.IPCconnectionState.Conectado))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
                #region DesignHide
            }
            #endregion

            return result;
        }
        #endregion
    }
}
