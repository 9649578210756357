/*
 * Filters Devices log rows by time and by device or message text, then returns one newest-first
 * page from a single SQL query.
 */
using BOSCommon.Database;
using BOSCommon.Log.Data;
using BOSCommon.Log.Filters;

using Microsoft.EntityFrameworkCore;

namespace RendaLia.Database.Logs.Tables
{
	public class Devices : LogDatabaseTable<DevicesLog>
	{
		public override List<DevicesLog> GetItemsFiltered(LogFilter filter)
		{
			using LogContext context = GetDb();

			// Only device and message are searchable here, because this table has no source type
			// to match.
			filter.SetSearchCriteria(filter.SearchText, ["device", "message"]);
			IQueryable<DevicesLog> logs = context.Set<DevicesLog>().AsNoTracking();

			// Unset bounds are MaxValue and MinValue; a set bound excludes rows at exactly that
			// time.
			if (filter.EndTime != DateTime.MaxValue)
			{
				logs = logs.Where(x => x.Time < filter.EndTime);
			}

			if (filter.StartTime != DateTime.MinValue)
			{
				logs = logs.Where(x => x.Time > filter.StartTime);
			}

			// Culture used to translate messages in ShownContains; the invariant name applies when
			// the filter has none.
			string culture = filter.UserCulture?.Name ?? System.Globalization.CultureInfo.InvariantCulture.Name;

			foreach (var columnFilter in filter.ColumnFilters)
			{
				string searchText = columnFilter.ColumnValue;

				// An unrecognised column name searches device or message.
				logs = columnFilter.ColumnName switch
				{
					"device" => logs.Where(x => LogTextSearch.Contains(x.Device, searchText)),
					"message" => logs.Where(x => LogTextSearch.ShownContains(x.Message, searchText, culture)),
					_ => logs.Where(x => LogTextSearch.Contains(x.Device, searchText) || LogTextSearch.ShownContains(x.Message, searchText, culture))
				};
			}

			// Offset 0 with Limit 200 returns the 200 newest matching rows.
			logs = logs.OrderByDescending(log => log.ID).Skip(filter.Offset).Take(filter.Limit);

			//* grab final results from database
			return logs.ToList();
		}
	}
}
