using System;

namespace TelroRix.Shared.Figures {
	/// <summary>
	/// Decorative-object life: each object carries its own copy (randomly offset, so
	/// copies don't move in sync) and ticks it once per frame, then reads
	/// <see cref="Step"/>'s outputs.
	/// </summary>
	public sealed class FigureLifeState {
		/// <summary>
		/// Re-rolled every 60 to 140 ms. A 2% chance per roll adds a flare of .6, reaching up to
		/// 1.75.
		/// </summary>
		public float Flicker = 1f;           // piecewise-constant random in [.85,1.15], rarely +.6 flare
		public float EyeGlow = 1f;           // smoothed pulse in [.15,1.1], dips to near-dark
		public V3 SheetScale = V3.One;       // idle breathe: y pinned to 1, x and z oscillate
		public Quat SwirlRot = Quat.Identity; // idle spin: 60 degrees a second, looping

		readonly float _seed;
		float _nextFlick;                    // time of the next flicker re-roll
		readonly System.Random _rnd = new System.Random();

		public FigureLifeState() { _seed = (float)_rnd.NextDouble() * 50f; }

		/// <summary>
		/// One tick. <paramref name="time"/> is the time in seconds since the object spawned.
		/// </summary>
		public void Step(float time) {
			float t = time + _seed;
			// Holds the previous Flicker value until the next re-roll time.
			if (time > _nextFlick) {
				_nextFlick = time + .06f + (float)_rnd.NextDouble() * .08f;  // hold 60-140 ms
				Flicker = .85f + (float)_rnd.NextDouble() * .3f + (_rnd.NextDouble() < .02 ? .6f : 0);  // rare flare
			}
			// EyeGlow: smooth pulse with occasional dips
			float v = .75f + .35f * FigMath.Sin(t * 2.3f) + (FigMath.Perlin(t * .7f, 0) < .12f ? -.6f : 0f);
			EyeGlow = Math.Max(.15f, v);
			SheetScale = new V3(1f + .03f * FigMath.Sin(t * 3.1f), 1f, 1f + .03f * FigMath.Sin(t * 2.7f + 1f));
			// Has no state: the angle comes straight from time, so every call at the same time
			// gives the same rotation.
			SwirlRot = Quat.Euler(0f, t * 60f, 0f);
		}
	}
}
