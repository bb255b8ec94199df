using System.ServiceModel;

namespace WCF_IPC_Library
{
    /// <summary>
    /// Registration of a UI for the callbacks of <see cref="IServiceIPC_CallBack"/>.
    /// </summary>
    [ServiceContract]
    public interface IServiceIPCRegistravel
    {
        [OperationContract]
        void RegistrarClient();

        [OperationContract]
        bool CancelarRegistroClient();
    }
}
