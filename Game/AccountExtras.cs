/*
 * Keeps the app's picture of the member's badges and passes, fetched from the server by two Unity
 * coroutines: RefreshBadges fills Earned and Categories, and RefreshCodes fills Codes. Each
 * refresh is skipped if it ran less than 120 seconds ago, unless forced. After a successful load
 * each refresh may show a Celebrate banner and raise Changed so screens can redraw. The UI then
 * reads derived views such as EarnedWithCategories, ActiveNow and Unused. Activate asks the server
 * to activate an earned pass, then force-reloads the passes before calling back.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

// Two things the server tells the app about the member: the badges
// they have earned (userbadges.php), with category tiers and a banner
// when a new one comes in; and their passes (mypasses.php), earned
// ones and those behind a promo code.
public static class AccountExtras
{
	public class Badge
	{
		public string Id;
		public Func<string> Banner, Title;
		public Color Color;
		/// <summary>
		/// Stays -1 for plain badges; category badges built in EarnedWithCategories set it to their
		/// tier.
		/// </summary>
		public int Tier = -1;
		/// <summary>
		/// Only in-progress category badges set this to false.
		/// </summary>
		public bool Earned = true;
	}

	/// <summary>
	/// Banner and Title are lambdas, so the text is looked up in the current language each time
	/// they are called, not once at startup.
	/// </summary>
	public static readonly List<Badge> Badges = new()
	{
		new()
		{
			Id = "first",
			Banner = () => GeoLang.T("WalkBannerFirst", "FÖRSTA"),
			Title = () => GeoLang.T("WalkBadgeFirst", "Första promenaden"),
			Color = Palette.Marigold,
		},
		new()
		{
			Id = "dist1",
			Banner = () => "1 KM",
			Title = () => Km(1),
			Color = Palette.Saffron,
		},
		new()
		{
			Id = "dist5",
			Banner = () => "5 KM",
			Title = () => Km(5),
			Color = Palette.Marigold,
		},
		new()
		{
			Id = "dist10",
			Banner = () => "10 KM",
			Title = () => string.Format(GeoLang.T("WalkBadgeKmTotal", "{0} km totalt"), 10),
			Color = Palette.Clay,
		},
		new()
		{
			Id = "dist50",
			Banner = () => "50 KM",
			Title = () => string.Format(GeoLang.T("WalkBadgeKmTotal", "{0} km totalt"), 50),
			Color = Palette.Error,
		},
		new()
		{
			Id = "streak3",
			Banner = () => "3 " + GeoLang.T("WalkBannerDays",   "DAGAR"),
			Title = () => string.Format(GeoLang.T("WalkStreak", "{0} dagar i rad"), 3),
			Color = Palette.Pink,
		},
		new()
		{
			Id = "streak7",
			Banner = () => "7 " + GeoLang.T("WalkBannerDays",   "DAGAR"),
			Title = () => string.Format(GeoLang.T("WalkStreak", "{0} dagar i rad"), 7),
			Color = Palette.Purple,
		},
		new()
		{
			Id = "stories5",
			Banner = () => "5 " + GeoLang.T("WalkBannerStories", "HISTORIER"),
			Title = () => string.Format(GeoLang.T("WalkBadgeStories", "{0} berättelser på en dag"), 5),
			Color = Palette.Slate,
		},
	};

	static string Km(double km) =>
		string.Format(GeoLang.T("WalkBadgeKmDay", "{0} km på en dag"), km);


	/// <summary>
	/// N falls back to -1 and Next to 0 when the server omits them; New is true only when the
	/// server sends new = 1.
	/// </summary>
	public class CatBadge { public string Id; public int Tier, N, Next; public bool New; }
	public static List<CatBadge> Categories { get; private set; } = new List<CatBadge>();

	/// <summary>
	/// Fixes the order of the category list; RefreshBadges sorts by position here.
	/// </summary>
	public static readonly string[] CatIds = { "church", "ancient", "house", "art", "riddle", "thanks", "guide" };

	public static string CatName(string id) => id switch
	{
		"church"  => GeoLang.T("CatBadgeChurch",  "Kyrkvandrare"),
		"ancient" => GeoLang.T("CatBadgeAncient", "Fornforskare"),
		"house"   => GeoLang.T("CatBadgeHouse",   "Husdetektiv"),
		"art"     => GeoLang.T("CatBadgeArt",     "Konstspanare"),
		"riddle"  => GeoLang.T("CatBadgeRiddle",  "Gåtlösare"),
		"thanks"  => GeoLang.T("CatBadgeThanks",  "Lappskrivare"),
		"guide"   => GeoLang.T("CatBadgeGuide",   "Guidevandrare"),
		_ => id,
	};

	/// <summary>
	/// Tiers above 4 clamp to 4, so tier 6 gives key CatTier4 with fallback "Platina". Tier 0 or
	/// below gives an empty string.
	/// </summary>
	public static string TierName(int tier) =>
		tier > 0 ? GeoLang.T("CatTier" + Mathf.Clamp(tier, 1, 4),
			new[] { "Brons", "Silver", "Guld", "Platina" }[Mathf.Clamp(tier, 1, 4) - 1]) : "";

	public static string CatTitle(CatBadge b) =>
		b.Tier > 0 ? string.Format(GeoLang.T("CatBadgeTitle", "{0} – {1}"), CatName(b.Id), TierName(b.Tier))
		           : CatName(b.Id);

	public static Color TierColor(int tier) => tier switch
	{
		1 => Palette.Success, 2 => Palette.Rare, 3 => Palette.Epic, 4 => Palette.Legendary,
		_ => Palette.Gray3,
	};

	/// <summary>
	/// Tier 4 and up gives 3 stars and tier 3 gives 2. Tiers 1 and 2 get none.
	/// </summary>
	public static int TierStars(int tier) => tier switch
	{ >= 4 => 3, 3 => 2, _ => 0 };

	// The earned badges together with the category badges: reached
	// categories first, then the earned badges, then the categories
	// still in progress.
	public static List<Badge> EarnedWithCategories()
	{
		var all = new List<Badge>();
		foreach (var c in Categories)
			if (c.Tier > 0) { var cb = c; all.Add(new Badge { Id = "cat_" + cb.Id,
				Banner = () => TierName(cb.Tier).ToUpperInvariant(),
				Title = () => CatTitle(cb),
				Color = TierColor(cb.Tier), Tier = cb.Tier }); }
		all.AddRange(Earned);
		foreach (var c in Categories)
			if (c.Tier <= 0) { var cb = c; all.Add(new Badge { Id = "cat_" + cb.Id,
				Banner = () => cb.N + "/" + cb.Next,
				Title = () => CatName(cb.Id),
				Color = Palette.Gray3, Tier = 0, Earned = false }); }
		return all;
	}

	// Which of the badges the member already has.
	public static List<Badge> Earned { get; private set; } = new List<Badge>();
	/// <summary>
	/// Time of the last attempt, not the last success. A failed request still holds off retries for
	/// 120 seconds.
	/// </summary>
	static float _badgesAt;

	public static IEnumerator RefreshBadges(bool force = false)
	{
		if (!Session.LoggedIn || (!force && Time.unscaledTime - _badgesAt < 120f)) yield break;
		_badgesAt = Time.unscaledTime;

		// With a session token the URL carries no member id; otherwise the member's Cid goes in
		// the query string.
		string url = !string.IsNullOrEmpty(Session.Token) ? Net.TelroRix("api/userbadges.php")
				: Net.TelroRix("api/userbadges.php?cid=" + Session.Cid);
		using var req = UnityWebRequest.Get(url);
		req.timeout = 20;
		yield return req.SendWebRequest();
		if (req.result != UnityWebRequest.Result.Success) yield break;

		try
		{
			var root = JObject.Parse(req.downloadHandler.text);
			if ((int?)root["ok"] != 1 || !(root["badges"] is JArray arr)) yield break;
			var ids = new HashSet<string>();
			foreach (var b in arr)
			{
				string id = (string)b?["id"];
				if (!string.IsNullOrEmpty(id)) ids.Add(id);
			}
			// FindAll keeps the order of Badges, not the server's order, and ignores ids not
			// listed there.
			var earned = Badges.FindAll(b => ids.Contains(b.Id));
			// Only a change in the number of earned badges counts here; category changes are
			// checked separately below.
			bool changed = earned.Count != Earned.Count;
			Earned = earned;

			var cats = new List<CatBadge>();
			if (root["cat"] is JArray ca)
				foreach (var b in ca)
				{
					string id = (string)b?["id"];
					if (string.IsNullOrEmpty(id)) continue;
					// A missing tier counts as 0, meaning not yet reached.
					cats.Add(new CatBadge { Id = id, Tier = (int?)b["tier"] ?? 0,
						N = (int?)b["n"] ?? -1, Next = (int?)b["next"] ?? 0,
						New = (int?)b["new"] == 1 });
				}
			// Ids not in CatIds get index -1 and so sort ahead of the known ones.
			cats.Sort((a, b) => Array.IndexOf(CatIds, a.Id).CompareTo(Array.IndexOf(CatIds, b.Id)));
			// Fingerprints such as "church2:14" (id, tier, colon, count) let a change in any
			// category's tier or count raise Changed.
			string before = string.Join(",", Categories.Select(c => c.Id + c.Tier + ":" + c.N));
			string after = string.Join(",", cats.Select(c => c.Id + c.Tier + ":" + c.N));
			Categories = cats;
			if (before != after) changed = true;

			// One banner for each category the server marks new, but only once it has a tier.
			foreach (var c in cats)
				if (c.New && c.Tier > 0)
					Celebrate.Instance?.Banner(string.Format(GeoLang.T("CatBadgeNew", "Nytt märke: {0}"), CatTitle(c)),
						TierColor(c.Tier));

			if (changed) Changed?.Invoke();
		}
		catch (Exception e) { Debug.LogWarning("userbadges: " + e.Message); }
	}

	// Raised when badges or passes have been reloaded.
	public static Action Changed;

	// mypasses.php — the passes this member has earned, and the ones
	// behind a promo code. Newly earned ones come with their ids in
	// NewlyEarned.
	public class ActivePass
	{
		public string Source, PassType, Code, Provider, Until;
		public string[] GuideNames;
	}
	public class EarnedPass { public int Id; public string PassType; }

	public class Passes
	{
		public bool LockEnabled;
		public int Score;
		public int NextStep;
		public string NextType;
		public List<ActivePass> Active = new();
		public List<EarnedPass> Earned = new();
		public int[] NewlyEarned = Array.Empty<int>();
	}
	public static Passes Codes { get; private set; }
	public static bool CodesEnabled => Codes != null && Codes.LockEnabled;

	[Serializable]
	public class ActivateReply { public string PassType, AccessUntil, Infomsg, Errmsg; }

	/// <summary>
	/// An empty or unparsable time becomes MinValue, which is always in the past, so ActiveNow
	/// drops such passes.
	/// </summary>
	public static DateTimeOffset UntilTime(string iso) =>
		string.IsNullOrWhiteSpace(iso) || !DateTimeOffset.TryParse(iso,
			CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
			? DateTimeOffset.MinValue : t;

	// The passes still running: same-day passes first, then the ones
	// that end soonest.
	public static List<ActivePass> ActiveNow
	{
		get
		{
			var list = new List<ActivePass>();
			if (!CodesEnabled) return list;
			foreach (var a in Codes.Active)
				if (UntilTime(a.Until) > DateTimeOffset.Now) list.Add(a);
			// Day passes sort before all others. Within each group, the pass ending soonest comes
			// first.
			list.Sort((x, y) => x.PassType == "day" && y.PassType != "day" ? -1
				: y.PassType == "day" && x.PassType != "day" ? 1
				: UntilTime(x.Until).CompareTo(UntilTime(y.Until)));
			return list;
		}
	}

	/// <summary>
	/// Empty until passes have loaded with LockEnabled set.
	/// </summary>
	public static List<EarnedPass> Unused =>
		CodesEnabled ? Codes.Earned : new List<EarnedPass>();

	// The member's own earned guide code, if there is one.
	public static EarnedPass FirstGuideCode => Unused.Find(e => e.PassType == "guide");

	public static string FormatUntil(string iso)
	{
		var t = UntilTime(iso).ToLocalTime();
		// An end time today shows only the clock, e.g. "14:30"; any other day adds day/month, e.g.
		// "3/7 14:30".
		return t.Date == DateTime.Today ? t.ToString("HH:mm") : t.ToString("d/M HH:mm");
	}

	public static string Describe(ActivePass a)
	{
		if (a.Source == "code")
		{
			var head = GeoLang.T("PromoCode", "Kampanjkod");
			return head + " " + a.Code;
		}
		// Only the text before the first en dash is kept, so a translation "X – Y" shows as "X".
		return a.PassType == "day"
			? GeoLang.T("EarnedDayPass", "Dagspass").Split('–')[0].Trim()
			: GeoLang.T("EarnedGuideCode", "Guidekod").Split('–')[0].Trim();
	}

	static float _passesAt;

	public static IEnumerator RefreshCodes(bool force = false)
	{
		// Unlike RefreshBadges, this needs a session token; there is no member-id fallback.
		if (!Session.LoggedIn || string.IsNullOrEmpty(Session.Token)) yield break;
		if (!force && Time.unscaledTime - _passesAt < 120f) yield break;
		_passesAt = Time.unscaledTime;

		using var req = UnityWebRequest.Get(Net.TelroRix("api/mypasses.php?action=list&lang=" + GeoLang.Lang));
		req.timeout = 20;
		yield return req.SendWebRequest();
		if (req.result != UnityWebRequest.Result.Success) yield break;
		// Built locally and stored in Codes only after the whole reply parses. A bad reply keeps
		// the previous Codes and raises no Changed.
		Passes p;
		try
		{
			var root = JObject.Parse(req.downloadHandler.text);
			p = new Passes
			{
				LockEnabled = (int?)root["LockEnabled"] == 1,
				Score = (int?)root["Score"] ?? 0,
				NextStep = (int?)root["NextStep"] ?? 0,
				NextType = (string)root["NextType"],
			};
			if (root["Active"] is JArray act)
				foreach (var a in act)
					p.Active.Add(new ActivePass
					{
						Source = (string)a["Source"],
						PassType = (string)a["PassType"],
						Code = (string)a["Code"],
						Provider = (string)a["Provider"],
						Until = (string)a["Until"],
						GuideNames = a["GuideNames"] is JArray g ? g.ToObject<string[]>() : null,
					});
			if (root["Earned"] is JArray earned)
				foreach (var e in earned)
					p.Earned.Add(new EarnedPass { Id = (int?)e["Id"] ?? 0, PassType = (string)e["PassType"] });
			if (root["NewlyEarned"] is JArray newly)
				p.NewlyEarned = newly.ToObject<int[]>();
		}
		catch (Exception e) { Debug.LogWarning("mypasses: " + e.Message); yield break; }

		Codes = p;
		if (p.NewlyEarned.Length > 0)
		{
			// The banner names the first earned pass whose Id is among the new ones. If none
			// matches, which is null and the guide-code text is used.
			var which = p.Earned.Find(e => Array.IndexOf(p.NewlyEarned, e.Id) >= 0);
			var what = which?.PassType == "day"
				? GeoLang.T("EarnedDayPass", "Dagspass") : GeoLang.T("EarnedGuideCode", "Guidekod");
			Celebrate.Instance?.Banner(
				GeoLang.T("CodeEarned", "Du har tjänat ihop en kod!") + "  ·  " + what.Split('–')[0].Trim(),
				Palette.Legendary);
		}
		// Raised after every successful load, whether or not anything differs.
		Changed?.Invoke();
	}

	// Activates an earned pass on the server, reloads the passes and
	// hands back the server's reply.
	public static IEnumerator Activate(EarnedPass pass, int guideId, Action<ActivateReply> done)
	{
		// Stays null when the request fails or the reply will not parse, so done can receive null.
		ActivateReply r = null;
		using (var req = UnityWebRequest.Get(Net.TelroRix(
			$"api/mypasses.php?action=activate&id={pass.Id}&guideid={guideId}&lang={GeoLang.Lang}")))
		{
			req.timeout = 20;
			yield return req.SendWebRequest();
			if (req.result == UnityWebRequest.Result.Success)
				try { r = JsonUtility.FromJson<ActivateReply>(req.downloadHandler.text); } catch { }
		}
		// Clears the throttle timestamp so the next unforced RefreshCodes call is not skipped.
		_passesAt = -999f;
		// Unity runs this nested coroutine to completion first, so done sees the updated Codes.
		yield return RefreshCodes(true);
		done?.Invoke(r);
	}
}
