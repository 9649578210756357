/*
 * Builds a filtered, paged list of monitor log entries. It registers the searchable columns with
 * the filter, then narrows by an optional time window whose bounds are excluded. Each column
 * filter adds one more condition, so several filters must all match. Results come newest first by
 * ID, sliced by Offset and Limit, and are read before the context is disposed.
 */
using BOSCommon.Interfaces;
using BOSCommon.Log.Common;
using BOSCommon.Log.Data;
using BOSCommon.Log.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RendaLia.Database.Logs.Tables
{
    public class Monitor : LogDatabaseTable<MonitorLog>
    {
        public override List<MonitorLog> GetItemsFiltered(LogFilter filter)
        {
            using LogContext c = GetDb();

            // These names match the cases in the switch below.
            filter.SetSearchCriteria(filter.SearchText,["path", "type", "name", "value"]);

            var query = c.Set<MonitorLog>().AsNoTracking();
            // MaxValue and MinValue mean no bound on that side.
            if (filter.EndTime != DateTime.MaxValue)
            {
                query = query.Where(x => x.Time < filter.EndTime);
            }
            if (filter.StartTime != DateTime.MinValue)
            {
                query = query.Where(x => x.Time > filter.StartTime);
            }

            foreach (SearchFilterColumnDetails detail in filter.ColumnFilters)
            {
                string searchText = detail.ColumnValue;
                List<MonitorLogSourceType> matchedTypes = MatchingSourceTypes<MonitorLogSourceType>(searchText);
                // An unrecognised column name searches type, path, name and value at once,
                // matching when any of them does.
                query = detail.ColumnName switch
                {
                    "type" => query.Where(x => matchedTypes.Contains(x.SourceType)),
                    "path" => query.Where(x => LogTextSearch.Contains(x.Path, searchText)),
                    "name" => query.Where(x => LogTextSearch.Contains(x.Name, searchText)),
                    "value" => query.Where(x => LogTextSearch.Contains(x.Value, searchText)),
                    _ => query.Where(x => matchedTypes.Contains(x.SourceType) || LogTextSearch.Contains(x.Path, searchText) || LogTextSearch.Contains(x.Name, searchText) || LogTextSearch.Contains(x.Value, searchText)),
                };
            }
            // Ordering comes before Skip and Take so pages stay consistent; for example, Offset 50
            // and Limit 25 return the 51st to 75th highest IDs.
            query = query
                .OrderByDescending(log => log.ID)
                .Skip(filter.Offset)
                .Take(filter.Limit);

            // Enumerating here runs the query while the context from GetDb is still open.
            return [.. query];
        }
    }
}
