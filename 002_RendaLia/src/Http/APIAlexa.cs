/*
 * Serves the Alexa API path: it passes each cloud-authorized request to the Alexa node found in
 * configuration and returns that node's response serialized as a JSON stream.
 */
using BOSAlexa;
using BOSAlexa.Common;
using BOSCommon;
using BOSCommon.Helpers;
using BOSCommon.Services.Http;
using RendaLia.Http.Attributes;
using System.IO;

namespace RendaLia.Http
{
    public class APIAlexa : ServiceBase
    {
        public override string BasePath => "API/Alexa";

        /// <summary>
        /// The node is looked up again on every access.
        /// </summary>
        public Alexa AlexaHost => (Alexa)Server.Configuration.GetNode(@"General\API\Alexa").NodeObject;
        

        [AuthorizeCloud]
        public Stream AlexaV3(AlexaRequest request)
        {
            try
            {
                return BOSCommon.Helpers.Serialization.JSSer.SerializeStreamJ(AlexaHost.AlexaRequest(request));
            }
            catch (System.Exception ex)
            {
                // Errors are printed to the console, and the method then returns null instead of a
                // response stream.
                Instance.RendaLiaInstance.Server.Console(ex.ToString());
            }

            return null;
        }
    }
}
