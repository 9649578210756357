/*
 * Builds one SQL query over Debug log rows from a LogFilter: optional exclusive time bounds, one
 * AND-ed condition per column filter, then newest-first paging.
 */
using BOSCommon.Database;
using BOSCommon.Log.Data;
using BOSCommon.Log.Filters;

using Microsoft.EntityFrameworkCore;

namespace RendaLia.Database.Logs.Tables
{
	public class Debug : LogDatabaseTable<DebugLog>
	{
		public override List<DebugLog> GetItemsFiltered(LogFilter filter)
		{
			using LogContext context = GetDb();

			// Hands SetSearchCriteria this table's four searchable columns before the loop reads
			// ColumnFilters.
			filter.SetSearchCriteria(filter.SearchText, ["path", "type", "name", "value"]);
			IQueryable<DebugLog> logs = context.Set<DebugLog>().AsNoTracking();

			if (filter.EndTime != DateTime.MaxValue)
			{
				logs = logs.Where(x => x.Time < filter.EndTime);
			}

			if (filter.StartTime != DateTime.MinValue)
			{
				logs = logs.Where(x => x.Time > filter.StartTime);
			}

			// The user culture name, or the invariant culture's name, lets ShownContains also try
			// the value's translation.
			string culture = filter.UserCulture?.Name ?? System.Globalization.CultureInfo.InvariantCulture.Name;

			foreach (var columnFilter in filter.ColumnFilters)
			{
				string searchText = columnFilter.ColumnValue;
				// Worked out in memory for each filter and sent to SQL as a list of values.
				List<DebugLogSourceType> types = MatchingSourceTypes<DebugLogSourceType>(searchText);

				// A named column tests only that field, while any other name matches if any of the
				// four fields does; only value is also compared in translated form.
				logs = columnFilter.ColumnName switch
				{
					"type" => logs.Where(x => types.Contains(x.SourceType)),
					"path" => logs.Where(x => LogTextSearch.Contains(x.Path, searchText)),
					"name" => logs.Where(x => LogTextSearch.Contains(x.Name, searchText)),
					"value" => logs.Where(x => LogTextSearch.ShownContains(x.Value, searchText, culture)),
					_ => logs.Where(x => types.Contains(x.SourceType) || LogTextSearch.Contains(x.Path, searchText) || LogTextSearch.Contains(x.Name, searchText) || LogTextSearch.ShownContains(x.Value, searchText, culture)),
				};
			}

			// Paging applies after filtering, so Limit counts matching rows only.
			logs = logs.OrderByDescending(log => log.ID).Skip(filter.Offset).Take(filter.Limit);

			//* grab final results from database
			return logs.ToList();
		}
	}
}
