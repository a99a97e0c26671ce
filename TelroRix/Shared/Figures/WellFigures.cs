namespace TelroRix.Shared.Figures
{
    // Wells in three styles: a sweep well with a counterweighted beam, a windlass well
    // with an A-frame and bucket, and a cast iron hand pump. The style is picked by year.
    public static class WellFigures
    {
        public const string Kind = "well";

        public enum WellStyle
        {
            Sweep,    // forked pivot, long counterweighted beam, basket on a rope
            Windlass, // A-frame posts with spindle, wooden bucket suspended
            Pump,     // hand pump with iron riser and lever
        }

        // year → style. Before 1880 the sweep well, up to 1940 the windlass,
        // from then on the hand pump; no year at all gives the windlass.
        public static WellStyle StyleFor(int era)
            => era <= 0 ? WellStyle.Windlass
             : era < 1880 ? WellStyle.Sweep
             : era < 1940 ? WellStyle.Windlass
             : WellStyle.Pump;

        // coin height per style
        public static float CoinHeight(WellStyle s) => s == WellStyle.Windlass ? 3.2f
                                                     : s == WellStyle.Sweep ? 4.3f
                                                     : 2.0f;

        /// <summary>
        /// Builds a plain solid material from a hex colour, with smoothness 0.25 and no metal
        /// unless they are given.
        /// </summary>
        private static MaterialSpec S(string hex, float smooth = 0.25f, float metal = 0f)
            => MaterialSpec.Solid(Rgba.Hex(hex), smooth, metal);

        /// <summary>
        /// A year of zero or below gives the windlass, as StyleFor shows.
        /// </summary>
        public static Figure Well(int era) => Well(StyleFor(era));

        public static Figure Well(WellStyle style)
        {
            // Every style starts from this same figure name.
            var f        = new Figure("Brunn");
            var stone    = S("8C877D", 0.15f, 0);                               // masonry
            var wood     = MaterialSpec.Cloth(Rgba.Hex("7A5A3C"), ClothKind.Wood, -1);
            var darkWood = MaterialSpec.Cloth(Rgba.Hex("54402C"), ClothKind.Wood, -1);
            var water    = MaterialSpec.Solid(Rgba.Hex("2B3A40"), 0.9f, 0);

            // ── Pump: cast iron hand pump ─────────────────────────────────────
            if (style == WellStyle.Pump)
            {
                // The pump never uses the stone base or the water surface, so it returns before
                // they are added.
                var cast = S("A8A49C", 0.1f, 0);
                var iron = S("2F4A3A", 0.45f, 0.6f);
                // The plinth is 0.12 high and centred at 0.12, which puts its bottom on the ground
                // when the scale is read as a half extent.
                f.Add(Shape.Cylinder, -1, new V3(0, 0.12f, 0), new V3(1.3f, 0.12f, 1.3f), cast);   // plinth
                f.Add(Shape.Cylinder, -1, new V3(0, 0.75f, 0), new V3(0.22f, 0.55f, 0.22f), iron); // riser
                f.Add(Shape.Sphere, -1, new V3(0, 1.32f, 0), new V3(0.26f, 0.2f, 0.26f),  iron);   // spout head
                f.Add(Shape.Cylinder, -1, new V3(0, 1.0f, 0.24f), new V3(0.07f, 0.2f, 0.07f), iron,
                    new V3(70, 0, 0));                                                              // spout
                f.Add(Shape.Cube, -1, new V3(0, 1.38f, -0.32f), new V3(0.06f, 0.06f, 0.75f), iron,
                    new V3(-18f, 0, 0));                                                            // pump lever
                f.Add(Shape.Cylinder, -1, new V3(0, 0.27f, 0.42f), new V3(0.3f, 0.04f, 0.3f),
                    S("6E6A62", 0.3f, 0.4f));                                                       // runoff grate
                return f;
            }

            // ── Common base: stone cylinder + water surface ───────────────────
            f.Add(Shape.Cylinder, -1, new V3(0, 0.40f, 0), new V3(1.5f, 0.40f, 1.5f), stone);
            // The water is centred at 0.81, just above the 0.80 rim of the stone, which is 0.40
            // centred at 0.40, so the water shows on top.
            f.Add(Shape.Cylinder, -1, new V3(0, 0.81f, 0), new V3(1.15f, 0.02f, 1.15f), water);

            // Windlass and Sweep share the base above, and anything that is not Windlass falls
            // through to Sweep.
            if (style == WellStyle.Windlass)
            {
                // ── Windlass: A-frame with crossbeam and bucket ──────────────
                foreach (var x in new[] { -0.68f, 0.68f })
                    f.Add(Shape.Cube, -1, new V3(x, 1.35f, 0), new V3(0.12f, 1.9f, 0.12f), darkWood);
                // The two roof boards lean 40 degrees in opposite directions to form the ridge;
                // the labels do not match the signs of X.
                f.Add(Shape.Cube, -1, new V3(0.33f,  2.55f, 0), new V3(0.06f, 0.95f, 1.35f), wood, new V3(0, 0, -40)); // top-left
                f.Add(Shape.Cube, -1, new V3(-0.33f, 2.55f, 0), new V3(0.06f, 0.95f, 1.35f), wood, new V3(0,  0, 40)); // top-right
                // Rotating the cylinder 90 degrees about Z lays the spindle horizontally between
                // the two posts, which stand at x = ±0.68.
                f.Add(Shape.Cylinder, -1, new V3(0, 1.75f, 0), new V3(0.16f, 0.7f, 0.16f), wood, new V3(0, 0, 90));  // spindle
                // The handle sits at x = 0.82, outside the right post, so it can be turned.
                f.Add(Shape.Cube,     -1, new V3(0.82f, 1.75f, 0.12f), new V3(0.05f, 0.05f, 0.28f), darkWood);       // handle
                // rope down to bucket
                f.Add(Shape.Cylinder, -1, new V3(0, 1.3f, 0), new V3(0.02f, 0.45f, 0.02f),
                    S("3A332B", 0.25f, 0));
                // The bucket hangs at 0.95, above the water at 0.81, below the rope, which is
                // centred at 1.3.
                f.Add(Shape.Cylinder, -1, new V3(0, 0.95f, 0), new V3(0.26f, 0.14f, 0.26f), darkWood);            // bucket
                return f;
            }

            // ── Sweep: forked-stick frame, long sweep, basket+rope ───────────
            f.Add(Shape.Cube, -1, new V3(1.6f, 1.45f, 0), new V3(0.18f, 2.9f, 0.18f), darkWood); // forked pivot
            // the long counterweighted beam — near-horizontal; that's the whole point of a sweep
            f.Add(Shape.Cube, -1, new V3(0.9f, 3.05f, 0), new V3(5.4f, 0.11f, 0.11f), wood,
                new V3(0, 0, -16));
            // The counterweight sits at x = 3.25, past the pivot at 1.6, opposite the rope end at
            // -1.55, so the beam tips toward the well.
            f.Add(Shape.Cube, -1, new V3(3.25f, 2.35f, 0), new V3(0.45f, 0.35f, 0.35f), stone); // counterweight
            f.Add(Shape.Cube, -1, new V3(-1.55f, 2.35f, 0), new V3(0.05f, 1.6f, 0.05f),    darkWood); // rope back up to beam
            // The basket at 1.42 is placed under the lower end of the tilted beam.
            f.Add(Shape.Cylinder, -1, new V3(-1.55f, 1.42f, 0), new V3(0.26f, 0.14f, 0.26f), darkWood); // basket deep in the shaft
            return f;
        }
    }
}
