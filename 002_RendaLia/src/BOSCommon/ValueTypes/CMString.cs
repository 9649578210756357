namespace BOSCommon.ValueTypes;

/// <summary>
/// A text argument of a node function; RPC callers pass it as plain text.
/// </summary>
public class CMString(string value)
{
    public override string ToString() => value;
}
