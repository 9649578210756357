/*
 * Serves the Alexa V3 endpoint by handing the raw JSON body to an Alexa node taken from the server
 * configuration tree and returning that node's answer as JSON. The node is looked up on each
 * access of AlexaHost, so a missing node yields 404 at request time. Bodies are read as UTF-8 text
 * and deserialized with Newtonsoft. Invalid JSON and other failures are logged with any "token"
 * string values masked, and both end in a 400.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using BOSAlexa;
using BOSAlexa.Common;
using BOSCommon.Interfaces;
using RendaLia.Web.Models;
using Newtonsoft.Json;
using JsonException = Newtonsoft.Json.JsonException;
using BOSCommon.Log.Common;
using BOSCommon.Helpers;
using BOSCommon.Log.Data;
using BOSCommon.Log.Interfaces;
using RendaLia.Helpers.Data;


namespace RendaLia.Web.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AlexaController : ControllerBase
    {
        IServer _serverMain;

        public AlexaController(IServer serverMain)
        {
            _serverMain = serverMain;
        }

        private Alexa AlexaHost
        {
            get
            {
                // A node of another type also yields null through the as cast, which the endpoint
                // treats as not configured.
                var node = _serverMain.Configuration.GetNode(@"General\API\Alexa", true)?.NodeObject as Alexa;
                return node;
            }
        }

        [Authorize(AuthenticationSchemes = "RPCAuthentication")]
        [HttpPost("AlexaV3")]
        public async Task<IActionResult> AlexaV3Async()
        {
            if (AlexaHost == null)
            {
                return NotFound("Alexa not configured.");
            }

            var requestBody = string.Empty;

            try
            {
                // requestBody is assigned before parsing so the catch blocks can log what was
                // actually received.
                requestBody = await ReadRequestBodyAsync();

                var requestObject = NewtonsoftJsonHelper.Deserialize<AlexaRequest>(requestBody);
                if (requestObject == null)
                {
                    return BadRequest("Alexa request body is empty or invalid.");
                }

                // The result is serialized with Newtonsoft instead of MVC's output formatter and
                // is always sent with status 200.
                return JsonContent(AlexaHost.AlexaRequest(requestObject));
            }
            catch (JsonException jsonException)
            {
                LogInvalidJson(jsonException, requestBody);
                return BadRequest("Alexa request body is invalid JSON.");
            }
            catch (Exception exception)
            {
                LogProcessingFailure(exception, requestBody);
            }

            // Reached only after a non-JSON exception has been logged; this 400 has no body.
            return BadRequest();
        }

        private async Task<string> ReadRequestBodyAsync()
        {
            // Disposing the reader also disposes Request.Body; the body is read only this once per
            // request.
            using var reader = new StreamReader(Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        private static ContentResult JsonContent(object value)
        {
            return new ContentResult
            {
                Content = NewtonsoftJsonHelper.Serialize(value),
                ContentType = "application/json",
                StatusCode = (int)HttpStatusCode.OK
            };
        }

        private static string RedactTokens(string requestBody)
        {
            // Example: {"token": "abc123"} becomes {"token": "***"}. Only string values under a
            // key spelled exactly token are masked, and a null body is logged as empty.
            return Regex.Replace(requestBody ?? string.Empty, "(\"token\"\\s*:\\s*\")[^\"]*", "$1***");
        }

        private void LogInvalidJson(JsonException exception, string requestBody)
        {
            _serverMain.LogDebugMessage(new DebugLog(DebugLogSourceType.Program, "API/Alexa/AlexaV3", "Invalid JSON",
                $"{exception}\r\nRequest body:\r\n{RedactTokens(requestBody)}"));
        }

        private void LogProcessingFailure(Exception exception, string requestBody)
        {
            _serverMain.LogDeviceMessage(MessageType.Error, "BOSAlexa", "Alexa",
                "AlexaV3 failed. Request body:\r\n" + RedactTokens(requestBody), exception);
        }
    }
}
