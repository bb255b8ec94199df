/*
 * Holds the constant names client code shares to reach the Windows service, its named-pipe
 * endpoint and its config file.
 */
namespace WindowsUI_WindowsService_SharedClient.IPC
{
    internal static class ConstantesIPC
    {
        public const string NomeWindowsService = "SelnerelSyncClientService";
        public const string NomeNamedPipe = "SelnerelSyncWCFServiceEndpointIPC";
        public const string NomeArquivoConfiguracaoServico = @"..\Service\ClientSynchService.config";
    }
}
