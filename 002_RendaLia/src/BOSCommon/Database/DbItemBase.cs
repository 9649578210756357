namespace BOSCommon.Database;

/// <summary>
/// A row of a database table.
/// </summary>
public interface IDbItem
{
    long ID { get; set; }
}

/// <summary>
/// A row keyed by <see cref="ID"/>.
/// </summary>
public abstract class DbItemBase : IDbItem
{
    public long ID { get; set; }
}
