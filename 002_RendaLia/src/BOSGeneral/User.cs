using BOSCommon.Node.Common;

namespace BOSGeneral;

/// <summary>
/// A person who may sign in; the password is kept only as a hash.
/// </summary>
public class User : NodeBase
{
    public string Username { get; set; }

    /// <summary>
    /// The password hash (ASP.NET Core Identity format).
    /// </summary>
    [JsonInclude]
    public string Password { get; private set; }

    public UserType Privileges { get; set; }

    public void SetPasswordFromHashed(string passwordHash) => Password = passwordHash;

    public void SetPasswordFromUnhashed(string password) => Password = new PasswordHasher<User>().HashPassword(this, password);
}
