namespace BOSCommon.Data;

/// <summary>
/// The API accesses of this server that the cloud keeps in step.
/// </summary>
public class ApiAccesses
{
}
