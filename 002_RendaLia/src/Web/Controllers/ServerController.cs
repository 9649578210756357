/*
 * Gives administrators one endpoint that switches server messaging through the injected server
 * context. It returns whatever that toggle reports.
 */
using BOSCloud;
using BOSCloud.Data;
using BOSCommon.Helpers;
using BOSCommon.Log.Data;
using BOSCommon.Log.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using RendaLia;
using RendaLia.Cloud;
using RendaLia.Helpers.Updates;
using RendaLia.Web.Services.Server.Interfaces;

namespace RendaLia.Web.Controllers;

[ApiController]
[Route("api/server")]
public class ServerController : ControllerBase
{
    private readonly IServerContext _serverContext;

    public ServerController(IServerContext serverContext)
    {
        _serverContext = serverContext;
    }

    [Authorize(Policy = "Administrator")]
    [HttpPost("toggle-messaging")]
    [ProducesResponseType(200)]
    [ProducesResponseType(500)]
    public IActionResult ToggleMessaging()
    {
        // The context's return value becomes the response body unchanged.
        var result = _serverContext.ToggleMessaging();

        return Ok(result);
    }
} 
