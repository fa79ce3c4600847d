using UnityEngine;

namespace REPOCinema;

// While content is showing, players standing in a zone in front of the TV
// screen can hold jump (Space) to float upward and crouch (Ctrl) to descend.
//
// Anti-gravity is requested only while floating; the climb stops once the
// camera is above the screen top plus a margin, and floating ends on landing
// or on leaving the zone.
public class CinemaFloat : MonoBehaviour
{
    private const float VerticalSpeed = 2.5f;      // m/s while the button is held
    private const float Acceleration = 6f;         // m/s² blend toward the vertical target
    private const float CeilingAboveScreen = 1.5f; // float no higher than this over the TV screen top
    private const float FrontGap = 0.5f;           // zone starts this far in front of the TV screen

    public CinemaPlayback Playback;

    private bool _floating;

    // Vertical input: jump (Space) climbs, crouch (Ctrl) descends.
    private bool _up;   // jump held
    private bool _down; // crouch held
    private bool _inZone;

    private LineRenderer _outline;

    // how long a crouch descent has been blocked, to detect landing
    private float _blockedFor;

    private void Update()
    {
        bool on = REPOCinemaPlugin.FloatSeats.Value
            && Playback != null && Playback.ContentShowing;

        UpdateOutline(on);

        var pc = PlayerController.instance;
        _inZone = on && pc != null && InZone(pc.rb.position);

        bool typing = CinemaController.PanelOpen || CinemaIdentity.ChatActive;
        _up = _inZone && !typing && Input.GetKey(KeyCode.Space);
        _down = _inZone && !typing
            && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));

        if (!_inZone)
        {
            if (_floating) Stop("left the float zone");
            return;
        }

        // hold Space to float
        if (!_floating && _up)
        {
            _floating = true;
            REPOCinemaPlugin.Log.LogInfo("Cinema seats: floating.");
        }

        // Renewed every frame while floating, so anti-gravity stops about 0.2 s after floating
        // ends.
        if (_floating) pc.AntiGravity(0.2f);
    }

    private void FixedUpdate()
    {
        var pc = PlayerController.instance;
        // A kinematic body ignores velocity, so nothing is written to it.
        if (!_floating || pc == null || pc.rb.isKinematic) return;

        // jump climbs, crouch descends
        float targetV = _up ? VerticalSpeed : _down ? -VerticalSpeed : 0f;

        // cap the climb once the camera is above the TV's top edge plus a margin
        Camera cam = Camera.main;
        if (targetV > 0f && cam != null
            && cam.transform.position.y >= Playback.ScreenTopY + CeilingAboveScreen)
            targetV = 0f;

        // blend the vertical velocity toward the target
        var v = pc.rb.velocity;
        float wasV = v.y;
        // With 6 m/s² at a 0.02 s step, vertical speed changes at most 0.12 m/s per step, so 0 to
        // 2.5 takes about 0.42 s.
        v.y = Mathf.MoveTowards(v.y, targetV, Acceleration * Time.fixedDeltaTime);
        pc.rb.velocity = v;

        // blocked crouch: descending is asked for but the player isn't moving
        // down — count how long, and land when near the floor or blocked a while
        _blockedFor = _down && wasV > -0.1f ? _blockedFor + Time.fixedDeltaTime : 0f;

        // Landing ends floating only on crouch; hovering in place never ends it on its own.
        if (_down
            && (pc.rb.position.y - Playback.TvFloorY < 0.15f || _blockedFor > 0.25f))
            Stop("landed");
    }

    private void Stop(string why)
    {
        _floating = false;
        REPOCinemaPlugin.Log.LogInfo("Cinema seats: " + why + ".");
    }

    // Square in front of the screen: within half of ZoneSize sideways, and from
    // FrontGap to FrontGap + ZoneSize in front of the screen plane.
    private bool InZone(Vector3 worldPos)
    {
        var tv = Playback.TvTransform;
        if (tv == null) return false;
        var local = tv.InverseTransformPoint(worldPos);
        float half = Playback.ZoneSize / 2f;
        // Local z is negated, so a point 1 m in front of the screen reads as depth 1.
        float depth = -local.z; // metres in front of the screen plane (TV faces -z)
        return Mathf.Abs(local.x) <= half
            && depth >= FrontGap
            && depth <= FrontGap + Playback.ZoneSize;
    }

    // The float zone drawn on the floor at real size while content is showing,
    // hidden otherwise. No collider: it changes nothing about where anyone can
    // stand.
    private void UpdateOutline(bool show)
    {
        var tv = Playback != null ? Playback.TvTransform : null;
        if (!show || tv == null)
        {
            if (_outline != null) _outline.enabled = false;
            return;
        }
        if (_outline == null)
        {
            var go = new GameObject("REPOCinema_FloatZone");
            DontDestroyOnLoad(go);
            // Hidden from the hierarchy and never saved; OnDestroy removes it.
            go.hideFlags = HideFlags.HideAndDontSave;
            _outline = go.AddComponent<LineRenderer>();
            _outline.loop = true;
            _outline.positionCount = 4;
            _outline.widthMultiplier = 0.04f;
            _outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _outline.receiveShadows = false;
            // Falls back to Standard if UI/Default is not found.
            _outline.material = new Material(Shader.Find("UI/Default") ?? Shader.Find("Standard"));
            _outline.startColor = _outline.endColor = new Color(0.4f, 0.8f, 1f, 0.35f);
        }
        _outline.enabled = true;
        float half = Playback.ZoneSize / 2f;
        float depth = FrontGap;
        float far = FrontGap + Playback.ZoneSize;
        const float y = 0.03f; // clear of the floor's own surface
        _outline.SetPosition(0, tv.TransformPoint(new Vector3(-half, y, -depth)));
        _outline.SetPosition(1, tv.TransformPoint(new Vector3(half, y, -depth)));
        _outline.SetPosition(2, tv.TransformPoint(new Vector3(half, y, -far)));
        _outline.SetPosition(3, tv.TransformPoint(new Vector3(-half, y, -far)));
    }

    private void OnDestroy()
    {
        if (_outline != null) Destroy(_outline.gameObject);
    }
}
