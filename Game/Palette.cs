/*
 * Holds the game's colors as static fields, parsed once from six-digit hex strings when the class
 * is first used. Alias properties map other color names onto the same base fields, and the night
 * and panel colors are derived by scaling the Roslagen tones.
 */
using UnityEngine;

/// <summary>
/// Paletten som spelet ritar med. Nattens färger härleds ur Roslagen-tonerna.
/// </summary>
public static class Palette
{
    public static readonly Color Green0 = Hex("3FA29B");
    public static readonly Color Primary = Hex("68C4BE");
    public static readonly Color PrimaryLight = Hex("8ED3CE");
    public static readonly Color Green3 = Hex("B4E2DF");

    public static readonly Color Roslagen0 = Hex("203B51");
    public static readonly Color Roslagen1 = Hex("2A4F6C");
    public static readonly Color Roslagen2 = Hex("437EAD");
    public static readonly Color Roslagen3 = Hex("7DAACD");
    public static readonly Color Roslagen4 = Hex("BED4E6");

    public static readonly Color Gray0 = Hex("24252B");
    public static readonly Color Gray1 = Hex("363841");
    public static readonly Color Gray3 = Hex("9498A6");

    public static readonly Color Coral = Hex("F7706A");
    public static readonly Color Success = Hex("64C987");
    public static readonly Color Warning = Hex("F1F76A");
    public static readonly Color Uncommon = Hex("9CC468");
    public static readonly Color Rare = Hex("689CC4");
    public static readonly Color RareLight = Hex("8EB5D3");
    public static readonly Color Epic = Hex("9068C4");
    public static readonly Color EpicLight = Hex("AC8ED3");
    public static readonly Color Legendary = Hex("E67F22");
    public static readonly Color LegendaryLight = Hex("EC9F59");
    public static readonly Color Marigold = Hex("EAA221");
    public static readonly Color Saffron = Hex("F4C430");
    public static readonly Color Clay = Hex("B5643C");
    public static readonly Color Pink = Hex("F28DB2");
    public static readonly Color Slate = Hex("6A7B8C");

    /// <summary>
    /// These aliases return the base field on each access. Copper builds a new scaled color on
    /// every read.
    /// </summary>
    public static Color Navy => Roslagen0;
    public static Color NavyAlt => Roslagen1;
    public static Color Yellow => Legendary;
    public static Color YellowLight => LegendaryLight;
    public static Color Cyan => Primary;
    public static Color CyanLight => Green3;
    public static Color Blue => Rare;
    public static Color BlueLight => RareLight;
    public static Color Copper => Legendary * 0.85f;
    public static Color Lavender => EpicLight;
    public static Color Indigo => Epic;
    public static Color Green => Success;
    public static Color Error => Coral;
    public static Color Purple => Epic;

    /// <summary>
    /// Static initializers run in textual order, so these derived fields must stay below the
    /// Roslagen fields they read. Multiplying a Color by a float also scales alpha, so Night has
    /// alpha 0.42.
    /// </summary>
    public static readonly Color Night       = Roslagen0 * 0.42f;
    public static readonly Color NightGround = Roslagen0 * 0.55f;
    public static readonly Color NightWall   = Roslagen1 * 0.62f;
    public static readonly Color NightRoof   = Roslagen0 * 0.7f;
    public static readonly Color NightRoad   = Roslagen1 * 0.75f;
    /// <summary>
    /// Each channel is scaled separately here so that alpha can be set to 0.95 on its own.
    /// </summary>
    public static readonly Color PanelDark = new(Roslagen0.r * 0.8f, Roslagen0.g * 0.8f, Roslagen0.b * 0.8f, 0.95f);
    public static readonly Color ButtonDark = Gray1;

    /// <summary>
    /// The caller passes the hex digits without a '#', because one is prepended. The parse result
    /// is ignored and c is returned as it stands.
    /// </summary>
    public static Color Hex(string hex)
    {
        ColorUtility.TryParseHtmlString("#" + hex, out var c);
        return c;
    }
}
