using System.Collections.Generic;
using UnityEngine;

// Hold a loop near a body. Attach beside ShipAssembly: it uses the ship's
// own thruster, so the loop is kept with whatever engine the hull carries.
[DefaultExecutionOrder(-100)]
public class OrbitKeep : MonoBehaviour
{
    // How far the altitude may drift from the target before a correction.
    const float Band = 15f;

    // How close to the nozzle line counts as aimed.
    const float AlignDegrees = 20f;

    // One guarded burn.
    const float BurnSeconds = 0.15f;

    // Body turn rate, degrees per second.
    const float TurnSpeed = 120f;

    // Below this speed the hull counts as at rest.
    const float RestSpeed = 0.5f;

    // Past this many seconds the keeper gives up on the aim and coasts
    // again.
    const float TurnGiveUp = 4f;

    // How often, while coasting, to ask whether the drift has run off.
    const float LookInterval = 6f;

    enum Phase { Insert, Coast, Turn, Burn }

    ShipAssembly assembly;
    ShipRig rig;
    Thruster thruster;

    // The piece that carries the thruster.
    ShipComponent nozzle;

    /// <summary>
    /// Refilled by every Collect; RotateHull and Impose act only on the bodies gathered there.
    /// </summary>
    readonly List<Rigidbody2D> hull = new();
    Phase phase = Phase.Insert;
    float targetAltitude;
    float nextLook;
    float burnUntil;
    float turnUntil;
    Vector2 aim;

    void Awake()
    {
        assembly = GetComponent<ShipAssembly>();
        rig = GetComponent<ShipRig>();
        thruster = GetComponentInChildren<Thruster>(true);
        if (thruster != null) nozzle = thruster.GetComponentInParent<ShipComponent>();

        if (assembly == null || thruster == null || nozzle == null)
        {
            Debug.LogWarning(name + " needs a ship hull and a thruster on a piece.");
            enabled = false;
        }
    }

    // The burn is latched every frame while in the burn phase.
    void Update()
    {
        if (thruster == null || nozzle == null) return;
        // A detached nozzle or a player at the controls cuts the burn even mid-phase.
        var burn = phase == Phase.Burn && NozzleHeld && !Flying;
        thruster.SetPilotBurn(burn);
    }

    void FixedUpdate()
    {
        if (nozzle != null && nozzle.IsDetached)
        {
            thruster.SetPilotBurn(false);
            enabled = false;
            return;
        }
        // Insert runs even while the player flies, so the target altitude is set on the first
        // frame a hull and a body exist.
        if (phase == Phase.Insert) Insert();
        else if (Flying) thruster.SetPilotBurn(false);
        else if (phase == Phase.Coast) Coast();
        else if (phase == Phase.Turn) Turn();
        else Burn();
    }

    bool Flying => rig != null && rig == ShipRig.Controlled;

    // The keeper's own authority leaves as soon as the nozzle does.
    bool NozzleHeld => nozzle != null && !nozzle.IsDetached;

    void Insert()
    {
        // Stays in Insert until a positive-mass hull and a body are both found, retrying each
        // step.
        if (!Collect(out var com, out var velocity)) return;
        if (!TryMoon(com, out var moon, out var radial, out var radius, out var altitude)) return;

        targetAltitude = altitude;
        phase = Phase.Coast;
        nextLook = Time.time + LookInterval;

        // Already moving: the guarded burns take it from here.
        if (velocity.magnitude >= RestSpeed) return;

        // At rest: point the nozzle along the radial and set the hull on a
        // circular orbit at its current radius.
        var nozzleLine = thruster.transform.up;
        // Points the nozzle outward, so a later burn along the radial lifts the hull.
        RotateHull(Vector2.SignedAngle(nozzleLine, radial));
        // Angular rate that keeps the hull's heading locked to the radial as it circles; the
        // radius is floored at 0.01 so a centre sitting on the body cannot divide by zero.
        var omega = moon.OrbitSpeedAt(radius) / Mathf.Max(radius, 0.01f);
        // Tangent is the radial turned 90 degrees counter-clockwise, so the orbit runs
        // anticlockwise.
        Impose(new Vector2(-radial.y, radial.x) * moon.OrbitSpeedAt(radius), omega);
    }

    void Coast()
    {
        thruster.SetPilotBurn(false);
        if (Time.time < nextLook) return;
        if (!Collect(out var com, out _)) return;
        if (!TryMoon(com, out _, out var radial, out _, out var altitude)) return;

        // Example: target 100 and altitude 80 give drift -20, past the band of 15, so the aim is
        // outward.
        var drift = altitude - targetAltitude;
        if (Mathf.Abs(drift) <= Band)
        {
            nextLook = Time.time + LookInterval;
            return;
        }

        // Too low aims the nozzle outward along the radial, too high aims it inward.
        aim = drift < 0 ? radial : -radial;
        phase = Phase.Turn;
        turnUntil = Time.time + TurnGiveUp;
    }

    void Turn()
    {
        thruster.SetPilotBurn(false);
        if (!Collect(out var com, out var velocity)) return;

        var diff = Vector2.SignedAngle(thruster.transform.up, aim);
        var aligned = Mathf.Abs(diff) <= AlignDegrees;

        // Not yet aligned and still within the clock: keep turning.
        if (!aligned && Time.time < turnUntil)
        {
            // Capped per step: at 120 degrees a second and a 0.02 s fixed step that is 2.4
            // degrees.
            RotateHull(Mathf.Clamp(diff, -TurnSpeed * Time.fixedDeltaTime, TurnSpeed * Time.fixedDeltaTime));
            return;
        }

        // Before burning or giving up, re-imposes the orbital spin so the heading keeps tracking
        // the radial.
        if (TryMoon(com, out var moon, out _, out _, out _)) Impose(velocity, OrbitOmega(com, moon));

        if (!aligned)
        {
            // Abandoned aim: coast until the drift is looked at again.
            phase = Phase.Coast;
            nextLook = Time.time + LookInterval;
            return;
        }

        phase = Phase.Burn;
        burnUntil = Time.time + BurnSeconds;
        // Latched now so the burn starts on this step instead of waiting for Burn.
        thruster.SetPilotBurn(true);
    }

    void Burn()
    {
        if (Time.time >= burnUntil)
        {
            thruster.SetPilotBurn(false);
            phase = Phase.Coast;
            nextLook = Time.time + LookInterval;
            return;
        }
        thruster.SetPilotBurn(true);
    }

    // Angular rate of a circular orbit at the current radius: the orbital
    // speed there divided by the radius.
    static float OrbitOmega(Vector2 com, GravityWell moon)
    {
        var radius = Vector2.Distance(com, moon.transform.position);
        return moon.OrbitSpeedAt(radius) / Mathf.Max(radius, 0.01f);
    }

    /// <summary>
    /// Altitude comes from NearestBody; radius is the distance from the body's centre, with
    /// Vector2.up standing in for the radial when the two coincide.
    /// </summary>
    static bool TryMoon(Vector2 com, out GravityWell moon, out Vector2 radialOut, out float radius, out float altitude)
    {
        moon = GravityWell.NearestBody(com, out altitude);
        if (moon == null)
        {
            radialOut = Vector2.up;
            radius = 0f;
            return false;
        }
        var toCom = com - (Vector2)moon.transform.position;
        radius = toCom.magnitude;
        radialOut = radius > 0.001f ? toCom / radius : Vector2.up;
        return true;
    }

    // Mass-weighted over every bolted piece of the assembly, which is the
    // whole vehicle once nothing has detached.
    bool Collect(out Vector2 com, out Vector2 velocity)
    {
        hull.Clear();
        com = Vector2.zero;
        velocity = Vector2.zero;

        float total = 0f;
        foreach (var component in assembly.Attached)
        {
            if (component == null || component.IsDetached || component.Body == null) continue;
            var mass = component.Body.mass;
            // Massless or non-positive bodies are left out of both the average and the hull list.
            if (mass <= 0f) continue;
            hull.Add(component.Body);
            total += mass;
            com += component.Body.worldCenterOfMass * mass;
            velocity += component.Body.velocity * mass;
        }

        if (total <= 0f) return false;
        com /= total;
        velocity /= total;
        return true;
    }

    // Turn every body about the hull's common centre of mass, not about one
    // transform's pivot.
    void RotateHull(float degrees)
    {
        // Below a hundredth of a degree the hull is left untouched, so sub-threshold errors never
        // nudge it.
        if (Mathf.Abs(degrees) < 0.01f) return;
        var radians = degrees * Mathf.Deg2Rad;
        var cos = Mathf.Cos(radians);
        var sin = Mathf.Sin(radians);
        var pivot = Center();
        for (var i = 0; i < hull.Count; i++)
        {
            var piece = hull[i];
            var centerOffset = piece.position - pivot;
            var rotated = new Vector2(cos * centerOffset.x - sin * centerOffset.y, sin * centerOffset.x + cos * centerOffset.y);
            // Moves each body's pivot to the rotated spot and turns it by the same angle, so its
            // centre of mass, wherever it sits on the body, turns with the hull.
            piece.position = pivot + rotated;
            piece.rotation += degrees;
            // Spin is cleared; Impose sets it again where needed.
            piece.angularVelocity = 0f;
        }
    }

    void Impose(Vector2 vCom, float omegaRad)
    {
        var omegaDeg = omegaRad * Mathf.Rad2Deg;
        var pivot = Center();
        for (var i = 0; i < hull.Count; i++)
            hull[i].velocity = vCom + new Vector2(-omegaRad * (hull[i].worldCenterOfMass.y - pivot.y), omegaRad * (hull[i].worldCenterOfMass.x - pivot.x));
        // Rigidbody2D angular velocity is in degrees per second, hence the conversion.
        for (var i = 0; i < hull.Count; i++) hull[i].angularVelocity = omegaDeg;
    }

    Vector2 Center()
    {
        float total = 0f;
        var sum = Vector2.zero;
        for (var i = 0; i < hull.Count; i++)
        {
            float mass = hull[i].mass;
            total += mass;
            sum += hull[i].worldCenterOfMass * mass;
        }
        // Zero with no mass, which gives every offset measured from the world origin.
        return total > 0f ? sum / total : Vector2.zero;
    }
}
