namespace BOSCommon.Services.Http.Attributes;

/// <summary>
/// Marks a legacy web-service method whose answer clients must not keep.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class NoCache : Attribute
{
}
