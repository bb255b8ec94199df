/*
 * Helpers for URLs and connection states. UrlIsValid checks a URL with a five-second HEAD request
 * and sorts the answer by status code, and UrlIsValidAsync runs that check on a task.
 * SignalRStateToCloudSelnerelState turns the SignalR client state into the enum that the IPC
 * service returns to UIs.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using Microsoft.AspNet.SignalR.Client;
using System.Threading.Tasks;
using SharedUtils;
using WCF_IPC_Library;
using WCF_IPC_Library.DTO;

namespace WindowsServiceClient.Util
{
    public class Utilitarios
    {

        public static bool UrlIsValid(string url)
        {
            try
            {
                // A scheme that is not HTTP yields a request of another type, so the cast gives
                // null and the resulting exception makes the method return false. A malformed URL
                // throws and also returns false.
                var webRequest = WebRequest.Create(url) as HttpWebRequest;
                webRequest.Timeout = 5000; //5 segundos
                webRequest.Method = "HEAD"; //Mais rapido, pois espera somente o cabeçalho do response
                // GetResponse throws a WebException with ProtocolError for 4xx and 5xx answers, so
                // for example a 404 returns false from the catch, and only codes below 400 reach
                // the check below.
                var res = webRequest.GetResponse() as HttpWebResponse;

                var httpState = (int)res.StatusCode;
                res.Close();

                // Statuses 100 to 399 count as valid. Every other outcome, including a timeout,
                // returns false.
                if ((httpState >= 100 && httpState < 400))
                    return true;
                if (httpState >= 500 && httpState <= 510)
                    return false;
            }
            catch (WebException wex)
            {
                if (wex.Status == WebExceptionStatus.ProtocolError)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        public static Task<bool> UrlIsValidAsync(string url)
        {
            // The blocking request runs on a thread-pool thread, so the caller's thread is not
            // held for up to five seconds.
            return Task<bool>.Factory.StartNew(() => UrlIsValid(url));
        }
        
        /// <summary>
        /// Conversão do State de Syncronização que está dentro do assembly do client para o Model Utilizado no State do serviço.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static RetaguardaConnection_State SignalRStateToCloudSelnerelState(ConnectionState obj)
        {
            RetaguardaConnection_State stateRetaguarda;
            switch (obj)
            {
                case ConnectionState.Connected:
                    stateRetaguarda = RetaguardaConnection_State.Conectado;
                    break;
                case ConnectionState.Connecting:
                    stateRetaguarda = RetaguardaConnection_State.Conectando;
                    break;
                case ConnectionState.Reconnecting:
                    stateRetaguarda = RetaguardaConnection_State.Reconectando;
                    break;
                case ConnectionState.Disconnected:
                    stateRetaguarda = RetaguardaConnection_State.Desconectado;
                    break;
                default:
                    // Any state not listed above maps to Desconhecido.
                    stateRetaguarda = RetaguardaConnection_State.Desconhecido;
                    break;
            }
            return stateRetaguarda;
        }
    }
}
