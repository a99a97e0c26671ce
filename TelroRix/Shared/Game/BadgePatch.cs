/*
 * Describes the badge as data. ForTier picks colours and a star count for a tier through Make, and
 * Build turns the resulting Style into a list of Shape records in 200x200 units. The list order is
 * the paint order, back to front. Star supplies the polygon points for the star pair, and
 * BannerFontSize sizes the banner text apart from the shapes.
 */
using System;
using System.Collections.Generic;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// The personal-story badge as plain geometry. 200x200 drawing units -
    /// renderers scale to their size. Strokes are data (Dash/Width/RoundCap)
    /// so every renderer draws identical pictures.
    /// </summary>
    public static class BadgePatch
    {
        public const float Size = 200f;
        /// <summary>
        /// Radius of the inner field; Build uses it for the field fill and for the faint rim ring.
        /// </summary>
        public const float FieldRadius = 81f;
        public const float GlyphSize = 0.24f;     // of Size
        public const float GlyphOffsetY = -0.075f; // of Size
        public const float BannerMaxSize = 0.10f;
        public const float BannerWidth = 0.70f;
        public const float BannerOffsetY = 0.19f;
        public const float BannerCharSpacing = 0.5f;

        // Category glyphs (Font Awesome code points).
        public static readonly Dictionary<string, string> CategoryGlyphs =
            new Dictionary<string, string>
        {
            ["church"] = "\uF51D", // fa-church
            ["ancient"] = "\uF5A6", // fa-monument
            ["house"] = "\uF015", // fa-house
            ["art"] = "\uF1FC", // fa-palette
            ["riddle"] = "\uF128", // fa-question
            ["thanks"] = "\uF004", // fa-heart
            ["guide"] = "\uF277", // fa-map-location-dot
        };

        public struct Rgba
        {
            public float R, G, B, A;
            public Rgba(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
            public Rgba WithAlpha(float a) { return new Rgba(R, G, B, a); }
            /// <summary>
            /// Strips a leading '#', then reads two hex digits per channel and divides by 255, so
            /// "FF" gives 1. Alpha comes from the seventh and eighth digits only when at least
            /// eight remain, otherwise it is 1. Fewer than six digits makes Substring throw.
            /// </summary>
            public static Rgba Hex(string hex)
            {
                var h = hex.TrimStart('#');
                float C(int i) => Convert.ToInt32(h.Substring(i, 2), 16) / 255f;
                return new Rgba(C(0), C(2), C(4), h.Length >= 8 ? C(6) : 1f);
            }
            public static readonly Rgba White = new Rgba(1, 1, 1);
            public static readonly Rgba Black = new Rgba(0, 0, 0);
            /// <summary>Scales the colour (emission, glow); alpha stays.</summary>
            public Rgba Mul(float k) { return new Rgba(R * k, G * k, B * k, A); }
            public static Rgba Lerp(Rgba a, Rgba b, float t)
            {
                // Clamps t to 0..1, so Lerp never extrapolates: t = 1.5 returns b.
                t = t < 0 ? 0 : t > 1 ? 1 : t;
                return new Rgba(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
            }
            /// <summary>
            /// Alpha is ignored; each colour channel below 1e-4 counts as zero.
            /// </summary>
            public bool IsBlack => R < 1e-4f && G < 1e-4f && B < 1e-4f;
        }

        // Colors (only the badge colors).
        static readonly Rgba Green10 = Rgba.Hex("#68C4BE"), Green0 = Rgba.Hex("#33807C");
        static readonly Rgba Blue10 = Rgba.Hex("#689CC4"), Blue0 = Rgba.Hex("#3F77A2");
        static readonly Rgba Purple10 = Rgba.Hex("#9068C4"), Purple0 = Rgba.Hex("#6A3FA2");
        static readonly Rgba Orange10 = Rgba.Hex("#E67F22"), Orange0 = Rgba.Hex("#B25F14");
        static readonly Rgba Orange30 = Rgba.Hex("#F3BF91");
        static readonly Rgba Roslagen10 = Rgba.Hex("#2A4F6C"), Roslagen0 = Rgba.Hex("#203B51");
        static readonly Rgba Gray20 = Rgba.Hex("#626676"), Gray30 = Rgba.Hex("#9498A6");
        static readonly Rgba Gray40 = Rgba.Hex("#CACBD3"), Gray60 = Rgba.Hex("#E8E9EC"), Gray70 = Rgba.Hex("#F2F3F5");

        // Tier palette.
        public static Style ForTier(int tier)
        {
            // Tier 4 gives three stars, 3 gives two, and 2 and 1 give one. Zero, negatives and
            // anything above 4 give the grey unearned style with no stars.
            switch (tier)
            {
                case 4: return Make(Orange10, Orange0, 3, true);
                case 3: return Make(Purple10, Purple0, 2, true);
                case 2: return Make(Blue10, Blue0, 1, true);
                case 1: return Make(Green10, Green0, 1, true);
                default: return Make(Green10, Green0, 0, false);
            }
        }

        public static Style Make(Rgba field, Rgba edge, int stars, bool earned)
        {
            // When unearned, the field and edge arguments are ignored in favour of greys and Stars
            // is forced to 0; when earned, the count is clamped to 0..3. StarFill reads the
            // unclamped argument, so any count of 3 or more picks the orange fill.
            return new Style
            {
                Earned = earned,
                Field = earned ? field : Gray60,
                Edge = earned ? edge : Gray40,
                Stitch = earned ? Rgba.White.WithAlpha(0.85f) : Gray30.WithAlpha(0.70f),
                Ribbon = earned ? Roslagen10 : Gray30,
                RibbonDark = earned ? Roslagen0 : Gray20,
                Stars = earned ? Math.Max(0, Math.Min(3, stars)) : 0,
                StarFill = stars >= 3 ? Orange30 : Rgba.White,
                GlyphColor = earned ? Rgba.White : Gray30,
                TextColor = earned ? Rgba.White : Gray70,
            };
        }

        public sealed class Style
        {
            public Rgba Field, Edge, Stitch, Ribbon, RibbonDark, StarFill, GlyphColor, TextColor;
            public int Stars;
            public bool Earned;
        }

        // Banner font size that fits the text into the banner width.
        public static float BannerFontSize(float size, int len)
        {
            // Takes the smaller of the cap (size x 0.10) and the fit size (size x 0.70 over len x
            // 0.66), never below 6. At size 200, len 10 gives min(20, 21.2) = 20 and len 20 gives
            // 10.6; len 0 counts as 1.
            return Math.Max(6f, Math.Min(size * BannerMaxSize,
                size * BannerWidth / (Math.Max(1, len) * 0.66f)));
        }

        /// <summary>
        /// Which fields count depends on Kind. Circles use Cx, Cy and R, lines use X1..Y2, and
        /// polygons use Points as flat x,y pairs. Dash holds on/off lengths, and ClipToField limits
        /// drawing to the field circle.
        /// </summary>
        public sealed class Shape
        {
            public ShapeKind Kind;
            public Rgba Color;
            public float Cx, Cy, R;
            public float X1, Y1, X2, Y2;
            public float Corner;
            public float[] Points;
            public float[] Dash;
            public float Width = 1;
            public bool RoundCap;
            public bool ClipToField;
        }

        /// <summary>
        /// The aliases share the values of the first six members, so a switch can list only one
        /// name per value.
        /// </summary>
        public enum ShapeKind { FillCircle, StrokeCircle, Line, FillPolygon, StrokePolygon, FillRoundRect,
            Circle = FillCircle, Stroke = StrokeCircle, Rect = FillRoundRect, Poly = FillPolygon, Path = StrokePolygon }

        /// <summary>
        /// Later shapes cover earlier ones, so moving an Add changes what is visible.
        /// </summary>
        public static List<Shape> Build(Style s)
        {
            var o = new List<Shape>();

            // Rosette: outer circle, shine ring, field, diagonal pleats
            // clipped to the field, faint field rim, the stitch dash ring.
            o.Add(new Shape { Kind = ShapeKind.FillCircle, Color = s.Edge, Cx = 100, Cy = 100, R = 94 });
            o.Add(new Shape
            {
                Kind = ShapeKind.StrokeCircle, Color = Rgba.White.WithAlpha(0.28f),
                Cx = 100, Cy = 100, R = 89, Width = 7, Dash = new float[] { 1.3f, 2.3f },
            });
            o.Add(new Shape { Kind = ShapeKind.FillCircle, Color = s.Field, Cx = 100, Cy = 100, R = FieldRadius });
            // Each line runs 200 across and 200 down, a 45-degree diagonal. k from -100 to 295 in
            // steps of 5 gives 80 lines, and clipping to the field cuts off their ends.
            for (float k = -100; k < 300; k += 5)
                o.Add(new Shape
                {
                    Kind = ShapeKind.Line, Color = Rgba.White.WithAlpha(0.10f),
                    X1 = k, Y1 = 0, X2 = k + 200, Y2 = 200, Width = 1.6f, ClipToField = true,
                });
            o.Add(new Shape
            {
                Kind = ShapeKind.StrokeCircle, Color = s.Edge.WithAlpha(0.6f),
                Cx = 100, Cy = 100, R = FieldRadius, Width = 1.5f,
            });
            // The stitch ring sits at radius 72, inside the 81 field, with round caps on its 6-on,
            // 4-off dashes.
            o.Add(new Shape
            {
                Kind = ShapeKind.StrokeCircle, Color = s.Stitch,
                Cx = 100, Cy = 100, R = 72, Width = 2.4f, Dash = new float[] { 6, 4 }, RoundCap = true,
            });

            // Stars BEHIND the ribbon (painted first).
            if (s.Stars > 0)
            {
                // The count only sets the size. One star still draws the pair at x 47 and 153 with
                // radius 8, while two or three use radius 10.
                var rOuter = s.Stars >= 2 ? 10f : 8f;
                foreach (var cx in new float[] { 47f, 153f })
                {
                    var star = Star(cx, 90, rOuter);
                    // Fill and outline share the same point array, so the outline traces the fill
                    // exactly.
                    o.Add(new Shape { Kind = ShapeKind.FillPolygon, Color = s.StarFill, Points = star });
                    o.Add(new Shape
                    {
                        Kind = ShapeKind.StrokePolygon, Color = s.Edge.WithAlpha(0.6f),
                        Points = star, Width = 0.8f,
                    });
                }
            }

            // Tails behind the banner - both sides, swallowtail.
            o.Add(new Shape
            {
                Kind = ShapeKind.FillPolygon, Color = s.RibbonDark,
                Points = new float[] { 4, 134, 30, 134, 30, 162, 4, 162, 14, 148 },
            });
            // Mirrors the left tail about x = 100; the fifth point (186,148 here, 14,148 on the
            // left) pulls inward to cut the swallowtail notch.
            o.Add(new Shape
            {
                Kind = ShapeKind.FillPolygon, Color = s.RibbonDark,
                Points = new float[] { 196, 134, 170, 134, 170, 162, 196, 162, 186, 148 },
            });
            // Dark triangles cover the inner tail corners from y 152 to 162, just below the
            // banner's lower edge.
            o.Add(new Shape
            {
                Kind = ShapeKind.FillPolygon, Color = Rgba.Black.WithAlpha(0.35f),
                Points = new float[] { 24, 152, 30, 162, 30, 152 },
            });
            o.Add(new Shape
            {
                Kind = ShapeKind.FillPolygon, Color = Rgba.Black.WithAlpha(0.35f),
                Points = new float[] { 176, 152, 170, 162, 170, 152 },
            });
            // Added after the tails so the banner covers their inner ends. Here X2 and Y2 act as
            // width and height, spanning x 24 to 176 and y 124 to 152.
            o.Add(new Shape
            {
                Kind = ShapeKind.FillRoundRect, Color = s.Ribbon,
                X1 = 24, Y1 = 124, X2 = 152, Y2 = 28, Corner = 2,
            });
            // The two dashed lines sit 3.5 units inside the banner's top and bottom edges (124 +
            // 3.5, 152 - 3.5) and 4 units in from each side.
            o.Add(new Shape
            {
                Kind = ShapeKind.Line, Color = Rgba.White.WithAlpha(0.35f),
                X1 = 28, Y1 = 127.5f, X2 = 172, Y2 = 127.5f,
                Width = 1, Dash = new float[] { 3, 2.5f },
            });
            o.Add(new Shape
            {
                Kind = ShapeKind.Line, Color = Rgba.White.WithAlpha(0.35f),
                X1 = 28, Y1 = 148.5f, X2 = 172, Y2 = 148.5f,
                Width = 1, Dash = new float[] { 3, 2.5f },
            });

            return o;
        }

        /// <summary>
        /// Builds 10 vertices as 20 floats in x,y pairs, alternating radius r and 0.45 r. It starts
        /// at -90 degrees and steps 36 degrees, so the even vertices are the five tips.
        /// </summary>
        static float[] Star(float cx, float cy, float r)
        {
            var p = new float[20];
            for (int i = 0; i < 10; i++)
            {
                var rr = (i % 2 == 0) ? r : r * 0.45f;
                var a = -Math.PI / 2 + i * Math.PI / 5;
                p[i * 2] = cx + (float)(rr * Math.Cos(a));
                p[i * 2 + 1] = cy + (float)(rr * Math.Sin(a));
            }
            return p;
        }
    }
}
