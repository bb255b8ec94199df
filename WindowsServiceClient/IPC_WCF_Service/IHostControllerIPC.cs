/*
 * Declares two events a host raises: one carries a pair of back-office connection states, the
 * other a Windows service state.
 */
using System;
using WCF_IPC_Library;

namespace WindowsServiceClient.IPC_WCF_Service
{
    public interface IHostControllerIPC
    {
        event EventHandler<Tuple<RetaguardaConnection_State, RetaguardaConnection_State>>
            RetaguardaConnection_State_Changed;

        event EventHandler<WindowsService_State> WindowsServiceConnection_State_Changed;
    }
}
