using System;

namespace TelroRix.Shared.Figures
{
    /// <summary>
    /// Procedural proportions for people and characterful creatures.
    /// Sepia language (世界観.md §8): skin, linen, wool, felt, leather.
    /// </summary>
    public static class PeopleFigures
    {
        public const float FigureHeight = 1.85f;

        /// <summary>Warm sepia palette: darkest umber, fabric browns, bone
        /// light. Keeping it inside one hue family is what makes the cast
        /// read as the archive: a warmed photograph, not a crayon drawing.</summary>
        static readonly Rgba Sepia0 = Rgba.Hex("4E3B2A");   // deep walnut
        static readonly Rgba Sepia1 = Rgba.Hex("7A5E43");   // cloth mid-tone
        static readonly Rgba Sepia2 = Rgba.Hex("B39673");   // linen light
        static readonly Rgba Sepia3 = Rgba.Hex("E2CFAE");   // bone/highlight
        static readonly Rgba Wood = Rgba.Hex("8A5A34");
        /// <summary>Silver-lavender rim outline given to creature figures.</summary>
        public static readonly Rgba CreatureOutline = Rgba.Lerp(Rgba.Hex("AC8ED3"), Rgba.White, 0.25f);

        /// <summary>Stable per-phrase variation with no System.Random semantics baked in.</summary>
        public static int Hash(string s)
        {
            // A 31-multiplier string hash that wraps on overflow. Masking with int.MaxValue keeps
            // it non-negative, so `% 3` always gives 0–2. A null text hashes like an empty one.
            unchecked { int h = 17; foreach (var c in s ?? "") h = h * 31 + c; return h & int.MaxValue; }
        }

        /// <summary>Sepia historical figure: robed or tunicked people, hats,
        /// wide collars, with a soft handheld-photo flicker.</summary>
        public static Figure HistoricPerson(string text)
        {
            var f = new Figure("Figure") { NormalizeTo = FigureHeight, PhotoFlicker = true };
            var skin = MaterialSpec.ClothGlow(Sepia3, ClothKind.Skin, 0.15f);
            var hair = MaterialSpec.ClothGlow(Sepia0, ClothKind.Wool, 0.10f);
            var cloth = MaterialSpec.ClothGlow(Sepia1, ClothKind.Wool, 0.10f);
            var tunic = MaterialSpec.ClothGlow(Sepia2, ClothKind.Linen, 0.10f);
            // The same text always picks the same variant: 1 is the gowned clerk, 0 is the hatted
            // man with a stick, and 2 is the nightcap with an apron.
            int variant = Hash(text) % 3;

            if (variant == 1)
            {
                // long-gowned clerk/judge
                // Gathered skirts and starched collars: lathed once with the
                // ruffled folds rather than stacked straight tubes, so the long
                // gown reads as antiquated costume instead of a plastic cone.
                f.AddMesh(FigMesh.LatheFolds(new[] {
                    new V2(0.56f, 0f), new V2(0.47f, 0.35f), new V2(0.33f, 0.80f), new V2(0.24f, 1.00f), new V2(0.20f, 1.06f),
                }, 40, 9, 0.05f), -1, V3.Zero, cloth);
                f.Add(Shape.Capsule, -1, new V3(0f, 1.25f, 0f), new V3(0.38f, 0.28f, 0.30f), tunic);
                f.AddMesh(FigMesh.LatheFolds(new[] {
                    new V2(0.27f, 0.08f), new V2(0.30f, 0.20f), new V2(0.24f, 0.33f), new V2(0.12f, 0.40f),
                }, 28, 6, 0.06f), -1, new V3(0f, 1.08f, 0.01f), hair);
                f.Add(Shape.Capsule, -1, new V3(-0.24f, 1.15f, 0.05f), new V3(0.10f, 0.25f, 0.10f), tunic, new V3(0, 0, -15));
                f.Add(Shape.Capsule, -1, new V3(0.24f, 1.15f, 0.05f), new V3(0.10f, 0.25f, 0.10f), tunic, new V3(0, 0, 15));
                Hands(f, 0.29f, 0.92f, 0.09f, skin);
                Head(f, new V3(0f, 1.62f, 0f), skin, Sepia0);
                f.Add(Shape.Sphere, -1, new V3(0f, 1.68f, -0.05f), new V3(0.32f, 0.32f, 0.31f), hair);
                f.Add(Shape.Sphere, -1, new V3(0f, 1.52f, -0.08f), new V3(0.30f, 0.20f, 0.24f), hair);
            }
            else
            {
                // tunic + breeches fisherman / gentleman in a wide hat
                var breeches = MaterialSpec.ClothGlow(Sepia0, ClothKind.Twill, 0.10f);
                f.Add(Shape.Capsule, -1, new V3(-0.1f, 0.42f, 0f), new V3(0.14f, 0.42f, 0.14f), breeches);
                f.Add(Shape.Capsule, -1, new V3(0.1f, 0.42f, 0f), new V3(0.14f, 0.42f, 0.14f), breeches);
                // low leather boots (世界観.md §8)
                var boot = MaterialSpec.Cloth(Sepia0.Mul(0.7f), ClothKind.Leather, 0.45f);
                f.RBox(-1, new V3(-0.1f, 0.04f, 0.04f), new V3(0.13f, 0.08f, 0.22f), 0.035f, boot);
                f.RBox(-1, new V3(0.1f, 0.04f, 0.04f), new V3(0.13f, 0.08f, 0.22f), 0.035f, boot);
                // long coat
                f.AddMesh(FigMesh.LatheFolds(new[] {
                    new V2(0.31f, 0.55f), new V2(0.28f, 0.90f), new V2(0.255f, 1.35f), new V2(0.12f, 1.46f)
                }, 32, 7, 0.035f), -1, V3.Zero, cloth);
                var sash = MaterialSpec.ClothGlow(Sepia1.Mul(0.85f), ClothKind.Wool, 0.10f);
                f.RBox(-1, new V3(-0.07f, 1.30f, 0.235f), new V3(0.09f, 0.26f, 0.02f), 0.01f, sash, new V3(-8, 0, -14));
                f.RBox(-1, new V3(0.07f, 1.30f, 0.235f), new V3(0.09f, 0.26f, 0.02f), 0.01f, sash, new V3(-8, 0, 14));
                f.Add(Shape.Capsule, -1, new V3(-0.3f, 1.1f, 0f), new V3(0.11f, 0.30f, 0.11f), cloth, new V3(0, 0, -8));
                f.Add(Shape.Capsule, -1, new V3(0.3f, 1.1f, 0f), new V3(0.11f, 0.30f, 0.11f), cloth, new V3(0, 0, 8));
                Hands(f, 0.33f, 0.82f, 0.08f, skin);
                Head(f, new V3(0f, 1.62f, 0f), skin, Sepia0);
                f.Add(Shape.Sphere, -1, new V3(0f, 1.66f, -0.05f), new V3(0.25f, 0.24f, 0.23f), hair);
                f.Add(Shape.Cube, -1, new V3(0f, 1.50f, 0.1f), new V3(0.18f, 0.06f, 0.06f), tunic);
                if (variant == 0)
                {
                    // archetype hat: wide felt brim (lathed ring) + tall crown (geo archetypes).
                    var hatMat = MaterialSpec.ClothGlow(Sepia0, ClothKind.Felt, 0.20f);
                    // The brim sits at 1.77 and the crown at 1.775. The extra 0.005 keeps the two
                    // surfaces from z-fighting where they meet.
                    f.AddMesh(FigMesh.Brim(0.105f, 0.175f, 0.022f, 0.012f, 28), -1, new V3(0f, 1.77f, 0f), hatMat);
                    f.AddMesh(FigMesh.Lathe(new[] {
                        new V2(0.112f, 0f), new V2(0.105f, 0.14f), new V2(0.116f, 0.27f), new V2(0.001f, 0.275f) }, 24), -1, new V3(0f, 1.775f, 0f), hatMat);
                    f.Add(Shape.Cylinder, -1, new V3(0f, 1.81f, 0f), new V3(0.226f, 0.025f, 0.226f), MaterialSpec.ClothGlow(Sepia1.Mul(0.6f), ClothKind.Twill, 0.30f));
                    // walking stick
                    f.Add(Shape.Cylinder, -1, new V3(0.38f, 0.5f, 0.1f), new V3(0.03f, 0.5f, 0.03f), MaterialSpec.Cloth(Sepia0, ClothKind.Wood));
                    f.Add(Shape.Sphere, -1, new V3(0.38f, 1.0f, 0.1f), V3.One * 0.06f, MaterialSpec.Solid(Sepia2, 0.7f, 0.6f));
                }
                else
                {
                    // nightcap + apron
                    f.Add(Shape.Sphere, -1, new V3(0f, 1.76f, 0.02f), new V3(0.30f, 0.12f, 0.32f), MaterialSpec.ClothGlow(Sepia2, ClothKind.Felt, 0.10f));
                    f.RBox(-1, new V3(0f, 0.95f, 0.17f), new V3(0.36f, 0.5f, 0.04f), 0.015f, MaterialSpec.ClothGlow(Sepia2, ClothKind.Linen, 0.10f));
                }
            }
            return f;
        }

        static void Head(Figure f, V3 pos, MaterialSpec skin, Rgba dark)
        {
            f.Add(Shape.Sphere, -1, pos, new V3(0.24f, 0.28f, 0.26f), skin);
            f.Add(Shape.Sphere, -1, pos + new V3(-0.115f, 0, 0), new V3(0.04f, 0.07f, 0.05f), skin); // small ears
            f.Add(Shape.Sphere, -1, pos + new V3(0.115f, 0, 0), new V3(0.04f, 0.07f, 0.05f), skin);
            // half-closed eyes: dark slit + glowing sclera strip
            var eye = MaterialSpec.Solid(dark.Mul(0.6f), 0.85f, 0);
            var sclera = MaterialSpec.Glow(new Rgba(1f, 0.97f, 0.9f, 1f), 1f);
            foreach (float dx in new[] { -0.048f, 0.048f })
            {
                int e = f.Add(Shape.Sphere, -1, pos + new V3(dx, 0.025f, 0.118f), new V3(0.03f, 0.036f, 0.016f), eye);
                // This part is a child of the eye part, so its position and scale are relative to
                // the eye's small scale, not in figure space.
                f.Add(Shape.Sphere, e, new V3(0.2f, 0.25f, 0.42f), new V3(0.34f, 0.28f, 0.30f), sclera); // glow in front
                // brow line
                f.Add(Shape.Cube, -1, pos + new V3(dx, 0.068f, 0.115f), new V3(0.05f, 0.011f, 0.012f), MaterialSpec.Solid(dark.Mul(0.8f), 0.2f, 0), new V3(0f, 0f, dx > 0 ? -8f : 8f));
            }
            // nose: a small bump on the face just below eye height
            f.Add(Shape.Capsule, -1, pos + new V3(0f, -0.01f, 0.128f), new V3(0.032f, 0.04f, 0.035f), skin, new V3(20, 0, 0));
            f.Add(Shape.Cube, -1, pos + new V3(0f, -0.07f, 0.112f), new V3(0.045f, 0.008f, 0.01f), MaterialSpec.Solid(dark, 0.3f, 0)); // mouth slit
        }

        static void Hands(Figure f, float x, float y, float size, MaterialSpec skin)
        {
            foreach (float s in new[] { -x, x })
            {
                f.Add(Shape.Sphere, -1, new V3(s, y, 0.06f), new V3(size, size * 1.1f, size * 0.85f), skin);
                // The thumb sits on the inner side of each hand, and Sign(s) mirrors both the
                // offset and the roll between the left and right hands.
                f.Add(Shape.Capsule, -1, new V3(s - Math.Sign(s) * size * 0.35f, y + 0.01f, 0.10f), new V3(size * 0.32f, size * 0.30f, size * 0.32f), skin, new V3(-30, 0, Math.Sign(s) * 25));
            }
        }

        public static Figure Creature(string text)
        {
            // Each creature kind gets its own figure from CreatureFigures
            // instead of a recoloured humanoid, normalised to its kind's height.
            var kind = CreatureFigures.KindOf(text);
            var figure = CreatureFigures.Build(kind);
            // Gloso, Lindworm and KelpieHorse get their own heights. All other kinds use the human
            // 1.85.
            figure.NormalizeTo = kind == CreatureFigures.Kind.Gloso ? 1.0f
                : (kind == CreatureFigures.Kind.Lindworm ? 1.2f
                : (kind == CreatureFigures.Kind.KelpieHorse ? 1.6f : FigureHeight));
            // every creature gets the soft silver-lavender rim outline
            figure.Outline = CreatureOutline;
            return figure;
        }

        // The named Nordic creatures the prop generator names by name; public
        // wrappers onto CreatureFigures so PropGenerator's per-type delegation
        // still builds their distinct skeleton.
        public static Figure Troll() => CreatureFigures.Troll();
        public static Figure Tomte() => CreatureFigures.Tomte();
        public static Figure WaterSpirit() => CreatureFigures.Nix();
        public static Figure Ghost() => CreatureFigures.Ghost();
        public static Figure Witch() => CreatureFigures.Witch();
        public static Figure Devil() => CreatureFigures.Devil();
        public static Figure ForestSpirit() => CreatureFigures.ForestSpirit();
    }
}
