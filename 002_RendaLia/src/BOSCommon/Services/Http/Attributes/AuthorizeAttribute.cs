using RendaLia.Http;

namespace BOSCommon.Services.Http.Attributes;

/// <summary>
/// Marks a legacy web-service method that only a signed-in session may call.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class AuthorizeAttribute : Attribute
{
    /// <summary>
    /// True when the request being served carries a session; a request without one is refused.
    /// </summary>
    public bool Authorize() => WebService.Session != null;
}
