using System;

namespace TelroRix.Shared.Figures {
	/// <summary>
	/// Continuous motion for the <see cref="ExplorerFigure"/> rig — walking swing,
	/// subtle breathing, head turns, blinking, and a lagging backpack.
	///
	/// Caller keeps one per figure and drives it every frame: <see cref="Walk"/> while
	/// moving, <see cref="Life"/> always.
	/// </summary>
	public sealed class ExplorerPose {
		public Quat LegL = Quat.Identity, LegR = Quat.Identity, ArmL = Quat.Identity, ArmR = Quat.Identity;
		public float BodyY = 1.12f;
		public V3 BodyScale = V3.One;
		public Quat BodyRot = Quat.Identity, NeckRot = Quat.Identity, PackRot = Quat.Identity;
		public float Amp;             // walk amplitude, 0..1
		public float Phase;           // walk phase, radians (caller keeps)
		public V3 NeckPos = new V3(0, 1.47f, 0);
		public V3 PackPos = V3.Zero;
		/// <summary>
		/// Blinking never closes the eyes fully; 0.08 is the minimum.
		/// </summary>
		public float EyeOpen = 1f;    // 0.08..1

		/// <summary>
		/// _packY starts at the rest height, so the pack does not jump on the first frame.
		/// </summary>
		float _seed, _blinkAt = -1f, _blink = -1f, _packY = BaseBodyY;
		readonly System.Random _rnd;

		/// <param name="seed">Seed for deterministic motion; 0 = random per instance.</param>
		public ExplorerPose(int seed = 0) {
			// A nonzero seed gives the same motion every run, which matters for synced or replayed
			// figures.
			_rnd = seed == 0 ? new System.Random() : new System.Random(seed);
			_seed = (float)_rnd.NextDouble() * 100f;
			_blinkAt = (float)_rnd.NextDouble() * 3f;  // first blink arrives already desynced
		}

		/// <summary>
		/// Walk cycle: legs swing opposite, arms counter-swing, body bobs. Speed is
		/// distance per second; amplitude reaches its full value at 5. Swimming slows
		/// the phase rate.
		/// </summary>
		public void Walk(float dt, float speed, bool swimming) {
			// Speed 2.5 gives Amp .5; speeds of 5 and up give 1. The phase rate grows with speed,
			// so at speed 5 it is 12 rad/s, or 7.2 when swimming.
			Amp = FigMath.Clamp01(speed / 5f);
			Phase += dt * (4f + speed * 1.6f) * (swimming ? 0.6f : 1f);
			float a = FigMath.Sin(Phase) * 38f * Amp;
			LegL = Quat.Euler(a, 0, 0);
			LegR = Quat.Euler(-a, 0, 0);
			ArmL = Quat.Euler(-a * 0.8f, 0, 0);
			// The right arm swings less and is pulled back by 10 degrees at full amp, because it
			// holds the staff.
			ArmR = Quat.Euler(a * 0.5f - 10f * Amp, 0, 0);
			// Abs(cos) bobs twice per stride, once at each footfall. At full amp it lifts the body
			// up to 0.04 above 1.12.
			BodyY = BaseBodyY + Math.Abs(FigMath.Cos(Phase)) * 0.04f * Amp;
		}

		public const float BaseBodyY = 1.12f;

		/// <summary>
		/// Idle life: breathing swell, head look-around, blink, pack follow.
		/// <paramref name="bodyY"/> is this frame's final body height. Walk amp
		/// gates breathing; swim/sit damp head look.
		/// </summary>
		public void Life(float dt, float time, float bodyY, float swim, float sit) {
			// still is 1 only when standing and dry. Walking or swimming fades out breathing and
			// the look-around.
			float still = (1f - Amp) * (1f - swim);
			float t = time + _seed;
			float b = FigMath.Sin(t * 1.7f);
			BodyScale = new V3(1f, 1f + b * 0.012f * still, 1f + b * 0.018f * still);
			BodyRot = Quat.Euler(0, FigMath.Sin(Phase) * 6f * Amp * (1f - swim) * (1f - sit), 0);

			// Look-around on a slow noise curve, with faint nods; each figure gets its
			// own offset via _seed.
			float yaw = (FigMath.Perlin(t * 0.12f, _seed) - 0.5f) * 70f * still * (1f - sit * .5f);
			float pitch = FigMath.Sin(Phase * 2f) * 2.5f * Amp + (FigMath.Perlin(_seed, t * 0.1f) - .5f) * 8f * still;
			// The neck eases toward its target at a rate of dt*3 per frame instead of snapping.
			// This assumes dt*3 stays below 1.
			NeckRot = Quat.Slerp(NeckRot, Quat.Euler(pitch, yaw, 0), dt * 3f);
			NeckPos = new V3(0, bodyY + .35f, 0);

			// A blink fires every 2.5 to 6.5 seconds.
			if (time > _blinkAt) {
				_blinkAt = time + 2.5f + (float)_rnd.NextDouble() * 4f; _blink = 0f;
			}
			// A blink lasts 0.14 s. _blink runs from 0 to 1, and the eye goes open to closed at
			// 0.5, then back to open.
			if (_blink >= 0f) { _blink += dt / 0.14f; if (_blink >= 1f) _blink = -1f; }
			EyeOpen = Math.Max(.08f, _blink >= 0f ? Math.Abs(_blink * 2f - 1f) : 1f);

			_packY = FigMath.Lerp(_packY, bodyY, dt * 8f);  // pack hangs behind the body, so it lags
			// The pack offset is 80% of how far the lagged height trails the body.
			PackPos = new V3(0, (_packY - bodyY) * .8f, 0);
			PackRot = Quat.Euler(FigMath.Sin(Phase * 2f + .8f) * 3f * Amp, 0, 0);
		}
	}
}
