/*
 * Unlocks game features by player level and announces each one once per account on this device.
 * Create keeps the Hud in a static field and spawns a component whose Update polls every three
 * seconds. Open passes the level, a server rule, the account id, test mode and a stored flag to
 * FeatureGate. A newly open feature is recorded in PlayerPrefs before any message is chosen, so it
 * is announced at most once, and a feature whose announcement is suppressed is marked as seen
 * silently.
 */
using System;
using TelroRix.Shared.Game;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Nya funktioner låses upp efter nivå.</summary>
public class HhFeatures : MonoBehaviour
{
    static Hud _hud;
    float _next;

    public static void Create(Hud hud)
    {
        _hud = hud;
        new GameObject("HhFeatures").AddComponent<HhFeatures>();
    }

    /// <summary>
    /// Uses the server score once a logged-in player's progress has loaded, and local XP otherwise.
    /// </summary>
    static int Level => Levels.FromXp(Session.LoggedIn && Progress.Loaded ? Progress.Score : GameState.Xp);
    /// <summary>
    /// The key includes the account id, so several accounts on one device each keep their own
    /// flags.
    /// </summary>
    static string Pref(FeatureGate.Feature f) => "hh_feat_" + f + "_" + Session.Cid;

    static bool Opened(FeatureGate.Feature f)
    {
        // A failed read counts as not yet seen.
        try { return PlayerPrefs.GetInt(Pref(f), 0) == 1; } catch { return false; }
    }

    // Konton med id upp till och med detta värde räknas som gamla konton.
    static int AllOpenBefore => HhRules.Int("FeatureAllOpenBeforeCid", 0);
    /// <summary>
    /// An account id of 0, or a rule of 0 (the default), never makes an old account; with a rule of
    /// 5000, id 4200 counts as old and 5001 does not.
    /// </summary>
    static bool OldAccount => Session.Cid > 0 && AllOpenBefore > 0 && Session.Cid <= AllOpenBefore;

    public static bool Open(FeatureGate.Feature f) =>
        FeatureGate.IsOpen(f, Level, HhRules.Int(FeatureGate.RuleKey(f), -1), Session.Cid,
            AllOpenBefore, TestMode.On, Opened(f));

    /// <summary>Vilken nivå funktionen öppnas på. Servern kan styra det via en regel; standard bor i spelet.</summary>
    public static int MinLevel(FeatureGate.Feature f)
    {
        // -1 marks an absent rule, so a server value of 0 still applies.
        int rule = HhRules.Int(FeatureGate.RuleKey(f), -1);
        return rule >= 0 ? rule : FeatureGate.DefaultMinLevel(f);
    }

    /// <summary>
    /// The shown level is one above MinLevel, so a minimum of 2 reads as level 3.
    /// </summary>
    public static string LockedText(FeatureGate.Feature f) =>
        string.Format(GeoLang.T("FeatureLocked", "Öppnas på nivå {0} ({1})"), MinLevel(f) + 1, Levels.Name(MinLevel(f)));

    void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 3;
        // Without this wait, a logged-in player would be judged on local XP before the server
        // score arrives.
        if (Session.LoggedIn && !Progress.Loaded) return;
        foreach (FeatureGate.Feature f in Enum.GetValues(typeof(FeatureGate.Feature)))
        {
            if (Opened(f) || !Open(f)) continue;
            // The flag is saved before deciding on a message, so a feature whose announcement is
            // skipped below is never announced later.
            try { PlayerPrefs.SetInt(Pref(f), 1); PlayerPrefs.Save(); } catch { }
            // Gamla konton och testläget får ingen uppmaning när en funktion öppnas.
            if (!OldAccount && !TestMode.On && FeatureGate.DefaultMinLevel(f) != 0
                && (Level >= 1 || f == FeatureGate.Feature.Claim || f == FeatureGate.Feature.Collections))
            {
                // Players at level 0 are told only about Claim and Collections, and features that
                // are open from level 0 by default never get a banner.
                Celebrate.Instance?.Banner(GeoLang.T(FeatureGate.NewTitleKey(f), DefTitle(f)), Palette.Yellow);
                string desc = f == FeatureGate.Feature.Collections
                    ? GeoLang.T("HH_FeatureNewDesc_Collections", "Samla verkliga lämningar ur Riksantikvarieämbetets register – runristningar, fornborgar, labyrinter – och fyll tidslinjen från stenålder till i dag. Finns i museet.")
                    : GeoLang.T(FeatureGate.NewDescKey(f), DefDesc(f));
                // Only Collections gets a longer toast, with a button that opens the museum at
                // that room.
                if (f == FeatureGate.Feature.Collections)
                    _hud?.Toast(desc + "  ·  " + GeoLang.T("Show", "Visa"), 8f, () => MuseumRoom.OpenAt("Collections"));
                else _hud?.Toast(desc, 6f);
                // Pushes the next check eight seconds out and returns, so at most one feature is
                // announced per check and the rest follow on later checks.
                _next = Time.time + 8f;
                return;
            }
        }
    }

    /// <summary>
    /// Fallback titles used when the translation key is missing; any feature not listed gets the
    /// cooperation text.
    /// </summary>
    static string DefTitle(FeatureGate.Feature f) => f switch
    {
        FeatureGate.Feature.Claim => "Nytt: Erövra platser",
        FeatureGate.Feature.Collections => "Nytt: Samlingar",
        FeatureGate.Feature.Underworld => "Nytt: Underjorden",
        _ => "Nytt: Samarbete",
    };

    static string DefDesc(FeatureGate.Feature f) => f switch
    {
        FeatureGate.Feature.Claim => "Svara rätt på frågan vid en upptäckt plats så blir den din.",
        FeatureGate.Feature.Collections => "I museet ser du hur många du hittat av varje sorts fornlämning och hur sällsynt den är.",
        FeatureGate.Feature.Underworld => "Vid gamla brunnar och offerkällor kan du gå ner i underjorden och offra ett mynt.",
        _ => "Knacka, tänd bäckar och utforska vrak tillsammans med dem som är ute med TelroRix.",
    };
}
