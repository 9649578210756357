/*
 * Screens each request before the rest of the pipeline. The health path always passes. While the
 * server reports configuration loading, only GET polls of an import/export operation by GUID pass.
 * Every other request then gets 503 with Retry-After: 2, either as a self-refreshing HTML page for
 * browsers or as a JSON message. Once loading ends, a client IP found in the blocklist, when
 * blocking is enabled, gets 403 with a JSON message and the hit is recorded, and all other
 * requests continue.
 */
using System;
using System.Threading.Tasks;
using BOSCommon.Interfaces;
using RendaLia.Helpers.Web;
using RendaLia.Web.Services.Blocklist;
using Microsoft.AspNetCore.Http;

namespace RendaLia.Web.Middleware;

public class BlocklistMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IBlocklistService _blocklistService;
    private readonly IServer _server;

    public BlocklistMiddleware(RequestDelegate next, IBlocklistService blocklistService, IServer server)
    {
        _next = next;
        _blocklistService = blocklistService;
        _server = server;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // The health check passes before any other test, so it still answers during configuration
        // loading and from a blocked address.
        if (context.Request.Path == "/api/health")
        {
            await _next(context);
            return;
        }

        if (_server.ConfigurationLoading)
        {
            // Operation status polls stay reachable, so a client can keep following an import or
            // export while configuration is loading.
            if (IsOperationStatusRequest(context.Request))
            {
                await _next(context);
                return;
            }

            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            // Two seconds matches the meta refresh interval of the loading page, so browsers and
            // API clients retry at the same pace.
            context.Response.Headers.Append("Retry-After", "2");
            // If the client accepts HTML (browser), serve the configuration loading spinner page
            var acceptHeader = context.Request.Headers.Accept.ToString();
            if (acceptHeader.Contains("text/html", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.WriteAsync(LoadingPageHtml);
            }
            else
            {
                context.Response.ContentType = "application/json";
                var payload = new Dto<string>("Server is loading configuration. Please wait.");
                await context.Response.WriteAsJsonAsync(payload);
            }

            return;
        }

        var ipAddress = ContextHelpers.GetIpFromContext(context);
        // The enabled check runs first, so with blocking off the address lookup is skipped. On a
        // hit, the found entry is recorded with the current UTC time before the 403 is written.
        if (BlocklistService.BlocklistEnabled(_server) && _blocklistService.TryGetBlockedAddress(ipAddress, out var blockedEntry))
        {
            _blocklistService.RecordBlockedRequest(blockedEntry, DateTime.UtcNow);
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            var blockedPayload = new Dto<string>("IP address is blocked.");
            await context.Response.WriteAsJsonAsync(blockedPayload);
            return;
        }

        await _next(context);
    }

    private static bool IsOperationStatusRequest(HttpRequest request)
    {
        // Only GET qualifies. The rest of the path after the prefix must parse as a GUID once its
        // leading slash is trimmed.
        // '/api/import-export/operations/6f1c2a3e-1b2c-4d5e-8f90-123456789abc' passes, while
        // '/api/import-export/operations' and '.../operations/abc' do not.
        if (!HttpMethods.IsGet(request.Method)) return false;
        return request.Path.StartsWithSegments("/api/import-export/operations", StringComparison.OrdinalIgnoreCase, out var remaining) &&
               Guid.TryParse(remaining.Value?.TrimStart('/'), out _);
    }

    /// <summary>
    /// The page reloads itself every two seconds until the middleware stops answering 503. Its logo
    /// is inlined as a data URI, so showing the page needs no further request, which would be
    /// refused during loading.
    /// </summary>
    private const string LoadingPageHtml = """
                                           <!DOCTYPE html>
                                           <html lang="en">
                                           <head>
                                           <meta charset="utf-8">
                                           <meta http-equiv="refresh" content="2">
                                           <meta name="viewport" content="initial-scale=1.0, user-scalable=no">
                                           <title>Contoso</title>
                                           <style>
                                           html, body { height: 100%; margin: 0; background: #f5f5f5; }
                                           body { display: flex; flex-direction: column; align-items: center; justify-content: center; }
                                           img { width: 254px; max-width: 60vw; height: auto; }
                                           div { margin-top: 40px; color: #333333; font-family: Roboto, Arial, sans-serif; font-size: 14px; text-align: center; }
                                           </style>
                                           </head>
                                           <body>
                                           <img src="data:image/svg+xml;base64,PD94bWwgdmVyc2lvbj0iMS4wIiBlbmNvZGluZz0idXRmLTgiPz4KPCEtLSBHZW5lcmF0b3I6IEFkb2JlIElsbHVzdHJhdG9yIDI3LjUuMCwgU1ZHIEV4cG9ydCBQbHVnLUluIC4gU1ZHIFZlcnNpb246IDYuMDAgQnVpbGQgMCkgIC0tPgo8c3ZnIHZlcnNpb249IjEuMSIgaWQ9IkxheWVyXzEiIHhtbG5zPSJodHRwOi8vd3d3LnczLm9yZy8yMDAwL3N2ZyIgeG1sbnM6eGxpbms9Imh0dHA6Ly93d3cudzMub3JnLzE5OTkveGxpbmsiIHg9IjBweCIgeT0iMHB4IgoJIHdpZHRoPSIyNTRweCIgaGVpZ2h0PSIyNTRweCIgdmlld0JveD0iMCAwIDI1NCAyNTQiIGVuYWJsZS1iYWNrZ3JvdW5kPSJuZXcgMCAwIDI1NCAyNTQiIHhtbDpzcGFjZT0icHJlc2VydmUiPgoJIDxzdHlsZSB4bWxucz0iaHR0cDovL3d3dy53My5vcmcvMjAwMC9zdmciPi5jaXJjdWxhci1sb2FkZXIgewogIC13ZWJraXQtYW5pbWF0aW9uOiByb3RhdGUgMS41cyBlYXNlLWluIGluZmluaXRlOwogICAgICAgICAgYW5pbWF0aW9uOiByb3RhdGUgMS41cyBlYXNlLWluIGluZmluaXRlOwogIGhlaWdodDogMTAwJTsKICAtd2Via2l0LXRyYW5zZm9ybS1vcmlnaW46IGNlbnRlciBjZW50ZXI7CiAgICAgIC1tcy10cmFuc2Zvcm0tb3JpZ2luOiBjZW50ZXIgY2VudGVyOwogICAgICAgICAgdHJhbnNmb3JtLW9yaWdpbjogY2VudGVyIGNlbnRlcjsKICB3aWR0aDogMTAwJTsKICBwb3NpdGlvbjogYWJzb2x1dGU7CiAgdG9wOiAwOwogIGxlZnQ6IDA7CiAgbWFyZ2luOiBhdXRvOwp9CgpALXdlYmtpdC1rZXlmcmFtZXMgcm90YXRlIHsKICAxMDAlIHsKICAgIC13ZWJraXQtdHJhbnNmb3JtOiByb3RhdGUoMzYwZGVnKTsKICAgICAgICAgICAgdHJhbnNmb3JtOiByb3RhdGUoMzYwZGVnKTsKICB9Cn0KCSA8L3N0eWxlPgo8Zz4KCTxnPgoJCTxwYXRoIGNsYXNzPSJjaXJjdWxhci1sb2FkZXIiICBmaWxsPSIjRUQ4NDIyIiBkPSJNMTI2Ljk5OSwyMDQuODNjLTQyLjk4NCwwLTc3LjgzLTM0Ljg0NS03Ny44My03Ny44M3MzNC44NDUtNzcuODMsNzcuODMtNzcuODMKCQkJYzIzLjAwMSwwLDQzLjY2NCw5Ljk4Myw1Ny45MTIsMjUuODQ1bDQzLjE1Ni0yNC45MTdDMjA0Ljg2NywxOS42NTQsMTY4LjIzMiwwLDEyNi45OTksMEM1Ni44NiwwLDAsNTYuODYsMCwxMjcKCQkJczU2Ljg2LDEyNywxMjYuOTk5LDEyN2M0MS4yMzIsMCw3Ny44NjctMTkuNjU0LDEwMS4wNjgtNTAuMDk5bC00My4xNTctMjQuOTE3QzE3MC42NjMsMTk0Ljg0NywxNTAsMjA0LjgzLDEyNi45OTksMjA0LjgzeiI+CiAgICAgICAgICAgIAkJCQoJCTwvcGF0aD4KCTwvZz4KCTxnPgoJCTxwYXRoIGZpbGw9IiNFRDg0MjIiIGQ9Ik0xNTUuMjY2LDE1NS4yMkg5Mi43MzR2LTM1LjkwMkwxMjQsOTIuNzhsMzEuMjY2LDI2LjUzN1YxNTUuMjJ6Ii8+Cgk8L2c+CjwvZz4KPC9zdmc+Cg==" alt="Contoso">
                                           <div>Server is loading configuration. Please wait.</div>
                                           </body>
                                           </html>
                                           """;
}
