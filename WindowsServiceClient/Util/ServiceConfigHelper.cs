/*
 * Keeps the service settings in an XML file beside the assembly, read and written with Nini, and
 * holds the loaded values in ServiceConfig. LoadAppSettings either creates the file with defaults
 * or reads its two sections. SaveAppSettings rewrites both sections after stamping a new
 * IdentificadorVersaoConfig, which SetCurrentConfig compares with the copy a UI sends, to reject
 * edits made on stale settings. ServiceConfig stays null until a load succeeds.
 */
using System;
using System.IO;
using System.Reflection;
using Nini.Config;
using SharedUtils;
using WCF_IPC_Library.DTO;

namespace WindowsServiceClient.Util
{
    public class ServiceConfigHelper
    {        
        private string ConfigFilePath;
        private const string ConfigFileName = "ClientSynchService.config";        
        private ServiceConfig _serviceConfig;
        private AssemblyInfoHelper _assemblyHelper = new AssemblyInfoHelper(typeof(ServiceConfigHelper).Assembly);
        public ServiceConfigHelper()
        {
              // Resolved against the assembly directory, so the file is found whatever the process
              // working directory is.
              ConfigFilePath = Path.Combine(_assemblyHelper.AssemblyDirectory, ConfigFileName);
        }
        
        public ServiceConfig ServiceConfig
        {
            get { return _serviceConfig; }
            // Only code in this assembly can replace the settings, as SetCurrentConfig does before
            // saving.
            internal set { _serviceConfig = value; }
        }

        public bool LoadAppSettings()
        {
            bool result = false;
            XmlConfigSource reader = null;
            FileInfo fileconfig = new FileInfo(ConfigFilePath);
            if (!fileconfig.Exists)
            {
                // Closing the new empty file releases its handle before SaveAppSettings writes to
                // the same path.
                fileconfig.Create().Close();
                // The identifier set here is replaced by SaveAppSettings just below.
                ServiceConfig = new ServiceConfig
                {
                    UrlServidorRetaguarda = "http://localhost:8088",
                    InstanciaDataBaseAutenticacaoWindows = true,
                    InstanciaDataBaseNome = @".",
                    InstanciaDataBaseNomeBancoDados = "LOJA",
                    InstanciaDatabaseSenha = "",
                    InstanciaDataBaseUsuario = "",
                    IdentificadorVersaoConfig = Guid.NewGuid()
                };
                SaveAppSettings();
                // The defaults stay loaded and the load counts as done whether or not the save
                // succeeded.
                result = true;
            }
            else
            {
                try
                {
                    reader = new XmlConfigSource();
                    reader.Load(ConfigFilePath);
                    // Any exception while reading, such as a malformed file, ends in the catch and
                    // makes the load return false.
                    IConfig sqlServer = reader.Configs["EndpointSQLServer"];
                    // The version identifier is not read from the file; it is only given a new
                    // value when the settings are next saved.
                    ServiceConfig = new ServiceConfig
                    {
                        UrlServidorRetaguarda = reader.Configs["ServidorRetaguarda"].GetString("UrlServidor"),
                        InstanciaDataBaseAutenticacaoWindows = sqlServer.GetBoolean("WindowsAuthentication", true),
                        InstanciaDataBaseNome = sqlServer.GetString("Server"),
                        InstanciaDataBaseNomeBancoDados = sqlServer.GetString("Database"),
                        InstanciaDatabaseSenha = sqlServer.GetString("Password"),
                        InstanciaDataBaseUsuario = sqlServer.GetString("User")
                    };
                    result = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Log(LogHelper.LogTarget.EventLog, 
                        "Erro ao Carregar Arquivo de Configurações do Serviço." + Environment.NewLine + ex.Message,
                        LogHelper.LogType.Erro);
                    // On failure ServiceConfig keeps what it held before, which is null on a first
                    // load.
                    result = false;
                }
            }


            #region valida campos nulos
            if (result)
            {
                if (string.IsNullOrEmpty(ServiceConfig.UrlServidorRetaguarda))
                {
                    ServiceConfig.UrlServidorRetaguarda = "https://localhost:50888";
                }
                if (string.IsNullOrEmpty(ServiceConfig.InstanciaDataBaseNome))
                {
                    // Null and "" both end as "", so callers get a string either way.
                    ServiceConfig.InstanciaDataBaseNome = "";
                }
                if (string.IsNullOrEmpty(ServiceConfig.InstanciaDataBaseNomeBancoDados))
                {
                    ServiceConfig.InstanciaDataBaseNomeBancoDados = "";
                }

            }

            #endregion

            return result;
        }

        /// <summary>
        /// Salvar Parametros no arquivo ClientSynchService.config.
        /// </summary>
        public bool SaveAppSettings()
        {
            bool result = true;

            // Stamped before the write, so the in-memory identifier changes even when the save
            // then fails.
            ServiceConfig.IdentificadorVersaoConfig = Guid.NewGuid();
            try
            {
                // A new source holding only these two sections replaces the whole file on Save.
                XmlConfigSource writer = new XmlConfigSource();
                IConfig sqlServer = writer.AddConfig("EndpointSQLServer");
                sqlServer.Set("Server", ServiceConfig.InstanciaDataBaseNome);
                sqlServer.Set("Database", ServiceConfig.InstanciaDataBaseNomeBancoDados);
                sqlServer.Set("User", ServiceConfig.InstanciaDataBaseUsuario);
                sqlServer.Set("Password", ServiceConfig.InstanciaDatabaseSenha);
                sqlServer.Set("WindowsAuthentication", ServiceConfig.InstanciaDataBaseAutenticacaoWindows);
                writer.AddConfig("ServidorRetaguarda").Set("UrlServidor", ServiceConfig.UrlServidorRetaguarda);
                writer.Save(ConfigFilePath);
            }
            catch (Exception ex)
            {
                result = false;
                LogHelper.Log(LogHelper.LogTarget.EventLog, 
                    "Erro ao Salvar Arquivo de Configurações do Serviço." + Environment.NewLine + ex.Message,
                    LogHelper.LogType.Erro);
            }
            // The success entry is logged only when no exception occurred.
            if (result)
            {
                LogHelper.Log(LogHelper.LogTarget.EventLog,                    
                    "Arquivo de Configuração Salvo com Sucesso.", LogHelper.LogType.Info);
            }
            return result;
        }
    }
}
