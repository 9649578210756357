/*
 * Streams every configuration node to administrators as a DTO, after pending node writes have been
 * flushed. The flush comes first so that the listing includes data the write service has not yet
 * saved.
 */
using System.Collections.Generic;
using BOSCommon.Dtos;
using RendaLia.Database.Configuration.Nodes;
using RendaLia.Web.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace RendaLia.Web.Controllers;

[ApiController]
[Route("api/configuration")]
public class ConfigurationController : ControllerBase
{
    private IDbContextFactory<RendaLia.Database.Configuration.ConfigurationContext>
        _dbContextFactory;
    private INodeObjectWriteService _nodeWriteService;

    public ConfigurationController(
        IDbContextFactory<RendaLia.Database.Configuration.ConfigurationContext> dbContextFactory,
        INodeObjectWriteService nodeWriteService)
    {
        _dbContextFactory = dbContextFactory;
        _nodeWriteService = nodeWriteService;
    }

    [HttpGet]
    [Authorize(Policy = "Administrator")]
    public async IAsyncEnumerable<NodeItemConfigDto> GetConfigurationAsync()
    {
        await _nodeWriteService.FlushPendingDataAsync();
        await using var cdb = await _dbContextFactory.CreateDbContextAsync();

        // Each node is mapped and yielded as it is read, without buffering the whole table, and
        // the context stays open until the enumeration finishes.
        await foreach (var node in cdb.Nodes.AsAsyncEnumerable())
        {
            yield return ConfigurationHelper.MapToConfigNodeDto(node);
        }
    }
}
