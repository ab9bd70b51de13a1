using UnityEngine;

// Insert the loader on its parking circle, then keep it there. Attach to a
// hull with its own rigidbody, a collider and a thruster.
[DefaultExecutionOrder(-100)]
public class SputnikOrbit : MonoBehaviour
{
    // Clearance between the nearest reach of the hull and the influence
    // sphere.
    const float Pad = 1f;

    // Proportional-derivative gains.
    const float Spring = 0.02f;
    /// <summary>
    /// Damping acts only on outward motion; inward motion is clamped to zero in Burn.
    /// </summary>
    const float Damp = 0.1f;

    Rigidbody2D body;
    Collider2D hull;
    Thruster thruster;

    GravityWell moon;
    float targetRadius;
    bool flying;

    void Awake()
    {
        body = GetComponent<Rigidbody2D>();
        hull = GetComponent<Collider2D>();
        thruster = GetComponentInChildren<Thruster>(true);
        if (body == null || hull == null || thruster == null)
        {
            Debug.LogWarning(name + " needs a body, a collider, and a thruster.", this);
            enabled = false;
        }
    }

    void OnDisable()
    {
        if (thruster != null) thruster.SetPilotBurn(false);
    }

    // Keeps the pilot burn latched while flying; FixedUpdate sets the level.
    void Update()
    {
        if (!flying || thruster == null) return;
        thruster.SetPilotBurn(true);
    }

    void FixedUpdate()
    {
        // A disabled component can still receive this call during a teleport, so it checks again.
        if (!enabled || thruster == null || body == null) return;
        if (!flying && !Insert()) return;
        Burn();
    }

    // Place the hull on a circle just outside the nearest body's influence,
    // moving at orbit speed. With no body to orbit it warns and stops.
    bool Insert()
    {
        moon = NearestBody();
        if (moon == null)
        {
            Debug.LogWarning(name + " found no planet to orbit.", this);
            enabled = false;
            return false;
        }

        var center = (Vector2)moon.transform.position;
        var toBody = body.position - center;
        // A hull sitting on the body's centre has no direction; up is used so it still gets
        // placed.
        if (toBody.sqrMagnitude < 0.0001f) toBody = Vector2.up;

        // Adds the hull's reach so no part of it dips inside the influence sphere, plus the pad.
        targetRadius = moon.InfluenceRadius + HullReach() + Pad;

        var radial = toBody.normalized;
        // Placement is instant, with no burn: this is a teleport onto the circle.
        body.position = center + radial * targetRadius;
        body.angularVelocity = 0f;

        var orbitSpeed = moon.OrbitSpeedAt(targetRadius);
        var tangent = new Vector2(-radial.y, radial.x);
        body.velocity = tangent * orbitSpeed;

        flying = true;
        return true;
    }

    // Aim the nozzle at the body and throttle to the circle's centripetal
    // acceleration, plus a spring toward the target radius and damping on
    // outward motion.
    void Burn()
    {
        var center = (Vector2)moon.transform.position;
        var toBody = body.position - center;
        var r = toBody.magnitude;
        if (r < 0.01f)
        {
            thruster.SetPilotBurn(false);
            return;
        }

        var radial = toBody / r;
        // Turns the nozzle toward the body, and so it thrusts toward it.
        Aim(-radial);

        var orbit = moon.OrbitSpeedAt(targetRadius);
        var closing = Mathf.Max(0f, Vector2.Dot(body.velocity, radial));
        // Centripetal need v²/r, plus a spring outward of target and damping on outward speed.
        // Example: v 10, r 100, target 100 gives 1.
        var desired = orbit * orbit / r + (r - targetRadius) * Spring + closing * Damp;
        if (desired < 0f) desired = 0f;

        // No force, nothing to divide by.
        var force = thruster.Force;
        // Level is the acceleration as a fraction of full thrust: mass times acceleration over
        // force.
        thruster.Level = force > 0.0001f ? body.mass * desired / force : 0f;
        thruster.SetPilotBurn(thruster.Level > 0f);
    }

    // Distance from the hull origin to its farthest reach through the
    // collider: exact for boxes and polygons, and a bound from the bounds
    // for anything else.
    float HullReach()
    {
        if (hull is BoxCollider2D box)
        {
            var half = box.size * 0.5f;
            var x = Mathf.Abs(box.offset.x) + half.x;
            var y = Mathf.Abs(box.offset.y) + half.y;
            // Worst corner of the offset box, assuming the box can sit anywhere around the origin,
            // at the hull's scale.
            return Vector2.Scale(new Vector2(x, y), hull.transform.lossyScale).magnitude;
        }
        if (hull is PolygonCollider2D poly)
        {
            var reach = 0f;
            for (var p = 0; p < poly.pathCount; p++)
                foreach (var v in poly.GetPath(p))
                    reach = Mathf.Max(reach, Vector2.Scale(v + poly.offset, hull.transform.lossyScale).magnitude);
            return reach;
        }
        // The bounds' far corner, measured from the hull origin rather than the bounds' centre.
        var fromOrigin = (Vector2)hull.bounds.center - body.position;
        return new Vector2(Mathf.Abs(fromOrigin.x) + hull.bounds.extents.x, Mathf.Abs(fromOrigin.y) + hull.bounds.extents.y).magnitude;
    }

    void Aim(Vector2 inward)
    {
        var nozzleDir = thruster.transform.up;
        var diff = Vector2.SignedAngle(nozzleDir, inward);
        // Snaps the heading in one step with no turn rate.
        body.rotation += diff;
        body.angularVelocity = 0f;
    }

    GravityWell NearestBody()
    {
        GravityWell best = null;
        var bestDistance = float.PositiveInfinity;
        var bodies = GravityWell.Bodies;
        var here = body.position;
        for (var i = 0; i < bodies.Count; i++)
        {
            var candidate = bodies[i];
            if (candidate == null) continue;
            var distance = Vector2.Distance(here, candidate.transform.position);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = candidate;
        }
        return best;
    }
}
