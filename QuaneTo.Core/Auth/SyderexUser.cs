namespace QuaneTo.Core.Auth;

/// <summary>
/// User account record; Password is held as a plain string field.
/// </summary>
public sealed record SyderexUser(
    string Email,
    string Name,
    bool IsAdmin,
    string LoginProvider,
    string Password
)
{
    public SyderexUser() : this("", "", false, "", "") { }
    public string Username { get; init; } = "";
    public string Token { get; init; } = "";
    public string Subscr { get; init; } = "none";
}
