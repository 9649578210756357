using System.Text;

namespace BOSCommon.Services.Http;

/// <summary>
/// A request to the legacy web service and the writing of its answer as raw HTTP/1.1: status line,
/// headers, a blank line, then the body.
/// </summary>
public class BosHttpRequest
{
    /// <summary>
    /// The method (GET, POST, ...).
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Holds the request body.
    /// </summary>
    public Stream Stream { get; set; }

    public int ContentLength { get; set; }
    public string ContentType { get; set; }

    /// <summary>
    /// The path before the method name ("API/x"), empty for a plain one.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// The method name, the path segment that selects what answers.
    /// </summary>
    public string Name { get; set; }

    public List<string> Parameters { get; } = new();

    /// <summary>
    /// The request headers by lower-case name.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new();

    public HttpContext CurrentContext { get; set; }

    /// <summary>
    /// Reads the body: ContentLength bytes from Stream, fewer if the stream ends first.
    /// </summary>
    public byte[] ReadContent()
    {
        if (Stream == null || ContentLength <= 0)
        {
            return Array.Empty<byte>();
        }

        var content = new byte[ContentLength];
        int read = 0;
        int count;
        while (read < content.Length && (count = Stream.Read(content, read, content.Length - read)) > 0)
        {
            read += count;
        }

        return read == content.Length ? content : content[..read];
    }

    /// <summary>
    /// 200. <paramref name="cached"/> lets clients keep the answer for a day; <paramref name="noCache"/>
    /// forbids keeping it and wins over <paramref name="cached"/>.
    /// </summary>
    public void SendOK(Stream stream, Stream content, bool cached, bool noCache)
    {
        string cacheControl = noCache ? "no-cache, no-store, must-revalidate" : cached ? "public, max-age=86400" : null;
        Send(stream, 200, "OK", content, cacheControl);
    }

    public void SendNotFound(Stream stream, Stream content) => Send(stream, 404, "Not Found", content);

    public void SendBadRequest(Stream stream, Stream content) => Send(stream, 400, "Bad Request", content);

    /// <summary>
    /// 401. Without content an RPC caller gets a JSON error body, as it reads JSON only.
    /// </summary>
    public void SendUnauthorized(Stream stream, bool rpc, Stream content)
    {
        if (content == null && rpc)
        {
            CurrentContext ??= new HttpContext();
            CurrentContext.ContentType = "application/json";
            content = new MemoryStream(Encoding.UTF8.GetBytes("{\"error\":\"Unauthorized\"}"));
        }

        Send(stream, 401, "Unauthorized", content);
    }

    public void SendUnavailable(Stream stream, Stream content) => Send(stream, 503, "Service Unavailable", content);

    public void SendUnprocessableEntity(Stream stream, Stream content) => Send(stream, 422, "Unprocessable Entity", content);

    private void Send(Stream stream, int status, string reason, Stream content, string cacheControl = null)
    {
        byte[] body = Array.Empty<byte>();
        if (content != null)
        {
            using var buffer = new MemoryStream();
            content.CopyTo(buffer);
            body = buffer.ToArray();
        }

        var head = new StringBuilder();
        head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
        if (body.Length > 0)
        {
            head.Append("Content-Type: ").Append(CurrentContext?.ContentType ?? "application/octet-stream").Append("\r\n");
        }

        if (cacheControl != null)
        {
            head.Append("Cache-Control: ").Append(cacheControl).Append("\r\n");
        }

        head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        head.Append("Connection: ").Append(CurrentContext?.KeepAlive == true ? "keep-alive" : "close").Append("\r\n");
        head.Append("\r\n");

        byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(headBytes, 0, headBytes.Length);
        if (body.Length > 0)
        {
            stream.Write(body, 0, body.Length);
        }

        stream.Flush();
    }
}
