using System;
using UnityEngine;

#pragma warning disable CS8618

/// <summary>
/// A follow camera whose orthographic size grows with the target's speed and with the
/// gravity well it is in.
///
/// This component owns all three balances and the switch between them. Which balance applies
/// is one piece of state: the pre-thrust balance holds until the ship fires, and a break among
/// the assigned joints switches to the alternate balance, so the one-shot rebalance completes
/// even with no player control to spend it on. Owning the balances here means each field sits
/// exactly where its balance reads, and SetTarget drops back to the pre-thrust or initial
/// balance so a new ship always comes in tuned for itself.
/// </summary>
[RequireComponent(typeof(Camera))]
[DefaultExecutionOrder(100)]
public class CameraFollow : MonoBehaviour
{
    /// <summary>One full balance of damping, drift, and zoom, editable in the inspector.</summary>
    [Serializable] private class CameraBalance
    {
        public float SmoothTime => smoothTime;
        public float TrailTime => trailTime;
        public float MaxTrail => maxTrail;
        public float BaseSize => baseSize;
        public float MaxSize => maxSize;
        public float FullZoomAtSpeed => fullZoomAtSpeed;
        public float ZoomSmoothTime => zoomSmoothTime;

        [Tooltip("How quickly the ship's drift away from center eases in and out.")]
        [SerializeField] private float smoothTime = 0.08f;

        [Tooltip("Seconds of travel the camera trails behind the ship. Drift = speed * trailTime.")]
        [SerializeField] private float trailTime = 0.07f;

        [Tooltip("Max drift from center as a fraction of half the screen height.")]
        [SerializeField, Range(0f, 1f)] private float maxTrail = 0.7f;
        [SerializeField] private float baseSize = 5f;
        [SerializeField] private float maxSize = 12f;
        [SerializeField] private float fullZoomAtSpeed = 15f;
        [SerializeField] private float zoomSmoothTime = 0.4f;
    }

    //Three balances, one editable block each. Which applies is one piece of state (the phase
    //flag below).
    [Header("Target")]
    [SerializeField] private Transform target;

    [Header("Follow")]
    [SerializeField] private float cameraZ = -10f;

    [Header("Well Zoom")]
    [Tooltip("World units of well span ignored before the border zoom starts. Span is influence radius minus surface radius.")]
    [SerializeField] private float altitudeZoomStart = 15f;

    [Tooltip("Orthographic size gained per world unit of well span past the start.")]
    [SerializeField] private float sizePerAltitude = 0.5f;

    [Tooltip("Widest the well zoom goes, as orthographic size in world units.")]
    [SerializeField] private float maxAltitudeSize = 140f;

    [Tooltip("Fraction of the border zoom given back from the influence edge to the surface. 0.02 is two percent.")]
    [SerializeField, Range(0f, 1f)] private float surfaceZoomInFraction = 0.02f;

    [Header("Balance Switch")]
    [Tooltip("Assign the FixedJoint2D components that must break before the camera switches to the alternate balance.")]
    [SerializeField] private FixedJoint2D[] jointsToBreakForSwitch;

    [Header("Pre-Thrust Balance")]
    [SerializeField] private CameraBalance preThrustBalance = new CameraBalance();

    [Header("Initial Balance")]
    [SerializeField] private CameraBalance initialBalance = new CameraBalance();

    [Header("Alternate Balance")]
    [SerializeField] private CameraBalance alternateBalance = new CameraBalance();

    private Camera cam;
    private Rigidbody2D targetBody;
    private Vector2 trailOffset = Vector2.zero;
    private Vector2 trailVelocity = Vector2.zero;
    private float zoomVelocity;

    /// <summary>Which balance is active. Starts at PreThrust until a ship fires, then advances.</summary>
    private enum BalancePhase { PreThrust, Initial, Alternate }
    /// <summary>
    /// Phases only move forward, PreThrust to Initial to Alternate; only SetTarget moves them back.
    /// </summary>
    private BalancePhase phase = BalancePhase.PreThrust;

    /// <summary>The target the camera follows right now.</summary>
    public Transform Target => target;

    /// <summary>Set until the first SetTarget, which then opens on the pre-thrust balance even when the target is not marked fresh.</summary>
    private bool usePreThrustBalance = true;

    /// <summary>The live assigned joints; once all of them are gone the camera switches to the alternate balance.</summary>
    private FixedJoint2D[] trackedJoints;
    private Thruster[] thrusters;

    /// <summary>Freezes the camera in place until a new target is set.</summary>
    private bool held;
    /// <summary>
    /// Stays held until the next SetTarget call, since LateUpdate returns early while held.
    /// </summary>
    public void Hold() => held = true;

    /// <summary>The balance selected by the current phase.</summary>
    private CameraBalance ActiveBalance =>
        phase switch
        {
            BalancePhase.PreThrust => preThrustBalance,
            BalancePhase.Initial => initialBalance,
            BalancePhase.Alternate => alternateBalance,
            _ => initialBalance,
        };

    private void Awake()
    {
        cam = GetComponent<Camera>();

        if(target != null)
            targetBody = target.GetComponent<Rigidbody2D>();

        CacheTrackedJoints();
        CacheThrusters();
    }

    /// <summary>Points the camera at a (new) ship. Clears the drift and damps history so the jump is an instant snap, not a chase.</summary>
    public void SetTarget(Transform newTarget, FixedJoint2D[]? jointsForSwitch = null, bool fresh = false)
    {
        held = false;
        target = newTarget;
        // A target without a Rigidbody2D gets zero velocity, so the camera neither trails it nor
        // speed-zooms.
        targetBody = newTarget != null ? newTarget.GetComponent<Rigidbody2D>() : null;

        //a fresh target, or the very first one, starts on the pre-thrust balance until it burns;
        //any other handoff opens on the initial balance
        if(fresh || usePreThrustBalance)
        {
            phase = BalancePhase.PreThrust;
            usePreThrustBalance = false;
        }
        else
            phase = BalancePhase.Initial;

        trailOffset = Vector2.zero;
        trailVelocity = Vector2.zero;
        zoomVelocity = 0f;

        // Re-read for every new target so the pre-thrust check looks at the new ship's engines.
        CacheThrusters();

        // Passing null keeps the earlier joint set and its tracked snapshot rather than clearing
        // them.
        if(jointsForSwitch != null)
        {
            jointsToBreakForSwitch = jointsForSwitch;
            CacheTrackedJoints();
        }
    }

    /// <summary>Snapshots the live assigned joints; once they have all broken the camera switches to the alternate balance.</summary>
    private void CacheTrackedJoints()
    {
        if(jointsToBreakForSwitch == null || jointsToBreakForSwitch.Length == 0)
        {
            trackedJoints = Array.Empty<FixedJoint2D>();
            return;
        }

        // A first pass counts the live entries so the array is sized exactly and holds no null
        // slots.
        int count = 0;

        for(int i = 0; i < jointsToBreakForSwitch.Length; i++)
            if(jointsToBreakForSwitch[i] != null)
                count++;

        trackedJoints = new FixedJoint2D[count];

        int write = 0;

        for(int i = 0; i < jointsToBreakForSwitch.Length; i++)
            if(jointsToBreakForSwitch[i] != null)
                trackedJoints[write++] = jointsToBreakForSwitch[i];
    }

    /// <summary>Finds the target ship's thrusters once per target, so the per-frame thrust check does not allocate.</summary>
    private void CacheThrusters()
    {
        // Searches from the root, and includes inactive children, so engines anywhere on the ship
        // count.
        thrusters = target != null ? target.root.GetComponentsInChildren<Thruster>(true) : Array.Empty<Thruster>();
    }

    /// <summary>Moves off the pre-thrust balance the frame any of the ship's thrusters has fired.</summary>
    private void TryAdvanceFromPreThrust()
    {
        if(phase != BalancePhase.PreThrust)
            return;

        for(int i = 0; i < thrusters.Length; i++)
        {
            if(thrusters[i] != null && thrusters[i].HasEverThrusted)
            {
                phase = BalancePhase.Initial;
                return;
            }
        }
    }

    /// <summary>Switches once every tracked assigned joint has been destroyed; a lost reference is treated as broken so the one-shot switch never waits on a missing player interaction.</summary>
    private void TryAdvanceToAlternate()
    {
        // An empty joint set never switches to the alternate balance.
        if(phase == BalancePhase.Alternate || trackedJoints.Length == 0)
            return;

        for(int i = 0; i < trackedJoints.Length; i++)
            if(trackedJoints[i] != null)
                return;

        phase = BalancePhase.Alternate;
    }

    private void LateUpdate()
    {
        if(held || target == null)
            return;

        // The pre-thrust check runs first, so both switches can happen in one frame when a ship
        // fires as its joints break.
        TryAdvanceFromPreThrust();
        TryAdvanceToAlternate();

        var balance = ActiveBalance;
        var velocity = targetBody != null ? targetBody.velocity : Vector2.zero;

        //trail the ship by recent travel: the trail reaches trailTime seconds behind,
        //capped to a fraction of the view, and decays back to zero when the ship slows
        var goal = Vector2.ClampMagnitude(velocity * balance.TrailTime, balance.MaxTrail * cam.orthographicSize);
        trailOffset = Vector2.SmoothDamp(trailOffset, goal, ref trailVelocity, balance.SmoothTime);

        var followPos = (Vector2)target.position - trailOffset;
        transform.position = new Vector3(followPos.x, followPos.y, cameraZ);

        // Example: at speed 7.5 with full zoom at 15, t is 0.5, so the size is halfway from base
        // to max.
        var t = Mathf.Clamp01(velocity.magnitude / balance.FullZoomAtSpeed);
        var goalSize = Mathf.Lerp(balance.BaseSize, balance.MaxSize, t);

        //oversize as a target climbs to the well's influence border, so there is no fixed
        //altitude a camera can be left behind by and the ship never clips the screen edge
        //while the span between surface and border stays bounded on screen
        goalSize = Mathf.Max(goalSize, WellSize(target.position));

        cam.orthographicSize = Mathf.SmoothDamp(cam.orthographicSize, goalSize, ref zoomVelocity, balance.ZoomSmoothTime);

        // HUD factor is the live size over the balance's max; the floor avoids division by zero.
        HudScale.Publish(cam.orthographicSize / Mathf.Max(0.01f, balance.MaxSize));
    }

    /// <summary>The orthographic size the well asks the camera to hold so the whole span stays in frame, past the start threshold, scaled by how far the target is from the surface; 0 when it is over none or still inside the border grace room.</summary>
    private float WellSize(Vector2 position)
    {
        if(GravityWell.ZoomWell(position, out float surfaceDistance, out float borderDistance) == null)
            return 0f;

        // Example: border distance 35, start 15, rate 0.5 gives a size of 10, capped at
        // maxAltitudeSize.
        float size = Mathf.Min(Mathf.Max(0f, borderDistance - altitudeZoomStart) * sizePerAltitude, maxAltitudeSize);

        if(size <= 0f)
            return 0f;

        //1 at the surface, 0 at the border
        float fromSurface = borderDistance <= 0f ? 1f : 1f - Mathf.Clamp01(surfaceDistance / borderDistance);

        // Example: size 10 at the surface with fraction 0.02 gives 9.8; at the border it stays 10.
        return size * (1f - surfaceZoomInFraction * fromSurface);
    }
}
