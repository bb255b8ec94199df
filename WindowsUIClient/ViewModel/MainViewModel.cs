using SharedUtils;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using WindowsUIClient.IPC_WCF_Service;
using WindowsUIClient.Util;
using WCF_IPC_Library;
using System.Timers;
using System.Data.SqlClient;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace WindowsUIClient.ViewModel
{
    /// <summary>
    /// View model for the main view; the icon path and status text are refreshed whenever the
    /// service link or head-office connection state changes.
    /// </summary>
    [POCOViewModel]
    public class MainViewModel
    {
        string iconPath = "";
        string statusDesc = "";
        readonly object statusLock = new object();
        protected MainViewModel()
        {
            //Vide Eventos do WindowsService
            WindowsServiceClientIPC.Instance.OnRetaguarda_StateChanged += WindowsServiceClientIPC_OnRetaguarda_StateChanged;

            //Vide Eventos do Client
            WindowsServiceClientIPC.Instance.PropertyChanged += ClientIPC_Instance_PropertyChanged;
        }

        void ClientIPC_Instance_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Tratar o eveto do estado da conexão do client com o serviço
            if (e.PropertyName == ReflectionHelpers.GetPropertyName(() => WindowsServiceClientIPC.Instance.WindowsServiceIPCConnection_CurrentState))
            {
                AtualizaStatusConexao();
            }
        }

        void WindowsServiceClientIPC_OnRetaguarda_StateChanged(Tuple<RetaguardaConnection_State, RetaguardaConnection_State> obj)
        {
            AtualizaStatusConexao();
        }

        void AtualizaStatusConexao()
        {
            // One lock object that is never reassigned, so the two fields are replaced together.
            lock (statusLock)
            {
                Tuple<string, string> icon = Utilitarios.GetCurrentStatusIconName();
                // Builds a relative path from the icon name, e.g. a name "ok" gives
                // "../Imagens/ok.ico".
                iconPath = "../Imagens/" + icon.Item1 + ".ico";
                statusDesc = icon.Item2;
            }
            // Raised after the lock is released, so bindings read the new values.
            this.RaisePropertyChanged(vm => vm.StatusDesc);
            this.RaisePropertyChanged(vm => vm.IconPath);
        }

        public virtual string IconPath
        {
            get { return iconPath; }
        }
        public virtual string StatusDesc
        {
            get { return statusDesc; }
        }
    }
}
