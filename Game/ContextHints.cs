using UnityEngine;
using UnityEngine.UI;

/// <summary>Glows action buttons for a moment when the player could try something now,
/// and shows an occasional toast when a plane is near or water lies just ahead.</summary>
public class ContextHints : MonoBehaviour
{
    private Transform _player;
    private Hud _hud;
    private float _openSince = -1f;
    private float _ladderSeen = -1f;
    private float _diveSeen = -1f;
    private float _next;
    private float _nextPlaneToast, _nextWaterToast;

    /// <summary>Why this exists: actions and buildings shipped without telling a new
    /// player they existed.</summary>
    public static void Create(Transform player, Hud hud)
    {
        var go = new GameObject("ContextHints");
        var c = go.AddComponent<ContextHints>();
        c._player = player; c._hud = hud;
    }

    private void Update()
    {
        // Checks run every 0.4 seconds rather than every frame, since they cast rays and overlap
        // spheres.
        if (_player == null || Time.time < _next) return;
        _next = Time.time + 0.4f;
        // Never over a card or another scene.
        bool busy = Underworld.Active || ObjectScene.IsOpen || MuseumRoom.IsOpen
            || (_hud != null && _hud.CardOpen) || Ladder.Climbing;
        var p = _player.position;

        // Buttons that just appeared glow for a few seconds: the ladder, the dive,
        // then the fly button.
        var ascB = Ladder.Instance != null ? Ladder.Instance.LadderButton : null;
        bool needAsc = ascB != null && ascB.gameObject.activeInHierarchy;
        // The first frame a button is seen starts its glow timer, and hiding it resets the timer
        // to -1, so each reappearance glows again for 4 seconds.
        if (needAsc && _ladderSeen < 0) _ladderSeen = Time.time;
        else if (!needAsc) _ladderSeen = -1;
        ButtonPulse.Set(ascB, needAsc && Time.time - _ladderSeen < 4f);
        var diveB = Craft.Instance != null ? Craft.Instance.DiveButton : null;
        bool needDive = diveB != null && diveB.gameObject.activeInHierarchy;
        if (needDive && _diveSeen < 0) _diveSeen = Time.time;
        else if (!needDive) _diveSeen = -1;
        ButtonPulse.Set(diveB, needDive && Time.time - _diveSeen < 5f);
        var flyB = Flight.Instance != null ? Flight.Instance.FlyButton : null;
        // Clearing the fly glow before returning keeps it from staying lit while busy, diving or
        // flying.
        if (busy || Flight.Active || Craft.Diving) // the glow shouldn't nag mid-ride
        {
            ButtonPulse.Set(flyB, false);
            return;
        }
        // In water the balloon isn't offered.
        bool water = Craft.Instance != null && Craft.Instance.InWater;
        bool near = Flight.HasPlane && LiveTraffic.Instance != null
            && LiveTraffic.Instance.NearestPlane(p, out float d) && d < 3000f;
        if (near && Time.time > _nextPlaneToast)
        {
            // The glow already celebrates; the toast explains, once per stretch of time.
            _nextPlaneToast = Time.time + 240f;
            _hud?.Toast(S.PlaneNear, 4f);
        }
        // Open sky means nothing on layer 26 within 18 units of a point one unit above the player;
        // the fly button then glows for 6 seconds.
        bool open = Flight.HasBalloon && !water
            && Physics.OverlapSphere(p + Vector3.up, 18f,
                1 << 26, QueryTriggerInteraction.Ignore).Length == 0;
        if (open && _openSince < 0) _openSince = Time.time;
        else if (!open) _openSince = -1f;
        ButtonPulse.Set(flyB, near || (open && Time.time - _openSince < 6f));

        if (!water && Time.time > _nextWaterToast && Craft.Instance != null)
        {
            // Walking forward, hunting for water: the shoreline teaches the dive.
            var fwd = _player.forward; fwd.y = 0;
            bool narrow = false;
            // Probes at 3, 5.5 and 8 units ahead, each dropping 8 units from 4 units up, stopping
            // at the first hit on layer 27.
            for (float r = 3f; r <= 8f && !narrow; r += 2.5f)
                narrow = Physics.Raycast(p + fwd.normalized * r + Vector3.up * 4f,
                    Vector3.down, 8f, 1 << 27, QueryTriggerInteraction.Ignore);
            if (narrow)
            {
                string hint = Craft.Instance.HasSub ? S.WaterDiveHint
                    : Craft.Instance.HasRowboat ? string.Format(S.WaterBoatHint, Craft.Instance.CraftName)
                    : null;
                // With neither a sub nor a rowboat there is no hint, and the toast timer stays
                // unset so it can fire once one is owned.
                if (hint != null) { _nextWaterToast = Time.time + 150f; _hud?.Toast(hint, 3.5f); }
            }
        }
    }
}
