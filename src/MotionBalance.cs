using UnityEngine;

/// <summary>
/// A ship's motion, split into its velocity and the gravity acting on it.
///
/// On an assembled ship both are averaged over its parts by mass; without an
/// assembly they are read from the single body. Results are computed at most once
/// per frame.
/// </summary>
public class MotionBalance : MonoBehaviour
{
    /// <summary>
    /// Starts at -1, so the first read in any frame solves.
    /// </summary>
    int solvedFrame = -1;
    ShipAssembly assembly;
    Rigidbody2D body;
    /// <summary>
    /// Values under this speed are left out of InertiaShare. It stays 0 until Initialise is called,
    /// so nothing is hidden before that.
    /// </summary>
    float hideInertia;

    Vector2 velocity;
    Vector2 inertiaShare;
    Vector2 gravityShare;
    Vector2 gravityAim;

    /// <summary>The hull's velocity, the mass-weighted mean over its bodies.</summary>
    public Vector2 Velocity { get { Solve(); return velocity; } }
    /// <summary>The velocity, with anything under the threshold left out.</summary>
    public Vector2 InertiaShare { get { Solve(); return inertiaShare; } }
    /// <summary>What the hull's gravity adds up to, with the velocity never counted.</summary>
    public Vector2 GravityShare { get { Solve(); return gravityShare; } }
    /// <summary>The way gravity pulls, or zero when there is none.</summary>
    public Vector2 GravityAim { get { Solve(); return gravityAim; } }

    public void Initialise(float hideInertia)
    {
        this.hideInertia = hideInertia;
    }

    void Awake()
    {
        assembly = GetComponent<ShipAssembly>();
        body = GetComponent<Rigidbody2D>();
    }

    void Solve()
    {
        // All four properties share one solve per frame, however many of them are read.
        if (solvedFrame == Time.frameCount) return;
        solvedFrame = Time.frameCount;

        velocity = HullVelocity();
        inertiaShare = velocity;

        Vector2 pull = GravityPullNow();
        Vector2 aim;
        if (!Axis(pull, out aim))
        {
            // No pull, so no direction to point at.
            gravityAim = Vector2.zero;
            gravityShare = Vector2.zero;
        }
        else
        {
            gravityAim = aim;
            gravityShare = pull;
        }

        // Only the velocity is hidden below the threshold; the gravity is kept.
        if (inertiaShare.magnitude < hideInertia) inertiaShare = Vector2.zero;
    }

    /// <summary>
    /// The mass-weighted mean of the parts' velocities, or the single body's
    /// velocity when there is no assembly.
    /// </summary>
    Vector2 HullVelocity()
    {
        if (assembly != null)
        {
            float sum = 0f;
            Vector2 weighted = Vector2.zero;
            var parts = assembly.Attached;
            for (int i = 0; i < parts.Count; i++)
            {
                Rigidbody2D part = parts[i].Body;
                // A part with zero mass adds nothing. If every part has zero mass, the result is
                // zero rather than a division by zero.
                float mass = part.mass;
                sum += mass;
                weighted += part.velocity * mass;
            }
            return sum > 0f ? weighted / sum : Vector2.zero;
        }

        return body != null ? body.velocity : Vector2.zero;
    }

    /// <summary>
    /// Weights each part's own gravity pull by its mass, summed over the hull and
    /// divided by the total mass. Parts without a pull count toward the mass only.
    /// </summary>
    Vector2 GravityPullNow()
    {
        if (assembly != null)
        {
            float sum = 0f;
            Vector2 weightedPull = Vector2.zero;
            var parts = assembly.Attached;
            for (int i = 0; i < parts.Count; i++)
            {
                Rigidbody2D part = parts[i].Body;
                // Counted toward the total mass even when the part has no GravityPull, which
                // dilutes the mean. For example, two equal parts with one pulling at 10 average to
                // 5.
                sum += part.mass;

                var pull = part.GetComponent<GravityPull>();
                if (pull == null) continue;

                weightedPull += pull.Current * part.mass;
            }
            return sum > 0f ? weightedPull / sum : Vector2.zero;
        }

        if (body == null) return Vector2.zero;

        var single = body.GetComponent<GravityPull>();
        return single != null ? single.Current : Vector2.zero;
    }

    static bool Axis(Vector2 v, out Vector2 axis)
    {
        // A squared length under 1e-6, that is a length under 0.001, is treated as no direction,
        // so normalising noise can't produce a jittering aim.
        if (v.sqrMagnitude < 1e-6f) { axis = Vector2.zero; return false; }
        axis = v.normalized;
        return true;
    }
}
