namespace TelroRix.Shared.Figures
{
    // Pure motion for vehicle parts + joint angles for quadrupeds.
    public static class VehicleMotion
    {
        /// <summary>
        /// Spins 1600 degrees per unit of time about Z, wrapped into 0..360, so time 1 gives 1600 %
        /// 360 = 160 degrees.
        /// </summary>
        public static Quat Propeller(float time) => Quat.Euler(0, 0, (time * 1600f) % 360f);

        /// <summary>
        /// The sail leans 25 degrees about Y and swings slowly by 8 degrees either way, so it stays
        /// between 17 and 33 degrees.
        /// </summary>
        public static Quat Sail(float time) => Quat.Euler(0, 25 + FigMath.Sin(time * 0.3f) * 8f, 0);

        // quadruped joint angles (upper / lower) — a closed walk cycle.
        public static (Quat upper, Quat lower) Legs(float phase, float speed)
        {
            // Speed is clamped to 0..1, so the swing is at most 28 degrees, and speed 0 or below
            // leaves the legs straight.
            float a = FigMath.Sin(phase) * 28f * FigMath.Clamp01(speed);
            // The lower joint gets the negated angle, which keeps the foot roughly under the hip
            // as the upper leg swings.
            return (Quat.Euler(a, 0, 0), Quat.Euler(-a, 0, 0));
        }

        /// <summary>
        /// The fixed 90 degrees about Z stands the wheel on its rim, and phase turns it 40 degrees
        /// per unit.
        /// </summary>
        public static Quat Wheel(float phase) => Quat.Euler(phase * 40f, 0, 90);
    }
}
