/*
 * Serves the Google smart home path: each cloud-authorized request goes to the node at the Google
 * Smart Home configuration path, and its reply is returned as a JSON stream.
 */
using BOSAlexa;
using BOSAlexa.Common;
using BOSCommon;
using BOSCommon.Helpers;
using BOSCommon.Services.Http;
using BOSGoogleSmartHome;
using RendaLia.Http.Attributes;
using System.IO;

namespace RendaLia.Http
{
    public class APIGoogle : ServiceBase
    {
        public override string BasePath => "API/Google";

        public Alexa AlexaHost => (Alexa)Server.Configuration.GetNode(@"General\API\Alexa").NodeObject;

        public GoogleSmartHome GoogleSmartHomeHost => (GoogleSmartHome)Server.Configuration.GetNode(@"General\API\Google Smart Home").NodeObject;

        [AuthorizeCloud]
        public Stream SmartHome(BOSGoogleSmartHome.Common.Request request)
        {
            // There is no try block here, unlike the Alexa endpoint, so exceptions propagate to
            // the caller.
            return BOSCommon.Helpers.Serialization.JSSer.SerializeStreamJ(GoogleSmartHomeHost.ProcessRequest(request));
        }
    }
}
