using TelroRix.Shared.Models;

/// <summary>Checks on a story before it is shown.</summary>
public static class Story
{
    /// <summary>True when the place has a picture to draw, such as in a museum case's wall frame.</summary>
    public static bool DrawnImage(HhPlace p) => p != null && p.Images.Count > 0;
}
