/*
 * Enums for the service's run state and for the connection states carried in pairs by the callback
 * contract.
 */
namespace WCF_IPC_Library
{
    public enum WindowsService_State
    {
        Parado,
        Executando
    }

    public enum RetaguardaConnection_State
    {   
        Desconhecido,
        Desconectado,
        Conectando,
        Conectado,
        Reconectando,
        Autenticado
    }


}
