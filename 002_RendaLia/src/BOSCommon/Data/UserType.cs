namespace BOSCommon.Data;

/// <summary>
/// The privilege level of a user; each member is also an Identity role name.
/// </summary>
public enum UserType
{
    Administrator,
}
