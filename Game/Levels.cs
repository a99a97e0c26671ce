using TelroRix.Shared.Game;
using UnityEngine;

/// <summary>
/// Nivåstegen: fem nivåer med namn, xp-gränser och bandfärg.
/// </summary>
public static class Levels
{
	public const int Count = 5;

	// Standardgränserna från TelroRix.Shared.Game.LevelRules, tills servern skickar egna.
	static int[] _limits = LevelRules.DefaultLimits;
	/// <summary>Ersätter gränserna med serverns, om de är fullständiga.</summary>
	public static void SetLimits(int[] serverLimits)
	{
		// Needs at least Count-1 limits, one per boundary between five levels; shorter arrays keep
		// the current ones.
		if (serverLimits == null || serverLimits.Length < Count - 1) return;
		_limits = serverLimits;
	}

	/// <summary>Nivån för en given mängd xp.</summary>
	public static int FromXp(int xp) => LevelRules.FromScore(xp, _limits);

	// Nivåns namn: regeltexten för aktuellt språk, annars översättningen av nivåns nyckel.
	public static string Name(int level)
	{
		int l = Mathf.Clamp(level, 0, Count - 1);
		string key = LevelRules.NameKeys[l];
		// The rule text for the current language wins; otherwise the key is translated, falling
		// back to the key itself.
		return HhRules.Text("LevelName" + l + "_" + GeoLang.Lang, null)
			?? GeoLang.T(key, key);
	}

	/// <summary>xp som nivån börjar och slutar vid.</summary>
	public static (int lo, int hi) Range(int level) => LevelRules.Range(level, _limits);

	/// <summary>Bandfärgen för en nivå.</summary>
	public static Color BandColor(int level)
		=> level switch
		{
			0 => Palette.Gray3,
			1 => new Color(0.95f, 0.95f, 0.93f),
			2 => Palette.Hex("4CC85A"),
			3 => Palette.Roslagen2,
			4 => Palette.Epic,
			5 => Palette.Legendary,
			_ => Palette.Hex("E3C35A"),
		};
}
