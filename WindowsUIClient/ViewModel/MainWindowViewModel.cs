/*
 * Drives the main window and its tray icon from the state of the singleton service IPC client. The
 * constructor subscribes to the client's Retaguarda state event and to its PropertyChanged event.
 * Both handlers refresh the tray icon on the UI dispatcher and can raise a toast through
 * ShowStatusChangeNotification. Closing the window only hides it until ExitApp sets the exit flag,
 * unsubscribes both handlers and shuts the application down. Update checks run on a worker task
 * and send their notifications back through the dispatcher.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Core;
using SharedUtils;
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using WCF_IPC_Library;
using WindowsUIClient.IPC_WCF_Service;
using WindowsUIClient.UC;
using WindowsUIClient.Util;

namespace WindowsUIClient.ViewModel
{
    [POCOViewModel]
    public class MainWindowViewModel
    {
        /// <summary>
        /// Set only by ExitApp. While false, closing the window just hides it; once true, the
        /// Retaguarda handler stops touching the UI.
        /// </summary>
        bool SaidadoAplicativoSolicitada = false;

        protected INotifyIconService NotifyIconService { get { return this.GetService<INotifyIconService>(); } }

        /// <summary>
        /// Virtual and returning null here; the instance in use comes from the subclass that
        /// ViewModelSource generates, which is also why the constructor is protected.
        /// </summary>
        protected virtual INotificationService NotificationService { get { return null; } }

        protected ICurrentWindowService CurrentWindowService { get { return this.GetService<ICurrentWindowService>(); } }

        protected MainWindowViewModel()
        {
            //Vide Eventos do WindowsService
            WindowsServiceClientIPC.Instance.OnRetaguarda_StateChanged += WindowsServiceClientIPC_OnRetaguarda_StateChanged;

            //Vide Eventos do Client
            WindowsServiceClientIPC.Instance.PropertyChanged += ClientIPC_Instance_PropertyChanged;

        }

        public MainWindowViewModel Create()
        {
            return ViewModelSource.Create(() => new MainWindowViewModel());
        }

        #region Comandos
        public void ShowServiceConfigWindow()
        {
            // An open configuration window is reused by restoring, showing and activating it.
            // Otherwise a new one opens modally, and ShowDialog blocks here until it closes.
            var ExistingWindow = Application.Current.Windows.Cast<Window>().SingleOrDefault(w => w.GetType() == typeof(ServiceConfigWindow));

            if (ExistingWindow != null)
            {
                ExistingWindow.WindowState = WindowState.Normal;
                ExistingWindow.Show();
                ExistingWindow.Activate();
                return;
            }

            ServiceConfigWindow w1 = new ServiceConfigWindow();
            w1.ShowDialog();

        }

        public void ActivateMainWindow()
        {
            CurrentWindowService.SetWindowState(WindowState.Normal);
            Application.Current.MainWindow.Show();
            AtualizaNotifyIcon();
            CurrentWindowService.Activate();
        }

        public void ClosingMainWindow(Object parameter)
        {

            // A parameter that is not a CancelEventArgs is ignored, so the close goes ahead.
            System.ComponentModel.CancelEventArgs cancelArgs = parameter as System.ComponentModel.CancelEventArgs;
            if (cancelArgs != null)
            {
                if (!SaidadoAplicativoSolicitada)
                {
                    cancelArgs.Cancel = true;
                    CurrentWindowService.Hide();
                }
            }
        }

        public Task CheckUpdates()
        {
            // Runs on a thread-pool task, so CheckUpdatesCore reaches UI services only through
            // Application.Current.Dispatcher.
            return Task.Factory.StartNew(CheckUpdatesCore);
        }

        void CheckUpdatesCore()
        {
            AutoUpdateStandAloneHelper autoUpdateHelper = AutoUpdateStandAloneHelper.Instance;
            if (autoUpdateHelper.UpdateIsRunning())
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    NotificationService.CreatePredefinedNotification("Selnerel Synchronization Client", "Atualização ja em Andamento.", "", null).ShowAsync();
                });
                return;
            }
            else if (autoUpdateHelper.UpdateAvailable())
            {
                // Applied without a notification; only the outcomes where an update is already
                // running or the version is already the latest are reported to the user.
                autoUpdateHelper.ApplyNewVersion();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    NotificationService.CreatePredefinedNotification("Selnerel Synchronization Client", "A Versão Utilizada é a mais Recente Disponível.", "", null).ShowAsync();
                });
            }
        }

        public void ExitApp()
        {
            SaidadoAplicativoSolicitada = true;
            WindowsServiceClientIPC.Instance.OnRetaguarda_StateChanged -= WindowsServiceClientIPC_OnRetaguarda_StateChanged;
            WindowsServiceClientIPC.Instance.PropertyChanged -= ClientIPC_Instance_PropertyChanged;
            Application.Current.Shutdown();
        }

        public void ShowEventViewer()
        {
            // Event Viewer arguments: the App.LogName log channel plus an XPath filter that keeps
            // only events whose provider is this executable's name. ShowEventServiceViewer builds
            // the same query for the service's provider.
            string query = "/c:" + App.LogName + " /f:*[System[Provider[@Name='" + App.NomeExecutavel + "']]]";
            Process.Start("eventvwr", query);
        }

        public void ShowEventServiceViewer()
        {
            string query = "/c:" + App.LogName + " /f:*[System[Provider[@Name='SelnerelSyncClientService']]]";
            Process.Start("eventvwr", query);
        }
        #endregion


        void ClientIPC_Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Tratar o eveto do estado da conexão do client com o serviço Trata mudança no Status da Conexão. O status geral não entra aqui
            if (e.PropertyName == ReflectionHelpers.GetPropertyName(() => WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState))
            {
                // Invoke blocks until the icon is updated on the UI thread. The notification below
                // takes the old and current Retaguarda states from the client, not the IPC
                // connection state that triggered this handler.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AtualizaNotifyIcon();
                });

                ShowStatusChangeNotification(WindowsServiceClientIPC.Instance.RetaguardaConnection_OldState, WindowsServiceClientIPC.Instance.RetaguardaConnection_CurrentState);
            }
        }

        void WindowsServiceClientIPC_OnRetaguarda_StateChanged(Tuple<RetaguardaConnection_State, RetaguardaConnection_State> obj)
        {
            if (SaidadoAplicativoSolicitada) { return; }
            Application.Current.Dispatcher.Invoke(() => { AtualizaNotifyIcon(); });

            // Item1 is passed as the old state and Item2 as the new one.
            ShowStatusChangeNotification(obj.Item1, obj.Item2);
        }

        public void AtualizaNotifyIcon()
        {
            //Atualiza Icone da BAndeja
            string icone = Utilitarios.GetCurrentStatusIconName().Item1;

            // A null or empty icon name resets the tray icon to its default instead of setting
            // one.
            if (string.IsNullOrEmpty(icone))
            {
                NotifyIconService.ResetStatusIcon();
            }
            else
            {
                NotifyIconService.SetStatusIcon(icone);
            }
        }

        void ShowStatusChangeNotification(RetaguardaConnection_State OldConnectionState, RetaguardaConnection_State NewConnectionState)
        {
            // The condition notifies on any change into Conectado, and on leaving Conectado for
            // Reconectando or Desconectado. For example, Conectado to Reconectando shows a toast,
            // while Reconectando to Desconectado shows nothing.
            string StatusAnterior = OldConnectionState.ToString();
            string StatusNovo = NewConnectionState.ToString();

            //Mostra Notificacao de Inicio e Fim de Sincronização
            if ((NewConnectionState == RetaguardaConnection_State.Conectado) || ((NewConnectionState) == RetaguardaConnection_State.Reconectando && (OldConnectionState == RetaguardaConnection_State.Conectado)) || ((NewConnectionState == RetaguardaConnection_State.Desconectado) && (OldConnectionState == RetaguardaConnection_State.Conectado)))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    NotificationService.CreatePredefinedNotification("Selnerel Synchronization Client", "Status da conexão com Retaguarda Alterado de " + StatusAnterior + " para " + StatusNovo, "", null).ShowAsync();
                });
            }
        }



        public void ShowNotification(INotification _notificacao)
        {
        }
    }
}
