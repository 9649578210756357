/*
 * Serves administrator-only HTTP endpoints over the blocklist table in the configuration database.
 * Reads open a fresh context from the factory, while additions and deletions go through the
 * blocklist service. The unseen and seen endpoints work together through LastSeenBlocklistId on
 * the server's configuration node object when that object is a Building. The unseen endpoint
 * returns entries whose Id is above that mark, in ascending Id order, and a client posts the
 * highest Id it has handled to the seen endpoint, which only ever moves the mark forward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BOSCommon.Interfaces;
using BOSCommon.Dtos;
using BOSGeneral;
using RendaLia.Database.Configuration;
using RendaLia.Database.Configuration.Values;
using RendaLia.Web.Services.Blocklist;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace RendaLia.Web.Controllers;

[ApiController]
[Route("api/blocklist")]
public class BlocklistController : ControllerBase
{
    private IDbContextFactory<ConfigurationContext> _dbContextFactory;
    private IBlocklistService _blocklistService;
    private IServer _server;

    public BlocklistController(
        IDbContextFactory<ConfigurationContext> dbContextFactory,
        IBlocklistService blocklistService,
        IServer server)
    {
        _dbContextFactory = dbContextFactory;
        _blocklistService = blocklistService;
        _server = server;
    }

    [Authorize(Policy = "Administrator")]
    [HttpGet]
    public async Task<IActionResult> GetDatabaseBlocklistAsync()
    {
        // Each request gets its own context, which is disposed when the method returns, after the
        // list has been built.
        await using ConfigurationContext cdb = await _dbContextFactory.CreateDbContextAsync();
        IOrderedQueryable<BlocklistItem> blockListQuery = cdb.Blocklist
            .OrderByDescending(x => x.LastBlockedUtc);

        List<BlocklistDto> blockList = new List<BlocklistDto>();

        // The query runs while the context is still open, and the entries come back newest
        // LastBlockedUtc first.
        foreach (var item in blockListQuery)
        {
            blockList.Add(new BlocklistDto
            {
                Id = item.Id,
                Address = item.Address,
                LastBlockedUtc = item.LastBlockedUtc
            });
        }

        return Ok(blockList);
    }

    [Authorize(Policy = "Administrator")]
    [HttpGet("unseen")]
    public async Task<IActionResult> GetUnseenBlocklistAsync()
    {
        object? nodeObject = _server.Configuration?.NodeObject;

        // A missing, non-Building or disabled node yields an empty list rather than an error, so a
        // polling client simply sees nothing new.
        if (nodeObject is not Building collector || !collector.BlocklistEnabled)
        {
            return Ok(new List<BlocklistDto>());
        }

        await using ConfigurationContext cdb = await _dbContextFactory.CreateDbContextAsync();

        // Ascending Id order makes the last element the value to post to the seen endpoint. For
        // example, with the mark at 10 and rows 9, 11 and 12, the result is 11 and 12, and posting
        // 12 moves the mark to 12.
        List<BlocklistDto> blockList = await cdb.Blocklist
            .Where(x => x.Id > collector.LastSeenBlocklistId)
            .OrderBy(x => x.Id)
            .Select(x => new BlocklistDto
            {
                Id = x.Id,
                Address = x.Address,
                LastBlockedUtc = x.LastBlockedUtc
            })
            .ToListAsync();

        return Ok(blockList);
    }

    [Authorize(Policy = "Administrator")]
    [HttpPost("seen")]
    public IActionResult MarkBlocklistSeen([FromBody] long lastSeenId)
    {
        // Unlike the unseen endpoint, a missing node here is reported as 503, and BlocklistEnabled
        // is not checked.
        if (_server.Configuration?.NodeObject is not Building collector)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        }

        // The mark only advances, so posting 5 when it is 12 leaves it at 12 and still returns
        // 204.
        if (lastSeenId > collector.LastSeenBlocklistId)
        {
            collector.LastSeenBlocklistId = lastSeenId;
        }

        return NoContent();
    }

    [Authorize(Policy = "Administrator")]
    [HttpPost]
    public async Task<IActionResult> PostToDatabaseBlocklistAsync([FromBody] IPAddress ipAddress)
    {
        await _blocklistService.AddOrUpdateAsync(ipAddress);

        return Ok();
    }

    [Authorize(Policy = "Administrator")]
    [HttpDelete]
    public async Task<IActionResult> DeleteFromDatabaseBlocklistAsync(
        [FromQuery] List<long>? ids = null)
    {
        try
        {
            // A null list and an empty list both reach the service as null.
            if (ids == null || ids.Count == 0)
            {
                await _blocklistService.DeleteAsync(null);
            }
            else
            {
                await _blocklistService.DeleteAsync(ids);
            }

            return NoContent();
        }
        catch (DbUpdateException)
        {
            return StatusCode(500, "A database error occurred while deleting blocklist entries.");
        }
        catch (Exception)
        {
            return StatusCode(500, "An unexpected error occurred.");
        }
    }
}
