using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.ServiceModel;
using Microsoft.AspNet.SignalR.Client;
using SharedUtils;
using WCF_IPC_Library;
using WCF_IPC_Library.DTO;
using WindowsServiceClient.Util;

namespace WindowsServiceClient.IPC_WCF_Service
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SelnerelSyncWCFServiceIPC : IServiceIPC
    {
        private readonly List<IServiceIPC_CallBack> ClientsUIconectados;
        private readonly IHostControllerIPC hostApplicationIPC;

        public SelnerelSyncWCFServiceIPC(IHostControllerIPC _hostAppIPC)
        {
            ClientsUIconectados = new List<IServiceIPC_CallBack>();
            hostApplicationIPC = _hostAppIPC;
            hostApplicationIPC.RetaguardaConnection_State_Changed +=
                HostApplicationIPC_RetaguardaConnection_State_Changed;
        }

        private void HostApplicationIPC_RetaguardaConnection_State_Changed(object sender,
            Tuple<RetaguardaConnection_State, RetaguardaConnection_State> e)
        {
            //Lista de Todos os Client
            // The list is shared with the WCF calls that register and cancel UIs, hence the lock.
            lock (ClientsUIconectados) new List<IServiceIPC_CallBack>(ClientsUIconectados).ForEach(callback =>
            {
                //Verifica se já não Fechou a conexão
                if (((ICommunicationObject)callback).State == CommunicationState.Opened)
                {
                    // A UI that went away may still read Opened (Mono): the failed call tells.
                    try
                    {
                        callback.RetaguardaConnection_StateChanged(e);
                    }
                    catch (Exception)
                    {
                        ClientsUIconectados.Remove(callback);
                    }
                }
                else
                {
                    ClientsUIconectados.Remove(callback);
                }
            });
        }

        #region IServiceIPC

        public void RegistrarClient()
        {
            IServiceIPC_CallBack callback = OperationContext.Current.GetCallbackChannel<IServiceIPC_CallBack>();
            if (callback != null)
            {
                lock (ClientsUIconectados) if (!ClientsUIconectados.Contains(callback))
                {
                    ClientsUIconectados.Add(callback);
                }
                Console.WriteLine("ClienteUI Registrado com Sucesso!");

                LogHelper.Log(LogHelper.LogTarget.EventLog,
                    "ClienteUI Registrado com Sucesso!", LogHelper.LogType.Info);
            }
        }

        public bool CancelarRegistroClient()
        {
            try
            {
                IServiceIPC_CallBack callback = OperationContext.Current.GetCallbackChannel<IServiceIPC_CallBack>();
                // The UI is found by its session: a runtime may hand out a new callback proxy for
                // each call of the same session (Mono does).
                string sessao = ((IContextChannel)callback).SessionId;
                lock (ClientsUIconectados) ClientsUIconectados.RemoveAll(c => ((IContextChannel)c).SessionId == sessao);
                Console.WriteLine("ClienteUI desconectado com Sucesso!");
                LogHelper.Log(LogHelper.LogTarget.EventLog,
                    "ClienteUI Desconectado com Sucesso!", LogHelper.LogType.Info);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reinicia o Windows Service.
        /// </summary>
        public void RestartWindowsService()
        {
            ConnectedService._startHostControl.Restart();
        }

        /// <summary>
        /// Parar o Windows Service.
        /// </summary>
        public void StopWindowsService()
        {
            ConnectedService._startHostControl.Stop();
        }

        /// <summary>
        /// Retorna as configurações atuais do Windows Service.
        /// </summary>
        public ServiceConfig GetCurrentConfig()
        {
            return ConnectedService._serviceConfig.ServiceConfig;
        }

        /// <summary>
        /// Salva as configurações no Windows Service e reinicia a aplicação.
        /// </summary>
        /// <param name="NewConfig"></param>
        /// <param name="Result">Result é a mensagem do motivo do Set Config não ter dado True</param>
        public bool SetCurrentConfig(ServiceConfig NewConfig, out string Result)
        {
            Result = string.Empty;
            if (NewConfig.IdentificadorVersaoConfig !=
                ConnectedService._serviceConfig.ServiceConfig.IdentificadorVersaoConfig)
            {
                Result =
                    "Não foi possível salvar as Configurações, pois as mesmas já foram alteradas por outro Processo.";
                return false;
            }
            ServiceConfig _configAnterior = ConnectedService._serviceConfig.ServiceConfig;
            ConnectedService._serviceConfig.ServiceConfig = NewConfig;
            if (ConnectedService._serviceConfig.SaveAppSettings())
            {
                ConnectedService._startHostControl.Restart();
                return true;
            }
            // Nothing was saved: the service keeps the configuration it runs with.
            ConnectedService._serviceConfig.ServiceConfig = _configAnterior;
            Result = "Não foi possível salvar as Configurações no arquivo do Serviço.";
            return false;
        }

        /// <summary>
        /// Verifica se a Conexão com a Base de Dados está OK.
        /// </summary>
        public Tuple<bool, string> TestDataBaseConnection(string InstanceName, bool WindowsAuthentication,
            string User, string Password, string Catalog)
        {
            bool result = false;
            string mensagem = "";

            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = InstanceName ?? "";
            builder.InitialCatalog = Catalog ?? "";
            if (WindowsAuthentication)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = User ?? "";
                builder.Password = Password ?? "";
            }
            string sCon = builder.ConnectionString;

            using (SqlConnection sqlConnection = new SqlConnection(sCon))
            {
                try
                {
                    sqlConnection.Open();
                    result = true;
                }
                catch (Exception ex)
                {
                    result = false;
                    mensagem = ex.Message;
                }
            }
            return new Tuple<bool, string>(result, mensagem);
        }


        /// <summary>
        /// Verifica se a URL passada consegue se conectar com sucesso ao Hub do WEB service.
        /// </summary>
        public Tuple<bool, string> TestUrl(string Url)
        {
            string mensagem = "";
            bool Result = false;
            try
            {
                using (HubConnection retaguardaHubConnection = new HubConnection(new Uri(Url).ToString()))
                {
                    retaguardaHubConnection.CreateHubProxy("SynchServerHub");
                    // A server that never answers is a failure. With the 30 s that Dispose then waits
                    // for the start still pending, the call ends within the UI's one-minute timeout.
                    if (!retaguardaHubConnection.Start().Wait(TimeSpan.FromSeconds(20)))
                    {
                        mensagem = "Tempo Excedido para a conexão com a Url.";
                    }

                    if (retaguardaHubConnection.State == ConnectionState.Connected)
                    {
                        Result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Result = false;
                // Dispose fails as well on a start still pending; the timeout is what is reported.
                if (mensagem == "") mensagem = ex.Message;
            }
            return new Tuple<bool, string>(Result, mensagem);
        }

        /// <summary>
        /// Pede à Retaguarda que aceite o Endpoint, o seu Token e o identificador desta máquina.
        /// </summary>
        public Tuple<bool, string> UtilizarToken(int Endpoint, Guid Token, Guid IdentificadorEndpoint)
        {
            if (ClientAlwaysConnectedSignalR.Instance.StatusConexaoRetaguarda_Current != ConnectionState.Connected)
            {
                return new Tuple<bool, string>(false, "Sem conexão com a Retaguarda.");
            }
            try
            {
                bool aceito = ClientAlwaysConnectedSignalR.Instance.RetaguardaHubProxy
                    .Invoke<bool>("UtilizarToken", Endpoint, Token, IdentificadorEndpoint).Result;
                return new Tuple<bool, string>(aceito, aceito ? "" : "Token recusado pela Retaguarda.");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Retorna o estado atual da Conexão com o WEB Service na Retaguarda.
        /// </summary>
        public RetaguardaConnection_State GetRetaguardaConnection_CurrentState()
        {
            return Utilitarios.SignalRStateToCloudSelnerelState(ClientAlwaysConnectedSignalR.Instance
                .StatusConexaoRetaguarda_Current);
        }

        #endregion
    }
}
