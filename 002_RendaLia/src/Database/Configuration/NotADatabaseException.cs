/*
 * An InvalidOperationException subtype whose two constructors pass the message, and optionally an
 * inner exception, straight to the base.
 */
namespace RendaLia.Database.Configuration;

public class NotADatabaseException: InvalidOperationException
{
	public NotADatabaseException(string message) : base(message)
	{
	}

	public NotADatabaseException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
