/*
 * Filters, orders and pages Admin log rows in one SQL query, with text matching done by the
 * LogTextSearch functions.
 */
using BOSCommon.Database;
using BOSCommon.Log.Data;
using BOSCommon.Log.Filters;

using Microsoft.EntityFrameworkCore;

namespace RendaLia.Database.Logs.Tables
{
	public class Admin : LogDatabaseTable<AdminLog>
	{
		public override List<AdminLog> GetItemsFiltered(LogFilter filter)
		{
			using LogContext context = GetDb();

			// Runs before ColumnFilters is read, and hands SetSearchCriteria this table's three
			// searchable columns.
			filter.SetSearchCriteria(filter.SearchText, ["user", "type", "message"]);
			IQueryable<AdminLog> logs = context.Set<AdminLog>().AsNoTracking();

			// MaxValue and MinValue mean no bound; bounds that are set are exclusive.
			if (filter.EndTime != DateTime.MaxValue)
			{
				logs = logs.Where(x => x.Time < filter.EndTime);
			}

			if (filter.StartTime != DateTime.MinValue)
			{
				logs = logs.Where(x => x.Time > filter.StartTime);
			}

			string culture = filter.UserCulture?.Name ?? System.Globalization.CultureInfo.InvariantCulture.Name;

			// Each column filter adds another Where, so the filters combine with AND; an unknown
			// column name matches on type, user or message.
			foreach (var columnFilter in filter.ColumnFilters)
			{
				string searchText = columnFilter.ColumnValue;
				// An empty list makes the type test match no row.
				List<AdminLogSourceType> types = MatchingSourceTypes<AdminLogSourceType>(searchText);

				logs = columnFilter.ColumnName switch
				{
					"type" => logs.Where(x => types.Contains(x.SourceType)),
					"user" => logs.Where(x => LogTextSearch.Contains(x.User, searchText)),
					"message" => logs.Where(x => LogTextSearch.ShownContains(x.Message, searchText, culture)),
					_ => logs.Where(x => types.Contains(x.SourceType) || LogTextSearch.Contains(x.User, searchText) || LogTextSearch.ShownContains(x.Message, searchText, culture))
				};
			}

			// Newest IDs come first, then paging: Offset 100 with Limit 50 returns the 101st to
			// 150th newest matches.
			logs = logs.OrderByDescending(log => log.ID).Skip(filter.Offset).Take(filter.Limit);

			//* grab final results from database
			return logs.ToList();
		}
	}
}
