/*
 * Answers anonymous requests for installer download URLs of the client and configuration
 * applications that match the running build version. Each endpoint is reachable under the api/urls
 * prefix and also at a root path. It asks the cloud client for a URL and passes the result to a
 * shared helper. The helper returns 200 with the URL, or logs a warning and returns 404.
 */
using System;
using System.Threading.Tasks;
using BOSCloud;
using BOSCommon.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using RendaLia.Cloud;

namespace RendaLia.Web.Controllers;

[ApiController]
[Route("api/urls")]
public class UrlsController : ControllerBase
{
    private readonly ILogger<UrlsController> _logger;
    private readonly CloudClient _cloudClient;

    public UrlsController(ILogger<UrlsController> logger)
    {
        _logger = logger;
        _cloudClient = new CloudClient();
    }

    [HttpGet("get-client-installer-url")]
    [HttpGet("/GetClientInstallerUrl")]
    [AllowAnonymous]
    public async Task<IActionResult> GetClientInstallerUrlAsync()
    {
        var version = BOSCommon.Helpers.Instance.GlobalVariables.GetBosBuildVersionString();
        var cloudVersion = version;
        var url = await _cloudClient.GetClientInstallerUrl(version);
        return InstallerUrlResult("BOSClient", cloudVersion, url);
    }

    [HttpGet("get-config-installer-url")]
    [HttpGet("/GetConfigInstallerUrl")]
    [AllowAnonymous]
    public async Task<IActionResult> GetConfigInstallerUrlAsync()
    {
        var version = BOSCommon.Helpers.Instance.GlobalVariables.GetBosBuildVersionString();
        var cloudVersion = version;
        var url = await _cloudClient.GetConfigInstallerUrl(version);
        return InstallerUrlResult("BOSConfig", cloudVersion, url);
    }

    private IActionResult InstallerUrlResult(string app, string version, string url)
    {
        // A null URL and an empty URL both count as no installer.
        if (!string.IsNullOrEmpty(url))
        {
            return Ok(url);
        }

        // The warning names the app and the version so the missing build can be identified from
        // the log.
        _logger.LogWarning("No {App} installer on CC-WEB for version {Version}", app, version);
        return NotFound($"No {app} installer for version {version}.");
    }
}
