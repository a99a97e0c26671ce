namespace TelroRix.Shared.Figures {
	/// <summary>
	/// The explorer avatar: an adventurer in wayfarer's garb with a backpack, a hat
	/// whose band shows the level, and a staff that grows more ornate with each level.
	/// </summary>
	public static class ExplorerFigure {
		// Palette
		public static readonly Rgba Skin = Rgba.Hex("F2CF63");
		public static readonly Rgba Hat = Rgba.Hex("C8AD82");
		public static readonly Rgba Shirt = Rgba.Hex("B9A27A");
		public static readonly Rgba Trousers = Rgba.Hex("6E5A44");
		public static readonly Rgba Boots = Rgba.Hex("3E3027");
		public static readonly Rgba Wood = Rgba.Hex("8A5A34");
		public static readonly Rgba Leather = Rgba.Hex("5A3A22");
		public static readonly Rgba Brass = Rgba.Hex("C9A445");
		public static readonly Rgba Gold = Rgba.Hex("E3C35A");

		/// <summary>
		/// Levels reports 5, yet BandColor and Staff also handle level 5 as a case and send
		/// anything past it to the default branch.
		/// </summary>
		public static int Levels { get { return 5; } }
		/// <summary>
		/// Levels 0 through 5 each have their own band color; any other value, negatives included,
		/// falls through to the default color.
		/// </summary>
		public static Rgba BandColor(int level) {
			switch (level) {
				case 0: return Rgba.Hex("9498A6");
				case 1: return new Rgba(0.95f, 0.95f, 0.93f, 1);
				case 2: return Rgba.Hex("4CC85A");
				case 3: return Rgba.Hex("437EAD");
				case 4: return Rgba.Hex("9068C4");
				case 5: return Rgba.Hex("E67F22");
				default: return Rgba.Hex("E3C35A");
			}
		}

		/// <summary>
		/// Parts are added in this order: body, pack, neck and head, hat, limbs, then the staff
		/// under the right arm. Limbs and the neck are root joints (parent -1), so the body's bob
		/// does not carry them.
		/// </summary>
		public static Figure Build(int level) {
			var f = new Figure("Avatar");
			var skinM = MaterialSpec.Cloth(Skin, ClothKind.Skin, .3f);
			var clothM = MaterialSpec.Cloth(Shirt, ClothKind.Linen);
			var clothDark = MaterialSpec.Cloth(Shirt.Mul(.86f), ClothKind.Linen);
			var hatM = MaterialSpec.Cloth(Hat, ClothKind.Felt);
			var darkM = MaterialSpec.Solid(new Rgba(.1f, .09f, .08f, 1), .85f);
			var strapM = MaterialSpec.Cloth(Leather, ClothKind.Leather);
			// The eye highlight material is emissive, so it stays bright whatever the lighting.
			var gogM = MaterialSpec.Glow(Rgba.White, 1.1f);

			// body
			int body = f.RBox(-1, new V3(0, 1.12f, 0), new V3(.48f, .6f, .3f), .12f, clothM, default(V3), "Body");
			// belt
			f.RBox(body, new V3(0f, -0.27f, 0f), new V3(0.50f, 0.08f, 0.32f), 0.04f, strapM);
			// belt clasp buckle
			f.RBox(body, new V3(0f, -0.27f, 0.16f), new V3(0.09f, 0.07f, 0.02f), 0.01f, MaterialSpec.Solid(Brass, .7f, .8f));
			// large pocket flaps
			f.RBox(body, new V3(-0.09f, 0.12f, 0.15f), new V3(0.11f, 0.100f, 0.02f), 0.02f, clothDark);
			f.RBox(body, new V3(0.09f, 0.12f, 0.15f), new V3(0.11f, 0.100f, 0.02f), 0.02f, clothDark);
			// flap lower lips
			f.RBox(body, new V3(-0.09f, 0.175f, 0.158f), new V3(0.115f, 0.03f, 0.02f), 0.01f, clothDark);
			f.RBox(body, new V3(0.09f, 0.175f, 0.158f), new V3(0.115f, 0.03f, 0.02f), 0.01f, clothDark);

			// tunic button column
			var btn = MaterialSpec.Solid(Rgba.Hex("E9DFC7"), .5f);
			// Three buttons spaced .1 apart, at local y .05, -.05 and -.15 on the body.
			for (int bi = 0; bi < 3; bi++) f.Add(Shape.Sphere, body, new V3(0f, 0.05f - bi * .1f, .152f), new V3(.022f, .022f, .012f), btn);

			// collar
			f.RBox(body, new V3(-0.065f, 0.285f, 0.12f), new V3(0.13f, 0.04f, 0.09f), 0.015f, clothDark, new V3(-15, 0, 22));
			f.RBox(body, new V3(0.065f, 0.285f, 0.12f), new V3(0.13f, 0.04f, 0.09f), 0.015f, clothDark, new V3(-15, 0, -22));

			// shoulder straps
			foreach (float sx in new[] { -0.13f, 0.13f }) {
				f.RBox(body, new V3(sx, 0.02f, 0.153f), new V3(0.055f, 0.46f, 0.018f), 0.008f, strapM);
				// strap running over the shoulder
				f.RBox(body, new V3(sx, 0.302f, 0f), new V3(0.055f, 0.02f, 0.30f), 0.008f, strapM);
			}

			// backpack
			int pack = f.Joint("Pack", body);
			// pack body
			f.RBox(pack, new V3(0, 0.03f, -0.23f), new V3(0.40f, 0.48f, 0.18f), 0.08f, strapM);
			// top flap
			f.RBox(pack, new V3(0, 0.21f, -0.24f), new V3(0.42f, 0.14f, 0.20f), 0.06f, MaterialSpec.Cloth(Leather.Mul(.85f), ClothKind.Leather));
			// outer pocket
			f.RBox(pack, new V3(0, -0.06f, -0.325f), new V3(0.26f, 0.16f, 0.04f), 0.03f, MaterialSpec.Cloth(Leather.Mul(.92f), ClothKind.Leather));
			// bedroll lying across the top of the pack
			f.Add(Shape.Cylinder, pack, new V3(0, 0.35f, -0.23f), new V3(0.09f, 0.26f, 0.09f), MaterialSpec.Cloth(Rgba.Hex("E8DCC0"), ClothKind.Linen), new V3(0, 0, 90));

			// neck and head
			int neck = f.Joint("Neck", -1, new V3(0, 1.47f, 0));
			// The neck joint carries the head, the brim, the crown and the band, so hat and head
			// turn together.
			f.Add(Shape.Cylinder, neck, V3.Zero, new V3(0.14f, 0.05f, 0.14f), skinM);
			int head = f.RBox(neck, new V3(0, 0.23f, 0), new V3(0.42f, 0.42f, 0.38f), 0.13f, skinM, default(V3), "Head");

			// eyes
			int eyeL = f.Add(Shape.Sphere, head, new V3(-0.09f, 0.03f, 0.185f), new V3(.060f, .075f, .030f), darkM, default(V3), "EyeL");
			int eyeR = f.Add(Shape.Sphere, head, new V3(0.09f, 0.03f, 0.185f), new V3(.060f, .075f, .030f), darkM, default(V3), "EyeR");

			// eye highlights
			foreach (int eye in new[] { eyeL, eyeR }) {
				// The highlight is a child of the eye, so its offset and scale are in the eye's
				// units. It sits up and forward of the eye, at about a third of the eye's size.
				f.Add(Shape.Sphere, eye, new V3(0.18f, 0.22f, 0.42f), new V3(.32f, .26f, .30f), gogM);
			}
			// mouth: a straight slit
			f.RBox(head, new V3(0f, -0.10f, 0.188f), new V3(0.14f, 0.025f, 0.02f), 0.012f, darkM);
			// ears
			f.Add(Shape.Sphere, head, new V3(-.215f, -.01f, 0f), new V3(.05f, .08f, .07f), skinM);
			f.Add(Shape.Sphere, head, new V3(.215f, -.01f, 0f), new V3(.05f, .08f, .07f), skinM);

			// hat brim: a flat lathe disc with an upturned lip, riding on "Neck" with the crown
			f.AddMesh(FigMesh.Brim(0.20f, 0.365f, .035f, .016f, 32), neck, new V3(0, .455f, 0), hatM, null, new V3(1, 1, .94f), "Brim");
			// crown: lathe body with a shallow top
			f.AddMesh(FigMesh.Lathe(new[] { new V2(.215f, 0), new V2(.222f, .09f), new V2(.210f, .17f), new V2(.150f, .215f), new V2(.060f, .200f), new V2(.001f, .19f) }, 28, false), neck, new V3(0, .455f, 0), hatM, null, new V3(1, 1, .95f), "Crown");
			// colored hat band
			f.Add(Shape.Cylinder, neck, new V3(0, .49f, 0), new V3(.452f, .03f, .43f), MaterialSpec.Cloth(BandColor(level), ClothKind.Twill, .3f), default(V3), "HatBand");

			// ---- legs & arms ----
			var shortsM = MaterialSpec.Cloth(Trousers, ClothKind.Twill);
			var bootM = MaterialSpec.Cloth(Boots, ClothKind.Leather, .45f);
			// The limb length selects the branch in Limb: .82 is over .7, so legs get a boot; arms
			// at .62 get a hand.
			Limb(f, "LegL", new V3(-.12f, .84f, 0), .82f, .17f, shortsM, bootM, -1);
			Limb(f, "LegR", new V3(.12f, .84f, 0), .82f, .17f, shortsM, bootM, +1);
			Limb(f, "ArmL", new V3(-.31f, 1.38f, 0), .62f, .13f, clothM, skinM, -1, clothDark);
			int armR = Limb(f, "ArmR", new V3(.31f, 1.38f, 0), .62f, .13f, clothM, skinM, +1, clothDark);

			// ---- the magical staff: a child of the right hand, leveling up ----
			int staff = f.Joint("Staff", armR, new V3(0.03f, -.58f, 0.08f));
			Staff(f, staff, level);

			return f;
		}

		// limb: a capsule sleeve plus boot (legs) or cuff and hand (arms)
		static int Limb(Figure f, string name, V3 pivot, float length, float thickness, MaterialSpec mat, MaterialSpec end,
			int side, MaterialSpec? cuff = null) {
			int j = f.Joint(name, -1, pivot);
			// The sleeve stops 0.1 short of the limb end to leave room for the hand or boot. For
			// legs that is .82 - .1 = .72, so the capsule is centred at -.36 with a half-height of
			// .36.
			float endLength = length - 0.1f;
			// Main sleeve (capsule)
			f.Add(Shape.Capsule, j, new V3(0, -endLength / 2, 0), new V3(thickness, endLength / 2, thickness), mat);
			// Legs and arms are told apart only by length, so an arm longer than 0.7 would get a
			// boot.
			if (length > 0.7f) { // Legs: boot + sole + trouser hem
				f.RBox(j, new V3(0f, -length + 0.07f, .04f), new V3(thickness * 1.15f, 0.12f, thickness * 1.6f), 0.05f, end);
				// dark sole
				f.RBox(j, new V3(0f, -length + 0.012f, .045f), new V3(thickness * 1.22f, 0.028f, thickness * 1.7f), 0.012f, MaterialSpec.Solid(new Rgba(.15f, .12f, .1f, 1), .2f));
				// trouser hem over the boot top
				f.Add(Shape.Cylinder, j, new V3(0f, -length + 0.17f, 0f), new V3(thickness * 1.1f, .03f, thickness * 1.1f), mat);
			} else { // Arms: sleeve cuff + hand + thumb
				// The cuff is drawn only when one is passed. Legs never pass one, because that
				// branch ignores it.
				if (cuff.HasValue) f.Add(Shape.Cylinder, j, new V3(0f, -length + .19f, 0f), new V3(thickness * 1.14f, .04f, thickness * 1.14f), cuff.Value);
				// hand: a stretched sphere
				f.Add(Shape.Sphere, j, new V3(0f, -length + .07f, .01f), new V3(thickness * .95f, thickness * 1.0f, thickness * .85f), end);
				// thumb
				f.Add(Shape.Capsule, j, new V3(-side * thickness * .32f, -length + .09f, .045f), new V3(.042f, .035f, .042f), end, new V3(-30, 0, side * 25f));
			}
			return j;
		}

		// ---------------------------------------------------------------- staff

		/// <summary>
		/// Adds the staff under the given joint: a wooden shaft, a leather grip from
		/// level 1 on, and a head that grows more ornate with the level.
		/// </summary>
		public static void Staff(Figure f, int staff, int level) {
			// Marks the first part this method adds, so the enlarging pass at the end touches only
			// the staff's own parts.
			int n0 = f.Parts.Count;
			var wood = MaterialSpec.Cloth(level >= 2 ? Wood.Mul(.8f) : Wood, ClothKind.Wood);
			var leather = MaterialSpec.Cloth(Leather, ClothKind.Leather);
			var brass = MaterialSpec.Solid(Brass, .7f, .8f);
			var gold = MaterialSpec.Solid(Gold, .85f, 1f);
			Rgba c = BandColor(level);
			// The shaft is centred at y -.15 with a half-height of len/2, so top = -.15 + .875 =
			// .725.
			float len = 1.75f;

			// shaft
			f.Add(Shape.Cylinder, staff, new V3(0, -.15f, 0), new V3(.05f, len / 2, .05f), wood);
			// leather hand wrap
			if (level >= 1) f.Add(Shape.Cylinder, staff, new V3(0, .05f, 0), new V3(.062f, .12f, .062f), leather);
			float top = -.15f + len / 2;

			// Each level has its own head. Any level outside 0 to 5, negatives included, gets the
			// default gilded head.
			switch (level) {
				case 0: // plain knob
					f.Add(Shape.Sphere, staff, new V3(0, top, 0), V3.One * .09f, wood);
					break;
				case 1: // crooked hook
					f.Add(Shape.Cylinder, staff, new V3(.06f, top + .02f, 0), new V3(.045f, .08f, .045f), wood, new V3(0, 0, 60));
					break;
				case 2: // brass collar + glowing orb
					f.Add(Shape.Cylinder, staff, new V3(0, top, 0), new V3(.09f, .04f, .09f), brass);
					f.Add(Shape.Sphere, staff, new V3(0, top + .09f, 0), V3.One * .11f, MaterialSpec.Lit(c, c.Mul(.6f), .9f));
					break;
				case 3: // brass cup and disc, red bar, orb
					f.Add(Shape.Cylinder, staff, new V3(0, top, 0), new V3(.1f, .05f, .1f), brass);
					f.Add(Shape.Cylinder, staff, new V3(0, top + .06f, 0), new V3(.16f, .015f, .16f), brass);
					f.Add(Shape.Cube, staff, new V3(0, top + .075f, 0), new V3(.12f, .005f, .02f), MaterialSpec.Solid(new Rgba(.7f, .15f, .1f, 1), .3f), new V3(0, 35, 0));
					f.Add(Shape.Sphere, staff, new V3(0, top + .16f, 0), V3.One * .1f, MaterialSpec.Lit(c, c.Mul(.7f), .9f));
					break;
				case 4: // three gold rings + turned crystal
					// The rings sit at top - .25, - .13 and - .01, that is .475, .595 and .715.
					for (int r = 0; r < 3; r++) f.Add(Shape.Cylinder, staff, new V3(0, top - .25f + r * .12f, 0), new V3(.07f, .015f, .07f), gold);
					f.Add(Shape.Cube, staff, new V3(0, top + .14f, 0), new V3(.12f, .22f, .12f), MaterialSpec.Lit(c, c.Mul(1.2f), .95f), new V3(0, 45, 0));
					break;
				case 5: // side arm with a hanging lantern
					f.Add(Shape.Cylinder, staff, new V3(.1f, top, 0), new V3(.03f, .1f, .03f), brass, new V3(0, 0, 90));
					f.Add(Shape.Cube, staff, new V3(.2f, top - .12f, 0), new V3(.12f, .16f, .12f), MaterialSpec.Lit(c, c.Mul(2.5f), .9f));
					f.Add(Shape.Cube, staff, new V3(.2f, top - .03f, 0), new V3(.14f, .03f, .14f), brass);
					break;
				default: // gilded shaft, globe orb with a tilted ring
					f.Add(Shape.Cylinder, staff, new V3(0, -.15f, 0), new V3(.058f, len / 2 - .05f, .058f), gold);
					f.Add(Shape.Sphere, staff, new V3(0, top + .12f, 0), V3.One * .2f, MaterialSpec.Lit(Rgba.Hex("437EAD"), Rgba.Hex("68C4BE").Mul(.3f), .9f));
					f.Add(Shape.Cylinder, staff, new V3(0, top + .12f, 0), new V3(.24f, .01f, .24f), gold, new V3(70, 0, 0));
					break;
			}
			// parts above the hands are enlarged so the head of the staff reads at a distance
			for (int k = n0; k < f.Parts.Count; k++) {
				// Only direct children of the staff joint placed above y .6 are scaled by 1.6.
				// That covers the head parts at or near top (.725) and the upper gold ring, but
				// not the shaft or the wrap.
				if (f.Parts[k].Parent == staff && f.Parts[k].Position.Y > .6f) f.Parts[k].Scale = f.Parts[k].Scale * 1.6f;
			}
		}
	}
}
