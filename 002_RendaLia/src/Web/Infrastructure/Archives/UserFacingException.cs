/*
 * An InvalidOperationException subtype whose constructors forward the message and optional inner
 * exception unchanged.
 */
namespace RendaLia.Web.Infrastructure.Archives;

public class UserFacingException: InvalidOperationException
{
	public UserFacingException(string message) : base(message)
	{
	}

	public UserFacingException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
