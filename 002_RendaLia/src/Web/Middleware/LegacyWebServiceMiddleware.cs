/*
 * Bridges ASP.NET Core requests to a reflection-dispatched WebService whose public method names
 * act as endpoints. A matching request is buffered, turned into the library's request and context
 * objects, and installed as WebService.CurrentContext during the call. The chosen method takes its
 * arguments from a JSON body, from path segments or from query values. Its result is written by
 * the library's Send helpers as a raw HTTP response onto a stream. ResponseCaptureStream copies
 * that status and header block onto the ASP.NET response and forwards the body, and
 * BidirectionalStream joins it with the buffered request body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using BOSCommon.Helpers.Serialization;
using BOSCommon.Services.Http;
using BOSCommon.Services.Http.Attributes;
using RendaLia.Helpers.Web;
using RendaLia.Http;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
using BosHttpContext = BOSCommon.Services.Http.HttpContext;
using AuthorizeAttribute = BOSCommon.Services.Http.Attributes.AuthorizeAttribute;

namespace RendaLia.Web.Middleware;

public class LegacyWebServiceMiddleware
{
    private readonly RequestDelegate _next;
    private readonly RendaLiaMain _server;
    /// <summary>
    /// Built on first use and shared by all instances. It holds the empty name, so the root path is
    /// routed here, plus every public method name of WebService, inherited ones such as ToString
    /// included.
    /// </summary>
    private static IEnumerable<string> _webServiceEndpointNameCache;

    public LegacyWebServiceMiddleware(RequestDelegate next, RendaLiaMain server)
    {
        _next = next;
        _server = server;
    }

    private static IEnumerable<string> WebServiceEndpointNames
    {
        get
        {
            if (_webServiceEndpointNameCache == null)
            {
                _webServiceEndpointNameCache = new[] { "" }.Union(typeof(WebService).GetMethods()
                    .Where(x => x.IsPublic)
                    .Select(x => x.Name));
            }

            return _webServiceEndpointNameCache;
        }
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var request = context.Request;
        // A null Value means an empty path, which is passed on. '/' trims to "", which matches the
        // root entry and maps to Default.
        var path = request.Path.Value?.TrimStart('/');
        if (path == null)
        {
            await _next(context);
            return;
        }

        // Only the first segment is matched against the endpoint names: '/Foo/5' yields 'Foo'.
        var endpointName = path.Split('/')[0];
        if (!WebServiceEndpointNames.Contains(endpointName))
        {
            await _next(context);
            return;
        }

        var bodyControlFeature = context.Features.Get<IHttpBodyControlFeature>();
        if (bodyControlFeature != null)
        {
            // ResponseCaptureStream forwards body bytes through the synchronous
            // HttpResponse.Body.Write, which ASP.NET Core servers reject unless this flag is set.
            bodyControlFeature.AllowSynchronousIO = true;
        }

        // The body is copied into memory asynchronously before the synchronous library call, so it
        // can be read from the start. Without a positive Content-Length, as with chunked bodies,
        // it stays empty.
        var requestBody = new MemoryStream();
        if (request != null && request.ContentLength > 0 && request.Body is { CanRead: true })
        {
            await request.Body.CopyToAsync(requestBody, context.RequestAborted);
            requestBody.Position = 0;
        }

        var bosRequest = BuildBosRequest(request, requestBody);
        var bosContext = BuildBosContext(context, bosRequest);
        // CurrentContext is static state read during the call. Restoring the previous value in
        // finally keeps this request's context from outliving it even when the call throws, and
        // Session is reset alongside it.
        var previousContext = WebService.CurrentContext;
        WebService.CurrentContext = bosContext;
        try
        {
            // FinalizeAsync must run before these streams are disposed, so that body bytes still
            // held after the header block reach the response.
            await using var responseStream = new ResponseCaptureStream(context.Response);
            await using var duplex = new BidirectionalStream(requestBody, responseStream);
            // Runs synchronously, and exceptions are caught inside, so each outcome is written as
            // a raw response through duplex.
            CallWebserviceFunction(duplex, bosRequest, bosContext);
            await responseStream.FinalizeAsync(context.RequestAborted);
        }
        finally
        {
            WebService.CurrentContext = previousContext;
            WebService.Session = null;
        }
    }

    private static BosHttpRequest BuildBosRequest(HttpRequest aspRequest, Stream bodyStream)
    {
        // ContentLength is narrowed to int, with an absent length becoming 0. The content type is
        // lowercased, and a missing one becomes "".
        var bosRequest = new BosHttpRequest
        {
            Type = aspRequest.Method,
            Stream = bodyStream,
            ContentLength = (int)aspRequest.ContentLength.GetValueOrDefault(),
            ContentType = aspRequest.ContentType?.ToLower() ?? ""
        };

        // 'Name/p1/p2' gives Name with parameters p1 and p2. 'API/v1/Name/p1' needs exactly
        // uppercase 'API' and at least three segments, and then gives Url 'API/v1', Name 'Name'
        // and parameter p1.
        var segments = (aspRequest.Path.Value ?? "/").TrimStart('/').Split('/');
        var parameterStart = 1;
        bosRequest.Url = "";
        bosRequest.Name = segments.Length != 0 ? segments[0] : "";
        if (bosRequest.Name.Length > 0 && segments[0] == "API" && segments.Length > 2)
        {
            bosRequest.Url = segments[0] + "/" + segments[1];
            bosRequest.Name = segments[2];
            parameterStart = 3;
        }

        // Path parameters win, and the query is read only when the path has none.
        // '/Name?id=7&_=123' gives ['7'] because the '_' key is skipped, while '/Name/5?id=7'
        // gives ['5'].
        if (segments.Length > parameterStart)
        {
            for (var i = parameterStart; i < segments.Length; i++)
            {
                bosRequest.Parameters.Add(segments[i]);
            }
        }
        else if (aspRequest.QueryString.HasValue)
        {
            var query = HttpUtility.ParseQueryString(aspRequest.QueryString.Value);
            foreach (var key in query.AllKeys)
            {
                if (key == "_") continue;
                var value = query[key];
                if (value != null)
                {
                    bosRequest.Parameters.Add(value);
                }
            }
        }

        foreach (var header in aspRequest.Headers)
        {
            // Names are lowercased before they are stored. A header with several values becomes
            // one comma-separated string through StringValues.ToString.
            var headerName = header.Key.ToLower();
            if (!bosRequest.Headers.ContainsKey(headerName))
            {
                bosRequest.Headers.Add(headerName, header.Value.ToString());
            }
        }

        return bosRequest;
    }

    private static BosHttpContext BuildBosContext(HttpContext aspContext, BosHttpRequest bosRequest)
    {
        var bosContext = new BosHttpContext
        {
            IP = ContextHelpers.GetIpFromContext(aspContext) ?? IPAddress.Loopback,
            UserAgent = aspContext.Request.Headers.TryGetValue("User-Agent", out var userAgent) ? userAgent.ToString() : "",
            Authorization = aspContext.Request.Headers.TryGetValue("Authorization", out var authorization) ? authorization.ToString() : "",
            Cookie = aspContext.Request.Headers.TryGetValue("Cookie", out var cookie) ? cookie.ToString() : "",
            ContentType = "application/octet-stream",
            KeepAlive = true,
            Request = bosRequest
        };
        // Links the request back to its context, so the two refer to each other.
        bosRequest.CurrentContext = bosContext;
        return bosContext;
    }

    private void CallWebserviceFunction(Stream stream, BosHttpRequest request, BosHttpContext context)
    {
        try
        {
            var webServiceType = typeof(WebService);
            var name = request.Name;
            if (name == "")
            {
                name = "Default";
            }

            // Matching is by exact, case-sensitive name only, with no parameter check. For
            // overloaded names, only the first method GetMethods lists is considered.
            var method = webServiceType.GetMethods().FirstOrDefault(x => x.Name == name);
            if (method == null)
            {
                request.SendNotFound(stream, null);
                return;
            }

            // Only methods carrying the attribute are checked. For them, configuration loading is
            // answered as unavailable before Authorize runs, while methods without the attribute
            // run even during loading.
            var authorize = method.GetCustomAttributes(typeof(AuthorizeAttribute), true).FirstOrDefault() as AuthorizeAttribute;
            if (authorize != null)
            {
                if (_server.ConfigurationLoading)
                {
                    request.SendUnavailable(stream, null);
                    return;
                }

                if (!authorize.Authorize())
                {
                    // The flag is true only when the WebService type's full name contains 'RPC' in
                    // any letter case.
                    request.SendUnauthorized(stream, webServiceType.ToString().ToUpper().Contains("RPC"), null);
                    return;
                }
            }

            var cached = method.GetCustomAttributes(typeof(Cached), true).FirstOrDefault() != null;
            var noCache = method.GetCustomAttributes(typeof(NoCache), true).FirstOrDefault() != null;
            var parameters = method.GetParameters();
            // A method whose first parameter is a Stream gets the whole duplex stream, reading the
            // body and writing its own output through it. Keep-alive is then turned off and a
            // plain OK follows.
            if (parameters.Length != 0 && parameters[0].ParameterType == typeof(Stream))
            {
                method.Invoke(_server.WebService, new object[] { stream });
                context.KeepAlive = false;
                request.SendOK(stream, null, false, false);
                return;
            }

            var content = request.ReadContent();
            // A non-empty body is deserialized as the first parameter's type; path or query
            // parameters are then ignored. A method without parameters ignores the body.
            if (content != null && content.Length != 0 && parameters.Length != 0)
            {
                // The body is decoded as UTF-8 and deserialized into the first parameter's type.
                // Only that one argument is passed, so a method with more parameters makes Invoke
                // throw, and the catch answers not found.
                var argument = BosSerializer.Deserialize(Encoding.UTF8.GetString(content), parameters[0].ParameterType, BOSSerializerContextEnum.Default);
                var result = method.Invoke(_server.WebService, new[] { argument });
                // A returned Stream is sent as is, with the method's Cached and NoCache flags. Any
                // other object is serialized to JSON, and the four MVC result types below pick
                // their matching Send helper instead of OK.
                if (result is Stream resultStream)
                {
                    request.SendOK(stream, resultStream, cached, noCache);
                }
                else if (result != null)
                {
                    context.ContentType = "application/json";
                    var json = new MemoryStream(Encoding.UTF8.GetBytes(BosSerializer.Serialize(result, BOSSerializerContextEnum.Default)));
                    if (result is UnprocessableEntityObjectResult)
                    {
                        request.SendUnprocessableEntity(stream, json);
                    }
                    else if (result is NotFoundObjectResult)
                    {
                        request.SendNotFound(stream, json);
                    }
                    else if (result is BadRequestObjectResult)
                    {
                        request.SendBadRequest(stream, json);
                    }
                    else if (result is UnauthorizedObjectResult)
                    {
                        request.SendUnauthorized(stream, false, json);
                    }
                    else
                    {
                        request.SendOK(stream, json, cached, noCache);
                    }
                }
                else if (method.ReturnType == typeof(void))
                {
                    request.SendOK(stream, null, false, false);
                }
                else
                {
                    request.SendNotFound(stream, null);
                }
            }
            else
            {
                // Arguments are the first N path or query strings, passed as strings. Fewer values
                // than parameters make GetRange throw, as with '/Name/5' for a two-parameter
                // method, and a non-string parameter type makes Invoke throw, both ending in not
                // found.
                var result = method.Invoke(_server.WebService, request.Parameters.GetRange(0, parameters.Length).Cast<object>().ToArray());
                if (result is Stream resultStream)
                {
                    request.SendOK(stream, resultStream, cached, noCache);
                }
                else if (result != null)
                {
                    context.ContentType = "application/json";
                    // Unlike the body branch, this branch does not look for the MVC result types,
                    // so such objects are sent as OK.
                    request.SendOK(stream, new MemoryStream(Encoding.UTF8.GetBytes(BosSerializer.Serialize(result, BOSSerializerContextEnum.Default))), cached, noCache);
                }
                else if (method.ReturnType == typeof(void))
                {
                    request.SendOK(stream, null, false, false);
                }
                else
                {
                    request.SendNotFound(stream, null);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from reflection, from deserialization or from the method
            // itself wrapped by Invoke, is written to the console and answered as not found.
            Console.WriteLine(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            request.SendNotFound(stream, null);
        }
    }

    /// <summary>
    /// Takes the raw HTTP response the library writes. Bytes are buffered until the blank line that
    /// ends the header block, then the status and headers are copied onto the ASP.NET response, and
    /// all later bytes go straight to its body.
    /// </summary>
    private sealed class ResponseCaptureStream : Stream
    {
        private readonly HttpResponse _response;
        private MemoryStream _headerBuffer;
        private bool _headersParsed;
        /// <summary>
        /// Body bytes that arrived in the same write as the header terminator. They are written
        /// ahead of the next body write or in FinalizeAsync.
        /// </summary>
        private byte[] _bodyOverflow;

        public ResponseCaptureStream(HttpResponse response)
        {
            _response = response;
            _headerBuffer = new MemoryStream();
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Intentionally empty, since FinalizeAsync flushes the real response body.
        /// </summary>
        public override void Flush()
        {
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!_headersParsed)
            {
                _headerBuffer.Write(buffer, offset, count);
                // GetBuffer returns the backing array, which can be longer than the data, so the
                // search is bounded by Length. Each write rescans the buffer from its start.
                var data = _headerBuffer.GetBuffer();
                var length = (int)_headerBuffer.Length;
                var headerEnd = FindHeaderEnd(data, length);
                if (headerEnd < 0)
                {
                    return;
                }

                ParseHeadersAndApply(data, headerEnd);
                _headersParsed = true;
                // Skips the four CRLFCRLF bytes. With 'HTTP/1.1 200 OK\r\n\r\nabc', the terminator
                // is at 15, the body starts at 19, and 'abc' (22 - 19 = 3 bytes) is kept as
                // overflow.
                var bodyStart = headerEnd + 4;
                var overflowLength = length - bodyStart;
                if (overflowLength > 0)
                {
                    _bodyOverflow = new byte[overflowLength];
                    Buffer.BlockCopy(data, bodyStart, _bodyOverflow, 0, overflowLength);
                }

                _headerBuffer.Dispose();
                _headerBuffer = null;
                return;
            }

            // Overflow goes out before this write's bytes to keep the body in order.
            if (_bodyOverflow != null)
            {
                _response.Body.Write(_bodyOverflow, 0, _bodyOverflow.Length);
                _bodyOverflow = null;
            }

            _response.Body.Write(buffer, offset, count);
        }

        public async Task FinalizeAsync(CancellationToken cancellationToken)
        {
            // Without a complete header block, the library never produced a status, so 500 is set
            // if the response has not started.
            if (!_headersParsed)
            {
                if (!_response.HasStarted)
                {
                    _response.StatusCode = StatusCodes.Status500InternalServerError;
                }

                return;
            }

            if (_bodyOverflow is { Length: > 0 })
            {
                await _response.Body.WriteAsync(_bodyOverflow, cancellationToken);
                _bodyOverflow = null;
            }

            await _response.Body.FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Returns the index of the first CR of the first CRLFCRLF, or -1. Lengths under 4 skip the
        /// loop.
        /// </summary>
        private static int FindHeaderEnd(byte[] buffer, int len)
        {
            for (var i = 0; i <= len - 4; i++)
            {
                if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                {
                    return i;
                }
            }

            return -1;
        }

        private void ParseHeadersAndApply(byte[] buffer, int headerEnd)
        {
            var lines = Encoding.ASCII.GetString(buffer, 0, headerEnd).Split("\r\n");
            // 'HTTP/1.1 404 Not Found' splits into at most three parts and yields 404. An
            // unparsable status line leaves the current status unchanged.
            var statusParts = lines[0].Split(' ', 3);
            if (statusParts.Length >= 2 && int.TryParse(statusParts[1], out var statusCode))
            {
                _response.StatusCode = statusCode;
            }

            for (var i = 1; i < lines.Length; i++)
            {
                var separator = lines[i].IndexOf(':');
                if (separator < 0) continue;
                var headerName = lines[i].Substring(0, separator).Trim();
                var headerValue = lines[i][(separator + 1)..].Trim();
                // Framing headers are dropped because the ASP.NET server frames the response
                // itself. Every other header is copied, and a repeated name keeps only its last
                // value.
                if (!headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
                    !headerName.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) &&
                    !headerName.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                {
                    _response.Headers[headerName] = headerValue;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _headerBuffer?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Presents one stream to the library: reads come from the buffered request body, while writes
    /// and flushes go to the capture stream. Disposing it leaves both inner streams open.
    /// </summary>
    private sealed class BidirectionalStream : Stream
    {
        private readonly Stream _readFrom;
        private readonly Stream _writeTo;

        public BidirectionalStream(Stream readFrom, Stream writeTo)
        {
            _readFrom = readFrom;
            _writeTo = writeTo;
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => _readFrom.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => _writeTo.Write(buffer, offset, count);
        public override void Flush() => _writeTo.Flush();
    }
}
