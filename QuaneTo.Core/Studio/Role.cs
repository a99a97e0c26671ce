using System.Collections.Generic;

namespace QuaneTo.Core.Studio;

/// <summary>Who a role is: someone playing, or a part that runs by itself.</summary>
public enum RoleKind { Player, Scripted }

/// <summary>Where a role's notes sound: through the piece's player, or on the role's own device.</summary>
public enum RoleSound { Player, OwnDevice }

/// <summary>A part people take in the piece, with the inputs their devices send.</summary>
public sealed class Role
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Inputs { get; set; } = new();
    public RoleSound Sound { get; set; }
    public RoleKind Kind { get; set; }
}
