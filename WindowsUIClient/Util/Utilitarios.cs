/*
 * Maps the two connection states held by WindowsServiceClientIPC to the tray's icon name (Item1)
 * and tooltip text (Item2).
 */
using System;
using WCF_IPC_Library;
using WindowsUIClient.IPC_WCF_Service;

namespace WindowsUIClient.Util
{
    public static class Utilitarios
    {
        /// <summary>
        /// O ícone (Imagens/&lt;nome&gt;.ico) e o texto do estado atual: o da conexão com o Serviço
        /// enquanto ela não está estabelecida, e então o da conexão do Serviço com a Retaguarda.
        /// </summary>
        public static Tuple<string, string> GetCurrentStatusIconName()
        {
            WindowsServiceClientIPC ipc = WindowsServiceClientIPC.Instance;
            // Every state but Conectado decides the result on its own. A state not named here
            // falls to default, which uses the same ServicoDesconectado icon as Conectando with a
            // different text.
            switch (ipc.WindowsServiceIPCConnection_CurrentState)
            {
                case WindowsServiceClientIPC.IPCconnectionState.ServicoNaoInstalado:
                    return Tuple.Create("ServicoNaoInstalado", "Serviço de Sincronização não instalado.");
                case WindowsServiceClientIPC.IPCconnectionState.ServicoNaoExecutando:
                    return Tuple.Create("ServicoParado", "Serviço de Sincronização não está em execução.");
                case WindowsServiceClientIPC.IPCconnectionState.Conectando:
                    return Tuple.Create("ServicoDesconectado", "Conectando ao Serviço de Sincronização...");
                case WindowsServiceClientIPC.IPCconnectionState.Conectado:
                    // Only in this case does the back-office state matter: break leaves this
                    // switch for the next one.
                    break;
                default:
                    return Tuple.Create("ServicoDesconectado", "Sem conexão com o Serviço de Sincronização.");
            }
            // Example: service Conectado and back office Reconectando give
            // ("RetaguardaConectando", "Reconectando à Retaguarda..."), the Conectando icon with
            // its own text.
            switch (ipc.RetaguardaConnection_CurrentState)
            {
                case RetaguardaConnection_State.Conectado:
                // Connected and authenticated look the same in the tray.
                case RetaguardaConnection_State.Autenticado:
                    return Tuple.Create("RetaguardaConectada", "Conectado à Retaguarda.");
                case RetaguardaConnection_State.Conectando:
                    return Tuple.Create("RetaguardaConectando", "Conectando à Retaguarda...");
                case RetaguardaConnection_State.Reconectando:
                    return Tuple.Create("RetaguardaConectando", "Reconectando à Retaguarda...");
                // Any other back-office state shows RetaguardaDesconectada.
                default:
                    return Tuple.Create("RetaguardaDesconectada", "Sem conexão com a Retaguarda.");
            }
        }
    }
}
