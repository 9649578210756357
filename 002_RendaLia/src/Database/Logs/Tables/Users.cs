/*
 * Builds a filtered, paged list of user log entries. It registers the searchable columns, narrows
 * by an optional time window whose bounds are excluded, and then adds one condition per column
 * filter, so all filters must match. Message text is matched with the user's culture, and user
 * names without it. Results come newest first by ID, sliced by Offset and Limit.
 */
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Log.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RendaLia.Database.Logs.Tables
{
    public class Users : LogDatabaseTable<UsersLog>
    {
        public override List<UsersLog> GetItemsFiltered(LogFilter filter)
        {
            using LogContext c = GetDb();

            // These names match the cases in the switch below.
            filter.SetSearchCriteria(filter.SearchText,["user", "type", "message"]);

            var query = c.Set<UsersLog>().AsNoTracking();
            // MaxValue and MinValue mean no bound on that side.
            if (filter.EndTime != DateTime.MaxValue)
            {
                query = query.Where(x => x.Time < filter.EndTime);
            }
            if (filter.StartTime != DateTime.MinValue)
            {
                query = query.Where(x => x.Time > filter.StartTime);
            }

            // With no user culture set, the invariant culture is used.
            string culture = (filter.UserCulture ?? CultureInfo.InvariantCulture).Name;

            foreach (SearchFilterColumnDetails detail in filter.ColumnFilters)
            {
                string searchText = detail.ColumnValue;
                List<UserLogSourceType> matchedTypes = MatchingSourceTypes<UserLogSourceType>(searchText);
                // An unrecognised column name searches type, user and message together, matching
                // when any of them does.
                query = detail.ColumnName switch
                {
                    "type" => query.Where(x => matchedTypes.Contains(x.SourceType)),
                    "user" => query.Where(x => LogTextSearch.Contains(x.User, searchText)),
                    "message" => query.Where(x => LogTextSearch.ShownContains(x.Message, searchText, culture)),
                    _ => query.Where(x => matchedTypes.Contains(x.SourceType) || LogTextSearch.Contains(x.User, searchText) || LogTextSearch.ShownContains(x.Message, searchText, culture)),
                };
            }
            // Ordering precedes Skip and Take so that paging stays consistent between requests.
            query = query
                .OrderByDescending(log => log.ID)
                .Skip(filter.Offset)
                .Take(filter.Limit);

            // The query runs here, before the context is disposed.
            return [.. query];
        }
    }
}
