using System.Globalization;
using System.Text.RegularExpressions;

namespace BOSCommon.Log.Filters;

/// <summary>
/// What a log client asks of a log table: a time range, a search text and a page.
/// </summary>
public class LogFilter
{
    /// <summary>
    /// A term of the search text: an optional <c>column:</c> prefix and a word or a "quoted phrase".
    /// </summary>
    private static readonly Regex SearchTerm = new Regex("(?:(\\w+):)?(?:\"([^\"]*)\"|(\\S+))");

    /// <summary>
    /// Words all of which an entry must contain, e.g. <c>user:admin "lost connection"</c>.
    /// </summary>
    public string SearchText { get; set; }

    /// <summary>
    /// Entries after this time; <see cref="DateTime.MinValue"/> sets no bound.
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Entries before this time; <see cref="DateTime.MaxValue"/> sets no bound.
    /// </summary>
    public DateTime EndTime { get; set; } = DateTime.MaxValue;

    /// <summary>
    /// The language the client shows messages in; messages are also searched as shown.
    /// </summary>
    public CultureInfo UserCulture { get; set; }

    public int Offset { get; set; }
    public int Limit { get; set; } = 100;

    /// <summary>
    /// The conditions made from <see cref="SearchText"/> by <see cref="SetSearchCriteria"/>.
    /// </summary>
    public List<SearchFilterColumnDetails> ColumnFilters { get; private set; } = [];

    /// <summary>
    /// Splits <paramref name="searchText"/> into one condition per term. A term prefixed with one of
    /// <paramref name="columnNames"/> (any case) searches that column; any other term keeps its prefix as
    /// text and searches every column (empty column name).
    /// </summary>
    public void SetSearchCriteria(string searchText, IEnumerable<string> columnNames)
    {
        List<SearchFilterColumnDetails> filters = [];
        foreach (Match term in SearchTerm.Matches(searchText ?? string.Empty))
        {
            string value = term.Groups[2].Success ? term.Groups[2].Value : term.Groups[3].Value;
            string column = columnNames.FirstOrDefault(name => string.Equals(name, term.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            if (column == null && term.Groups[1].Success)
            {
                value = term.Value;
            }
            if (value.Length > 0)
            {
                filters.Add(new SearchFilterColumnDetails(column ?? string.Empty, value));
            }
        }
        ColumnFilters = filters;
    }
}
