using System.IO;
using System.Reflection;
using System.Windows;
using SharedUtils;
using WindowsUIClient.IPC_WCF_Service;

namespace WindowsUIClient
{
    /// <summary>
    /// Mostra a janela principal e depois inicia a conexão com o Serviço; o aplicativo fica na bandeja até
    /// a opção Sair.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>O log do Windows em que o aplicativo e o Serviço escrevem.</summary>
        public const string LogName = "Application";

        /// <summary>O nome do executável, que é também a origem das suas entradas no log.</summary>
        public static readonly string NomeExecutavel = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LogHelper.AppName = NomeExecutavel;
            MainWindow = new MainWindow();
            MainWindow.Show();
            WindowsServiceClientIPC.Instance.Initialize();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            WindowsServiceClientIPC.Instance.Terminate();
            base.OnExit(e);
        }
    }
}
