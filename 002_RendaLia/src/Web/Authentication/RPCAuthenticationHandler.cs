/*
 * Authenticates RPC requests with HTTP Basic credentials. These are compared with the username and
 * password of the RPC node in the server configuration. Each wrong pair is reported to the
 * blocklist service under the caller's IP, and when that call returns true a brute-force message
 * is logged. A successful login yields a ticket that holds only the name claim.
 */
using BOSCommon.Interfaces;
using BOSGeneral;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using BOSCommon.Log.Data;
using RendaLia.Helpers.Web;
using RendaLia.Web.Services.Blocklist;

namespace RendaLia.Web.Authentication
{
    public class RpcAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private IBlocklistService _blocklistService;
        private IServer _server;

        public RpcAuthenticationHandler(
            IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger,
            System.Text.Encodings.Web.UrlEncoder encoder, IBlocklistService blocklistService, IServer server)
            : base(options, logger, encoder)
        {
            _blocklistService = blocklistService;
            _server = server;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            if (!Request.Headers.ContainsKey("Authorization"))
            {
                return AuthenticateResult.Fail("Missing Authorization Header");
            }

            try
            {
                // A malformed header makes Parse throw. The catch below turns that into "Invalid
                // Authorization Header".
                var authHeader = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(Request.Headers["Authorization"]);
                if (!authHeader.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase))
                {
                    return AuthenticateResult.Fail("Invalid Authorization Scheme");
                }

                // The parameter is Base64 of "user:password". For example, "admin:p:w" splits into
                // "admin" and "p:w", so passwords may contain colons but usernames may not.
                var credentialBytes = Convert.FromBase64String(authHeader.Parameter);
                var credentials = Encoding.UTF8.GetString(credentialBytes).Split(':', 2);
                // A decoded value with no colon yields a single part.
                if (credentials.Length != 2)
                {
                    return AuthenticateResult.Fail("Invalid Authorization Header");
                }

                var username = credentials[0];
                var password = credentials[1];

                // A request without an IP fails before its credentials are checked, so no failed
                // attempt is recorded.
                var ip = ContextHelpers.GetIpFromContext(Context);
                if (ip == null)
                {
                    return AuthenticateResult.Fail("No IP address found");
                }
                // When the RPC node is missing or disabled, ValidateCredentials throws. The catch
                // then reports "Invalid Authorization Header", and no failed attempt is recorded.
                var status = ValidateCredentials(username, password);
                if (!status)
                {
                    if (await _blocklistService.RecordFailedAttemptAsync(ip))
                    {
                        _server.LogConfigMessage(AdminLogSourceType.Network, "Attack", $"Brute force attack {ip}.");
                    }
                    return AuthenticateResult.Fail("Invalid Username or Password");
                }

                var claims = new[] { new Claim(ClaimTypes.Name, username) };
                var identity = new ClaimsIdentity(claims, Scheme.Name);
                var principal = new ClaimsPrincipal(identity);

                var ticket = new AuthenticationTicket(principal, Scheme.Name);
                return AuthenticateResult.Success(ticket);
            }
            catch (Exception)
            {
                return AuthenticateResult.Fail("Invalid Authorization Header");
            }
        }

        private bool ValidateCredentials(string username, string password)
        {
            var blocks = _server.Configuration?.GetNode("General\\API\\RPC", true)?.NodeObject as RPC;
            if (blocks == null || !blocks.Enabled)
            {
                throw new InvalidOperationException("RPC is not enabled.");
            }
            // Both values are compared ordinally, so letter case must match exactly.
            return blocks.Username == username && blocks.Password == password;
        }
    }
}
