using System;
using System.Collections.Generic;
using TelroRix.Shared.Game;

namespace TelroRix
{
    /// <summary>The host app's services as the parsers reach them: log, story factories, item types, location.</summary>
    public static class GsHost
    {
        public static IGsLog Log { get; set; }
        public static IKsamHost Ksam { get; set; }
        public static IGsStoryHost Stories { get; set; }
    }

    /// <summary>A WGS84 position.</summary>
    public class GsCoordinates
    {
        public GsCoordinates(double lat, double lon) { Latitude = lat; Longitude = lon; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    /// <summary>A vertex of a K-samsök polygon or line.</summary>
    public class MCoordinate
    {
        public double lat, lng;
        public MCoordinate(double lat, double lng) { this.lat = lat; this.lng = lng; }
    }

    public static class GsGeo
    {
        /// <summary>The device position from the story host; throws when none is available.</summary>
        public static GsCoordinates CurrentLocationOrThrow()
        {
            if (!GsHost.Stories.TryGetLocation(out double lat, out double lon))
                throw new InvalidOperationException("No current location");
            return new GsCoordinates(lat, lon);
        }

        public static double DistanceKm(GsCoordinates a, GsCoordinates b) =>
            FigureRadar.Meters(a.Latitude, a.Longitude, b.Latitude, b.Longitude) / 1000;
    }

    public static class KsamLicense
    {
        static readonly Dictionary<string, string> Known = new Dictionary<string, string>
        {
            ["by"] = "CC BY", ["by-sa"] = "CC BY-SA", ["by-nc"] = "CC BY-NC", ["by-nc-sa"] = "CC BY-NC-SA",
            ["by-nd"] = "CC BY-ND", ["by-nc-nd"] = "CC BY-NC-ND", ["cc0"] = "CC0", ["zero"] = "CC0",
            ["pdmark"] = "PDM", ["pdm"] = "PDM", ["mark"] = "PDM",
        };

        /// <summary>
        /// A K-samsök itemLicense (URI such as ...License#by-sa, or text) as a short label such as
        /// "CC BY-SA"; a label passes through unchanged. Null when empty or unknown.
        /// </summary>
        public static string Short(string license)
        {
            if (string.IsNullOrWhiteSpace(license)) return null;
            string t = license.Trim().ToLowerInvariant().Replace("cc ", "").Replace(' ', '/');
            foreach (string part in t.Split('#', '/'))
                if (Known.TryGetValue(part, out string label)) return label;
            return null;
        }
    }

    public static class GsStringExt
    {
        /// <summary>Upper-cases the first letter: "old mill" gives "Old mill".</summary>
        public static string CaptialFirst(this string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>Cuts the text to n characters, or pads it with spaces to n.</summary>
        public static string LimitPadLength(this string s, int n) =>
            s.Length > n ? s.Substring(0, n) : s.PadRight(n);
    }
}
