/*
 * Maps application user types onto ASP.NET Core Identity roles, and adds the user's privilege
 * level as a role claim when a sign-in principal is built. A role is created from a string that
 * must parse as a UserType member. Its name, normalized name and Id are all derived from that
 * value.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using BOSCommon.Data;
using BOSGeneral;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace RendaLia.Web.Authentication;

public class BosIdentityRole : IdentityRole
{
    public UserType BosRole { get; }

    public BosIdentityRole(string bosRole)
    {
        // Enum.Parse throws when the text is not a UserType member name or number.
        var bosRoleVal = System.Enum.Parse<UserType>(bosRole);
        BosRole = bosRoleVal;
        Name = bosRole;
        NormalizedName = bosRole.ToUpperInvariant();
        // Id is the enum's numeric value as text; a member with value 3 gives Id "3".
        Id = ((int)bosRoleVal).ToString();
    }
}

public class BosUserClaimsPrincipalFactory
    : UserClaimsPrincipalFactory<User, BosIdentityRole>
{
    public BosUserClaimsPrincipalFactory(
        UserManager<User> userManager,
        RoleManager<BosIdentityRole> roleManager,
        IOptions<IdentityOptions> optionsAccessor
    ) : base(userManager, roleManager, optionsAccessor) { }

    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(User user)
    {
        var identity = await base.GenerateClaimsAsync(user);

        // The claim carries the name of user.Privileges and is appended after the base factory's
        // claims.
        identity.AddClaim(new Claim(
            ClaimTypes.Role,
            user.Privileges.ToString()));

        return identity;
    }
}
