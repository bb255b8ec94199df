/*
 * Runs a scripted restart of the SelnerelSyncClientService Windows service from a small dialog,
 * reporting progress through IsBusy and WaitMessage. The sequence starts when the window loads or
 * when the command runs, and pauses two seconds between steps. It stops and starts the service if
 * it is running, offers to start it if it is stopped, and shows an error if it is not installed.
 * It then clears the busy state, waits two more seconds and closes its own window through
 * CurrentWindowService. Instalado, RefreshedStatus, PararAsync and IniciarAsync come from the
 * imported extensions namespace.
 */
using System;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using System.ServiceProcess;
using WCF_IPC_Library.Extensions;

namespace WindowsUIClient.ViewModel
{
    [POCOViewModel]
    public class RestartWindowsServiceDialogViewModel
    {
        public ServiceController _windowsService;

        protected RestartWindowsServiceDialogViewModel()
        {
            // In design mode no controller is created, so the field stays null;
            // ReinciaWindowsServiceCore returns early in that mode before using it.
            if (!ViewModelBase.IsInDesignMode)
            {
                _windowsService = new ServiceController("SelnerelSyncClientService");
            }
        }

        public static RestartWindowsServiceDialogViewModel Create()
        {
            return ViewModelSource.Create(() => new RestartWindowsServiceDialogViewModel());
        }

        /// <summary>
        /// These service properties return null here; the subclass generated by ViewModelSource
        /// supplies the real services. PreferParents makes the message box lookup try parent view
        /// models first.
        /// </summary>
        public virtual ICurrentWindowService CurrentWindowService { get { return null; } }

        [ServiceProperty(SearchMode = ServiceSearchMode.PreferParents)]
        protected virtual IMessageBoxService MessageBoxService { get { return null; } }

        [ServiceProperty]
        public virtual IDispatcherService DispatcherService { get { return null; } }

        #region Propriedades
        public virtual string WaitMessage { get; set; }
        public virtual bool IsBusy { get; set; }
        #endregion propriedades

        #region Propriedades da viewModel
        public string ServiceName
        {
            get;
            set;
        }
        #endregion

        #region Commands Impl

        /// <summary>
        /// Each call, like the window's Loaded handler, starts its own run of the async sequence
        /// and returns without waiting for it to finish.
        /// </summary>
        public void ReinciaWindowsService()
        {
            ReinciaWindowsServiceCore();
        }

        /// <summary>
        /// Each two-second pause is awaited, so the caller's (UI) thread stays free to show the busy
        /// messages.
        /// </summary>
        public async void ReinciaWindowsServiceCore()
        {
            if (ViewModelBase.IsInDesignMode)
            {
                return;
            }

            await System.Threading.Tasks.Task.Delay(2000);
            SetIsBusy(true, "Analisando Serviços.");

            await System.Threading.Tasks.Task.Delay(2000);

            if (_windowsService.Instalado("SelnerelSyncClientService"))
            {
                // The status is read again for the Stopped test. Any other state, such as a
                // pending one, falls through with no action to the final step.
                if (_windowsService.RefreshedStatus() == ServiceControllerStatus.Running)
                {
                    SetIsBusy(true, "Parando o Serviço...");
                    await System.Threading.Tasks.Task.Delay(2000);
                    //Vide Serviço do Client
                    await _windowsService.PararAsync();
                    SetIsBusy(true, "Iniciando o Serviço...");
                    await System.Threading.Tasks.Task.Delay(2000);
                    //Vide Serviço do Client
                    await _windowsService.IniciarAsync();
                }
                else if ((_windowsService.RefreshedStatus() == ServiceControllerStatus.Stopped) && (MessageBoxService.ShowMessage("Serviço de Sincronização esta instalado nesse computador, porém não esta em execução, Deseja tentar inicia-lo ?", "Atenção", MessageButton.YesNo, MessageIcon.Warning) == MessageResult.Yes))
                {
                    SetIsBusy(true, "Iniciando Serviço...");
                    await System.Threading.Tasks.Task.Delay(2000);

                    //Vide Serviço do Client
                    await _windowsService.IniciarAsync();
                }
            }
            else
            {
                MessageBoxService.ShowMessage("Serviço de Sincronização não esta instalado nesse computador, contate o Administrador", "Atenção", MessageButton.OK, MessageIcon.Error);
            }


            //Finaliza
            SetIsBusy(false);

            // Busy is cleared before this pause, so the dialog stays open for two seconds without
            // the busy indicator before the window closes.
            await System.Threading.Tasks.Task.Delay(2000);

            CurrentWindowService.Close();
        }
        #endregion Commands Impl

        #region auxiliares
        void SetIsBusy(bool IsBusy, string WaitMessage = "")
        {
            // WaitMessage changes only when becoming busy; clearing busy leaves the last message
            // in place.
            if (IsBusy)
            {
                this.WaitMessage = WaitMessage;
                this.RaisePropertyChanged(vm => vm.WaitMessage);
            }

            this.IsBusy = IsBusy;
            this.RaisePropertyChanged(vm => vm.IsBusy);
        }
        #endregion auxiliares

        #region Eventos das view

        public void CurrentWindow_Loaded()
        {
            ReinciaWindowsServiceCore();
        }
        #endregion Eventos das view
    }
}
