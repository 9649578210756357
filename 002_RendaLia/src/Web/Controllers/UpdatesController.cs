/*
 * Provides administrator endpoints for software updates. They list pull request builds available
 * from the cloud service, find the version to revert to on the current operating system, and start
 * a revert through the server. The cloud client is created for each controller instance. A failure
 * to fetch builds is written to the server debug log instead of propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BOSCloud;
using BOSCommon.Helpers;
using BOSCommon.Interfaces;
using BOSCommon.Log.Data;
using BOSCommon.Log.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using RendaLia;
using RendaLia.Cloud;
using RendaLia.Helpers.Updates;


namespace RendaLia.Web.Controllers;

[ApiController]
[Route("api/updates")]
public class UpdatesController : ControllerBase
{
    private IServer _serverMain;
    private readonly CloudClient _cloudClient;

    public UpdatesController(IServer serverMain)
    {
        _serverMain = serverMain;
        _cloudClient = new CloudClient();
    }

    [HttpGet("get-pull-request-builds")]
    [Authorize(Policy = "Administrator")]
    public async Task<IActionResult> GetPullRequestBuildsAsync()
    {
        try
        {
            var prList = await _cloudClient.GetAvailablePullRequestBuildsAsync(CancellationToken.None);
            return Ok(prList);
        }
        catch (Exception)
        {
            // The exception itself is discarded, so both the log entry and the 500 response carry
            // fixed text only.
            var updateLog = new DebugLog(
                DebugLogSourceType.Server,
                "Building",
                "Getting pull requests failed",
                "Bad response from CCWeb."
            );

            _serverMain.LogDebugMessage(updateLog);

            return StatusCode(500, "Failed to retrieve pull request builds from CCWeb.");
        }
    }

    [HttpGet("revert-version")]
    [Authorize(Policy = "Administrator")]
    public IActionResult GetRevertVersion()
    {
        // Linux and Windows use different lookups, and Windows searches its backup directory. Any
        // other operating system gets a 400.
        if (OperatingSystem.IsLinux())
        {
            var result = Revert.FindRevertVersion();

            return new JsonResult(result);
        }

        if (OperatingSystem.IsWindows())
        {
            var result = Revert.FindWindowsRevertVersion(Revert.WindowsBackupDir);

            return new JsonResult(result);
        }

        return BadRequest();
    }

    [HttpPost("revert")]
    [Authorize(Policy = "Administrator")]
    public async Task<IActionResult> RevertAsync([Microsoft.AspNetCore.Mvc.FromQuery] string version, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(version))
        {
            return BadRequest("A target version is required.");
        }

        // The request waits for the revert to finish before returning 200. The request's
        // cancellation token is passed along, and exceptions are not caught here.
        await _serverMain.RevertToVersionAsync(version, ct);

        return Ok();
    }
}
