using System;
using System.Threading;
using System.Threading.Tasks;
using BOSCommon.Dtos;
using RendaLia.Web.Services.KnxImportAI.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace RendaLia.Web.Controllers;

[Route("api/ai")]
[ApiController]
public class AiController : ControllerBase
{
    private readonly IKnxAiService _aiService;

    public AiController(IKnxAiService aiService)
    {
        _aiService = aiService;
    }

    [Authorize(Policy = "Administrator")]
    [HttpPost("match-knx-devices")]
    public async Task<ActionResult<KnxImportMappingResponse>> MatchKnxDevicesAsync([FromBody] KnxImportMappingRequest request, CancellationToken ct)
    {
        // A null body or an empty object list is rejected before any AI call.
        if (request?.Objects == null || request.Objects.Count == 0)
            return BadRequest("No KNX objects supplied.");

        try
        {
            var result = await _aiService.GetSuggestionsAsync(request, ct);
            return Ok(result);
        }
        // Specific connection/timeout failures from the AI service -> 502.
        catch (UserFacingException ex)
        {
            // Errors meant for users pass their message on as a 502.
            return Problem(statusCode: StatusCodes.Status502BadGateway, title: ex.Message);
        }
        // A request cancelled by the client - there is no one left to read a response.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new StatusCodeResult(499); // nginx's "client closed request"
        }
        // Anything else we did not anticipate -> 500.
        catch (Exception)
        {
            return Problem(statusCode: StatusCodes.Status500InternalServerError, title: "AI request failed");
        }
    }
}
