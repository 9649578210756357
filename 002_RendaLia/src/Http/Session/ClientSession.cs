namespace RendaLia.Http.Session;

/// <summary>
/// The signed-in session a legacy web-service request runs under. The current program opens none:
/// WebService.Session stays null, so methods marked [Authorize] are refused.
/// </summary>
public class ClientSession
{
}
