using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using SharedUtils;
using WindowsUIClient.Properties;

namespace WindowsUIClient.Util
{
    /// <summary>
    /// Atualização do aplicativo pelo instalador da nova versão, cujo caminho está na configuração
    /// CaminhoInstaladorAtualizacao.
    /// </summary>
    public sealed class AutoUpdateStandAloneHelper
    {
        private static readonly AutoUpdateStandAloneHelper instance = new AutoUpdateStandAloneHelper();
        public static AutoUpdateStandAloneHelper Instance { get { return instance; } }

        private AutoUpdateStandAloneHelper()
        {
        }

        private static string CaminhoInstalador { get { return Settings.Default.CaminhoInstaladorAtualizacao; } }

        /// <summary>
        /// Há atualização quando o instalador existe e a sua versão de arquivo é maior que a deste aplicativo.
        /// </summary>
        public bool UpdateAvailable()
        {
            if (string.IsNullOrEmpty(CaminhoInstalador) || !File.Exists(CaminhoInstalador))
            {
                return false;
            }
            FileVersionInfo instalador = FileVersionInfo.GetVersionInfo(CaminhoInstalador);
            Version versaoAtual = new Version(new AssemblyInfoHelper(typeof(AutoUpdateStandAloneHelper).Assembly).Version);
            return new Version(instalador.FileMajorPart, instalador.FileMinorPart, instalador.FileBuildPart, instalador.FilePrivatePart) > versaoAtual;
        }

        public bool UpdateIsRunning()
        {
            return !string.IsNullOrEmpty(CaminhoInstalador)
                && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(CaminhoInstalador)).Any();
        }

        /// <summary>
        /// Inicia o instalador da nova versão e encerra o aplicativo.
        /// </summary>
        public void ApplyNewVersion()
        {
            Process.Start(CaminhoInstalador);
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }
}
