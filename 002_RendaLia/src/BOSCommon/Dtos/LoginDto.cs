namespace BOSCommon.Dtos;

/// <summary>
/// The user name and password of a sign-in (POST /api/account/login).
/// </summary>
public class LoginDto
{
    public string UserName { get; set; }
    public string Password { get; set; }
}
