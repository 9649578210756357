using System.Net;

namespace BOSCommon.Services.Http;

/// <summary>
/// One request to the legacy web service: who sent it, and how the answer is to be sent.
/// </summary>
public class HttpContext
{
    public IPAddress IP { get; set; }
    public string UserAgent { get; set; }
    public string Authorization { get; set; }
    public string Cookie { get; set; }

    /// <summary>
    /// The Content-Type of the answer.
    /// </summary>
    public string ContentType { get; set; }

    /// <summary>
    /// Whether the answer keeps the connection open.
    /// </summary>
    public bool KeepAlive { get; set; }

    public BosHttpRequest Request { get; set; }
}
