/*
 * Routes each incoming web request by exact URL match to the Alexa, Google or RPC service, and
 * sends every other URL to the general web service.
 */
using BOSCommon.Helpers;
using BOSCommon.Services.Http;
using RendaLia.Http.Session;
using System;
using System.IO;

namespace RendaLia.Http
{
    public class HttpServer : HttpServerBase
    {
        /// <summary>
        /// ThreadStatic gives each thread its own Session value, so code running on one thread does
        /// not see another thread's session.
        /// </summary>
        [ThreadStatic]
        public static ClientSession Session;

        public static RendaLiaMain ServerProcess => (RendaLiaMain)Instance.RendaLiaInstance.Server;

        public override void BeginWebReceive(HttpRequest request, Stream stream)
        {
            if (request.Url == ServerProcess.APIAlexa.BasePath)
            {
                ServerProcess.APIAlexa.ProcessRequest(stream, request);
            }
            else if (request.Url == ServerProcess.APIGoogle.BasePath)
            {
                ServerProcess.APIGoogle.ProcessRequest(stream, request);
            }
            else if (request.Url == ServerProcess.APIRPC.BasePath)
            {
                ServerProcess.APIRPC.ProcessRequest(stream, request);
            }
            else
            {
                ServerProcess.WebService.ProcessRequest(stream, request);
            }
        }
    }
}
