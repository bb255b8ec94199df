/*
 * Runs the process as a Windows service through Topshelf, building a ConnectedService and passing
 * each start and stop to it together with the host control. The same setup declares how the
 * service is installed, recovered after crashes and how unhandled errors are logged. Around
 * installation it registers the event log source beforehand, and afterwards makes sure a machine
 * token exists in the registry and starts the service. GerarGuidToken is also called by the
 * installer's Commit.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Topshelf;
using WCF_IPC_Library.DTO;
using SharedUtils;
using WindowsServiceClient.Util;
using WindowsServiceClient.IPC_WCF_Service;

namespace WindowsServiceClient
{
    class Program
    {
        public static string _serviceName = "SelnerelSyncClientService";
        static void Main(string[] args)
        {
            // Set before the host runs, so every LogHelper call below, including the one in
            // OnException, sees this name.
            LogHelper.AppName = _serviceName;
            
            HostFactory.Run(x =>
            {                
                x.Service<ConnectedService>( s =>
                {
                    s.ConstructUsing((name) =>
                    {
                        return new ConnectedService();
                    });
                    // Topshelf hands in its host control, which is what lets the running service
                    // later be stopped or restarted from code.
                    s.WhenStarted((cs, hostControl) => cs.Start(hostControl));
                    s.WhenStopped((cs, hostControl) => cs.Stop(hostControl));
                });
                x.StartAutomatically();

                x.RunAsLocalSystem();

                x.SetDescription("Serviço de Conexão com ambiente retaguarda do Selnerel.");
                x.SetDisplayName("Selnerel Synchronization Client Service");
                x.SetServiceName(_serviceName);
                x.DependsOnEventLog();
                x.BeforeInstall((settings) =>
                {
                    // CreateEventSource throws when the source already exists, so a reinstall
                    // would fail without this check.
                    if (!EventLog.SourceExists(settings.ServiceName))
                    {
                        EventLog.CreateEventSource(settings.ServiceName, "Application");
                    }
                });
                x.AfterInstall((settings) =>
                {
                    // Runs before the start below, so the token is already in the registry when
                    // the service first runs.
                    GerarGuidToken();
                    ServiceController serviceController = new ServiceController(_serviceName);
                    // Start only asks the service manager to start the service; it returns without
                    // waiting for the Running state.
                    serviceController.Start();
                });
                x.EnableServiceRecovery(r =>
                {
                    // Recovery applies only when the process ends abnormally, not after a normal
                    // stop.
                    r.OnCrashOnly();
                    // The first and second failures each restart the service after one minute.
                    r.RestartService(1);
                    r.RestartService(1);
                    // The failure count is reset after one day without failures.
                    r.SetResetPeriod(1);
                });
                x.OnException((ex) =>
                {
                    // Only the message is logged, not the stack trace.
                    LogHelper.Log(LogHelper.LogTarget.EventLog, 
                        "Erro fatal e Inesperado" + Environment.NewLine + ex.Message,
                        LogHelper.LogType.Erro);
                });
            });
        }

        /// <summary>
        /// CreateSubKey opens the key when it already exists. A missing value reads as null and
        /// Convert.ToString turns it into "", so a GUID is written only when LocalToken is absent
        /// or empty. Repeated calls (after install and on Commit) therefore keep the first token.
        /// </summary>
        public static void GerarGuidToken()
        {
            string xKeyRoot = @"Software\Selnerel\Synchronization Client\Identity";
            using (var subKeyIdentity = Registry.LocalMachine.CreateSubKey(xKeyRoot))
            {
                if (subKeyIdentity != null)
                {
                    if (Convert.ToString(subKeyIdentity.GetValue("LocalToken")) == "")
                    {
                        subKeyIdentity.SetValue("LocalToken", Guid.NewGuid().ToString());
                    }

                    subKeyIdentity.Close();
                }
            }
        }
        
    }
}
