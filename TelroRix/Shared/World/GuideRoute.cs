using System.Collections.Generic;

namespace TelroRix.Shared.World
{
    /// <summary>
    /// A stop sequence rendered onto the DOWNLOADED road network: one leg per consecutive pair of stops
    /// (in stop order, never reordered), each shortest-pathed by <see cref="StreetGraph.Route"/>. Legs are
    /// cached per <see cref="StreetGraph.Version"/> — topology only changes when a tile is added, removed
    /// or cleared, never because the player moved.
    /// </summary>
    public sealed class GuideRoute
    {
        /// <summary>
        /// Seconds between approach recomputations.
        /// </summary>
        public const float RecomputeSeconds = 1.5f;
        /// <summary>
        /// Player movement below this distance does not recompute the approach.
        /// </summary>
        public const float RecomputeMeters = 8f;

        public List<StreetGraph.P> Stops { get; } = new List<StreetGraph.P>();

        /// <summary>The legs between consecutive stops; a leg without a road connection is the straight
        /// segment between its two stops.</summary>
        public List<List<StreetGraph.P>> Legs { get; } = new List<List<StreetGraph.P>>();

        /// <summary>Index in <see cref="Stops"/> of the upcoming stop, or -1 when the trip is complete.</summary>
        public int Next = -1;

        /// <summary>The road from the player to the upcoming stop, or null when there is none.</summary>
        public List<StreetGraph.P> Approach { get; private set; }

        readonly StreetGraph _g;
        /// <summary>
        /// -1 never equals a graph version, so the first Update builds the legs.
        /// </summary>
        int _version = -1;

        public GuideRoute(StreetGraph g) { _g = g; }

        public void SetStops(IEnumerable<StreetGraph.P> stops, int next)
        {
            Stops.Clear();
            Stops.AddRange(stops);
            Next = next;
            _version = -1; // force a topology rebuild on the next Update
            _haveFrom = false;
            Approach = null;
        }

        void BuildLegs()
        {
            _version = _g.Version;
            Legs.Clear();
            for (int i = 0; i + 1 < Stops.Count; i++)
                Legs.Add(_g.Route(Stops[i], Stops[i + 1]) ?? new List<StreetGraph.P> { Stops[i], Stops[i + 1] });
        }

        float _nextAt;
        StreetGraph.P _from;
        bool _haveFrom;

        /// <summary>Recompute the approach leg from the player's position. Returns true when the result
        /// changed (so the caller rebuilds the visible geometry only on change). Throttled: the approach
        /// is re-derived at most every <see cref="RecomputeSeconds"/> and only after the player has moved.</summary>
        public bool Update(StreetGraph.P pos, float now)
        {
            // The throttle applies even when the topology changed; that change is picked up on a
            // later call.
            if (now < _nextAt) return false;
            _nextAt = now + RecomputeSeconds;
            bool topology = _g.Version != _version;
            if (topology) BuildLegs();
            // With no valid upcoming stop, a change is reported only if an approach existed or the
            // legs were rebuilt.
            if (Next < 0 || Next >= Stops.Count) { bool c = Approach != null || topology; Approach = null; return c; }
            // The legs are already fresh when topology changed, but the approach still has to be
            // rerouted then even if the player stood still.
            if (!topology && _haveFrom && (pos - _from).Sqr < 8f * 8f) return false;
            _from = pos; _haveFrom = true;
            // Approach may be null when the player is off the network or too close to the stop.
            Approach = _g.Route(pos, Stops[Next]);
            return true;
        }
    }
}
