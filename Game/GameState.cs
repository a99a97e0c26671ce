using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Player progress kept on the device. Screens write to it when the player
// discovers or claims a place.
//
// Each place is identified by a string key. The discovered and claimed sets,
// the XP total and the tickets persist between runs via PlayerPrefs.
public static class GameState
{
    static HashSet<string> _disc, _claim;

    // Per-account keys once logged in, so switching accounts on the same
    // device doesn't leak progress between people. Logged out = no suffix.
    static int _forCid = -2;
    static string K(string b)
    {
        int raw = Session.LoggedIn ? Session.Cid : 0;
        if (raw != _forCid)       // first read this run, or login changed
        {
            _forCid = raw;
            _disc = null; _claim = null;
            Migrate(raw);
        }
        return raw > 0 ? b + "_" + raw : b;
    }

    // ----- one-time migration: values stored under the plain, unsuffixed
    // keys are copied into the current account's keys the first time an
    // account signs in on this device. Only the first account to sign in
    // takes them over; guests keep the unsuffixed data. ---
    static void Migrate(int cid)
    {
        if (cid <= 0) return;
        string flag = "hh_migrated_" + cid;
        if (PlayerPrefs.GetInt(flag, 0) == 1) return;
        PlayerPrefs.SetInt(flag, 1);

        if (PlayerPrefs.GetInt("hh_device_taken", 0) == 1)
            return;                 // someone already claimed it — their end state stands
        PlayerPrefs.SetInt("hh_device_taken", 1);

        foreach (string b in new[] { "hh_disc", "hh_claim" })
        {
            if (PlayerPrefs.HasKey(b + "_" + cid)) continue;
            if (PlayerPrefs.HasKey(b))
                PlayerPrefs.SetString(b + "_" + cid, PlayerPrefs.GetString(b));
        }
        foreach (string b in new[] { "hh_xp", "hh_tickets" })
        {
            if (PlayerPrefs.HasKey(b + "_" + cid)) continue;
            if (PlayerPrefs.HasKey(b))
                PlayerPrefs.SetInt(b + "_" + cid, PlayerPrefs.GetInt(b));
        }
    }

    // ---- accessors (per current account) ----
    static HashSet<string> Disc
    {
        get { string key = K("hh_disc"); return _disc ?? (_disc = Load(key)); }
    }
    static HashSet<string> Claims
    {
        get { string key = K("hh_claim"); return _claim ?? (_claim = Load(key)); }
    }

    // ---- XP ----
    public static int Xp
    {
        get { return PlayerPrefs.GetInt(K("hh_xp"), 0); }
        private set { PlayerPrefs.SetInt(K("hh_xp"), value); }
    }
    public static int DiscoveredCount { get { return Disc.Count; } }
    public static IEnumerable<string> DiscoveredKeys { get { return Disc; } }
    public static int ClaimedCount { get { return Claims.Count; } }
    public static bool IsDiscovered(string k) { return Disc.Contains(k); }
    public static bool IsClaimed(string k) { return Claims.Contains(k); }

    // Record a discovery. XP is awarded the first time only, and every 5th
    // distinct discovery earns a free trip ticket. Returns true only when a
    // ticket was earned.
    public static bool Discover(string k, int xp)
    {
        if (!Disc.Add(k)) return false;
        Xp += xp;
        Save(K("hh_disc"), Disc);
        // Guest play: remember the discovery so it can be carried over on sign-up.
        if (!Session.LoggedIn) GuestTransfer.Note(k);
        if (Disc.Count % 5 == 0) { Tickets++; return true; } // earned a ticket
        return false;
    }

    // Claiming a place counts as discovering it too; the first claim gives
    // both the XP and a free trip ticket.
    public static void Claim(string k, int xp)
    {
        if (!Session.LoggedIn && !Disc.Contains(k)) GuestTransfer.Note(k);
        Disc.Add(k);
        if (Claims.Add(k))
        {
            Xp += xp;
            Tickets++;
            Save(K("hh_claim"), Claims);
            Save(K("hh_disc"), Disc);
        }
    }

    public static void Reset()
    {
        // clear the unsuffixed set AND the current account's set, so Erase
        // really does empty the board for whoever's signed in right now
        foreach (string b in new[] { "hh_xp", "hh_disc", "hh_claim", "hh_tickets", "hh_freetrip", "hh_dest",
                                     "hh_home_lat", "hh_home_lon" })
        { PlayerPrefs.DeleteKey(b); PlayerPrefs.DeleteKey(K(b)); }
        _disc = null; _claim = null;
    }
    // Clears progress and starts over with the given XP and tickets.
    public static void DemoSetup(int xp, int tickets)
    {
        Reset();
        Xp = xp;
        Tickets = tickets;
    }

    public static void SetXpForTest(int xp) { Xp = xp; }

    // One ticket per day for using the app while signed in. Returns true only
    // when today's ticket was newly awarded.
    public static bool AppTicketToday(int appToday)
    {
        if (appToday <= 0 || !Session.LoggedIn) return false;
        string k = "hh_appticket_" + Session.Cid;
        if (PlayerPrefs.GetString(k, "") == Today) return false;
        PlayerPrefs.SetString(k, Today);
        Tickets++;
        return true;
    }

    // ---- free-trip tickets: each can be spent on a trip. One is given at
    // the start, the rest are earned.
    public static int Tickets { get { return PlayerPrefs.GetInt(K("hh_tickets"), 1); } set { PlayerPrefs.SetInt(K("hh_tickets"), value); } }
    static string Today { get { return DateTime.Now.ToString("yyyy-MM-dd"); } }
    // One trip a day is on the house — after that it costs a ticket.
    public static bool FreeTripAvailable { get { return PlayerPrefs.GetString("hh_freetrip", "") != Today; } }
    public static bool PayTrip()
    {
        if (FreeTripAvailable) { PlayerPrefs.SetString("hh_freetrip", Today); return true; }
        if (Tickets > 0) { Tickets--; return true; }
        return false;
    }

    static HashSet<string> Load(string key)
    {
        return new HashSet<string>((PlayerPrefs.GetString(key, "") ?? "")
            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s.Length > 0));
    }
    static void Save(string key, HashSet<string> set)
    {
        PlayerPrefs.SetString(key, string.Join("\n", set));
        PlayerPrefs.Save();   // make sure it survives the app being closed
    }
}
