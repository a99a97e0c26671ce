using System;
using System.Collections.Generic;
using TelroRix.Shared.Game;
using UnityEngine;

// Resorna en spelare gjort — nyast överst, högst Max stycken. Samma mål, eller ett nytt mål nära
// ett gammalt, ersätter den gamla raden.
public static class TripHistory
{
    public const int Max = 20;

    // mål närmare än 300 m räknas som samma resa
    const double SameMeters = 300;

    [Serializable] public class Trip
    {
        public string id;      // preset-id, "custom", eller "home" för det egna hemmet
        public string name;
        public string country;
        public double lat, lon;
        public long t;         // epoktid i sekunder
    }

    [Serializable] class Box { public List<Trip> trips = new List<Trip>(); }

    // per konto
    static string Key => "hh_trips_" + (Session.LoggedIn ? Session.Cid.ToString() : "guest");

    public static List<Trip> Load()
    {
        try
        {
            // Each account has its own key, and guests share one; a missing or unreadable value
            // yields an empty list.
            var raw = PlayerPrefs.GetString(Key, "");
            return string.IsNullOrEmpty(raw)
                ? new List<Trip>()
                : JsonUtility.FromJson<Box>(raw)?.trips ?? new List<Trip>();
        }
        catch { return new List<Trip>(); }
    }

    public static void Add(Destination d)
    {
        if (d == null) return;
        var trips = Load();
        // samma mål, eller nytt nära ett gammalt — det senaste namnet vinner
        trips.RemoveAll(t => (d.Id != "custom" && d.Id != "home" && t.id == d.Id) || Meters(t.lat, t.lon, d.Lat, d.Lon) < SameMeters);
        trips.Insert(0, new Trip
        {
            id = d.Id, name = d.Name, country = d.Country,
            lat = d.Lat, lon = d.Lon, t = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        });
        // Because the newest trip is at index 0, trimming from Max drops the oldest, e.g. 21
        // entries become 20.
        if (trips.Count > Max) trips.RemoveRange(Max, trips.Count - Max);
        PlayerPrefs.SetString(Key, JsonUtility.ToJson(new Box { trips = trips }));
        PlayerPrefs.Save();
    }

    // preset-mål hämtas från Travel.All; annat blir ett vanligt mål
    public static Destination ToDestination(Trip t)
    {
        // Home and custom trips are rebuilt from the stored coordinates; an id that is no longer
        // in Travel.All also falls back to a custom destination.
        if (t.id == "home") return GameBootstrap.Home(t.lat, t.lon);
        if (t.id != "custom")
            foreach (var d in Travel.All)
                if (d.Id == t.id) return d;
        return GameBootstrap.Custom(t.name, t.lat, t.lon);
    }

    // 14:32 om det var idag, 24/4 om det var något annat
    public static string When(Trip t)
    {
        // The value is shown in local time, so the "today" check uses the device's local date.
        var dt = DateTimeOffset.FromUnixTimeSeconds(t.t).LocalDateTime;
        return dt.Date == DateTime.Now.Date ? dt.ToString("HH:mm") : dt.ToString("d/M");
    }

    /// <summary>
    /// Haversine great-circle distance in metres on a sphere of radius 6371 km; one degree of
    /// latitude comes to about 111 km.
    /// </summary>
    static double Meters(double la1, double lo1, double la2, double lo2)
    {
        var dLat = (la2 - la1) * Math.PI / 180.0;
        var dLon = (lo2 - lo1) * Math.PI / 180.0;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(la1 * Math.PI / 180.0) * Math.Cos(la2 * Math.PI / 180.0)
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 6371000.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}
