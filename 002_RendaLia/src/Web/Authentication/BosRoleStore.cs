/*
 * Answers ASP.NET Core Identity role queries from a fixed in-memory set built once from the
 * UserType enum. The constructor turns each enum value's name into a BosIdentityRole keyed by its
 * Id. Lookups by id use that dictionary, and lookups by normalized name scan its values. Create,
 * delete and update return a failed IdentityResult with code NotSupported rather than throwing,
 * while the two name setters throw NotSupportedException.
 */
using Microsoft.AspNetCore.Identity;

namespace RendaLia.Web.Authentication;

public class BosRoleStore : IRoleStore<BosIdentityRole>
{
	private readonly IReadOnlyDictionary<string, BosIdentityRole> _roles;
	
	public BosRoleStore()
	{
		// One role per enum value name; if two roles end up with the same Id, ToDictionary throws
		// ArgumentException and construction fails.
		_roles = Enum
			.GetValues(typeof(UserType))
			.Cast<UserType>()
			.Select(role => new BosIdentityRole(role.ToString()))
			.ToDictionary(r => r.Id, r => r);
	}
	
	public Task<IdentityResult> CreateAsync(BosIdentityRole role, CancellationToken cancellationToken)
	{
		// Not supported: roles are defined by enum
		return Task.FromResult(IdentityResult.Failed(new IdentityError
		{
			Code = "NotSupported",
			Description = "Role creation is not supported when using enum-based roles."
		}));
	}
	
	public Task<IdentityResult> DeleteAsync(BosIdentityRole role, CancellationToken cancellationToken)
	{
		// Not supported: roles are defined by enum
		return Task.FromResult(IdentityResult.Failed(new IdentityError
		{
			Code = "NotSupported",
			Description = "Role deletion is not supported when using enum-based roles."
		}));
	}
	
	public void Dispose()
	{
	}
	
	public Task<BosIdentityRole?> FindByIdAsync(string roleId, CancellationToken cancellationToken)
	{
		// A missing id leaves role at its default null, so the task completes with null instead of
		// throwing.
		_roles.TryGetValue(roleId, out var role);
		return Task.FromResult(role);
	}
	
	public Task<BosIdentityRole?> FindByNameAsync(string normalizedRoleName, CancellationToken cancellationToken)
	{
		// Linear scan using ordinal string equality, so the caller must pass an already-normalized
		// name; no match yields null.
		var role = _roles.Values.FirstOrDefault(r => r.NormalizedName == normalizedRoleName);
		return Task.FromResult(role);
	}
	
	public Task<IdentityResult> UpdateAsync(BosIdentityRole role, CancellationToken cancellationToken)
	{
		// Not supported: roles are defined by enum
		return Task.FromResult(IdentityResult.Failed(new IdentityError
		{
			Code = "NotSupported",
			Description = "Role updating is not supported when using enum-based roles."
		}));
	}
	
	public Task<string> GetRoleIdAsync(BosIdentityRole role, CancellationToken cancellationToken)
	{
		return Task.FromResult(role.Id);
	}
	
	public Task<string?> GetRoleNameAsync(BosIdentityRole role, CancellationToken cancellationToken)
	{
		return Task.FromResult(role.Name);
	}
	
	public Task SetRoleNameAsync(BosIdentityRole role, string? roleName, CancellationToken cancellationToken)
	{
		// This throws instead of returning a failed result, unlike CreateAsync, DeleteAsync and
		// UpdateAsync.
		throw new NotSupportedException("Setting the role name is not supported when using enum-based roles.");
	}
	
	public Task<string?> GetNormalizedRoleNameAsync(BosIdentityRole role, CancellationToken cancellationToken)
	{
		return Task.FromResult(role.NormalizedName);
	}
	
	public Task SetNormalizedRoleNameAsync(BosIdentityRole role, string? normalizedName, CancellationToken cancellationToken)
	{
		throw new NotSupportedException("Setting the normalized role name is not supported when using enum-based roles.");
	}
}
