/*
 * Moves the player with a CharacterController. Each Update merges keyboard, on-screen joystick,
 * gamepad, TV remote and scripted input, with later sources overriding earlier ones. It turns the
 * result into camera-relative motion, or replaces it with auto-walk toward a WalkTo target. Flight
 * takes over velocity when active; otherwise gravity applies and UpdateStuck compares requested
 * with actual motion. Sustained blockage switches on pass-through of layer 26, and further
 * blockage hops the player onward.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Walk, run, sprint, hop, swim, fly - plus autonomous walking to a point.
///
/// Moves with CharacterController.</summary>
[RequireComponent(typeof(CharacterController))]
public class PlayerController : MonoBehaviour
{
    public float WalkSpeed = 4.5f;
    public float RunSpeed = 10f;
    public float SprintSpeed = 24f;
    public VirtualJoystick Joystick;
    /// <summary>
    /// A nonzero value here overrides every device input.
    /// </summary>
    public Vector2 ScriptedInput;

    CharacterController _cc;
    Avatar _avatar;
    /// <summary>
    /// Vertical speed, accumulated by gravity and reset on landing, warps and hops.
    /// </summary>
    float _vy;
    /// <summary>
    /// Seconds the joystick has been held near full deflection.
    /// </summary>
    float _edge;
    Vector3? _target;
    float _stopAt;
    bool _fast;
    System.Action _arrive;
    GameObject _targetMark;
    /// <summary>
    /// Seconds of poor progress, counted while solid (_stuck) or while passing through
    /// (_stuckGhost).
    /// </summary>
    float _stuck;
    float _ghostSince;
    float _stuckGhost;
    bool _ghost;

    public Avatar Avatar { get { return _avatar; } }
    public bool Walking { get { return _target.HasValue; } }

    /// <summary>Walk to a point on the ground; <paramref name="arrive"/> runs on arrival.
    /// <paramref name="fast"/> walks at sprint speed the whole way.</summary>
    public void WalkTo(Vector3 p, System.Action arrive = null, float stopAt = 0.5f, bool fast = false)
    {
        // A new call replaces any earlier target; the earlier callback is dropped without running.
        _target = p;
        _arrive = arrive;
        _stopAt = stopAt;
        _stuck = 0;
        _fast = fast;
        if (_targetMark == null)
        {
            _targetMark = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _targetMark.name = "WalkTarget";
            Destroy(_targetMark.GetComponent<Collider>());
            _targetMark.GetComponent<Renderer>().sharedMaterial = Look.Transparent(
                new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0.6f));
            _targetMark.transform.localScale = new Vector3(0.9f, 0.02f, 0.9f);
        }
        _targetMark.transform.position = p + Vector3.up * 0.05f;
        // The ground marker shows only for walks without an arrival callback.
        _targetMark.SetActive(arrive == null);
    }

    public void Warp(Vector3 to)
    {
        StopWalk();
        // The controller is disabled around the position write, so it can't hold the player at the
        // old spot.
        _cc.enabled = false;
        transform.position = to;
        _cc.enabled = true;
        _vy = 0;
    }

    public void StopWalk()
    {
        _target = null;
        _arrive = null;
        if (_targetMark != null) _targetMark.SetActive(false);
    }

    /// <summary>Raised when the player starts passing through walls.</summary>
    public static System.Action OnPassWall;

    public static PlayerController Create()
    {
        var go = new GameObject("Player");
        go.transform.position = new Vector3(0, 0.1f, 0);
        var cc = go.AddComponent<CharacterController>();
        cc.height = 1.8f;
        cc.radius = 0.35f;
        cc.center = new Vector3(0, 0.9f, 0);
        cc.stepOffset = 0.4f;
        cc.slopeLimit = 50;
        var pc = go.AddComponent<PlayerController>();
        Progress.LoadCached();
        // The level comes from the cached progress score if it loaded, otherwise from
        // GameState.Xp.
        var level = Levels.FromXp(Progress.Loaded ? Progress.Score : GameState.Xp);
        pc._avatar = Avatar.Build(go.transform, level);
        return pc;
    }

    void Awake()
    {
        _cc = GetComponent<CharacterController>();
        // nothing on layer 27 ever collides with anything
        for (int i = 0; i < 32; i++) Physics.IgnoreLayerCollision(i, 27, true);
    }

    void Update()
    {
        Vector2 input = Vector2.zero;
        bool run = false, sprint = false;

        // W/A/S/D or arrows move in the camera frame; Shift runs, and Shift without Ctrl
        // or Alt sprints.
        var kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.wKey.isPressed || kb.upArrowKey.isPressed) input.y += 1f;
            if (kb.sKey.isPressed || kb.downArrowKey.isPressed) input.y -= 1f;
            if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) input.x += 1f;
            if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) input.x -= 1f;
            run = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
            // Shift alone both runs and sprints; holding Ctrl or Alt with Shift only runs.
            sprint = run && !kb.ctrlKey.isPressed && !kb.altKey.isPressed;
        }

        if (Joystick != null && Joystick.Value.sqrMagnitude > 0.0001f)
        {
            input = Joystick.Value;
            run = Joystick.Value.magnitude > 0.85f;
            // Sprint needs more than 1 s of unbroken deflection above 0.95; dropping below resets
            // the timer.
            _edge = Joystick.Value.magnitude > 0.95f ? _edge + Time.deltaTime : 0f;
            sprint = _edge > 1f;
        }
        else
        {
            _edge = 0f;
        }
        // A paired gamepad drives the same way; pressing the left stick sprints.
        if (!Tv.Active)
        {
            // Each pad past the 0.2 dead zone overrides earlier input, so the last such pad in the
            // list wins.
            foreach (var pad in Gamepad.all)
            {
                Vector2 stick = pad.leftStick.ReadValue();
                if (stick.magnitude >= 0.2f)
                {
                    input = stick;
                    run = stick.magnitude > 0.85f;
                    sprint = pad.leftStickButton.isPressed;
                }
            }
        }
        if (Tv.Active)
        {
            // On TV the remote's move or steer drives; navigating a menu stops the walk.
            if (Tv.Navigating) input = Vector2.zero;
            else if (Tv.Move.sqrMagnitude > 0.0001f)
            {
                input = Tv.Move;
                run = Tv.Move.magnitude > 0.85f;
                sprint = Tv.Sprint;
            }
            else if (Tv.Steer.sqrMagnitude > 0.0001f)
            {
                // steering only goes straight ahead or straight back
                input = new Vector2(0, Tv.Steer.y);
                run = Mathf.Abs(Tv.Steer.y) > 0.85f;
                sprint = Tv.Sprint;
            }
        }
        if (ScriptedInput != Vector2.zero) input = ScriptedInput;
        // Photo adjustment wins over everything, including scripted input.
        if (PhotoProjector.Adjusting) input = Vector2.zero;
        // Keeps diagonals from being faster: keyboard (1,1) has length 1.41 and becomes length 1.
        if (input.sqrMagnitude > 1f) input.Normalize();
        // Any manual input cancels auto-walk.
        if (input.sqrMagnitude > 0.0001f && _target != null) StopWalk();

        var cam = Camera.main != null ? Camera.main.transform : transform;
        // Projecting onto the ground plane keeps camera pitch from slowing walking.
        Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
        Vector3 right = Vector3.ProjectOnPlane(cam.right, Vector3.up).normalized;
        Vector3 move = (fwd * input.y + right * input.x) * (sprint ? SprintSpeed : run ? RunSpeed : WalkSpeed);

        if (_target != null)
        {
            var to = _target.Value - transform.position;
            to.y = 0;
            float d = to.magnitude;
            if (d <= _stopAt)
            {
                // The callback is captured before StopWalk clears it and invoked afterward, so it
                // may start a new WalkTo.
                var arrive = _arrive;
                StopWalk();
                move = Vector3.zero;
                arrive?.Invoke();
            }
            else
            {
                // Speed is chosen by distance: over 150 sprints, over 12 runs, else walks. It is
                // capped so one frame never overshoots. With stopAt 0, d 0.06 and dt 0.02, the cap
                // is 3, below 4.5.
                move = to / d * Mathf.Min(_fast || d > 150 ? SprintSpeed : d > 12 ? RunSpeed : WalkSpeed,
                    d / Mathf.Max(Time.deltaTime, 0.001f));
            }
        }
        if (_avatar != null && _avatar.Swimming) move = move * Craft.WaterSpeed + Craft.Drift;

        // While flying, Flight decides the velocity and no gravity applies.
        if (Flight.Active)
        {
            // Flight returns early, so stuck detection and the fall reset are skipped while
            // flying.
            var flight = Flight.Velocity(move, input, transform.position, _cc.isGrounded);
            _vy = 0;
            _cc.Move(flight * Time.deltaTime);
            var heading = new Vector3(flight.x, 0, flight.z);
            if (heading.sqrMagnitude > 0.5f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(heading), 3f * Time.deltaTime);
            _avatar.Speed = 0;
            return;
        }

        // While grounded, a small constant downward push replaces accumulated fall speed.
        if (_cc.isGrounded && _vy < 0f) _vy = -1f;
        _vy += Physics.gravity.y * Time.deltaTime;
        // The position is taken before the move, so UpdateStuck sees actual displacement.
        var before = transform.position;
        _cc.Move((move + Vector3.up * _vy) * Time.deltaTime);

        // Ghosting should arrive only when somebody really is stuck: what counts is the
        // distance actually moved along the asked direction.
        UpdateStuck(move, transform.position - before);

        // Auto-walk gives up at 0.7 s and resets the counter. It stays below the 1.1 s ghost
        // threshold, so a blocked auto-walk alone normally doesn't start passing through.
        if (_target != null && _stuck > 0.7f) { StopWalk(); _stuck = 0f; }

        if (move.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(move), 12f * Time.deltaTime);
        _avatar.Speed = new Vector3(move.x, 0, move.z).magnitude;

        // Falling below -20 lifts the player 25 m and clears fall speed.
        if (transform.position.y < -20f)
        {
            _cc.enabled = false;
            transform.position += Vector3.up * 25f;
            _cc.enabled = true;
            _vy = 0;
        }
    }

    /// <summary>Passing through cannot help: put the player on the ground 3.5 m onward
    /// along <paramref name="dir"/>.</summary>
    void Hop(Vector3 dir)
    {
        if (dir.sqrMagnitude < 0.01f) dir = transform.forward; // straight up: just re-land here
        var p = transform.position + dir * 3.5f;
        // The ray ignores the player's own layer and the pass-through layer 26.
        int mask = ~(1 << gameObject.layer) & ~(1 << 26);
        // The ray is cast from 3 m above, down 40 m. On a miss, the hop keeps its current height.
        if (Physics.Raycast(p + Vector3.up * 3, Vector3.down, out var hit, 40f, mask,
                QueryTriggerInteraction.Ignore))
            p.y = hit.point.y + 0.05f;
        _cc.enabled = false;
        transform.position = p;
        _cc.enabled = true;
        _vy = 0;
        StopWalk();
    }

    void UpdateStuck(Vector3 wanted, Vector3 moved)
    {
        var inputHorizontal = new Vector2(wanted.x, wanted.z);
        float inputSpeed = inputHorizontal.magnitude;
        // Expected travel this frame. For example, 4.5 m/s at dt 0.02 gives 0.09, so less than
        // 0.0315 of progress along the wanted direction counts as stuck.
        float distance = inputSpeed * Time.deltaTime;
        float alongInput = distance > 0 ? Vector2.Dot(new Vector2(moved.x, moved.z), inputHorizontal.normalized) : 0f;

        if (!_ghost)
        {
            // Frames asking under 0.02 m are ignored. Stuck time grows at full rate and decays at
            // half rate.
            if (distance > 0.02f)
                _stuck = alongInput < distance * 0.35f
                    ? _stuck + Time.deltaTime
                    : Mathf.Max(0, _stuck - Time.deltaTime * 0.5f);
            if (_stuck > 1.1f)
            {
                _ghost = true;
                _stuck = 0;
                _ghostSince = Time.time;
                // Collisions between the player's layer and layer 26 are turned off.
                Physics.IgnoreLayerCollision(gameObject.layer, 26, true);
                OnPassWall?.Invoke();
            }
        }
        else
        {
            if (distance > 0.02f)
                _stuckGhost = alongInput < distance * 0.35f
                    ? _stuckGhost + Time.deltaTime
                    : Mathf.Max(0, _stuckGhost - Time.deltaTime * 0.5f);
            // Still blocked for 1.6 s while passing through leads to a hop.
            if (_stuckGhost > 1.6f)
            {
                // still stuck while passing through: hop onward
                _stuckGhost = 0; Hop(new Vector3(wanted.x, 0, wanted.z).normalized);
            }
        }
        // once clear of the pass-through shapes, turn solid again
        if (_ghost && Time.time - _ghostSince > 2f && Time.frameCount % 10 == 0)
        {
            var a = transform.position;
            // Tests a body-height capsule, slightly wider than the controller, against layer 26
            // only.
            bool inSolid = Physics.CheckCapsule(a + Vector3.up * 0.5f, a + Vector3.up * 1.5f,
                _cc.radius + 0.05f, 1 << 26, QueryTriggerInteraction.Ignore);
            // The player also stays in pass-through while the ground below reports itself ghosted.
            bool importedGround = PlaceMarker.Ground(a, out bool ghosted) && ghosted;
            if (!inSolid && !importedGround)
            {
                _ghost = false;
                Physics.IgnoreLayerCollision(gameObject.layer, 26, false);
            }
        }
    }
}
