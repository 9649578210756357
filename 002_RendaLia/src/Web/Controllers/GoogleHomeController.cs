/*
 * Receives Google Smart Home POST requests and reads the raw body as UTF-8. It deserializes the
 * body with the Newtonsoft helper into a Request and passes it to the GoogleSmartHome node object
 * found in the server configuration. The response is returned as JSON written by the same helper.
 * The raw body is kept in a local so that both failure paths can log it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSGoogleSmartHome;
using BOSGoogleSmartHome.Common;
using RendaLia.Helpers.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using JsonException = Newtonsoft.Json.JsonException;

namespace RendaLia.Web.Controllers;

[ApiController]
[Route("api/google")]
public class GoogleHomeController : ControllerBase
{
    private IServer _serverMain;

    public GoogleHomeController(IServer serverMain)
    {
        _serverMain = serverMain;
    }

    private GoogleSmartHome? GoogleHomeHost
    {
        get
        {
            // The lookup runs on every read of the property, so SmartHomeAsync resolves the node
            // twice. The result is null when the node is missing or its object is of another type.
            var node = _serverMain.Configuration.GetNode(@"General\API\Google Smart Home", true);
            return node?.NodeObject as GoogleSmartHome;
        }
    }

    [Authorize(AuthenticationSchemes = "RPCAuthentication")]
    [HttpPost("SmartHome")]
    public async Task<IActionResult> SmartHomeAsync()
    {
        if (GoogleHomeHost == null)
        {
            return NotFound("Google Home not configured.");
        }

        // The body starts as an empty string, so a failure while reading it logs an empty body.
        string requestBody = string.Empty;

        try
        {
            requestBody = await ReadRequestBodyAsync();

            var request = NewtonsoftJsonHelper.Deserialize<Request>(requestBody);

            if (request == null)
            {
                return BadRequest("Google Home request body is empty or invalid.");
            }

            // The response is built by hand so that it is serialized by the same Newtonsoft helper
            // that read the request.
            return JsonContent(GoogleHomeHost.ProcessRequest(request));
        }
        catch (JsonException ex)
        {
            LogInvalidJson(ex, requestBody);
            return BadRequest("Google Home request body is invalid JSON.");
        }
        catch (Exception ex)
        {
            // Any other failure is logged as critical together with the body, and control falls
            // through to the bare 400 below.
            LogProcessingFailure(ex, requestBody);
        }

        return BadRequest();
    }

    private async Task<string> ReadRequestBodyAsync()
    {
        using var reader = new StreamReader(Request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static ContentResult JsonContent(object value)
    {
        return new ContentResult
        {
            Content = NewtonsoftJsonHelper.Serialize(value),
            ContentType = "application/json",
            StatusCode = StatusCodes.Status200OK
        };
    }

    private void LogInvalidJson(JsonException exception, string requestBody)
    {
        // The debug entry carries the full exception text followed by the raw body, separated by
        // CRLF line breaks.
        DebugLog log = new DebugLog(
            DebugLogSourceType.Controller,
            "API/Google/SmartHome",
            "Invalid JSON",
            $"{exception}\r\nRequest body:\r\n{requestBody}");

        _serverMain.LogDebugMessage(log);
    }

    private void LogProcessingFailure(Exception exception, string requestBody)
    {
        _serverMain.LogDeviceMessage(
            MessageType.Critical,
            "NORSAVANGoogleSmartHome",
            "Google Smart Home",
            "SmartHome request failed. Request body:\r\n" + requestBody,
            exception);
    }
}
