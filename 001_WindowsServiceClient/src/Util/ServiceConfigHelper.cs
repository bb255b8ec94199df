using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using SharedUtils;
using WCF_IPC_Library.DTO;

namespace WindowsServiceClient.Util
{
    public class ServiceConfigHelper
    {        
        private string LogFilePath;
        private const string LogFileName = "Service.config";        
        private ServiceConfig _serviceConfig;
        private AssemblyInfoHelper _assemblyHelper = new AssemblyInfoHelper(Assembly.GetEntryAssembly());
        public ServiceConfigHelper()
        {
              LogFilePath = _assemblyHelper.AssemblyDirectory + @"//Service.config"; 
        }
        
        public ServiceConfig ServiceConfig
        {
            get { return _serviceConfig; }
            internal set { _serviceConfig = value; }
        }

        public bool LoadAppSettings()
        {
            bool result = false;
            XmlSerializer reader = null;
            FileStream fileStream = null;
            FileInfo fileconfig = new FileInfo(LogFilePath);
            if (!fileconfig.Exists)
            {
                var f =fileconfig.Create();
                f.Close();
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
                result = true;
            }
            else
            {
                try
                {
                    reader = new XmlSerializer(typeof(ServiceConfig));
                    fileStream = fileconfig.OpenRead();
                    ServiceConfig = (ServiceConfig)reader.Deserialize(fileStream);
                    result = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Log(LogHelper.LogTarget.EventLog, 
                        "Erro ao Carregar Arquivo de Configurações do Serviço." + Environment.NewLine + ex.Message,
                        LogHelper.LogType.Erro);
                    result = false;
                }
                finally
                {
                    if (fileStream != null) fileStream.Close();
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
        /// Salvar Parametros no arquivo <see cref="Service.config">Service.config</see>.
        /// </summary>
        public bool SaveAppSettings()
        {
            bool result = true;

            ServiceConfig.IdentificadorVersaoConfig = Guid.NewGuid();
            StreamWriter streamWriter = null;
            try
            {
                XmlSerializer reader = new XmlSerializer(typeof(ServiceConfig));

                streamWriter = new StreamWriter(LogFilePath, false);
                reader.Serialize(streamWriter,ServiceConfig);
            }
            catch (Exception ex)
            {
                result = false;
                LogHelper.Log(LogHelper.LogTarget.EventLog, 
                    "Erro ao Salvar Arquivo de Configurações do Serviço." + Environment.NewLine + ex.Message,
                    LogHelper.LogType.Erro);
            }
            finally
            {
                if (streamWriter != null)                    
                    streamWriter.Close();
            }
            if (result)
            {
                LogHelper.Log(LogHelper.LogTarget.EventLog,                    
                    "Arquivo de Configuração Salvo com Sucesso.", LogHelper.LogType.Info);
            }
            return result;
        }
    }
}
