/*
 * Base for the log tables: gives DatabaseTable a new pooled LogContext on each call and calls
 * UpdateLastTime after writes.
 */
using BOSCommon.Database;
using BOSCommon.Log.Common;

namespace RendaLia.Database.Logs.Tables
{
	public class LogDatabaseTable<T> : DatabaseTable<T> where T : DbItemBase, IDbItem, new()
	{
		/// <summary>
		/// Each call builds a new context, which the caller disposes with using.
		/// </summary>
		public override LogContext GetDb()
		{
			return new LogContext(true);
		}

		public override async Task AddItemAsync(T item, CancellationToken cancellationToken)
		{
			await base.AddItemAsync(item, cancellationToken);
			if (item is LogDataCommon logDataCommon)
			{
				logDataCommon.UpdateLastTime(DateTime.Now);
			}
		}

		public override async Task AddItemsAsync(List<T> items, CancellationToken cancellationToken)
		{
			await base.AddItemsAsync(items, cancellationToken);
			// First() throws on an empty list, and FlushAsync only passes non-empty ones;
			// UpdateLastTime runs once per batch.
			if (items.First() is LogDataCommon logDataCommon)
			{
				logDataCommon.UpdateLastTime(DateTime.Now);
			}
		}

		public async Task AddItemAndDeleteExceedingAsync(T item, int rowsLimit, CancellationToken cancellationToken)
		{
			await AddItemAsync(item, cancellationToken);
			// Trims after every single write, unlike the buffered tables, which trim after every
			// 1000.
			await base.DeleteExceedingByTimeAsync(rowsLimit, cancellationToken);
		}

		/// <summary>
		/// Returns the source types whose names contain the given text, ignoring case.
		/// </summary>
		protected static List<TEnum> MatchingSourceTypes<TEnum>(string text) where TEnum : struct, Enum
		{
			// Matches enum names in memory, ignoring case.
			return Enum.GetValues<TEnum>().Where(type => type.ToString().Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
		}
	}
}
