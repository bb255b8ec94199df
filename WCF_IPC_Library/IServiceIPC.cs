/*
 * Defines the WCF contract a client calls to stop or restart the service, test a database
 * connection or a URL, use a token, and read the connection state. Because SessionMode is
 * Required, the binding must support sessions.
 */
using System;

using System.ServiceModel;

namespace WCF_IPC_Library
{
    #region IServiceIPC

    /// <summary>
    /// The client must supply an IServiceIPC_CallBack implementation for the service to call back
    /// on.
    /// </summary>
    [ServiceContract( SessionMode = SessionMode.Required, CallbackContract = typeof(IServiceIPC_CallBack) )]
    public interface IServiceIPC: WCF_IPC_Library.IServiceIPCRegistravel
    {
        #region OperationContracts

        [OperationContract]
        void StopWindowsService();

        [OperationContract]
        void RestartWindowsService();

        [OperationContract]
        Tuple<bool, string> TestDataBaseConnection(string InstanceName, bool WindowsAuthentication, string User, string Password, string Catalog);

        [OperationContract]
        Tuple<bool, string> TestUrl(string Url);

        [OperationContract]
        Tuple<bool, string> UtilizarToken(int Endpoint, Guid Token, Guid IdentificadorEndpoint);

        [OperationContract]
        RetaguardaConnection_State GetRetaguardaConnection_CurrentState();

        #endregion OperationContracts
    }

    #endregion IServiceIPC
}
