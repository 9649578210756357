namespace BOSCommon.Services.Http.Attributes;

/// <summary>
/// Marks a legacy web-service method whose answer clients may keep.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class Cached : Attribute
{
}
