/*
 * Exposes login and logout endpoints backed by ASP.NET Core Identity. Login first resolves the
 * caller's IP through ContextHelpers and refuses the request without one. It then either checks
 * the password or, when the global bypass flag is set, signs in any existing user by name alone.
 * Only failed attempts reach the blocklist service, which records them per IP and reports whether
 * they count as brute force; that verdict goes to the server's admin log.
 */
using System.Threading.Tasks;
using BOSCommon.Dtos;
using BOSCommon.Helpers;
using BOSCommon.Interfaces;
using BOSCommon.Log.Data;
using BOSGeneral;
using RendaLia.Helpers.Web;
using RendaLia.Web.Services.Blocklist;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using SignInResult = Microsoft.AspNetCore.Identity.SignInResult;

namespace RendaLia.Web.Controllers;

[Route("api/account")]
[ApiController]
public class AccountController : ControllerBase
{
    SignInManager<User> _signInManager;
    private UserManager<User> _userManager;
    private IBlocklistService _blocklistService;
    private IServer _serverMain;


    public AccountController(SignInManager<User> signInManager, UserManager<User> userManager, IBlocklistService blocklistService, IServer server)
    {
        _signInManager = signInManager;
        _userManager = userManager;
        _blocklistService = blocklistService;
        _serverMain = server;
    }

    [HttpPost("login")]
    public async Task<IActionResult> LoginAsync([FromBody] LoginDto dto)
    {
        var ip = ContextHelpers.GetIpFromContext(HttpContext);
        // The IP is needed before any credential check because failures are tracked per address;
        // null here means the connection carried no remote address.
        if (ip == null)
        {
            return BadRequest("No IP address found");
        }

        SignInResult result;
        if (!BOSCommon.Helpers.GlobalFlags.BypassAuthentication)
        {
            // Both flags are false: the sign-in cookie is not persistent, and a wrong password
            // does not count toward account lockout.
            result = await _signInManager.PasswordSignInAsync(dto.UserName, dto.Password, false, false);
        }
        else
        {
            // Bypass password check.
            // https://stackoverflow.com/questions/20479796/how-do-i-log-in-a-user-from-a-cookie-in-asp-net-core
            var user = await _userManager.FindByNameAsync(dto.UserName);
            if (user == null)
            {
                result = SignInResult.Failed;
            } 
            else 
            {
                await _signInManager.SignInAsync(user, isPersistent:false);
                result = SignInResult.Success;
            }
        }

        if (result.Succeeded)
            return Ok(new { Message = "Login successful" });

        // Track failed attempts and issue alert
        var isBruteForceAttack = await _blocklistService.RecordFailedAttemptAsync(ip, CancellationToken.None);
        // The attempt is recorded even when bypass mode failed on an unknown user name. The
        // response stays 401 whether or not an attack is flagged.
        if (isBruteForceAttack)
        {
            _serverMain.LogConfigMessage(AdminLogSourceType.Attack, "Attack",
                $"Brute force attack {ip}.");
        }

        return Unauthorized(new { Message = "Invalid credentials" });
    }

    [HttpPost("logout")]
    public async Task<IActionResult> LogoutAsync()
    {
        await _signInManager.SignOutAsync();
        return Ok(new { Message = "Logout successful" });
    }
}
