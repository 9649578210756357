using BOSCommon.Interfaces;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using System.Threading.Tasks;

namespace RendaLia.Web.Authentication
{
    /// <summary>
    /// Postpones security stamp validation while the node tree is not loaded.
    /// </summary>
    /// <remarks>
    /// The security stamp is stored in the node tree, so validation is only passed on to the inner
    /// validator once <see cref="IServer.ConfigurationLoading"/> is false.
    /// </remarks>
    public class PostponingSecurityStampValidator : ISecurityStampValidator
    {
        private ISecurityStampValidator _inner;
        private IServer _server;

        public PostponingSecurityStampValidator(ISecurityStampValidator inner, IServer server)
        {
            _inner = inner;
            _server = server;
        }

        public Task ValidateAsync(CookieValidatePrincipalContext context)
        {
            // While configuration loads the cookie is accepted unchecked, since the stamp cannot
            // be read yet.
            if (!_server.ConfigurationLoading)
            {
                return _inner.ValidateAsync(context);
            }
            return Task.CompletedTask;
        }
    }
}
