namespace QuaneTo.Core.Auth;

/// <summary>
/// User account record; StoredPassword is held as a plain string field.
/// </summary>
public sealed record SyderexUser(
    string Email,
    string Name,
    bool IsAdmin,
    string LoginProvider,
    string StoredPassword
);
