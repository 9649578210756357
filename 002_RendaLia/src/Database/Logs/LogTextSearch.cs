namespace RendaLia.Database.Logs;

using System.Data.Common;
using System.Globalization;

using BOSCommon.Helpers.Translations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

/// <summary>
/// Case-insensitive text matching for log filters, registered as server-side
/// SQLite functions so filtering is evaluated in SQL rather than on the client.
/// </summary>
public static class LogTextSearch
{
	/// <summary>
	/// The name under which <see cref="Contains(string, string)" /> is mapped on the database.
	/// </summary>
	public const string ContainsFunctionName = "bos_contains";

	/// <summary>
	/// The name under which <see cref="ShownContains(string, string, string)" /> is mapped on the database.
	/// </summary>
	public const string ShownContainsFunctionName = "bos_shown_contains";

	/// <summary>
	/// English is the fallback translation, so a search typed in English matches messages whatever
	/// the user's culture is.
	/// </summary>
	private static readonly CultureInfo _english = new CultureInfo("en-US");

	/// <summary>
	/// Determines whether a value contains the query, ignoring case.
	/// </summary>
	public static bool Contains(string value, string query)
	{
		// A null column value never matches.
		return value != null && value.Contains(query, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Determines whether the filter value is within a string, trying translations of that string as well.
	/// </summary>
	public static bool ShownContains(string value, string query, string cultureName)
	{
		if (value == null)
		{
			return false;
		}

		// Matches the stored text, its translation into the user's culture, or its English
		// translation. For example, a stored key would match when the query is part of either
		// translated form.
		return Contains(value, query)
			|| Contains(Translator.Translate(value, CultureInfo.GetCultureInfo(cultureName)), query)
			|| Contains(Translator.Translate(value, _english), query);
	}

	/// <summary>
	/// Registers this class's search methods as SQL functions.
	/// </summary>
	public static void ConfigureModel(ModelBuilder modelBuilder)
	{
		// The name given here must equal the one registered on the connection in
		// FunctionInterceptor; otherwise SQLite reports an unknown function.
		modelBuilder.HasDbFunction(typeof(LogTextSearch).GetMethod(nameof(Contains), [typeof(string), typeof(string)])).HasName(ContainsFunctionName);
		modelBuilder.HasDbFunction(typeof(LogTextSearch).GetMethod(nameof(ShownContains), [typeof(string), typeof(string), typeof(string)])).HasName(ShownContainsFunctionName);
	}

	/// <summary>
	/// Registers <see cref="ContainsFunctionName"/> and <see cref="ShownContainsFunctionName"/> on
	/// each SQLite connection the context opens.
	/// </summary>
	public sealed class FunctionInterceptor : DbConnectionInterceptor
	{
		public static readonly FunctionInterceptor Instance = new FunctionInterceptor();

		public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
		{
			Register(connection);
		}

		public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
		{
			Register(connection);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Runs on every connection open, because SQLite functions last only for the connection
		/// they were created on, and pooled connections are opened again.
		/// </summary>
		private static void Register(DbConnection connection)
		{
			if (connection is not Microsoft.Data.Sqlite.SqliteConnection sqlite)
			{
				return;
			}

			// Marked deterministic, which lets SQLite treat repeated calls with the same arguments
			// as equal. This holds only while translations do not change at runtime.
			sqlite.CreateFunction<string, string, bool>(ContainsFunctionName, Contains, isDeterministic: true);
			sqlite.CreateFunction<string, string, string, bool>(ShownContainsFunctionName, ShownContains, isDeterministic: true);
		}
	}
}
