namespace BOSCommon.Log.Filters;

/// <summary>
/// One condition of a log search: the text a column must contain. A name that is not one of the
/// table's columns searches all of them.
/// </summary>
public class SearchFilterColumnDetails
{
    public SearchFilterColumnDetails(string columnName, string columnValue)
    {
        ColumnName = columnName;
        ColumnValue = columnValue;
    }

    public string ColumnName { get; }
    public string ColumnValue { get; }
}
