/*
 * WCF callback contract whose single one-way operation pushes a pair of connection states to the
 * client without waiting for a reply.
 */
using System;
using System.ServiceModel;

namespace WCF_IPC_Library
{
    public interface IServiceIPC_CallBack {
        [OperationContract(IsOneWay = true)]
        void RetaguardaConnection_StateChanged(Tuple<RetaguardaConnection_State, RetaguardaConnection_State> StateChangeData);
    }
}
