/*
 * Builds 3D figures for boats, ships, aircraft, transit cars, carriages, street vehicles and
 * pedestrians out of primitive shapes, each with a solid, glowing or clear material. Each public
 * factory creates a Figure and picks variant geometry from an era year, a kind or style code, or
 * size arguments. Shapes added with -1 as the second argument hang from no joint. Shapes that
 * should move with a named joint get the index returned by Figure.Joint instead. Pedestrian and
 * StreetVehicle take every random choice from the caller's Random, so the result depends on that
 * generator's state.
 */
namespace TelroRix.Shared.Figures
{
	public static class VehicleFigures
	{
		/// <summary>
		/// Shared by every call, and used only by the generic hull branch of Ship.
		/// </summary>
		private static readonly MaterialSpec Hull = S("5E6670", 0.35f);
		private static readonly MaterialSpec Deck = S("8E8A80", 0.2f);
		private static readonly MaterialSpec Cabin = S("D9D6CF", 0.3f);
		private static readonly MaterialSpec SailCloth = S("EEEBE4", 0.1f);

		/// <summary>
		/// Smoothness defaults to 0.15 and metal to 0 through S.
		/// </summary>
		private static MaterialSpec M(string hex, float smooth = 0.15f) { return S(hex, smooth); }

		/// <summary>
		/// Fixed smoothness 0.2 and no metal; Ship's historic branch and Transit use it.
		/// </summary>
		private static MaterialSpec M2(string hex) { return S(hex, 0.2f); }

		/// <summary>
		/// Every material helper ends here: the hex text is parsed by Rgba.Hex into a solid
		/// material with smoothness 0.3 and metal 0 unless given.
		/// </summary>
		private static MaterialSpec S(string hex, float smooth = 0.3f, float metal = 0f) { return MaterialSpec.Solid(Rgba.Hex(hex), smooth, metal); }

		public static Figure Submarine(int era)
		{
			// Years before 1950 select the early variant: a hull hex with metal 0.4 instead of
			// 0.2, a 1.4-deep tower instead of 2.4, and brass and glow details.
			bool early = era < 1950;
			var f = new Figure("Ubåt");
			var hull = S(early ? "4A5A52" : "2A2D30", 0.35f, early ? 0.4f : 0.2f);
			var brass = S("B08D57", 0.6f, 0.8f);
			var metal = S("2E2F31", 0.3f, 0f);
			// The rotation turns the capsule so its long 4.2 scale lies along z.
			f.Add(Shape.Capsule, -1, new V3(0, 0.6f, 0), new V3(1.6f, 4.2f, 1.6f), hull, new V3(90, 0, 0));
			f.Add(Shape.Cube, -1, new V3(0, 1.75f, .6f), new V3(.9f, 0.9f, early ? 1.4f : 2.4f), hull);
			if (early)
			{
				f.Add(Shape.Cylinder, -1, new V3(0, 2.25f, .6f), new V3(.95f, 0.05f, 1.45f), brass);
				// d from -2 to 2 places five rings at z = -3, -1.5, 0, 1.5 and 3. Their 1.66 scale
				// is just wider than the 1.6 hull, so they show on its surface.
				for (int d = -2; d <= 2; d++) f.Add(Shape.Cylinder, -1, new V3(0, .6f, d * 1.5f), new V3(1.66f, .04f, 1.66f), brass, new V3(90, 0, 0));
				f.Add(Shape.Cylinder, -1, new V3(.25f, 0.8f, 2.4f), new V3(.12f, .12f, .12f), MaterialSpec.Glow(new Rgba(1, .85f, .5f), 2f), new V3(90, 0, 0));
			}
			f.Add(Shape.Cylinder, -1, new V3(0, 2.9f, .9f), new V3(.09f, .7f, .09f), metal);
			f.Add(Shape.Cube, -1, new V3(0, 3.55f, 1), new V3(.12f, .12f, .3f), metal);
			// The two thin plates at z near -4.2 cross vertically and horizontally at the tail end
			// of the hull.
			f.Add(Shape.Cube, -1, new V3(0, 0.6f, -4.3f), new V3(.08f, 1.2f, .6f), metal);
			f.Add(Shape.Cube, -1, new V3(0, 0.6f, -4.1f), new V3(1.6f, .08f, .5f), metal);
			return f;
		}

		public static Figure Rowboat()
		{
			var f = new Figure("Roddbåt");
			var wood = S("7A5A3C", 0.25f);
			var seat = S("5A4030", 0.2f);
			f.Add(Shape.Cube, -1, new V3(0, 0.15f, 0), new V3(1.3f, .35f, 3.6f), wood);
			f.Add(Shape.Cube, -1, new V3(.62f, .42f, 0), new V3(.08f, .3f, 3.5f), seat);
			f.Add(Shape.Cube, -1, new V3(-.62f, .42f, 0), new V3(.08f, .3f, 3.5f), seat);
			// The hull's half-length is 1.8, so this block at z 1.85, turned 45 degrees about y,
			// puts a corner at the bow.
			f.Add(Shape.Cube, -1, new V3(0, 0.3f, 1.85f), new V3(.9f, .4f, .5f), wood, new V3(0, 45, 0));
			f.Add(Shape.Cube, -1, new V3(0, 0.42f, -.3f), new V3(1.2f, .08f, .35f), seat);
			return f;
		}

		public static Figure Boat(int kind)
		{
			// Only kind 2 gets the sail name and mast; every other kind gets the other name.
			var f = new Figure(kind == 2 ? "Segelbåt" : "Motorbåt");
			// Kind 4 and kind 3 have their own hull material; any other kind shares the third one.
			// Trim is split only as kind 4 versus the rest.
			var hullColor = kind == 4 ? S("E6E2DA", 0.25f) : kind == 3 ? S("6B4A32", .6f) : S("5A4A3C", .25f);
			var metalTrim = kind == 4 ? S("2E3B4A", .3f) : S("8C6A48", .3f);
			f.Add(Shape.Cube, -1, new V3(0, 0.25f, 0), new V3(2, .6f, 6), hullColor);
			f.Add(Shape.Cube, -1, new V3(0, 0.35f, 3.1f), new V3(1.4f, .6f, 1.4f), hullColor, new V3(0, 45, 0));
			f.Add(Shape.Cube, -1, new V3(0, .6f, 0), new V3(2.02f, .08f, 6.02f), metalTrim);
			f.Add(Shape.Cube, -1, new V3(0, 0.45f, -0.6f), new V3(1.8f, .08f, .4f), metalTrim);
			if (kind == 2)
			{
				f.Add(Shape.Cylinder, -1, new V3(0, 3.2f, 1.2f), new V3(.12f, 2.8f, .12f), metalTrim);
				// The sail is the only shape parented to this joint at the mast. Rotating the
				// joint swings the sail, which is offset 1.3 aft of it, while the mast stays put.
				int j = f.Joint("Sail", -1, new V3(0, 3f, 1.2f));
				f.Add(Shape.Cube, j, new V3(0, 0, -1.3f), new V3(.04f, 4, 2.6f), S("E8DFC8", 0.1f, 0), new V3(), null);
			}
			else if (kind == 3)
			{
				f.Add(Shape.Cube, -1, new V3(0, 1, 0.8f), new V3(1.6f, .8f, 1.6f), S("8C6A48", .5f));
				f.Add(Shape.Cylinder, -1, new V3(0, 1.9f, 0.6f), new V3(.3f, .6f, .3f), S("2E2F31", .3f));
			}
			else
			{
				f.Add(Shape.Cube, -1, new V3(0, .95f, .9f), new V3(1.7f, .5f, 1.4f), S("8FA3B5", .8f));
				f.Add(Shape.Cube, -1, new V3(0, .4f, -3.05f), new V3(.5f, .7f, .4f), S("2E2F31", .3f));
			}
			return f;
		}

		public static Figure Balloon(int style)
		{
			var f = new Figure("Luftballong");
			var basket = S("8C6A3E", 0.15f);
			var lines = S("4A3A2A", 0.1f);
			f.Add(Shape.Cube, -1, new V3(0, 0.55f, 0), new V3(1.7f, 1.1f, 1.7f), basket);
			f.Add(Shape.Cube, -1, new V3(0, 1.12f, 0), new V3(1.8f, .08f, 1.8f), S("5A3A22", 0.2f));
			// Each rope corner (±0.8) is pushed out to ±1.28. It is tilted by its z and x sign
			// times 10, giving 8 degrees of lean per axis.
			foreach (V3 c in new[] { new V3(.8f, 0, .8f), new V3(-.8f, 0, .8f), new V3(.8f, 0, -.8f), new V3(-.8f, 0, -.8f) })
				f.Add(Shape.Cylinder, -1, new V3(c.X * 1.6f, 4.5f, c.Z * 1.6f), new V3(.05f, 3.4f, .05f), lines, new V3(c.Z * 10, 0, -c.X * 10));
			if (style == 4)
			{
				f.Add(Shape.Sphere, -1, new V3(0, 13, 0), new V3(11, 12, 11), S("D9CBA6", 0.2f));
				// Ring widths are 9 + 2·sin(0.8k), so k = 0 gives 9 and larger k vary around the
				// envelope.
				for (int k = 0; k < 4; k++) f.Add(Shape.Cylinder, -1, new V3(0, 9.5f + k * 2.4f, 0), new V3(9 + FigMath.Sin(k * 0.8f) * 2, .04f, 9 + FigMath.Sin(k * 0.8f) * 2), lines);
			}
			else
			{
				var A = S("B8402F", 0.3f);
				var G = S("E3B23C", 0.3f);
				f.Add(Shape.Sphere, -1, new V3(0, 13.5f, 0), new V3(12, 13, 12), A);
				// Bands sit at y 10, 13.5 and 17. Width is 12.05 − |k−1|·1.2, so the middle band
				// at the envelope centre is 12.05 wide and the outer two are 10.85.
				for (int k = 0; k < 3; k++) f.Add(Shape.Cylinder, -1, new V3(0, 10 + k * 3.5f, 0), new V3(12.05f - System.Math.Abs(k - 1) * 1.2f, .9f, 12.05f - System.Math.Abs(k - 1) * 1.2f), G);
				f.Add(Shape.Cylinder, -1, new V3(0, 6.6f, 0), new V3(3.2f, .9f, 3.2f), A);
				f.Add(Shape.Sphere, -1, new V3(0, 2.6f, 0), new V3(.5f, .8f, .5f), MaterialSpec.Glow(new Rgba(1, .6f, .2f), 3));
			}
			// This joint carries no shapes. It only records a point near the basket with a
			// 26-degree x rotation; Plane adds a similar one.
			f.Joint("Eye", -1, new V3(0, 2.5f, -0.2f), Quat.Euler(26, 0, 0));
			return f;
		}

		public static Figure Plane(int style)
		{
			var f = new Figure("Flygplan");
			// Style 2 gets a higher smoothness and 0.6 metal. Styles 1 and 2 have their own hex,
			// and any other style uses the third.
			var fuselageColor = S(style == 2 ? "B8BEC4" : style == 1 ? "A33B2B" : "F2F2EE", style == 2 ? 0.7f : 0.35f, style == 2 ? 0.6f : 0);
			var wingColor = S(style == 2 ? "AEB4BA" : style == 1 ? "E8DCC0" : "F2F2EE", 0.3f, style == 2 ? 0.5f : 0);
			var metalTrim = S("2E2F31", 0.3f);
			var glass = S("2A4F6C", 0.3f);
			f.Add(Shape.Capsule, -1, new V3(0, 0, 0), new V3(1.1f, 3.3f, 1.1f), fuselageColor, new V3(90, 0, 0));
			f.Add(Shape.Cube, -1, new V3(0, 0.1f, -3f), new V3(3.4f, .08f, .9f), wingColor);
			f.Add(Shape.Cube, -1, new V3(0, 0.75f, -3f), new V3(.08f, 1.3f, .9f), fuselageColor);
			// Style 1 gets two wide wings at different heights, four struts, two side cylinders
			// and a pilot. All other styles get one wing.
			if (style == 1)
			{
				f.Add(Shape.Cube, -1, new V3(0, -0.35f, 0.6f), new V3(9, .1f, 1.4f), wingColor);
				f.Add(Shape.Cube, -1, new V3(0, 1.25f, 0.8f), new V3(9.4f, .1f, 1.4f), wingColor);
				foreach (float x in new float[] { -3.2f, -1.2f, 1.2f, 3.2f })
					f.Add(Shape.Cube, -1, new V3(x, .45f, .7f), new V3(.06f, 1.6f, .06f), metalTrim);
				f.Add(Shape.Cylinder, -1, new V3(.6f, -.9f, 1.2f), new V3(.6f, .08f, .6f), metalTrim, new V3(0, 0, 90));
				f.Add(Shape.Cylinder, -1, new V3(-.6f, -.9f, 1.2f), new V3(.6f, .08f, .6f), metalTrim, new V3(0, 0, 90));
				// The pilot's head and the cube in front of it hang from this joint, so they move
				// together.
				int p = f.Joint("Pilot");
				f.Add(Shape.Sphere, p, new V3(0, .75f, -.6f), new V3(.42f, .42f, .42f), S("5A3A22", .3f));
				f.Add(Shape.Cube, p, new V3(0, .78f, -.42f), new V3(.36f, .1f, .06f), S("B08D57", .7f, .8f));
			}
			else
			{
				bool mono = style == 3;
				// Style 3 sets the wing at y 0.75, above the fuselage; other non-1 styles set it
				// at −0.3.
				f.Add(Shape.Cube, -1, new V3(0, mono ? (.75f) : (-.3f), .5f), new V3(10, .12f, 1.5f), wingColor);
				f.Add(Shape.Sphere, -1, new V3(0, .55f, .4f), new V3(.9f, .6f, 1.6f), S("8FA3B5", .9f));
				if (mono) f.Add(Shape.Cube, -1, new V3(0, .05f, 0), new V3(1.12f, .12f, 5.5f), glass);
			}
			{
				// Only the blade is parented to this joint, at zero offset, so turning the joint
				// spins it. The hub and the nearly transparent disc (alpha 0.07) stay fixed.
				int propJoint = f.Joint("Propeller", -1, new V3(0, 0, 3.4f));
				f.Add(Shape.Cube, propJoint, V3.Zero, new V3(2.4f, .16f, .06f), S(style == 1 ? "6B4A32" : "2E2F31", .4f));
				f.Add(Shape.Sphere, -1, new V3(0, 0, 3.4f), new V3(.4f, .4f, .4f), metalTrim);
				f.Add(Shape.Cylinder, -1, new V3(0, 0, 3.45f), new V3(2.4f, .005f, 2.4f), MaterialSpec.Clear(new Rgba(.85f, .85f, .8f, .07f)), new V3(90, 0, 0));
			}
			f.Joint("Eye", -1, new V3(0, .55f, 2.3f), Quat.Euler(5, 0, 0));
			return f;
		}

		public static Figure Ship(int era, float len, float wid, int type)
		{
			var f = new Figure("Ship");
			// Draft scales with length and is clamped to 1..9. Length 50 gives 4, length 5 gives
			// 0.4 raised to 1, and length 200 gives 16 capped at 9.
			float draft = FigMath.Clamp(len * .08f, 1f, 9f);
			// The period branch needs both a year before 1950 and length at least 10. Shorter or
			// later ships fall through to the generic hull.
			if (era < 1950 && len >= 10f)
			{
				var wood = M2("7A5A3C");
				var sail = M2("E6DFD0");
				var steel = M2("5E6670");
				// The hull is centred at 0.3·draft with height 1.1·draft, so its top is at
				// 0.85·draft and the deck at 0.86·draft sits just above it. The 45-degree bow
				// block sits at len·0.43, the end of the 0.86·len hull.
				f.Add(Shape.Cube, -1, new V3(0, draft * .3f, 0), new V3(wid, draft * 1.1f, len * .86f), era < 1880 ? wood : steel);
				f.Add(Shape.Cube, -1, new V3(0, draft * .3f, len * .43f), new V3(wid * .7f, draft * 1.1f, wid * .7f), era < 1880 ? wood : steel, new V3(0, 45, 0));
				f.Add(Shape.Cube, -1, new V3(0, draft * .86f, 0), new V3(wid * .96f, .1f, len * .84f), M2("8E8A80"));
				if (era < 1880)
				{
					// More than 40 gives 3 masts, more than 18 gives 2, and otherwise 1.
					int count = len > 40 ? 3 : len > 18 ? 2 : 1;
					for (int i = 0; i < count; i++)
					{
						// The count == 1 case avoids dividing by zero in i / (count − 1). Length
						// 30 gives two masts at z = 8.4 and −8.4.
						float z = count == 1 ? 0 : FigMath.Lerp(len * .28f, -len * .28f, (float)i / (count - 1));
						// Mast height is clamped to 6..40 whatever the length.
						float h = FigMath.Clamp(len * .7f, 6f, 40f);
						f.Add(Shape.Cylinder, -1, new V3(0, draft + h * .5f, z), new V3(.3f, h, .3f), wood);
						// Three yards at 0.3, 0.52 and 0.74 of the mast height narrow from 1.4 to
						// 1.15 to 0.9 times the beam.
						for (int r = 0; r < 3; r++) f.Add(Shape.Cube, -1, new V3(0, draft + h * (.3f + r * .22f), z), new V3(wid * (1.4f - r * .25f), h * .18f, .15f), sail);
					}
				}
				else
				{
					f.Add(Shape.Cube, -1, new V3(0, draft * 1.3f, -len * .05f), new V3(wid * .75f, draft * .9f, len * .4f), M2("CFC8BA"));
					f.Add(Shape.Cylinder, -1, new V3(0, draft * 2.3f, -len * .05f), new V3(wid * .35f, draft * 1.6f, wid * .35f), steel);
					f.Add(Shape.Cylinder, -1, new V3(0, draft * 3.2f, -len * .05f), new V3(wid * .37f, draft * .25f, wid * .37f), M2("2E3438"));
					// Three dark spheres climb above the funnel, shift aft and grow from 0.5 to
					// 1.0 times the beam.
					for (int i = 0; i < 3; i++) f.Add(Shape.Sphere, -1, new V3(0, draft * (4 + i * 1.1f), -len * (.08f + i * .06f)), V3.One * wid * (.5f + i * .25f), M2("2E2F31"));
				}
				return f;
			}
			// Generic box hull
			f.Add(Shape.Cube, -1, new V3(0, draft * .25f, 0), new V3(wid, draft, len * .86f), Hull);
			f.Add(Shape.Cube, -1, new V3(0, draft * .25f, len * .43f), new V3(wid * .7f, draft, wid * .7f), Hull, new V3(0, 45, 0));
			// The hull top is at 0.25·draft + 0.5·draft = 0.75·draft, so the deck at 0.76·draft
			// rests on it.
			f.Add(Shape.Cube, -1, new V3(0, draft * .76f, 0), new V3(wid * .96f, .1f, len * .84f), Deck);
			// Type codes are matched exactly here. Type 37 gets the mast and sail only when
			// shorter than 15, and otherwise falls to the final single-cabin case.
			if (type == 36 || (type == 37 && len < 15))
			{
				f.Add(Shape.Cylinder, -1, new V3(0, draft + len * .45f, len * .05f), new V3(.12f, len * .9f, .12f), Deck);
				f.Add(Shape.Cube, -1, new V3(0, draft + len * .4f, -len * .1f), new V3(.05f, len * .75f, len * .3f), SailCloth);
			}
			else if (type >= 60 && type <= 69)
			{
				f.Add(Shape.Cube, -1, new V3(0, draft * 1.3f, -len * .04f), new V3(wid * .85f, draft * 1.1f, len * .6f), Cabin);
				f.Add(Shape.Cube, -1, new V3(0, draft * 2.1f, -len * .1f), new V3(wid * .65f, draft * .6f, len * .3f), Cabin);
			}
			else if (type >= 70 && type <= 89)
			{
				// This block sits aft at −0.36·len; the Deck block after it raises the middle of
				// the ship.
				f.Add(Shape.Cube, -1, new V3(0, draft * 1.6f, -len * .36f), new V3(wid * .8f, draft * 1.6f, len * .1f), Cabin);
				f.Add(Shape.Cube, -1, new V3(0, draft * 1f, (len) * .08f), new V3(wid * .8f, draft * .5f, len * .5f), Deck);
			}
			else f.Add(Shape.Cube, -1, new V3(0, draft * 1.2f, len * .05f), new V3(wid * .6f, draft * .9f, len * .25f), Cabin);
			return f;
		}

		public static Figure Transit(int era, bool rail)
		{
			var f = new Figure("Transit");
			var body = S("7C8590", 0.35f);
			var roof = S("2E3438", 0.7f);
			// The rail case ignores era and returns two 21-long cars at z 0 and −22, leaving a gap
			// of 1 between them.
			if (rail)
			{
				for (int car = 0; car < 2; car++)
				{
					f.Add(Shape.Cube, -1, new V3(0, 1.9f, -car * 22f), new V3(3f, 3.4f, 21f), body);
					f.Add(Shape.Cube, -1, new V3(0, 2.4f, -car * 22f), new V3(3.05f, 1, 19f), roof);
				}
				return f;
			}
			if (era < 1880)
			{
				// Same two-sided front pieces and angled blocks as the front of Diligence, moved
				// to z 4.2.
				for (int k = 0; k < 2; k++)
				{
					float x = k == 0 ? -.45f : .45f;
					f.Add(Shape.Cube, -1, new V3(x, 1.25f, 4.2f), new V3(.5f, .6f, 1.6f), M2("7A5A3C"));
					f.Add(Shape.Cube, -1, new V3(x, 1.75f, 5.05f), new V3(.3f, .7f, .35f), M2("7A5A3C"), new V3(-30, 0, 0));
				}
				f.Add(Shape.Cube, -1, new V3(0, 1.6f, 0), new V3(2.1f, 2, 5.5f), M2("DCD4C8"));
				f.Add(Shape.Cube, -1, new V3(0, 2.75f, 0), new V3(2.2f, .15f, 5.7f), M2("7A5A3C"));
				f.Add(Shape.Cube, -1, new V3(0, 1.9f, 0), new V3(2.12f, .6f, 4.8f), M2("7A5A3C"));
				return f;
			}
			if (era < 1950)
			{
				f.Add(Shape.Cube, -1, new V3(0, 1.8f, 0), new V3(2.3f, 2.8f, 10), M2("A9864E"));
				f.Add(Shape.Cube, -1, new V3(0, 2.3f, 0), new V3(2.35f, .9f, 9), M2("6B4A32"));
				f.Add(Shape.Cube, -1, new V3(0, 3.3f, 0), new V3(2f, .2f, 9.6f), M2("6B5440"));
				f.Add(Shape.Cube, -1, new V3(0, 4.2f, 0), new V3(.06f, 1.6f, .06f), M2("2E2F31"), new V3(25, 0, 0));
				return f;
			}
			f.Add(Shape.Cube, -1, new V3(0, 1.7f, 0), new V3(2.55f, 3, 12), body);
			f.Add(Shape.Cube, -1, new V3(0, 2.2f, .2f), new V3(2.6f, 1, 10.6f), roof);
			// The panel at z 5.98 sits just inside the body's front face, which is at z 6 (half of
			// 12).
			f.Add(Shape.Cube, -1, new V3(0, 2, 5.98f), new V3(2.3f, 1.6f, .1f), roof);
			return f;
		}

		/// <summary>
		/// Both out values are set on each path. The round-bag variant reports 22 by 22 and the big
		/// variant reports 90 by 16, whose 16 matches the capsule's width.
		/// </summary>
		public static Figure Airship(int era, bool big, out float footprintL, out float footprintW)
		{
			var f = new Figure("Luftfarkost");
			f.NoShadows = true;
			var bag = S("D9CDB4", 0.2f);
			var skin = S("9C6B4E", 0.2f);
			var steel = S("6B5440", 0.1f);
			var metal = S("A9AEB3", 0.45f, 0.2f);
			// Any year before 1900 forces the round bag, even when big is true.
			if (era < 1900 || !big)
			{
				f.Add(Shape.Sphere, -1, new V3(0, 14, 0), new V3(22, 26, 22), bag);
				// Four thin copies of the bag, turned 0, 45, 90 and 135 degrees about y, cross one
				// another over its surface.
				for (int k = 0; k < 4; k++) f.Add(Shape.Sphere, -1, new V3(0, 14, 0), new V3(22.4f, 26.2f, 4), skin, new V3(0, k * 45, 0));
				f.Add(Shape.Cube, -1, new V3(0, .5f, 0), new V3(4, 3, 4), steel);
				for (int k = 0; k < 4; k++) f.Add(Shape.Cylinder, -1, new V3(k % 2 == 0 ? 1.7f : -1.7f, 3.5f, k < 2 ? 1.7f : -1.7f), new V3(.15f, 6, .15f), steel);
				footprintL = footprintW = 22;
			}
			else
			{
				f.Add(Shape.Capsule, -1, V3.Zero, new V3(16, 45, 16), metal, new V3(90, 0, 0));
				f.Add(Shape.Cube, -1, new V3(0, 0, -36), new V3(.6f, 14, 10), metal);
				f.Add(Shape.Cube, -1, new V3(0, 0, -36), new V3(14, .6f, 10), metal);
				f.Add(Shape.Cube, -1, new V3(0, -9f, 8), new V3(4, 3, 14), steel);
				footprintL = 90;
				footprintW = 16;
			}
			return f;
		}

		// ----- Street vehicles -----

		public static Figure Diligence()
		{
			var f = new Figure("Diligens");
			f.NoShadows = true;
			var black = M("2E2F31");
			var dark = M("5A4A3E");
			var wood = M("4A3A2E");
			var brass = M("8C7A5A");
			for (int side = 0; side < 2; side++)
			{
				float sx = side == 0 ? -0.45f : 0.45f;
				f.Add(Shape.Cube, -1, new V3(sx, 1.25f, 2.6f), new V3(0.5f, 0.6f, 1.6f), dark);
				f.Add(Shape.Cube, -1, new V3(sx, 1.75f, 3.45f), new V3(0.3f, 0.7f, 0.35f), dark, new V3(-30, 0, 0));
				// For each side, lk < 2 places legs at z 3.2 and the rest at z 2.0, with each pair
				// split ±0.15 around that side's x.
				for (int lk = 0; lk < 4; lk++) f.Add(Shape.Cube, -1, new V3(sx + (lk % 2 == 0 ? -0.15f : 0.15f), 0.5f, lk < 2 ? 3.2f : 2.0f), new V3(0.12f, 1, 0.12f), dark);
			}
			f.Add(Shape.Cube, -1, new V3(0, 1.55f, -0.4f), new V3(1.8f, 1.6f, 2.8f), wood);
			f.Add(Shape.Cube, -1, new V3(0, 2.42f, -0.4f), new V3(1.9f, 0.15f, 3), brass);
			f.Add(Shape.Cube, -1, new V3(0, 2.75f, -0.6f), new V3(1.4f, 0.5f, 1.6f), M("6B5D4F"));
			f.Add(Shape.Cube, -1, new V3(0, 1.9f, 1.25f), new V3(1.5f, 0.15f, 0.6f), brass);
			f.Add(Shape.Cube, -1, new V3(0, 2.4f, 1.2f), new V3(0.4f, 0.8f, 0.35f), black);
			foreach (float wz in new[] { 0.7f, -1.5f })
			{
				// Each z gets a wheel at x ±0.95; the 90-degree z rotation turns the flat cylinder
				// to face sideways.
				f.Add(Shape.Cylinder, -1, new V3(0.95f, 0.55f, wz), new V3(1.1f, 0.06f, 1.1f), black, new V3(0, 0, 90));
				f.Add(Shape.Cylinder, -1, new V3(-0.95f, 0.55f, wz), new V3(1.1f, 0.06f, 1.1f), black, new V3(0, 0, 90));
			}
			return f;
		}

		/// <summary>
		/// Pedestrian picks a palette by era: 1700 before 1880, 1900 before 1950, and Now
		/// otherwise. StreetVehicle also draws from CoatsNow.
		/// </summary>
		public static readonly string[] Coats1700 = { "5B5650", "4A4D52", "6A6158", "3F4246", "75706A" };
		public static readonly string[] Coats1900 = { "4C4F55", "5E5A55", "3D4044", "6B6862", "56524D" };
		public static readonly string[] CoatsNow = { "6F7882", "8A8F94", "5A6068", "9A958D", "7C8288", "B1ADA6" };

		public static Figure Pedestrian(int era, System.Random rnd)
		{
			var f = new Figure("Folk");
			f.NoShadows = true;
			var palette = era < 1880 ? Coats1700 : era < 1950 ? Coats1900 : CoatsNow;
			// Random draws happen in a fixed order: coat index, then sex, then leg scale. Changing
			// this order changes which figure a given generator state yields.
			var coat = M(palette[rnd.Next(palette.Length)]);
			var dress = M("2E2F31");
			var skin = M("C9B8A6");
			bool man = rnd.NextDouble() < 0.5;
			// The leg scale falls between 0.92 and 1.04. It scales the leg joints and the vertical
			// placement of the body, but not the head's size.
			float legs = 0.92f + (float)rnd.NextDouble() * 0.12f;
			// Hip joints sit at 0.85·legs. Each leg cube hangs centred 0.42·legs below its joint,
			// so swinging the joint swings the whole leg.
			int lj = f.Joint("LegL", -1, new V3(-.1f, .85f * legs, 0));
			int rj = f.Joint("LegR", -1, new V3(.1f, .85f * legs, 0));
			f.Add(Shape.Cube, lj, new V3(0, -.42f * legs, 0), new V3(.14f, .85f * legs, .16f), dress);
			f.Add(Shape.Cube, rj, new V3(0, -.42f * legs, 0), new V3(.14f, .85f * legs, .16f), dress);
			if (man && era < 1950) f.Add(Shape.Cylinder, -1, new V3(0, .62f * legs, 0), new V3(.62f, .5f * legs, .62f), coat);
			float torsoH = era < 1950 && !man ? .85f : .62f;
			// The torso is centred at (1.8 − torsoH)·legs. With 0.62 its top reaches 1.49·legs.
			// Women before 1950 get 0.85, which spans 0.525 to 1.375·legs.
			f.Add(Shape.Cube, -1, new V3(0, (1.8f - torsoH) * legs, 0), new V3(.44f, torsoH * legs, .26f), coat);
			f.Add(Shape.Sphere, -1, new V3(0, 1.66f * legs, 0), new V3(.26f, .28f, .26f), skin);
			// Only years before 1950 get headwear; later figures end with the bare head.
			if (era < 1880)
			{
				if (man) f.Add(Shape.Sphere, -1, new V3(0, 1.72f * legs, -.03f), new V3(.32f, .26f, .34f), M("D8D2C8"));
				else
				{
					f.Add(Shape.Cylinder, -1, new V3(0, 1.8f * legs, 0), new V3(.42f, .02f, .42f), dress);
					f.Add(Shape.Cylinder, -1, new V3(0, 1.88f * legs, 0), new V3(.24f, .08f, .24f), dress);
				}
			}
			else if (era < 1950)
			{
				if (!man)
				{
					f.Add(Shape.Cylinder, -1, new V3(0, 1.8f * legs, 0), new V3(.36f, .015f, .36f), dress);
					f.Add(Shape.Cylinder, -1, new V3(0, 1.9f * legs, 0), new V3(.22f, .1f, .22f), dress);
				}
				else f.Add(Shape.Cylinder, -1, new V3(0, 1.8f * legs, 0), new V3(.38f, .03f, .38f), M("8C857A"));
			}
			return f;
		}

		public static Figure StreetVehicle(int era, System.Random rnd)
		{
			var f = new Figure("Fordon");
			f.NoShadows = true;
			var black = M("2E2F31");
			if (era < 1900)
			{
				// Before 1900 one coin flip picks between two hexes; later years draw once from
				// either the depot pair or CoatsNow.
				var coat = M(rnd.NextDouble() < 0.5 ? "5A4A3E" : "7A6A5A");
				f.Add(Shape.Cube, -1, new V3(0, 1.25f, 1.9f), new V3(0.5f, 0.6f, 1.6f), coat);
				f.Add(Shape.Cube, -1, new V3(0, 1.75f, 2.75f), new V3(0.3f, 0.7f, 0.35f), coat, new V3(-30, 0, 0));
				for (int k = 0; k < 4; k++) f.Add(Shape.Cube, -1, new V3(k % 2 == 0 ? -0.18f : 0.18f, 0.5f, k < 2 ? 2.5f : 1.3f), new V3(0.12f, 1, 0.12f), coat);
				f.Add(Shape.Cube, -1, new V3(0, 1.0f, -0.6f), new V3(1.5f, 0.5f, 2.4f), M("6B5D4F"));
				f.Add(Shape.Cube, -1, new V3(0, 1.6f, -0.9f), new V3(1.4f, 0.8f, 1.2f), M("4E453C"));
				// The cylinder named "Wheel" spans the body's width, since its 0.85 length scale
				// is turned sideways.
				f.Add(Shape.Cylinder, -1, new V3(0, 0.55f, -0.6f), new V3(1.1f, 0.85f, 1.1f), black, new V3(0, 0, 90), "Wheel");
			}
			else
			{
				bool depot = era < 1950;
				string hull = depot ? (rnd.NextDouble() < 0.5 ? "3A3D40" : "4E4A44") : CoatsNow[rnd.Next(CoatsNow.Length)];
				var body = M(hull, 0.5f);
				f.Add(Shape.Cube, -1, new V3(0, 0.75f, 0), new V3(1.75f, 0.7f, 4.2f), body);
				// For years before 1950, depot makes the cabin taller and shorter (0.8 high by 1.8
				// long) than the later one (0.55 by 2.2). Its darker inner block at 365 uses the
				// same centre, just wider.
				f.Add(Shape.Cube, -1, new V3(0, depot ? 1.45f : 1.3f, depot ? -0.3f : -0.2f), new V3(1.55f, depot ? 0.8f : 0.55f, depot ? 1.8f : 2.2f), body);
				f.Add(Shape.Cube, -1, new V3(0, depot ? 1.45f : 1.3f, depot ? -0.3f : -0.2f), new V3(1.57f, depot ? 0.5f : 0.38f, depot ? 1.6f : 2.0f), M("2A3036", 0.7f));
				f.Add(Shape.Cylinder, -1, new V3(0, 0.35f, 1.3f), new V3(0.7f, 0.95f, 0.7f), black, new V3(0, 0, 90), "Wheel");
				f.Add(Shape.Cylinder, -1, new V3(0, 0.35f, -1.3f), new V3(0.7f, 0.95f, 0.7f), black, new V3(0, 0, 90));
			}
			return f;
		}
	}
}
