using BOSCommon;
using BOSCommon.Node.Common;
using BOSCommon.Node.Object;
using BOSGeneral;
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RendaLia.Web.Authentication
{
    /// <summary>
    /// Identity store backed by the users node tree; accounts are only read here, never created,
    /// changed or removed.
    /// </summary>
    public class BosUserStore: IUserPasswordStore<User>
    {
        public Task<string> GetUserIdAsync(User user, CancellationToken cancellationToken)
        {
            // Single throws when the user is not in the tree or the name appears twice; the id is
            // the host node's Guid.
            return Task.FromResult(((HostObject)GetUsersFromMemory().Single(x => x.Username == user.Username)).Host.Guid.ToString());
        }

        public Task<string> GetUserNameAsync(User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.Username);
        }

        public Task SetUserNameAsync(User user, string userName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }

            user.Username = userName;
            return Task.CompletedTask;
        }

        public Task<string> GetNormalizedUserNameAsync(User user, CancellationToken cancellationToken)
        {
            // Lowercase invariant matches what FindByNameAsync compares against,
            // case-insensitively.
            return Task.FromResult(user.Username?.ToLowerInvariant());
        }

        public Task SetNormalizedUserNameAsync(User user, string? normalizedName, CancellationToken cancellationToken)
        {
            // NormalizedUserName is derived from user.Username in the Task above.
            // Idenity was calling this function without the value to set. This does nothing as NormalizedUserName does not refer
            // to a database field or column so we have nowhere to store it and do not need to do.
            return Task.CompletedTask;
        }

        public Task<IdentityResult> CreateAsync(User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(IdentityResult.Failed(new IdentityError
            {
                Description = "User creation is not supported through this store."
            }));
        }

        public Task<IdentityResult> UpdateAsync(User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(IdentityResult.Failed(new IdentityError
            {
                Description = "User update is not supported through this store."
            }));
        }

        public Task<IdentityResult> DeleteAsync(User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(IdentityResult.Failed(new IdentityError
            {
                Description = "User deletion is not supported through this store."
            }));
        }

        public Task<User> FindByIdAsync(string userId, CancellationToken b)
        {
            // Guid.Parse throws on a malformed id rather than returning no user.
            Guid userGuid = Guid.Parse(userId);
            return Task.FromResult(GetUsersFromMemory().SingleOrDefault(n => ((HostObject)n).Host.Guid == userGuid));
        }

        public Task<User?> FindByNameAsync(string normalizedUserName, CancellationToken b)
        {
            // Note: Identity passes normalized names here (which is just lowercase), but usernames are *usually*
            // case-insensitive as well, even if this doesn't match how Identity wants it to work. We fix this below.            
            return Task.FromResult(GetUsersFromMemory().SingleOrDefault(x => x.Username.Equals(normalizedUserName, StringComparison.OrdinalIgnoreCase)));
        }

        public void Dispose()
        {
        }

        public Task SetPasswordHashAsync(User user, string passwordHash, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(passwordHash))
            {
                throw new ArgumentNullException(nameof(passwordHash));
            }

            // Only the user object in memory changes; UpdateAsync always fails, so nothing here
            // persists the hash.
            user.SetPasswordFromHashed(passwordHash);
            return Task.CompletedTask;
        }

        public Task<string> GetPasswordHashAsync(User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user?.Password);
        }

        public Task<bool> HasPasswordAsync(User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(!string.IsNullOrEmpty(user.Password));
        }

        /// <summary>
        /// Throws while the configuration or its users host is not loaded yet, so logins during
        /// startup fail loudly instead of matching nobody.
        /// </summary>
        private IEnumerable<User> GetUsersFromMemory()
        {
            var configuration = BOSCommon.Helpers.Instance.RendaLiaInstance.Server.Configuration;
            if(configuration?.UsersHost == null)
            {
                throw new InvalidOperationException("Login is not available during startup.");
            }
        
            // Entries whose node object is not a User come through as null.
            return configuration.UsersHost
                            .GetChildrenOfType<User>().Select(x => x.NodeObject as User)!;
        }
    }
}
