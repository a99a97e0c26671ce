/*
 * Turns WGS84 degrees into SWEREF 99 TM metres. The code first finds the conformal latitude with
 * the A–D series, then converts to the complex coordinates xi and eta, and then applies the b1–b4
 * series. The result is scaled by k0 and the rectifying radius ah.
 */
using System;

namespace TelroRix.Shared.Geo;

/// <summary>WGS84 to SWEREF 99 TM (EPSG:3006), Gauss–Krüger on GRS 80, in metres.</summary>
public static class Sweref99
{
    public static (double north, double east) FromWgs84(double lat, double lon)
    {
        const double a = 6378137.0, f = 1 / 298.257222101, k0 = 0.9996, lon0 = 15.0, fe = 500000.0;
        double e2 = f * (2 - f), n = f / (2 - f), ah = a / (1 + n) * (1 + n * n / 4 + n * n * n * n / 64);
        double A = e2, B = (5 * e2 * e2 - e2 * e2 * e2) / 6, C = (104 * e2 * e2 * e2 - 45 * e2 * e2 * e2 * e2) / 120,
               D = 1237 * e2 * e2 * e2 * e2 / 1260;
        double b1 = n / 2 - 2 * n * n / 3 + 5 * n * n * n / 16 + 41 * n * n * n * n / 180,
               b2 = 13 * n * n / 48 - 3 * n * n * n / 5 + 557 * n * n * n * n / 1440,
               b3 = 61 * n * n * n / 240 - 103 * n * n * n * n / 140,
               b4 = 49561 * n * n * n * n / 161280;
        double phi = lat * Math.PI / 180, dl = (lon - lon0) * Math.PI / 180;
        double s = Math.Sin(phi), s2 = s * s;
        // Conformal latitude from the series in sin²φ, with coefficients A to D built from e².
        double phiStar = phi - s * Math.Cos(phi) * (A + B * s2 + C * s2 * s2 + D * s2 * s2 * s2);
        double xi = Math.Atan(Math.Tan(phiStar) / Math.Cos(dl));
        double eta = Atanh(Math.Cos(phiStar) * Math.Sin(dl));
        double north = k0 * ah * (xi + b1 * Math.Sin(2 * xi) * Math.Cosh(2 * eta) + b2 * Math.Sin(4 * xi) * Math.Cosh(4 * eta)
                       + b3 * Math.Sin(6 * xi) * Math.Cosh(6 * eta) + b4 * Math.Sin(8 * xi) * Math.Cosh(8 * eta));
        // The false easting of 500000 m means a point on the 15° meridian (eta = 0) gets east =
        // 500000.
        double east = fe + k0 * ah * (eta + b1 * Math.Cos(2 * xi) * Math.Sinh(2 * eta) + b2 * Math.Cos(4 * xi) * Math.Sinh(4 * eta)
                      + b3 * Math.Cos(6 * xi) * Math.Sinh(6 * eta) + b4 * Math.Cos(8 * xi) * Math.Sinh(8 * eta));
        return (north, east);
    }

    /// <summary>
    /// Written out with Math.Log; it is finite only for |v| &lt; 1.
    /// </summary>
    static double Atanh(double v) => 0.5 * Math.Log((1 + v) / (1 - v));
}
