/*
 * Turns free text into one of fourteen creature kinds and builds a posed low-poly Figure for each
 * kind from scratch. KindOf lowers the text and runs keyword substring tests in a fixed order, and
 * Build hands the resulting Kind to one builder method; Troll is the fallback in both steps. Each
 * builder makes its own materials and a new Figure, adds root parts with parent -1 and a "Head"
 * joint whose parts are placed around it, and returns the figure. The helpers Seg, Ball, Eyes,
 * Strands and Claw append parts to f.Parts, and the part indexes they return let builders set Tag
 * or CastShadows afterwards.
 */
using System;

namespace TelroRix.Shared.Figures
{
    /// <summary>Low-poly figures of folklore creatures, built from capsules, spheres and
    /// lathed cloth meshes, with faceted claw blades off the wrists. Parts carry
    /// joints (the head) so the same figure can be animated.</summary>
    public static class CreatureFigures
    {
        /// <summary>
        /// The fourteen kinds that KindOf can return and Build can construct. Troll is the fallback
        /// of both.
        /// </summary>
        public enum Kind
        {
            Troll, Giant, ForestSpirit, Nix, SeaMaiden, Ghost, WillOWisp, Tomte,
            Devil, Witch, KelpieHorse, Lindworm, Gloso, Werewolf
        }

        /// <summary>
        /// True when n contains any of the words as a substring, stopping at the first hit; an
        /// empty word list gives false. The test is case-sensitive and also matches inside longer
        /// words, so KindOf lowers the text first and some keywords carry spaces to limit where
        /// they match.
        /// </summary>
        static bool Any(string n, params string[] words)
        { foreach (var w in words) if (n.Contains(w)) return true; return false; }

        /// <summary>
        /// Returns the Kind of the first keyword group, top to bottom, that has a match. Because
        /// matching is by substring, a group must come before any later group whose shorter word it
        /// contains, so moving these lines changes results.
        /// </summary>
        public static Kind KindOf(string text)
        {
            // Null becomes empty, which matches no keyword and ends as Troll. Lowering with the
            // invariant culture keeps the result the same under any current culture, so the
            // lowercase keywords below also match capitalised input.
            var n = (text ?? "").ToLowerInvariant();
            // Runs first because these compounds contain words that later groups test for:
            // bäckahäst contains bäck and näckhäst contains näck, and either would otherwise come
            // out as Nix.
            if (Any(n, "bäckahäst", "bäckhäst", "näckhäst", "strömhäst", "vattenhäst")) return Kind.KelpieHorse;
            // The trailing space in "orm " means it only matches when a space follows, so text
            // that ends in orm does not match here.
            if (Any(n, "lindorm", "lindormen", "drake", "drakar", "sjöorm", "orm "))    return Kind.Lindworm;
            if (Any(n, "gloso", "glosugga", "gluggsugga", "gräsugga", "gloson"))         return Kind.Gloso;
            // "mara " likewise needs a space after it.
            if (Any(n, "varulv", "varg", "mara "))                                       return Kind.Werewolf;
            if (Any(n, "lyktgubb", "irrbloss", "lyktgubbar", "bloss"))                   return Kind.WillOWisp;
            if (Any(n, "tomte", "tomtar", "nisse", "gårdstomte"))                        return Kind.Tomte;
            // Comes before the Nix line and the broad water fallback, since sjörå contains sjö and
            // vattenrå contains vatten and would otherwise become Nix.
            if (Any(n, "sjörå", "havsfru", "sjöjungfru", "vattenrå", "havsrå"))          return Kind.SeaMaiden;
            if (Any(n, "näck", "strömkarl", "forskarl", "vattenväsen", "havsman"))       return Kind.Nix;
            if (Any(n, "spök", "gast", "gengångare", "vit dam", "vita frun", "myling", "dödskalle", "döda ")) return Kind.Ghost;
            if (Any(n, "häx", "trollkon", "klok gumma", "blåkulla", "trollpacka"))       return Kind.Witch;
            // "hin " with its trailing space matches the short form followed by a space,
            // separately from the full phrase hin håle.
            if (Any(n, "djävul", "hin håle", "satan", "den onde", "hin "))              return Kind.Devil;
            if (Any(n, "jätt", "rese", "bergsjätte", "jättar"))                          return Kind.Giant;
            // " rå " needs a space on both sides and "/rå" needs a slash before it, so the bare
            // word is caught without matching every word that merely contains rå.
            if (Any(n, "skogsrå", "skogsväsen", "/rå", " rå ", "huldra", "älva", "älvor",
                       "skogsfru", "bergsrå", "skogsnuva"))                              return Kind.ForestSpirit;
            // Broad water words, tried only after every named water being, so any text that
            // mentions a lake, water or a stream without a more specific name becomes a Nix. "älv
            // " needs a trailing space.
            if (Any(n, "sjö", "vatten", "älv ", "forsen", "bäck"))                        return Kind.Nix;
            // Generic animal text picks one of four beasts from PeopleFigures.Hash applied to text
            // as passed in, not to the lowered copy n. A remainder of 0, 1 or 2 gives Gloso,
            // KelpieHorse or Werewolf; any other value, including 3, lands on Lindworm through the
            // discard arm.
            if (Any(n, "övernaturliga djur", "djur")) return (PeopleFigures.Hash(text) % 4) switch
            {
                0 => Kind.Gloso, 1 => Kind.KelpieHorse, 2 => Kind.Werewolf, _ => Kind.Lindworm,
            };
            return Kind.Troll; // "Berggubb, berggrå troll" and anything unnamed
        }

        /// <summary>
        /// Calls the builder for k and returns the new Figure. A value outside the named cases,
        /// such as an int cast to Kind, falls to Troll.
        /// </summary>
        public static Figure Build(Kind k) => k switch
        {
            Kind.Giant => Giant(), Kind.ForestSpirit => ForestSpirit(), Kind.Nix => Nix(),
            Kind.SeaMaiden => SeaMaiden(), Kind.Ghost => Ghost(), Kind.WillOWisp => WillOWisp(),
            Kind.Tomte => Tomte(), Kind.Devil => Devil(), Kind.Witch => Witch(),
            Kind.KelpieHorse => KelpieHorse(), Kind.Lindworm => Lindworm(), Kind.Gloso => Gloso(),
            Kind.Werewolf => Werewolf(), _ => Troll(),
        };

        // ------------------------------------------------------------ helpers

        static MaterialSpec C(string hex, ClothKind k, float sm = -1)
            => MaterialSpec.Cloth(Rgba.Hex(hex), k, sm);
        /// <summary>
        /// Wet and C each wrap a MaterialSpec factory around a hex colour: C builds cloth of the
        /// given ClothKind and forwards sm unchanged, -1 by default, while Wet builds a Solid with
        /// sm defaulting to 0.75. The builders use Wet for water-sheened skins and C for most other
        /// surfaces.
        /// </summary>
        static MaterialSpec Wet(string hex, float sm = 0.75f)
            => MaterialSpec.Solid(Rgba.Hex(hex), sm);

        // local-Y capsule from a to b (limb and body segments, bounded coords)
        static Quat Toward(V3 dir)
        {
            // Returns the rotation that turns local +Y onto dir; Seg uses it to lay a capsule
            // along a segment.
            var d = dir.Normalized;
            // Near straight up or down, the axis Cross(up, d) shrinks toward zero and cannot
            // define a rotation, so both ends are handled directly: identity for up, a half turn
            // about X for down.
            if (d.Y > 0.9999f) return Quat.Identity;
            if (d.Y < -0.9999f) return Quat.AxisAngle(new V3(1, 0, 0), 180);
            // Otherwise it rotates about Cross(up, d) by the angle between up and d, acos(d.Y),
            // converted to degrees. Example: dir (1,0,0) has d.Y 0, so the angle is 90. The clamp
            // keeps a rounded d.Y just past ±1 from making Acos return NaN.
            return Quat.AxisAngle(V3.Cross(new V3(0, 1, 0), d),
                (float)(Math.Acos(FigMath.Clamp(d.Y, -1, 1)) * 180 / Math.PI));
        }
        /// <summary>
        /// Adds a capsule spanning a to b under parent and returns its index, the last slot of
        /// f.Parts. The capsule sits at the midpoint, turned by Toward so its local Y follows b -
        /// a, with X and Z scaled to thick and Y to half the length, never less than thick/2.
        /// Example: a (0,0,0), b (0,1,0), thick 0.2 gives position (0,0.5,0), identity rotation and
        /// scale (0.2,0.5,0.2); a 0.05-long segment with thick 0.09 gets Y 0.045 instead of 0.025.
        /// </summary>
        static int Seg(Figure f, int parent, V3 a, V3 b, float thick, MaterialSpec m, string name = null)
        {
            var d = b - a;
            f.Parts.Add(new Part {
                Name = name ?? "Seg", Parent = parent,
                Shape = Shape.Capsule,
                Position = (a + b) * 0.5f, Rotation = Toward(d),
                Scale = new V3(thick, Math.Max(thick, d.Length) / 2f, thick),
                Material = m });
            return f.Parts.Count - 1;
        }
        /// <summary>
        /// Adds an unnamed sphere at p under parent with the given size and returns what f.Add
        /// returns; euler defaults to the zero vector, so there is no rotation unless one is given.
        /// </summary>
        static int Ball(Figure f, int parent, V3 p, V3 size, MaterialSpec m, V3 euler = default)
            => f.Add(Shape.Sphere, parent, p, size, m, euler, null);

        // glowing eye pair — tagged GlowEye
        static void Eyes(Figure f, int parent, V3 center, float spacing, float size, string hex,
                         float glow = 1.4f)
        {
            // Two eyes, mirrored across X at ±spacing from center, each sized (size, 0.8·size,
            // 0.6·size). Example: Troll passes spacing 0.09, so its eyes sit at x -0.09 and 0.09
            // around (0, 0.05, 0.25) on the head joint.
            foreach (var sx in new[] { -spacing, spacing })
            {
                var e = f.Add(Shape.Sphere, parent, center + new V3(sx, 0, 0),
                    new V3(size, size * 0.8f, size * 0.6f),
                    MaterialSpec.Glow(Rgba.Hex(hex), glow), name: "GlowEye");
                // Both the part name and the Tag are set to GlowEye, and shadow casting is turned
                // off for the glowing sphere. WillOWisp gives its lantern bead and floating light
                // the same name, tag and shadow setting by hand.
                f.Parts[e].Tag = "GlowEye";
                f.Parts[e].CastShadows = false;
            }
        }

        // thin strands (hair, beard, twigs) hanging from a point, slightly bent
        static void Strands(Figure f, int parent, V3 from, int count, float spread, float length,
                            float thick, MaterialSpec m, float forward = 0, int seed = 1)
        {
            // A fresh Random seeded by the caller makes the jitter repeat from build to build for
            // a given seed. Each call in this file passes a different seed, so no two strand sets
            // come out alike.
            var rng = new Random(seed);
            for (int s = 0; s < count; s++)
            {
                // t spreads strands evenly over -1..1 across the row, and a single strand gets 0
                // so it avoids a division by zero. Example: count 5 gives t = -1, -0.5, 0, 0.5, 1,
                // so the roots sit at x = t·spread from the given point; count 0 adds nothing.
                float t = count == 1 ? 0 : (s / (float)(count - 1) - 0.5f) * 2;
                // Three NextDouble draws per strand, in this order: jitter j in [-0.03, 0.03),
                // then the length factor, then the thickness factor. Adding or reordering draws
                // shifts every strand that follows for existing seeds.
                float j = (float)(rng.NextDouble() - 0.5) * 0.06f;
                // Each strand is 75% to just under 100% of length.
                float len = length * (0.75f + (float)rng.NextDouble() * 0.25f);
                var root = from + new V3(t * spread, 0, 0);
                // Tips hang straight down by len, fan out a further 35% of the root's side offset,
                // and shift along Z by forward, with j nudging both X and Z so the row is not
                // perfectly regular.
                var tip = root + new V3(t * spread * 0.35f + j, -len, forward + j);
                // Thickness varies from 80% to just under 120% of thick. Each strand is one
                // capsule, so a call adds exactly count parts.
                Seg(f, parent, root, tip, thick * (0.8f + (float)rng.NextDouble() * 0.4f), m);
            }
        }

        // claw: a knuckle ball with three blades angled off the wrist
        static void Claw(Figure f, int parent, V3 wrist, V3 dir, float size, MaterialSpec m)
        {
            // Adds a knuckle sphere and three blade capsules, four parts in all, aimed along dir
            // from the wrist; size scales every offset and thickness.
            var d = dir.Normalized;
            // The knuckle centre sits 0.4·size along d past the wrist.
            var base_ = wrist + d * size * 0.4f;
            f.Add(Shape.Sphere, parent, base_, new V3(size, size * 0.8f, size * 0.9f), m);
            // The blades are spread along Cross(d, Z), a direction perpendicular to both d and Z.
            // Example: Troll's dir (0,-1,0.3) normalises to about (0,-0.958,0.287), the side axis
            // comes out along X, and with size 0.18 the blades sit 0.0576 apart.
            var side = V3.Cross(d, new V3(0, 0, 1));
            var n = side.Normalized;
            // When d lies along Z, as with Werewolf's hind paws using dir (0,0,1), the cross
            // product has no length; if the normalised result is that short, the X axis is used
            // instead.
            if (n.SqrLength < 0.01f) n = new V3(1, 0, 0);
            for (int c = -1; c <= 1; c++)
            {
                // c = -1, 0, 1 places the blades left, centre and right, each starting 0.4·size
                // further along d than the knuckle.
                var tip = base_ + n * (c * size * 0.32f) + d * size * 0.4f;
                // Each blade runs 0.6·size along d, is lifted 0.25·size toward +Z so the tips hook
                // forward, and is 0.3·size thick.
                Seg(f, parent, tip, tip + d * size * 0.6f + new V3(0, 0, size * 0.25f), size * 0.3f, m);
            }
        }

        // ================================================================ troll
        // hunched gnarled forest troll: a cloak draping the torso, a long nose,
        // tusks, twigs and moss on the head, a tail and faceted claw plates.
        public static Figure Troll()
        {
            // Materials are created per build and shared by the parts that use them. Root parts
            // use parent -1 with the feet near y 0 and faces toward +Z; parts added after the Head
            // joint use offsets around that joint.
            var f = new Figure("Troll");
            var skin = C("5E5A44", ClothKind.Leather, 0.22f);
            var dark = C("47432F", ClothKind.Leather, 0.18f);
            var moss = C("4D5E34", ClothKind.Wool, 0.04f);
            var bark = C("2B2720", ClothKind.Wool, 0.05f);
            var wood = C("4A3A28", ClothKind.Leather, 0.2f);
            var tooth = MaterialSpec.Solid(Rgba.Hex("CFC3A4"), 0.4f);

            // body: hunch a bit forward
            Ball(f, -1, new V3(0, 0.95f, -0.04f), new V3(0.95f, 1.05f, 0.8f), skin, new V3(18, 0, 0));
            Ball(f, -1, new V3(0, 0.72f, 0.12f), new V3(0.8f, 0.62f, 0.6f), skin);
            Ball(f, -1, new V3(0, 1.28f, -0.22f), new V3(0.82f, 0.55f, 0.58f), dark);
            // Six tufts along X from -0.3 to 0.3 in steps of 0.12. |i - 2.5| is 2.5, 1.5, 0.5,
            // 0.5, 1.5, 2.5, so the heights run 1.32, 1.36, 1.40, 1.40, 1.36, 1.32 and crown the
            // middle; odd tufts sit 0.06 further back, and the second euler angle grows by 30 per
            // tuft.
            for (int i = 0; i < 6; i++) // back bristle tufts
                Ball(f, -1, new V3(-0.3f + i * 0.12f, 1.42f - Math.Abs(i - 2.5f) * 0.04f,
                    -0.3f - (i % 2) * 0.06f), new V3(0.26f, 0.12f, 0.22f), moss,
                    new V3(-30, i * 30, 0));
            // skinned cloak
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.44f, 0.38f), new V2(0.47f, 0.62f), new V2(0.42f, 0.7f) }, 24, 9, 0.12f),
                      -1, V3.Zero, wood);
            // head (joint)
            int head = f.Joint("Head", -1, new V3(0, 1.32f, 0.36f));
            // Parts that pass head as their parent sit at offsets around the joint, so animating
            // it carries the face, ears, nose, tusks, twigs and moss together, while the arms,
            // legs and tail stay on the root.
            Ball(f, head, V3.Zero, new V3(0.56f, 0.5f, 0.56f), skin);
            Ball(f, head, new V3(0, 0.16f, -0.04f), new V3(0.52f, 0.3f, 0.5f), dark);
            Seg(f, head, new V3(-0.15f, 0.12f, 0.24f), new V3(-0.02f, 0.1f, 0.28f), 0.09f, dark); // ears
            Seg(f, head, new V3(0.15f, 0.12f, 0.24f), new V3(0.02f, 0.1f, 0.28f), 0.09f, dark);
            Eyes(f, head, new V3(0, 0.05f, 0.25f), 0.09f, 0.055f, "D9B45C", 1.2f);
            Seg(f, head, new V3(0, 0.04f, 0.26f), new V3(0, -0.3f, 0.6f), 0.17f, skin); // nose
            Ball(f, head, new V3(0, -0.33f, 0.62f), new V3(0.2f, 0.18f, 0.2f), skin);  // bulb tip
            Ball(f, head, new V3(0.02f, -0.12f, 0.45f), new V3(0.05f, 0.05f, 0.05f), dark); // nostril
            f.Add(Shape.Cube, head, new V3(0, -0.2f, 0.25f), new V3(0.2f, 0.025f, 0.04f),
                MaterialSpec.Solid(Rgba.Hex("1E1B16"), 0.3f));                           // lip/mouth line
            // m = 0 and 1 mirror the tusks to -x and +x, rising from the mouth line at y -0.2 up
            // to -0.1.
            for (int m = 0; m < 2; m++) // little tusks
                Seg(f, head, new V3(m == 0 ? -0.08f : 0.08f, -0.2f, 0.26f),
                    new V3(m == 0 ? -0.09f : 0.09f, -0.1f, 0.3f), 0.035f, tooth);
            // A mirrored pair of capsules reaching out and slightly back from the sides of the
            // head at x ±0.24.
            Seg(f, head, new V3(-0.24f, 0.04f, 0), new V3(-0.48f, 0.12f, -0.1f), 0.08f, skin);
            Seg(f, head, new V3(0.24f, 0.04f, 0), new V3(0.48f, 0.12f, -0.1f), 0.08f, skin);
            // twig strands on the head
            Strands(f, head, new V3(0, 0.24f, -0.12f), 7, 0.2f, 0.42f, 0.05f, bark, -0.08f, 3);
            // twigs sticking up from the head
            var twig = C("3A3024", ClothKind.Wood, 0.2f);
            // Four fixed twigs. The second starts close to the first one's tip, (0.11, 0.4, -0.13)
            // against (0.12, 0.46, -0.14), so the two read as one forked branch.
            Seg(f, head, new V3(0.06f, 0.22f, -0.08f), new V3(0.12f, 0.46f, -0.14f), 0.03f, twig);
            Seg(f, head, new V3(0.11f, 0.4f, -0.13f), new V3(0.2f, 0.5f, -0.1f), 0.02f, twig);
            Seg(f, head, new V3(0.09f, 0.34f, -0.12f), new V3(0.02f, 0.44f, -0.2f), 0.02f, twig);
            Seg(f, head, new V3(-0.1f, 0.22f, -0.1f), new V3(-0.16f, 0.36f, -0.16f), 0.02f, twig);
            // moss on the head
            Ball(f, head, new V3(0.02f, 0.25f, -0.12f), new V3(0.34f, 0.08f, 0.30f), moss, new V3(-10, 20, 0));
            // arms: upper limb, forearm, claw (shoulder joints toward the body centre so no gap)
            Seg(f, -1, new V3(-0.42f, 1.22f, 0.02f), new V3(-0.56f, 0.72f, 0.22f), 0.2f, skin);
            // Each arm is a chain: the upper arm's end, the forearm's start and the claw's wrist
            // are the same point. Moving an elbow or wrist means changing every copy of that
            // point, or the limb comes apart.
            Seg(f, -1, new V3(-0.56f, 0.72f, 0.22f), new V3(-0.52f, 0.34f, 0.38f), 0.16f, skin);
            Claw(f, -1, new V3(-0.52f, 0.34f, 0.38f), new V3(0, -1, 0.3f), 0.18f, dark);
            Seg(f, -1, new V3(0.42f, 1.22f, 0.02f), new V3(0.58f, 0.74f, 0.18f), 0.2f, skin);
            Seg(f, -1, new V3(0.58f, 0.74f, 0.18f), new V3(0.56f, 0.36f, 0.34f), 0.16f, skin);
            Claw(f, -1, new V3(0.56f, 0.36f, 0.34f), new V3(0, -1, 0.3f), 0.18f, dark);
            // legs (hips joint toward the torso so the torso doesn't float) + splayed padded feet
            foreach (var sx in new[] { -0.2f, 0.2f })
            {
                // Legs start at hip height 0.48 and splay out by 15% toward the foot, to x ±0.23,
                // where the rounded-box foot added by f.RBox sits just forward of the leg's end.
                Seg(f, -1, new V3(sx, 0.48f, 0), new V3(sx * 1.15f, 0.1f, 0.06f), 0.26f, dark);
                f.RBox(-1, new V3(sx * 1.15f, 0.06f, 0.14f), new V3(0.24f, 0.12f, 0.36f), 0.05f, dark);
            }
            // tail
            Seg(f, -1, new V3(0, 0.62f, -0.4f), new V3(0.1f, 0.3f, -0.72f), 0.08f, skin);
            // The tail is two chained segments, thinning from 0.08 to 0.06, with a bark-coloured
            // tuft just past the second one's end.
            Seg(f, -1, new V3(0.1f, 0.3f, -0.72f), new V3(0.18f, 0.08f, -0.86f), 0.06f, skin);
            Ball(f, -1, new V3(0.2f, 0.06f, -0.9f), new V3(0.16f, 0.12f, 0.2f), bark);
            return f;
        }

        // ================================================================ giant
        // taller and broader: a draping cloak over the torso, a shoulder-cloak,
        // a heavy dark cap on the head, a club over one shoulder.
        public static Figure Giant()
        {
            // Built from the bottom up: legs and boots, a long cloth skirt mesh, a shoulder slab,
            // the draped torso mesh, then the head and the arms.
            var f = new Figure("Giant");
            var skin = C("77726A", ClothKind.Leather, 0.2f);
            var dark = C("5E5A53", ClothKind.Leather, 0.18f);
            var hide = C("4A3F33", ClothKind.Wool, 0.05f);
            var cloth = C("4E4A3A", ClothKind.Wool, 0.08f);
            var bone = C("9C978A", ClothKind.Wool, 0.05f);
            var leaf = C("4E3B28", ClothKind.Wood, 0.2f);

            // Two legs at x ±0.17 that widen to ±0.187 at the ankle, each with a rounded-box boot
            // and a hide ball wrapped round it at shin height.
            foreach (var sx in new[] { -0.17f, 0.17f })
            {
                Seg(f, -1, new V3(sx, 0.85f, 0), new V3(sx * 1.1f, 0.12f, 0.02f), 0.24f, dark);
                f.RBox(-1, new V3(sx * 1.1f, 0.06f, 0.08f), new V3(0.22f, 0.12f, 0.34f), 0.05f, hide);
                Ball(f, -1, new V3(sx * 1.1f, 0.3f, 0.02f), new V3(0.3f, 0.22f, 0.3f), hide);
            }
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.4f, 0.72f), new V2(0.36f, 1.05f),
                new V2(0.4f, 1.4f), new V2(0.22f, 1.55f) }, 28, 7, 0.06f), -1, V3.Zero, cloth);
            // shoulder-cloak
            f.RBox(-1, new V3(0, 1.0f, 0.02f), new V3(0.84f, 0.1f, 0.62f), 0.04f,
                C("2F271E", ClothKind.Leather, 0.3f));
            // torso: draped cloak
            f.AddMesh(
                FigMesh.LatheFolds(new[] { new V2(0.56f, 0.90f), new V2(0.54f, 1.20f), new V2(0.50f, 1.50f), new V2(0.30f, 1.60f) }, 30, 10, 0.10f),
                -1, new V3(0f, 0f, -0.06f), hide);
            // Hide balls at x ±0.44 round off the shoulders where the cloak meets the upper arms,
            // which start at ±0.46.
            Ball(f, -1, new V3(-0.44f, 1.50f, 0), new V3(0.34f, 0.28f, 0.34f), hide);
            Ball(f, -1, new V3(0.44f, 1.50f, 0), new V3(0.34f, 0.28f, 0.34f), hide);
            // The head joint sits at y 1.76, above the top of the torso mesh.
            int head = f.Joint("Head", -1, new V3(0, 1.76f, 0.04f));
            Ball(f, head, V3.Zero, new V3(0.36f, 0.4f, 0.38f), skin);                  // head/skin
            Ball(f, head, new V3(0f, 0.12f, 0.03f), new V3(0.38f, 0.20f, 0.36f), dark); // heavy cap pushed back, exposing the face
            Seg(f, head, new V3(-0.12f, 0.06f, 0.17f), new V3(-0.02f, 0.05f, 0.19f), 0.06f, dark);
            Seg(f, head, new V3(0.12f, 0.06f, 0.17f), new V3(0.02f, 0.05f, 0.19f), 0.06f, dark);
            Eyes(f, head, new V3(0, 0.01f, 0.17f), 0.065f, 0.04f, "C9B98A", 1.1f);
            Seg(f, head, new V3(0, 0, 0.18f), new V3(0, -0.12f, 0.27f), 0.1f, skin); // nose
            Strands(f, head, new V3(0, -0.12f, 0.14f), 6, 0.12f, 0.5f, 0.07f, bone, 0.06f, 5); // beard
            // Back hair uses the same material as the beard but hangs behind the head, with a
            // negative forward value.
            Strands(f, head, new V3(0, 0.16f, -0.12f), 6, 0.15f, 0.36f, 0.06f, bone, -0.06f, 6);
            // arms: shoulder joints toward the body centre so no limb gap
            Seg(f, -1, new V3(-0.46f, 1.48f, 0), new V3(-0.56f, 1.0f, 0.06f), 0.18f, skin);
            Seg(f, -1, new V3(-0.56f, 1.0f, 0.06f), new V3(-0.56f, 0.62f, 0.12f), 0.15f, skin);
            Claw(f, -1, new V3(-0.56f, 0.62f, 0.12f), new V3(0, -1, 0.2f), 0.17f, dark);
            // The right arm bends upward: the forearm climbs from y 1.1 to 1.32, so the hand ball
            // at (0.5, 1.34, 0.46) sits by the club's lower end at (0.5, 1.2, 0.5).
            Seg(f, -1, new V3(0.46f, 1.48f, 0), new V3(0.58f, 1.1f, 0.22f), 0.18f, skin);
            Seg(f, -1, new V3(0.58f, 1.1f, 0.22f), new V3(0.5f, 1.32f, 0.42f), 0.15f, skin);
            Ball(f, -1, new V3(0.5f, 1.34f, 0.46f), new V3(0.17f, 0.15f, 0.17f), dark);
            // club across one shoulder
            Seg(f, -1, new V3(0.5f, 1.2f, 0.5f), new V3(0.42f, 2.0f, -0.25f), 0.12f, leaf);
            // The club head sits just past the top of the shaft at (0.42, 2.0, -0.25).
            Ball(f, -1, new V3(0.4f, 2.02f, -0.28f), new V3(0.26f, 0.3f, 0.26f), leaf);
            // Three twigs stepping 0.12 down the club from y 1.9, each reaching out toward +X.
            for (int i = 0; i < 3; i++) // small twigs
                Seg(f, -1, new V3(0.4f, 1.9f - i * 0.12f, -0.24f),
                    new V3(0.52f + i * 0.02f, 1.98f - i * 0.12f, -0.2f), 0.04f, leaf);
            return f;
        }

        // =============================================== forest spirit (a "rå"/huldra)
        public static Figure ForestSpirit()
        {
            var f = new Figure("ForestSpirit");
            var green = C("3E4F34", ClothKind.Linen, 0.15f);
            // The emission is set before green is first used, so every part below that takes green
            // is built from the changed value.
            green.Emission = Rgba.Hex("1F2A18").Mul(0.25f); // subtle moss light
            var skin = C("D6CCB6", ClothKind.Skin, 0.30f);
            var bark = C("5A4630", ClothKind.Linen, 0.25f);
            var wood = C("3A2C20", ClothKind.Wood, 0.15f);
            var leaf = C("6F8A4A", ClothKind.Linen, 0.30f);

            // mossy cloak + the hollow bark back
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.52f, 0f), new V2(0.40f, 0.40f),
                new V2(0.26f, 0.95f), new V2(0.20f, 1.30f), new V2(0.14f, 1.42f) }, 40, 11, 0.07f),
                -1, V3.Zero, green);
            Ball(f, -1, new V3(0, 1.22f, 0.02f), new V3(0.34f, 0.30f, 0.26f), green);
            // A thin wooden slab behind the torso at z -0.17.
            f.RBox(-1, new V3(0, 1.0f, -0.17f), new V3(0.26f, 0.62f, 0.06f), 0.03f, wood);
            // head (joint) — long straight hair
            Seg(f, -1, new V3(0, 1.48f, 0f), new V3(0f, 1.56f, 0f), 0.09f, skin); // neck
            // The head joint is pitched 6 degrees with Quat.Euler, so every part parented to it
            // tilts the same way.
            int head = f.Joint("Head", -1, new V3(0, 1.66f, 0.01f), Quat.Euler(6, 0, 0));
            Ball(f, head, V3.Zero, new V3(0.22f, 0.27f, 0.24f), skin);
            Eyes(f, head, new V3(0, 0.03f, 0.105f), 0.046f, 0.026f, "C7E6A0", 0.9f);
            Seg(f, head, new V3(0, 0f, 0.115f), new V3(0, -0.04f, 0.13f), 0.03f, skin);
            f.Add(Shape.Cube, head, new V3(0, -0.075f, 0.105f), new V3(0.04f, 0.008f, 0.01f),
                MaterialSpec.Solid(Rgba.Hex("5A3A32"), 0.4f)); // small mouth
            Ball(f, head, new V3(0, 0.07f, -0.03f), new V3(0.26f, 0.20f, 0.27f), bark); // hair cap
            // Two four-strand locks at x ±0.08 with length 1.0 fall far down the back; seeds 8 and
            // 9 keep the two sides from being identical copies.
            Strands(f, head, new V3(-0.08f, 0.06f, -0.1f), 4, 0.06f, 1.0f, 0.07f, bark, -0.12f, 8);
            Strands(f, head, new V3(0.08f, 0.06f, -0.1f), 4, 0.06f, 1.0f, 0.07f, bark, -0.12f, 9);
            // a wreath of twigs and leaves around the head (ring of small segments)
            for (int i = 0; i < 7; i++)
            {
                // Seven twigs spread over angles from -1.3 to 1.3 radians across the front of the
                // head: i = 3 gives a = 0, a point straight ahead at (0, 0.12, 0.10).
                float a = (i / 6f - 0.5f) * 2.6f;
                // Each twig runs from radius 0.12 at y 0.12 outward and up to the leaf point; the
                // -0.02 and -0.04 shifts on Z set the ring slightly back on the head.
                Seg(f, head, new V3((float)Math.Sin(a) * 0.12f, 0.12f, (float)Math.Cos(a) * 0.12f - 0.02f),
                    new V3((float)Math.Sin(a) * 0.18f, 0.26f, (float)Math.Cos(a) * 0.14f - 0.04f),
                    0.015f, wood);
                // A leaf sits at each twig's tip, and its second euler angle steps by 40 per leaf
                // to vary the leaves.
                Ball(f, head, new V3((float)Math.Sin(a) * 0.18f, 0.27f, (float)Math.Cos(a) * 0.14f - 0.04f),
                    new V3(0.05f, 0.025f, 0.035f), leaf, new V3(0, i * 40, 25));
            }
            // arms with the hands meeting in front
            Seg(f, -1, new V3(-0.18f, 1.36f, 0.02f), new V3(-0.22f, 1f, 0.12f), 0.08f, green);
            // The forearms end at x ±0.08, y 0.86, so the hands ball at x 0 covers the gap between
            // them.
            Seg(f, -1, new V3(-0.22f, 1f, 0.12f), new V3(-0.08f, 0.86f, 0.24f), 0.07f, skin);
            Seg(f, -1, new V3(0.18f, 1.36f, 0.02f), new V3(0.22f, 1f, 0.12f), 0.08f, green);
            Seg(f, -1, new V3(0.22f, 1f, 0.12f), new V3(0.08f, 0.86f, 0.24f), 0.07f, skin);
            Ball(f, -1, new V3(0, 0.86f, 0.26f), new V3(0.12f, 0.08f, 0.08f), skin); // folded hands
            // branch-staff behind her
            Seg(f, -1, new V3(0, 0.5f, -0.36f), new V3(0.08f, 0.18f, -0.56f), 0.06f,
                C("6E5130", ClothKind.Wool, -1));
            // Placed by the staff's lower end at (0.08, 0.18, -0.56).
            Ball(f, -1, new V3(0.1f, 0.12f, -0.6f), new V3(0.1f, 0.12f, 0.1f),
                C("3A2A1C", ClothKind.Wool, -1)); // pack by the roots
            return f;
        }

        // ================================================================== nix
        // upper half raised out of the water: water-sheened skin, weed-dark hair,
        // playing a fiddle
        public static Figure Nix()
        {
            var f = new Figure("Nix");
            var skin = Wet("8AA39A", 0.72f);
            var weed = C("1F3A30", ClothKind.Linen, 0.65f);
            var stone = C("55574F", ClothKind.Leather, 0.35f);
            // a shallow water-disc around the figure
            var swirl = f.Add(Shape.Sphere, -1, new V3(0, 0.10f, 0),
                new V3(1.5f, 0.16f, 1.5f), MaterialSpec.Clear(new Rgba(0.32f, 0.50f, 0.55f, 0.5f)),
                name: "Swirl");
            // The Swirl name and tag mark the water disc: a sphere flattened to 0.16 high and 1.5
            // wide in a Clear material at half alpha.
            f.Parts[swirl].Tag = "Swirl";
            // the stones he sits on
            Ball(f, -1, new V3(0, 0.34f, -0.05f), new V3(0.9f, 0.58f, 0.78f), stone);
            Ball(f, -1, new V3(0.30f, 0.20f, 0.25f), new V3(0.4f, 0.30f, 0.36f), stone);
            Seg(f, -1, new V3(0, 0.72f, -0.05f), new V3(0, 1.3f, 0), 0.34f, skin);    // torso
            // legs down into the water
            foreach (var sx in new[] { -0.12f, 0.12f })
            {
                // The thighs run forward from the stones to knees at x ±0.168, z 0.42; the shins
                // drop to y 0.12, into the water disc.
                Seg(f, -1, new V3(sx, 0.7f, 0), new V3(sx * 1.4f, 0.66f, 0.42f), 0.14f, skin);
                Seg(f, -1, new V3(sx * 1.4f, 0.66f, 0.42f), new V3(sx * 1.5f, 0.12f, 0.56f), 0.11f, skin);
            }
            // head (joint)
            int head = f.Joint("Head", -1, new V3(0, 1.50f, 0.02f), Quat.Euler(10, -15, -8));
            // The joint's Quat.Euler(10, -15, -8) tilts and turns the head, and every part below
            // that uses head inherits that rotation.
            Ball(f, head, V3.Zero, new V3(0.24f, 0.29f, 0.25f), skin);
            Eyes(f, head, new V3(0, 0.03f, 0.11f), 0.05f, 0.030f, "BFEFE6", 1.3f);
            Seg(f, head, new V3(0, 0.01f, 0.12f), new V3(0, -0.05f, 0.14f), 0.035f, skin);
            Ball(f, head, new V3(0, 0.08f, -0.02f), new V3(0.27f, 0.18f, 0.28f), weed); // dark hair
            // Seven long strands behind the head and four short ones under the chin, with seeds 11
            // and 12.
            Strands(f, head, new V3(0, 0.06f, -0.1f), 7, 0.12f, 0.6f, 0.06f, weed, -0.1f, 11);
            Strands(f, head, new V3(0, -0.09f, 0.09f), 4, 0.06f, 0.32f, 0.05f, weed, 0.05f, 12);
            // left arm holding the fiddle up at the shoulder
            var fiddle = C("6B3A1C", ClothKind.Wood, 0.6f);
            // The left arm's two segments share the elbow point (-0.30, 1.25, 0.22) and raise the
            // hand up by the fiddle.
            Seg(f, -1, new V3(-0.17f, 1.3f, 0), new V3(-0.30f, 1.25f, 0.22f), 0.1f, skin);
            Seg(f, -1, new V3(-0.30f, 1.25f, 0.22f), new V3(-0.36f, 1.42f, 0.38f), 0.08f, skin);
            // The fiddle body is a capsule flattened to 0.06 deep and turned by euler (65, 0, -55)
            // so it lies against the left shoulder.
            f.Add(Shape.Capsule, -1, new V3(-0.16f, 1.36f, 0.24f), new V3(0.16f, 0.17f, 0.06f), fiddle,
                new V3(65, 0, -55));
            Seg(f, -1, new V3(-0.22f, 1.4f, 0.32f), new V3(-0.4f, 1.48f, 0.48f), 0.03f,
                C("2A1A10", ClothKind.Wood, 0.5f)); // fiddle neck
            // right arm drawing the bow across the strings
            Seg(f, -1, new V3(0.17f, 1.3f, 0), new V3(0.34f, 1.05f, 0.2f), 0.1f, skin);
            Seg(f, -1, new V3(0.34f, 1.05f, 0.2f), new V3(0.16f, 1.22f, 0.34f), 0.08f, skin);
            // The bow is a 0.014-thick capsule running from near the right hand at (0.16, 1.22,
            // 0.34) across to x -0.3 by the fiddle.
            Seg(f, -1, new V3(0.24f, 1.14f, 0.36f), new V3(-0.3f, 1.4f, 0.36f), 0.014f,
                MaterialSpec.Solid(Rgba.Hex("D9CFB8"), 0.30f)); // bow
            return f;
        }

        // ===================================================================== sea maiden
        public static Figure SeaMaiden()
        {
            var f = new Figure("SeaMaiden");
            var skin = Wet("C9D2C8", 0.6f);
            var weed = C("3E4A3A", ClothKind.Linen, 0.6f);
            var coral = C("6F8C8A", ClothKind.Linen, 0.55f);
            var scale = C("3F5E5A", ClothKind.Leather, 0.7f);
            // The same Swirl disc as the Nix, slightly wider and higher, with alpha 0.55.
            var swirl = f.Add(Shape.Sphere, -1, new V3(0, 0.12f, 0), new V3(1.6f, 0.18f, 1.6f),
                MaterialSpec.Clear(new Rgba(0.3f, 0.48f, 0.52f, 0.55f)), name: "Swirl");
            f.Parts[swirl].Tag = "Swirl";
            // the fish body: a lathed scaly tail
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.42f, 0f), new V2(0.34f, 0.4f),
                new V2(0.24f, 0.9f), new V2(0.20f, 1.18f) }, 34, 9, 0.08f), -1, V3.Zero, scale);
            // coral upper body
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.30f, 1.0f), new V2(0.30f, 1.22f),
                new V2(0.20f, 1.40f) }, 30, 7, 0.08f), -1, V3.Zero, coral);
            // The neck bridges the top of the upper-body mesh and the head joint above it.
            Seg(f, -1, new V3(0, 1.4f, 0f), new V3(0, 1.52f, 0), 0.09f, skin); // neck
            // The head joint is tilted by Quat.Euler(4, 10, 4), and every part parented to head
            // follows that tilt.
            int head = f.Joint("Head", -1, new V3(0, 1.64f, 0.02f), Quat.Euler(4, 10, 4));
            Ball(f, head, V3.Zero, new V3(0.22f, 0.27f, 0.23f), skin);
            Eyes(f, head, new V3(0, 0.03f, 0.10f), 0.046f, 0.026f, "CFF6F0", 1.1f);
            Seg(f, head, new V3(0, 0f, 0.11f), new V3(0, -0.04f, 0.125f), 0.028f, skin);
            Ball(f, head, new V3(0, 0.07f, -0.02f), new V3(0.25f, 0.19f, 0.26f), weed); // crown
            Strands(f, head, new V3(0, 0.04f, -0.1f), 8, 0.12f, 1.05f, 0.06f, weed, -0.14f, 21); // hair to the tail
            // Two short two-strand locks at the sides of the face, x ±0.11, falling forward with
            // seeds 22 and 23.
            Strands(f, head, new V3(-0.11f, 0.02f, 0.02f), 2, 0.02f, 0.6f, 0.05f, weed, 0.1f, 22);
            Strands(f, head, new V3(0.11f, 0.02f, 0.02f), 2, 0.02f, 0.6f, 0.05f, weed, 0.1f, 23);
            // arms
            Seg(f, -1, new V3(-0.18f, 1.34f, 0), new V3(-0.36f, 1.0f, 0.18f), 0.07f, skin);
            // Each arm shares its elbow point between the two segments; the right forearm bends
            // back up toward the chest.
            Seg(f, -1, new V3(-0.36f, 1.0f, 0.18f), new V3(-0.42f, 0.9f, 0.42f), 0.06f, skin);
            Seg(f, -1, new V3(0.18f, 1.34f, 0), new V3(0.30f, 1.1f, 0.24f), 0.07f, skin);
            Seg(f, -1, new V3(0.30f, 1.1f, 0.24f), new V3(0.22f, 1.24f, 0.40f), 0.06f, skin);
            Seg(f, -1, new V3(0.2f, 0.12f, -0.7f), new V3(0.3f, 0.5f, -0.95f), 0.14f, scale); // tail arcing up
            // The fluke capsule sits just past the arcing tail's end at (0.3, 0.5, -0.95),
            // flattened and turned by euler (20, 30, 10).
            f.Add(Shape.Capsule, -1, new V3(0.32f, 0.64f, -1.02f), new V3(0.36f, 0.12f, 0.06f),
                scale, new V3(20, 30, 10));
            return f;
        }

        // =================================================================== ghost
        // a sheet-like, semi-transparent hang with a hood; glowing eyes
        public static Figure Ghost()
        {
            // Every material here is Clear with partial alpha apart from the Solid face hollow and
            // the glowing eyes, so the whole figure is see-through.
            var f = new Figure("Ghost");
            var sheet = MaterialSpec.Clear(new Rgba(0.82f, 0.84f, 0.82f, 0.55f));
            var shade = MaterialSpec.Clear(new Rgba(0.60f, 0.62f, 0.60f, 0.62f));
            var glowmat = MaterialSpec.Clear(new Rgba(0.86f, 0.84f, 0.78f, 0.8f));
            // Sheet is a root joint created without a position; both cloth meshes are parented to
            // it and it is tagged Sheet, so they can be moved as one. The head, eyes and arms hang
            // from the root, not from this joint.
            int all = f.Joint("Sheet", -1); f.Parts[all].Tag = "Sheet";
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.50f, 0.05f), new V2(0.40f, 0.50f),
                new V2(0.30f, 1.10f), new V2(0.30f, 1.50f), new V2(0.20f, 1.70f) },
                44, 13, 0.16f), all, V3.Zero, sheet);
            // inner pleats
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.42f, 0.90f), new V2(0.36f, 1.30f),
                new V2(0.30f, 1.62f) }, 36, 9, 0.12f), all, new V3(0, 0, -0.02f), shade);
            // The head joint is pitched 12 degrees forward and is not a child of Sheet.
            int head = f.Joint("Head", -1, new V3(0, 1.78f, 0.04f), Quat.Euler(12, 0, 0));
            // hood: thin rim swings forward
            f.AddMesh(FigMesh.Lathe(new[] { new V2(0.22f, -0.2f), new V2(0.24f, 0f),
                new V2(0.18f, 0.18f), new V2(0.06f, 0.26f), new V2(0.001f, 0.27f) }, 24, false),
                head, V3.Zero, shade);
            Ball(f, head, new V3(0, -0.02f, 0.08f), new V3(0.26f, 0.3f, 0.2f),
                MaterialSpec.Solid(Rgba.Hex("0F0F12"), 0.1f));        // black hollow
            Eyes(f, head, new V3(0, 0, 0.17f), 0.055f, 0.040f, "DDE6EE", 1.6f);
            // long arms reaching out to each side
            foreach (var sx in new[] { -1f, 1f })
            {
                // The upper arm reaches out and forward to an elbow shared with the forearm,
                // mirrored by sx.
                Seg(f, -1, new V3(sx * 0.26f, 1.5f, 0), new V3(sx * 0.36f, 1.15f, 0.30f), 0.1f, sheet);
                Seg(f, -1, new V3(sx * 0.36f, 1.15f, 0.30f), new V3(sx * 0.30f, 1.10f, 0.62f), 0.08f, sheet);
                // Four fingers per hand; i moves both ends outward (roots from 0.26 to 0.335 times
                // sx, tips from 0.24 to 0.36) and drops each tip 0.02 lower than the one before.
                for (int i = 0; i < 4; i++) // long webby fingers either way down
                    Seg(f, -1, new V3(sx * (0.30f + i * 0.025f - 0.04f), 1.10f, 0.62f),
                        new V3(sx * (0.30f + i * 0.040f - 0.06f), 1.00f - i * 0.02f, 0.82f), 0.022f, glowmat);
            }
            return f;
        }

        // ============================================================== will-o'-the-wisp
        // a hood with its face turned down, one hand holding a little lantern up
        public static Figure WillOWisp()
        {
            var f = new Figure("WillOWisp");
            var dark = C("2C2925", ClothKind.Wool, 0.05f);
            var hand = C("6E6650", ClothKind.Leather, 0.2f);
            var stick = C("3A2C1E", ClothKind.Wood, 0.2f);
            var jar = MaterialSpec.Solid(Rgba.Hex("7A6438"), 0.5f, 0.6f);
            // compact dark cloak
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.36f, 0.05f), new V2(0.32f, 0.40f),
                new V2(0.26f, 0.80f), new V2(0.14f, 1.02f) }, 36, 12, 0.20f), -1, V3.Zero, dark);
            Ball(f, -1, new V3(0, 0.98f, -0.10f), new V3(0.46f, 0.36f, 0.40f), dark); // hunched shoulders
            // The head joint sits forward at z 0.18 and is pitched 20 degrees down, so the face
            // and the hood on it tilt downward.
            int head = f.Joint("Head", -1, new V3(0, 1.06f, 0.18f), Quat.Euler(20, 0, 0));
            Ball(f, head, V3.Zero, new V3(0.22f, 0.24f, 0.24f), hand);              // face
            // deep hood over it
            f.AddMesh(FigMesh.Lathe(new[] { new V2(0.15f, -0.05f), new V2(0.14f, 0.08f),
                new V2(0.08f, 0.24f), new V2(0.001f, 0.42f) }, 18, false),
                head, new V3(0, 0.03f, -0.02f), dark, Quat.Euler(-25, 0, 0));
            Eyes(f, head, new V3(0, 0.01f, 0.11f), 0.045f, 0.03f, "F2D27A", 1.4f);
            // The nose runs down and forward, and the three short pale strands below it start at
            // its lower end.
            Seg(f, head, new V3(0, 0f, 0.11f), new V3(0, -0.08f, 0.17f), 0.05f, hand);
            Strands(f, head, new V3(0, -0.08f, 0.08f), 3, 0.04f, 0.22f, 0.03f, C("8C877A", ClothKind.Wool, -1), 0.03f, 31);
            // right arm: cloak edge up to the lantern hand
            Seg(f, -1, new V3(0.18f, 0.92f, 0.05f), new V3(0.30f, 0.78f, 0.28f), 0.07f, dark);
            // The hand claw points along (0, 0.2, 1), forward and a little up, next to the stick.
            Claw(f, -1, new V3(0.30f, 0.78f, 0.28f), new V3(0, 0.2f, 1), 0.08f, hand);
            // a long bent stick ending up in the lantern
            Seg(f, -1, new V3(0.32f, 0.5f, 0.20f), new V3(0.36f, 1.7f, 0.52f), 0.035f, stick);
            Seg(f, -1, new V3(0.36f, 1.7f, 0.52f), new V3(0.50f, 1.62f, 0.62f), 0.025f, stick);
            // the lantern itself: a tin body with a glowing bead
            f.Add(Shape.Cylinder, -1, new V3(0.52f, 1.45f, 0.64f), new V3(0.14f, 0.10f, 0.14f),
                jar);
            // The glowing bead shares the lantern cylinder's centre. It gets the GlowEye name, tag
            // and no shadows like the eyes, so with the floating light this figure has four
            // GlowEye parts.
            var wbead = f.Add(Shape.Sphere, -1, new V3(0.52f, 1.45f, 0.64f),
                new V3(0.12f, 0.16f, 0.12f), MaterialSpec.Glow(Rgba.Hex("BFE6A0"), 2.4f),
                name: "GlowEye");
            f.Parts[wbead].Tag = "GlowEye";
            f.Parts[wbead].CastShadows = false;
            // a second, free-floating wisp light
            var gl = f.Add(Shape.Sphere, -1, new V3(-0.5f, 1.3f, 0.3f),
                new V3(0.16f, 0.16f, 0.16f), MaterialSpec.Glow(Rgba.Hex("A8E0C8"), 2.2f), name: "GlowEye");
            // The floating light gets the same GlowEye treatment as the bead.
            f.Parts[gl].Tag = "GlowEye"; f.Parts[gl].CastShadows = false;
            // A larger faint Clear sphere, 0.34 across against the light's 0.16, shares the
            // floating light's centre as its halo; it has no tag.
            f.Add(Shape.Sphere, -1, new V3(-0.5f, 1.3f, 0.3f), new V3(0.34f, 0.34f, 0.34f),
                MaterialSpec.Clear(new Rgba(0.6f, 0.9f, 0.8f, 0.18f))); // the light
            // left hand down, faintly seen
            Seg(f, -1, new V3(-0.18f, 0.92f, 0.05f), new V3(-0.26f, 0.62f, 0.18f), 0.07f, dark);
            // The left hand claw points down, like most hanging hands in this file.
            Claw(f, -1, new V3(-0.26f, 0.62f, 0.18f), new V3(0, -1, 0.3f), 0.08f, hand);
            return f;
        }

        // ================================================================ tomte
        // a small sturdy grey figure in a peaked red woollen cap with a pom,
        // a white beard, and a staff beside him
        public static Figure Tomte()
        {
            // The one builder in this file that does not call Eyes, so it has no GlowEye part; its
            // eyes are two small dark balls.
            var f = new Figure("Tomte");
            var grey = C("6B675C", ClothKind.Wool, 0.05f);
            var darkGrey = C("4A463E", ClothKind.Twill, 0.08f);
            var skin = C("CDA98C", ClothKind.Skin, 0.3f);
            var white = C("B8B4AA", ClothKind.Wool, 0.05f);
            var red = C("6E2820", ClothKind.Wool, 0.08f);
            var wood = C("8C6A44", ClothKind.Wood, 0.3f);

            // stout legs
            foreach (var sx in new[] { -0.1f, 0.1f })
            {
                // Legs run from y 0.36 to 0.12; the trouser capsules below start higher and
                // overlap their tops.
                Seg(f, -1, new V3(sx, 0.36f, 0), new V3(sx, 0.12f, 0.02f), 0.12f,
                    C("8C877A", ClothKind.Wool, -1));
                // Wooden rounded-box shoes sit under each leg, shifted 0.06 forward.
                f.RBox(-1, new V3(sx, 0.05f, 0.06f), new V3(0.12f, 0.1f, 0.24f), 0.04f, wood);
            }
            // trouser legs
            Seg(f, -1, new V3(-0.1f, 0.5f, 0), new V3(-0.1f, 0.34f, 0), 0.15f, darkGrey);
            Seg(f, -1, new V3(0.1f, 0.5f, 0), new V3(0.1f, 0.34f, 0), 0.15f, darkGrey);
            // torso: stocky grey jacket widening toward the hem
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.28f, 0.38f), new V2(0.26f, 0.62f),
                new V2(0.22f, 0.90f), new V2(0.12f, 0.98f) }, 30, 8, 0.07f), -1, V3.Zero, grey);
            // A thin rounded-box belt ring around the jacket at y 0.6.
            f.RBox(-1, new V3(0, 0.6f, 0.02f), new V3(0.52f, 0.06f, 0.48f), 0.03f,
                C("2E2418", ClothKind.Leather, 0.3f)); // belt
            // head (joint): round face in the peaked cap with its pom
            int head = f.Joint("Head", -1, new V3(0, 1.06f, 0.03f));
            Ball(f, head, V3.Zero, new V3(0.26f, 0.27f, 0.26f), skin);                // face
            Seg(f, head, new V3(0, 0f, 0.12f), new V3(0, -0.07f, 0.19f), 0.08f, skin); // nose
            Seg(f, head, new V3(-0.10f, 0.06f, 0.11f), new V3(-0.02f, 0.04f, 0.13f),
                0.04f, white); // white eyebrows
            Seg(f, head, new V3(0.10f, 0.06f, 0.11f), new V3(0.02f, 0.04f, 0.13f),
                0.04f, white);
            var dot = MaterialSpec.Solid(Rgba.Hex("1E1A16"), 0.85f);
            // Eye dots at x ±0.05 on the face, just below the white brows.
            foreach (var e in new[] { -0.05f, 0.05f })
                Ball(f, head, new V3(e, 0.02f, 0.12f), new V3(0.03f, 0.022f, 0.02f), dot);
            Strands(f, head, new V3(0, -0.06f, 0.10f), 7, 0.08f, 0.46f, 0.06f, white, 0.07f, 41); // white beard
            Strands(f, head, new V3(0, 0.02f, -0.10f), 5, 0.10f, 0.18f, 0.05f, white, -0.03f, 42); // white hair
            // The cap mesh sits on the head joint at y 0.08, tilted back 10 degrees.
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.15f, 0f), new V2(0.13f, 0.12f),
                new V2(0.09f, 0.28f), new V2(0.05f, 0.40f) }, 20, 5, 0.06f), head,
                new V3(0, 0.08f, -0.01f), red, Quat.Euler(-10, 0, 0)); // peaked cap
            // A capsule from near the cap top carries the tip over sideways and back, and the pom
            // sits just past its end at (0.14, 0.38, -0.18).
            Seg(f, head, new V3(0, 0.46f, -0.08f), new V3(0.14f, 0.38f, -0.18f), 0.07f, red);
            Ball(f, head, new V3(0.16f, 0.34f, -0.2f), new V3(0.08f, 0.08f, 0.08f),
                C("8C877A", ClothKind.Wool, -1)); // pom

            // arms: grey sleeves hanging down, hands as claws
            Seg(f, -1, new V3(-0.24f, 0.86f, 0), new V3(-0.30f, 0.60f, 0.08f), 0.09f, grey);
            // The hands are claws pointing down and slightly forward, attached at each sleeve's
            // end.
            Claw(f, -1, new V3(-0.30f, 0.60f, 0.08f), new V3(0, -1, 0.2f), 0.08f, skin);
            Seg(f, -1, new V3(0.24f, 0.86f, 0), new V3(0.30f, 0.62f, 0.10f), 0.09f, grey);
            Claw(f, -1, new V3(0.30f, 0.62f, 0.10f), new V3(0, -1, 0.2f), 0.08f, skin);
            // staff going up beside him
            Seg(f, -1, new V3(0.32f, 0.04f, 0.16f), new V3(0.34f, 1.12f, 0.12f), 0.04f, wood);
            return f;
        }

        // ================================================================ devil
        // tall dark lean figure, pale collar, deep red skin, small curled horns,
        // goat beard, thin tail
        public static Figure Devil()
        {
            var f = new Figure("Devil");
            var dark = C("1C1A1E", ClothKind.Wool, 0.15f);
            var collar = C("8A7E6E", ClothKind.Linen, 0.15f);
            var flesh = MaterialSpec.Lit(Rgba.Hex("5A1E18"), Rgba.Hex("3A0E0A").Mul(0.3f), 0.35f);
            var horn = C("2A2420", ClothKind.Leather, 0.45f);
            var black = MaterialSpec.Solid(Rgba.Hex("15120F"), 0.5f);

            // legs (hips joint toward the hem so the dark robe doesn't float off)
            Seg(f, -1, new V3(-0.11f, 0.85f, 0), new V3(-0.12f, 0.12f, 0.02f), 0.15f, dark);
            Seg(f, -1, new V3(0.11f, 0.85f, 0), new V3(0.13f, 0.12f, -0.04f), 0.15f, dark);
            // The two feet differ: a rounded box on the left, and a cylinder on the right under
            // that leg's end, which is pulled back to z -0.04.
            f.RBox(-1, new V3(-0.12f, 0.05f, 0.06f), new V3(0.12f, 0.1f, 0.26f), 0.04f, black);
            f.Add(Shape.Cylinder, -1, new V3(0.13f, 0.06f, -0.02f), new V3(0.14f, 0.06f, 0.14f), black);
            // torso: tailcoat + white shirt front slit (torso as a skinned cloth tube)
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.34f, 0.32f), new V2(0.30f, 0.70f),
                new V2(0.28f, 1.20f), new V2(0.30f, 1.42f), new V2(0.16f, 1.52f) }, 36, 9, 0.07f),
                -1, V3.Zero, dark);
            // The shirt front is a slab at z 0.23; the two lapels sit just in front at 0.25 and
            // are tilted ±16 degrees on the third euler angle into a V.
            f.RBox(-1, new V3(0, 1.32f, 0.23f), new V3(0.14f, 0.30f, 0.03f), 0.01f, collar);
            // two lapels over the shirt front
            f.RBox(-1, new V3(-0.09f, 1.34f, 0.25f), new V3(0.10f, 0.32f, 0.02f), 0.01f, dark,
                new V3(-6, 0, -16));
            f.RBox(-1, new V3(0.09f, 1.34f, 0.25f), new V3(0.10f, 0.32f, 0.02f), 0.01f, dark,
                new V3(-6, 0, 16));
            // head (joint)
            int head = f.Joint("Head", -1, new V3(0, 1.70f, 0.02f));
            // The head ball uses the Lit flesh material, like the nose, hands and tail.
            Ball(f, head, V3.Zero, new V3(0.24f, 0.30f, 0.26f), flesh);
            // brows
            Seg(f, head, new V3(-0.09f, 0.07f, 0.11f), new V3(-0.02f, 0.05f, 0.13f), 0.035f, horn);
            Seg(f, head, new V3(0.09f, 0.07f, 0.11f), new V3(0.02f, 0.05f, 0.13f), 0.035f, horn);
            Eyes(f, head, new V3(0, 0.025f, 0.115f), 0.048f, 0.030f, "FFB23A", 1.6f);
            Seg(f, head, new V3(0, 0f, 0.12f), new V3(0, -0.07f, 0.15f), 0.04f, flesh);
            Seg(f, head, new V3(0, -0.12f, 0.10f), new V3(0, -0.26f, 0.14f), 0.045f, horn);      // goat beard
            // Each horn is three chained segments thinning from 0.07 to 0.035, mirrored by sx; the
            // last one bends down and back.
            foreach (var sx in new[] { -1f, 1f }) // small curled horns
            {
                Seg(f, head, new V3(sx * 0.08f, 0.11f, 0.02f), new V3(sx * 0.17f, 0.17f, -0.03f), 0.07f, horn);
                Seg(f, head, new V3(sx * 0.17f, 0.17f, -0.03f), new V3(sx * 0.21f, 0.12f, -0.12f), 0.05f, horn);
                Seg(f, head, new V3(sx * 0.21f, 0.12f, -0.12f), new V3(sx * 0.18f, 0.04f, -0.14f), 0.035f, horn);
            }
            // arms: claws (shoulders pulled in so the coat sits on both)
            Seg(f, -1, new V3(-0.3f, 1.46f, 0), new V3(-0.36f, 1.06f, 0.08f), 0.1f, dark);
            Claw(f, -1, new V3(-0.36f, 1.06f, 0.08f), new V3(0, -1, 0.2f), 0.09f, flesh);
            // The right arm is raised: the forearm climbs to (0.26, 1.3, 0.36) and the claw there
            // points along (-0.3, 0.4, 1), forward and inward.
            Seg(f, -1, new V3(0.3f, 1.46f, 0), new V3(0.36f, 1.16f, 0.2f), 0.1f, dark);
            Seg(f, -1, new V3(0.36f, 1.16f, 0.2f), new V3(0.26f, 1.3f, 0.36f), 0.08f, dark);
            Claw(f, -1, new V3(0.26f, 1.3f, 0.36f), new V3(-0.3f, 0.4f, 1), 0.09f, flesh);
            // tail curling around behind, pointed tip
            Seg(f, -1, new V3(0, 0.62f, -0.3f), new V3(0.12f, 0.28f, -0.6f), 0.04f, flesh);
            Seg(f, -1, new V3(0.12f, 0.28f, -0.6f), new V3(0.30f, 0.20f, -0.72f), 0.035f, flesh);
            // A flattened cube just past the tail's end, turned by euler (0, 40, 45), forms the
            // pointed tip.
            f.Add(Shape.Cube, -1, new V3(0.34f, 0.20f, -0.75f), new V3(0.10f, 0.10f, 0.02f),
                flesh, new V3(0, 40, 45));
            return f;
        }

        // ================================================================= witch
        // black cloak + tall pointed hat, ash hair, green skin, a long nose,
        // a broom in one claw and a toad at her side
        public static Figure Witch()
        {
            // A robe and capelet mesh, a hunched back, then the head joint with the face, hair and
            // hat, then the arms, broom and toad.
            var f = new Figure("Witch");
            var black = C("26222A", ClothKind.Wool, 0.1f);
            var dark = C("4A3E46", ClothKind.Wool, 0.08f);
            var green = C("9AA184", ClothKind.Skin, 0.3f); // warm green skin
            var red = C("7A766E", ClothKind.Linen, 0.2f); // ash blonde hair
            // robe + capelet
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.50f, 0f), new V2(0.38f, 0.50f),
                new V2(0.26f, 1.10f), new V2(0.16f, 1.30f) }, 40, 11, 0.09f), -1, V3.Zero, black);
            // The capelet mesh is shifted 0.02 forward over the robe.
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.34f, 0.92f), new V2(0.32f, 1.14f),
                new V2(0.20f, 1.34f) }, 30, 9, 0.12f), -1, new V3(0, 0, 0.02f), dark);
            Ball(f, -1, new V3(0, 1.28f, -0.12f), new V3(0.36f, 0.28f, 0.30f), black); // hunched
            // The head joint is pitched 18 degrees forward, out in front of the hunched back at z
            // 0.12.
            int head = f.Joint("Head", -1, new V3(0, 1.46f, 0.12f), Quat.Euler(18, 0, 0));
            Ball(f, head, V3.Zero, new V3(0.23f, 0.27f, 0.25f), green);
            // long witch-nose
            Seg(f, head, new V3(0, 0f, 0.11f), new V3(0, -0.06f, 0.24f), 0.06f, green);
            Seg(f, head, new V3(0, -0.06f, 0.24f), new V3(0, -0.11f, 0.22f), 0.045f, green);
            Ball(f, head, new V3(0.02f, -0.03f, 0.20f), new V3(0.03f, 0.03f, 0.03f),
                C("6E7458", ClothKind.Skin, -1)); // warts
            Seg(f, head, new V3(0, -0.10f, 0.06f), new V3(0, -0.16f, 0.12f), 0.05f, green); // chin
            Eyes(f, head, new V3(0, 0.035f, 0.11f), 0.05f, 0.030f, "C9F27A", 1.4f);
            // Eight strands at the back of the head with seed 51.
            Strands(f, head, new V3(0, 0.04f, -0.08f), 8, 0.14f, 0.5f, 0.045f, red, -0.04f, 51);
            // hat: a wide brim + tall drooping cone
            f.AddMesh(FigMesh.Brim(0.12f, 0.33f, 0.05f, 0.014f, 28), head,
                new V3(0, 0.10f, 0), black, Quat.Euler(-6, 0, 8));
            // The cone uses the same head offset as the brim but tilts further, (-24, 0, 10)
            // against (-6, 0, 8), so it leans back and sideways.
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.14f, 0f), new V2(0.11f, 0.20f),
                new V2(0.06f, 0.40f), new V2(0.01f, 0.58f) }, 20, 4, 0.08f), head,
                new V3(0, 0.10f, -0.01f), black, Quat.Euler(-24, 0, 10));
            // right arm holding the broom, hand a claw (shoulder pulled in)
            Seg(f, -1, new V3(0.22f, 1.26f, 0.02f), new V3(0.34f, 0.96f, 0.16f), 0.07f, black);
            // The broom hand claw points along (0, -0.3, 1), forward and slightly down, next to
            // the stick.
            Claw(f, -1, new V3(0.34f, 0.96f, 0.16f), new V3(0, -0.3f, 1), 0.07f, green);
            // broom: dark stick + pale brush end
            Seg(f, -1, new V3(0.4f, 0.06f, 0.1f), new V3(0.36f, 1.5f, 0.2f), 0.04f,
                C("5A4630", ClothKind.Wood, 0.2f));
            // The brush mesh is placed at (0.41, -0.02, 0.1), by the stick's lower end.
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.02f, 0.5f), new V2(0.13f, 0.28f), new V2(0.17f, 0f) }, 22, 14, 0.30f), -1, new V3(0.41f, -0.02f, 0.1f), C("8A7448", ClothKind.Twill, -1));
            // left arm down
            Seg(f, -1, new V3(-0.22f, 1.26f, 0.02f), new V3(-0.30f, 0.92f, 0.10f), 0.07f, black);
            // The left claw hangs down at the end of the left sleeve.
            Claw(f, -1, new V3(-0.30f, 0.92f, 0.10f), new V3(0, -1, 0.2f), 0.07f, green);
            // the toad at her side
            Ball(f, -1, new V3(-0.32f, 0.72f, 0.14f), new V3(0.14f, 0.18f, 0.12f),
                C("5E4A32", ClothKind.Leather, 0.25f)); // brown-olive body
            return f;
        }

        // =========================================================== kelpie horse
        // a wet grey water-horse standing in its pool: raised head with a long
        // snout, dark mane and tail
        public static Figure KelpieHorse()
        {
            var f = new Figure("KelpieHorse");
            var water = Wet("B4B8B0", 0.6f);                  // cold grey horse
            var wet = Wet("8E938A", 0.55f);
            var foam = C("2A4236", ClothKind.Linen, 0.6f);    // muted mane/tail
            var dark = MaterialSpec.Solid(Rgba.Hex("2A2A26"), 0.4f);
            // the still pool it came from
            var swirl = f.Add(Shape.Sphere, -1, new V3(0, 0.05f, 0), new V3(2.2f, 0.1f, 2.6f),
                MaterialSpec.Clear(new Rgba(0.32f, 0.5f, 0.55f, 0.45f)), name: "Swirl");
            // The largest Swirl pool in the file, 2.2 by 2.6 and only 0.1 high, at alpha 0.45.
            f.Parts[swirl].Tag = "Swirl";
            // body + raised neck and head
            Seg(f, -1, new V3(0, 1.2f, -0.6f), new V3(0, 1.25f, 0.55f), 0.66f, water);
            Ball(f, -1, new V3(0, 1.22f, 0.62f), new V3(0.6f, 0.68f, 0.5f), water);
            // The neck rises to (0, 1.98, 1.02), and the head joint sits just beyond that end,
            // pitched 40 degrees.
            Seg(f, -1, new V3(0, 1.45f, 0.7f), new V3(0, 1.98f, 1.02f), 0.30f, water);
            int head = f.Joint("Head", -1, new V3(0, 2.04f, 1.1f), Quat.Euler(40, 0, 0));
            Seg(f, head, V3.Zero, new V3(0, -0.12f, 0.5f), 0.24f, water); // long horse snout
            Ball(f, head, new V3(0, -0.14f, 0.54f), new V3(0.20f, 0.18f, 0.20f), wet);
            // The eyes are set wide at ±0.12, on the sides of the head.
            Eyes(f, head, new V3(0, 0.04f, 0.14f), 0.12f, 0.045f, "D8F2EC", 1.2f);
            Seg(f, head, new V3(-0.07f, 0.1f, -0.04f), new V3(-0.09f, 0.2f, -0.1f), 0.04f, water); // ears back
            Seg(f, head, new V3(0.07f, 0.1f, -0.04f), new V3(0.09f, 0.2f, -0.1f), 0.04f, water);
            // mane down the neck
            for (int i = 0; i < 6; i++)
                Seg(f, -1, new V3(0, 1.98f - i * 0.1f, 0.98f - i * 0.06f),
                    new V3(i % 2 == 0 ? -0.08f : 0.08f, 1.6f - i * 0.1f, 0.84f - i * 0.08f),
                    0.06f, foam);
            // legs: darker wet lower legs meeting the pool; hooves
            foreach (var f0 in new[] { new V3(-0.2f, 0, 0.5f), new V3(0.2f, 0, 0.42f),
                new V3(-0.2f, 0, -0.5f), new V3(0.2f, 0, -0.56f) })
            {
                // Each entry in the array is a hip point, and only its X and Z are used. The upper
                // leg runs from body height 1.0 to a knee at 0.5 nudged 0.04 forward, the lower
                // leg returns to the hip's Z at 0.1, and the hoof cylinder sits at 0.05.
                Seg(f, -1, new V3(f0.X, 1.0f, f0.Z), new V3(f0.X, 0.5f, f0.Z + 0.04f), 0.16f, water);
                Seg(f, -1, new V3(f0.X, 0.5f, f0.Z + 0.04f), new V3(f0.X, 0.1f, f0.Z), 0.10f, wet);
                f.Add(Shape.Cylinder, -1, new V3(f0.X, 0.05f, f0.Z + 0.01f), new V3(0.14f, 0.05f, 0.16f), dark);
            }
            // tail
            Strands(f, -1, new V3(0, 1.28f, -0.88f), 5, 0.06f, 0.95f, 0.06f, foam, -0.2f, 61);
            return f;
        }

        // ====================================================================== lindworm
        // a dragon-serpent coiled on the ground: horns, glowing eyes, heavy
        // scales, head raised at the end of the body
        public static Figure Lindworm()
        {
            var f = new Figure("Lindworm");
            var scale = C("2E3A2A", ClothKind.Leather, 0.5f);
            var belly = C("6E6A4E", ClothKind.Leather, 0.4f);
            var gold = C("3A2A1E", ClothKind.Wool, 0.1f);
            var teeth = MaterialSpec.Solid(Rgba.Hex("D8D0B8"), 0.5f);
            // a scaled tube along a spiral spine path that coils inward and
            // then rises up toward the head
            static V3 P(float t)
            {
                // Spine path for t in 0..1. Up to t 0.62 it is a spiral: the angle is 9.5t
                // radians, the radius shrinks from 0.85 by 0.55t and the height climbs from 0.16.
                // After that the X swing narrows to zero, while Y rises 3.6 per unit of t and Z
                // moves forward.
                float a = t * 9.5f, r = 0.85f - t * 0.55f;
                // Example: t = 0 gives (0.85, 0.16, 0); t = 1 gives a radius of 0.30 and a
                // narrowing factor of 0.24, so about (-0.07, 1.72, 0.49), which is the top of the
                // raised neck.
                return t < 0.62f
                    ? new V3((float)Math.Cos(a) * r, 0.16f + t * 0.3f, (float)Math.Sin(a) * r)
                    : new V3((float)Math.Cos(a) * r * (1 - (t - 0.62f) * 2), 0.35f
                        + (t - 0.62f) * 3.6f, 0.15f + (t - 0.62f) * 0.9f);
            }
            // prev is unused on the first pass, because the link is skipped at s = 0; after the
            // loop it equals P(1), which places the head.
            V3 prev = default;
            // 26 samples, with t from 0 to 1 in steps of 1/25.
            for (int s = 0; s < 26; s++)
            {
                float t = s / 25f;
                var p = P(t);
                // The body radius tapers from 0.34 at the base of the coil to 0.22 at the neck.
                float r = 0.34f - t * 0.12f;
                Ball(f, -1, p, new V3(r, r, r), scale);
                // The belly ball is 80% of the scale ball and shifted down and forward by 18% of
                // r.
                Ball(f, -1, p + new V3(0, -r * 0.18f, r * 0.18f), new V3(r * 0.8f, r * 0.7f, r * 0.8f), belly);
                // A capsule joins each sample to the one before it, 25 in all, so the chain of
                // balls has no gaps.
                if (s > 0) Seg(f, -1, prev, p, r * 0.95f, scale);
                // Every third sample, s = 0, 3, ..., 24, adds a spine cone on top: 9 cones. The
                // body comes to 52 balls, 25 links and 9 cones.
                if (s % 3 == 0) Seg(f, -1, p + new V3(0, r * 0.45f, 0), p + new V3(0, r * 0.75f, -0.06f), 0.06f, gold); // spine cones
                prev = p;
            }
            // head on a long neck, raised
            int head = f.Joint("Head", -1, prev + new V3(0, 0.12f, 0.1f), Quat.Euler(20, 0, 0));
            // The skull ball is longer along Z than it is high, the base for the snout and jaw.
            Ball(f, head, V3.Zero, new V3(0.36f, 0.30f, 0.44f), scale); // skull
            Seg(f, head, new V3(0, 0f, 0.12f), new V3(0, 0f, 0.42f), 0.22f, scale); // snout
            Seg(f, head, new V3(0, -0.12f, 0.08f), new V3(0, -0.30f, 0.34f), 0.15f, belly); // jaw
            // Four teeth at x -0.06 to 0.06 in steps of 0.04, alternating between z 0.36 and 0.28.
            for (int j = 0; j < 4; j++) // teeth along the jaw
                Seg(f, head, new V3(-0.06f + j * 0.04f, -0.06f, 0.36f - (j % 2) * 0.08f),
                    new V3(-0.06f + j * 0.04f, -0.15f, 0.36f - (j % 2) * 0.08f), 0.02f, teeth);
            // two forward-swept horns
            Seg(f, head, new V3(-0.15f, 0.12f, 0.06f), new V3(-0.06f, 0.100f, 0.22f), 0.07f, scale);
            Seg(f, head, new V3(0.15f, 0.12f, 0.06f), new V3(0.06f, 0.100f, 0.22f), 0.07f, scale);
            // glowing eyes
            Eyes(f, head, new V3(0, 0.080f, 0.16f), 0.11f, 0.035f, "F2C04A", 1.6f);
            // head mane (a few bent strands)
            Strands(f, head, new V3(0, 0.12f, -0.12f), 6, 0.12f, 0.4f, 0.05f, gold, -0.16f, 71);
            // horns swept back
            Seg(f, head, new V3(-0.12f, 0.12f, -0.06f), new V3(-0.20f, 0.18f, -0.34f), 0.05f, belly);
            Seg(f, head, new V3(0.12f, 0.12f, -0.06f), new V3(0.20f, 0.18f, -0.34f), 0.05f, belly);
            return f;
        }

        // ============================================================== gloso
        // a big low grey blob of a beast: four stubby legs, a flat snout,
        // pointed ears, glowing orange eyes and a wiry ridge along the back
        public static Figure Gloso()
        {
            // A low quadruped: a long body ball, a front ball, then the head joint ahead of it,
            // with no neck part.
            var f = new Figure("Gloso");
            var grey = C("2F2A25", ClothKind.Wool, 0.08f);
            var soot = C("4A3F38", ClothKind.Leather, 0.25f);
            var wire = MaterialSpec.Solid(Rgba.Hex("6E6A64"), 0.7f, 0.6f);
            // a roundish body
            Ball(f, -1, new V3(0, 0.78f, 0), new V3(0.9f, 0.86f, 1.6f), grey);
            // head sunk into the body's front, no visible neck
            Ball(f, -1, new V3(0, 0.82f, 0.62f), new V3(0.8f, 0.8f, 0.7f), grey);
            // The head joint sits at the front of the body, pitched 14 degrees.
            int head = f.Joint("Head", -1, new V3(0, 0.82f, 1.02f), Quat.Euler(14, 0, 0));
            Ball(f, head, V3.Zero, new V3(0.56f, 0.5f, 0.60f), grey);
            Seg(f, head, new V3(0, -0.06f, 0.20f), new V3(0, -0.12f, 0.48f), 0.3f, soot); // flat snout
            // The disc cylinder is rotated 80 degrees about the first axis to face forward at the
            // snout's end.
            f.Add(Shape.Cylinder, head, new V3(0, -0.13f, 0.6f), new V3(0.22f, 0.02f, 0.2f), soot,
                new V3(80, 0, 0)); // flat snout disc, wider than the snout
            // wire jaw lines
            Seg(f, head, new V3(-0.12f, -0.18f, 0.32f), new V3(-0.16f, -0.04f, 0.42f), 0.04f, wire);
            Seg(f, head, new V3(0.12f, -0.18f, 0.32f), new V3(0.16f, -0.04f, 0.42f), 0.04f, wire);
            // Large, wide-set eyes at ±0.14 with the strongest glow in the file, 2.0.
            Eyes(f, head, new V3(0, 0.10f, 0.24f), 0.14f, 0.07f, "FF8A2A", 2.0f);
            // pointed ears set wide
            Seg(f, head, new V3(-0.20f, 0.20f, 0.02f), new V3(-0.32f, 0.36f, 0.12f), 0.10f, soot);
            Seg(f, head, new V3(0.20f, 0.20f, 0.02f), new V3(0.32f, 0.36f, 0.12f), 0.10f, soot);
            // wiry ridge along the back
            for (int i = 0; i < 11; i++)
                f.Add(Shape.Cube, -1, new V3(0, 1.22f - Math.Abs(i - 5) * 0.025f, -0.7f + i * 0.14f),
                    new V3(0.03f, 0.22f - Math.Abs(i - 5) * 0.012f, 0.1f), wire, new V3(-20, 0, 0));
            // four stubby legs with dark feet
            foreach (var p in new[] { new V3(-0.26f, 0, 0.5f), new V3(0.26f, 0, 0.5f),
                new V3(-0.26f, 0, -0.5f), new V3(0.26f, 0, -0.5f) })
            {
                // Each leg drops from y 0.5 to 0.08, slightly forward, and a dark rounded-box foot
                // sits under it, 0.06 forward of the hip point.
                Seg(f, -1, new V3(p.X, 0.5f, p.Z), new V3(p.X, 0.08f, p.Z + 0.04f), 0.18f, grey);
                f.RBox(-1, new V3(p.X, 0.04f, p.Z + 0.06f), new V3(0.14f, 0.08f, 0.16f), 0.03f,
                    MaterialSpec.Solid(Rgba.Hex("1A1714"), 0.4f));
            }
            // a short dark tail
            Seg(f, -1, new V3(0, 0.9f, -0.78f), new V3(0.08f, 0.7f, -0.92f), 0.05f, soot);
            return f;
        }

        // ================================================================= werewolf
        // a big grey wolf standing upright: grey pelt, tan chest, a long
        // muzzle with bared fangs, pointed ears and copper glowing eyes
        public static Figure Werewolf()
        {
            // Hind legs with paw claws, a barrel body and chest, shoulders, the head joint with
            // muzzle, fangs, eyes and ears, then the front legs and the tail.
            var f = new Figure("Werewolf");
            var pelt = C("3C3832", ClothKind.Wool, 0.06f);
            var tan = C("6A645A", ClothKind.Wool, 0.06f);
            var chest = C("6E6450", ClothKind.Linen, 0.1f);
            var lamp = MaterialSpec.Solid(Rgba.Hex("141210"), 0.7f);
            var fang = MaterialSpec.Solid(Rgba.Hex("D8D0B8"), 0.5f);
            // hind legs: thigh, shin, hock, foot
            foreach (var sx in new[] { -0.16f, 0.16f })
            {
                // The hind legs zigzag: the thigh runs forward to a knee at z 0.12, the shin runs
                // back to the hock at z -0.06, then forward again to the foot. Each bend point is
                // shared with the next segment.
                Seg(f, -1, new V3(sx, 0.92f, -0.02f), new V3(sx, 0.56f, 0.12f), 0.20f, pelt);
                Seg(f, -1, new V3(sx, 0.56f, 0.12f), new V3(sx, 0.20f, -0.06f), 0.14f, pelt);
                Seg(f, -1, new V3(sx, 0.20f, -0.06f), new V3(sx, 0.05f, 0.12f), 0.10f, pelt);
                // The paws point along +Z, which is parallel to Z, so Claw spreads the blades
                // along its X fallback.
                Claw(f, -1, new V3(sx, 0.05f, 0.12f), new V3(0, 0, 1), 0.10f, tan);
            }
            // heavy barrel body: grey pelt with a tan chest in front
            Seg(f, -1, new V3(0, 0.96f, -0.04f), new V3(0, 1.42f, 0.16f), 0.5f, pelt); // barrel
            f.AddMesh(FigMesh.LatheFolds(new[] { new V2(0.27f, 0.95f), new V2(0.26f, 1.15f), new V2(0.22f, 1.30f) }, 24, 13, 0.22f), -1, new V3(0, 0, 0.02f), chest); // tan prow under the chest
            Ball(f, -1, new V3(0, 1.36f, 0.22f), new V3(0.4f, 0.36f, 0.3f), tan); // chest above the prow
            // shoulders; the head joint pitches a little (Quat.Euler(10))
            Ball(f, -1, new V3(0, 1.62f, 0.06f), new V3(0.52f, 0.30f, 0.42f), pelt);
            // The head joint sits in front of the shoulder ball, pitched 10 degrees, and every
            // part below that uses head follows it.
            int head = f.Joint("Head", -1, new V3(0, 1.68f, 0.32f), Quat.Euler(10, 0, 0));
                        Ball(f, head, V3.Zero, new V3(0.30f, 0.28f, 0.32f), pelt);
            // long muzzle
            Seg(f, head, new V3(0, -0.04f, 0.10f), new V3(0, -0.08f, 0.38f), 0.16f, tan);
            Ball(f, head, new V3(0, -0.06f, 0.42f), new V3(0.06f, 0.05f, 0.05f), lamp); // black wet nose
            // lower jaw
            Seg(f, head, new V3(0, -0.14f, 0.12f), new V3(0, -0.20f, 0.32f), 0.09f, pelt);
            // Two fangs at x ±0.04 hang down from under the muzzle toward the lower jaw.
            for (int i = 0; i < 2; i++)
                Seg(f, head, new V3(i == 0 ? -0.04f : 0.04f, -0.08f, 0.32f),
                    new V3(i == 0 ? -0.04f : 0.04f, -0.16f, 0.3f), 0.02f, fang);
                                    // The eyes sit above the muzzle root, 0.07 to each side.
                                    Eyes(f, head, new V3(0, 0.05f, 0.14f), 0.07f, 0.040f, "F2C84A", 1.8f);
            // tall sharp ears
            Seg(f, head, new V3(-0.10f, 0.12f, -0.02f), new V3(-0.14f, 0.30f, -0.06f), 0.07f, pelt);
            Seg(f, head, new V3(0.10f, 0.12f, -0.02f), new V3(0.14f, 0.30f, -0.06f), 0.07f, pelt);
            // front legs reaching down with clawed paws
            foreach (var sx in new[] { -1f, 1f })
            {
                // The front legs start at the shoulders, x ±0.26, and reach out and down to an
                // elbow shared with the forearm; each claw points along (0, -1, 0.4).
                Seg(f, -1, new V3(sx * 0.26f, 1.52f, 0.12f), new V3(sx * 0.40f, 1.10f, 0.30f), 0.14f, pelt);
                Seg(f, -1, new V3(sx * 0.40f, 1.10f, 0.30f), new V3(sx * 0.42f, 0.72f, 0.40f), 0.11f, pelt);
                Claw(f, -1, new V3(sx * 0.42f, 0.72f, 0.40f), new V3(0, -1, 0.4f), 0.12f, tan);
            }
            // tail sweeping down behind
            Seg(f, -1, new V3(0, 0.92f, -0.22f), new V3(0.1f, 0.50f, -0.56f), 0.12f, pelt);
            Seg(f, -1, new V3(0.1f, 0.50f, -0.56f), new V3(0.16f, 0.22f, -0.64f), 0.10f, pelt);
                        return f;
        }
    }
}
