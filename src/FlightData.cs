using UnityEngine;

// Height of the hull above the nearest body's ground, solved at most once
// per frame for whoever reads it.
public class FlightData : MonoBehaviour
{
    /// <summary>
    /// Shared non-alloc buffers; more than 32 hits or overlaps are dropped.
    /// </summary>
    static readonly RaycastHit2D[] hits = new RaycastHit2D[32];
    static readonly Collider2D[] overlaps = new Collider2D[32];

    ShipAssembly assembly;
    int solvedFrame = -1;
    string detail = "";
    float groundAltitude = float.PositiveInfinity;

    public string Detail { get { Solve(); return detail; } }

    public float GroundAltitude { get { Solve(); return groundAltitude; } }

    void Awake()
    {
        assembly = GetComponent<ShipAssembly>();
    }

    void Solve()
    {
        // Several readers ask for this each frame. Solve once.
        if (solvedFrame == Time.frameCount) return;
        // Stamped before any early return, so a failed solve stays blank for the rest of the
        // frame.
        solvedFrame = Time.frameCount;
        detail = "";
        groundAltitude = float.PositiveInfinity;

        if (assembly == null) return;
        if (!HullCenter(out var center)) return;

        var body = GravityWell.NearestBody(center, out var sphereAltitude);
        if (body == null) return;

        var bodyCenter = (Vector2)body.transform.position;
        groundAltitude = MeasureGround(body, center, bodyCenter, sphereAltitude);
        detail = "высота " + WorldScale.FormatMissionDistance(groundAltitude);
    }

    // A ray from the hull's centre toward the body's centre. The nearest hit
    // on the body's own colliders, less the hull's reach that way, is the
    // height. With no hit the sphere altitude is used instead.
    float MeasureGround(GravityWell body, Vector2 center, Vector2 bodyCenter, float sphereAltitude)
    {
        var toBody = bodyCenter - center;
        var distance = toBody.magnitude;
        // A hull at the body's centre counts as landed.
        if (distance <= 0.001f) return 0f;

        var dir = toBody / distance;
        var reach = HullReach(center, dir);

        // Triggers are ignored so sensor volumes do not count as ground.
        var filter = new ContactFilter2D { useTriggers = false };

        // A centre already inside the body's ground is on the ground.
        var overlapping = Physics2D.OverlapPoint(center, filter, overlaps);
        for (var i = 0; i < overlapping; i++)
            if (SurfaceEdge(overlaps[i], body)) return 0f;

        var count = Physics2D.Raycast(center, dir, filter, hits, distance);
        var found = float.PositiveInfinity;
        for (var i = 0; i < count; i++)
            if (SurfaceEdge(hits[i].collider, body)) found = Mathf.Min(found, hits[i].distance);

        // No ground hit along the ray, so the sphere altitude less the hull reach is used, floored
        // at zero.
        if (float.IsPositiveInfinity(found)) return Mathf.Max(0f, sphereAltitude - reach);
        return Mathf.Max(0f, found - reach);
    }

    static bool SurfaceEdge(Collider2D hit, GravityWell body)
    {
        if (hit == null) return false;
        var rb = hit.attachedRigidbody;
        // Only colliders on bodies parented under the well count as its ground.
        return rb != null && rb.transform.IsChildOf(body.transform);
    }

    bool HullCenter(out Vector2 center)
    {
        float total = 0f;
        var sum = Vector2.zero;
        foreach (var component in assembly.Attached)
        {
            // Unlike OrbitKeep, detached pieces and any mass are still counted here.
            if (component == null || component.Body == null) continue;
            var mass = component.Body.mass;
            total += mass;
            sum += component.Body.worldCenterOfMass * mass;
        }
        center = total > 0f ? sum / total : Vector2.zero;
        return total > 0f;
    }

    // Distance from the centre to the hull's farthest bounds corner along
    // dir, over every attached piece.
    float HullReach(Vector2 center, Vector2 dir)
    {
        var reach = 0f;
        foreach (var component in assembly.Attached)
        {
            if (component == null || component.Col == null) continue;
            var b = component.Col.bounds;
            var min = (Vector2)b.min;
            var max = (Vector2)b.max;
            // Corners behind the centre give negative dots; reach starts at zero so it never goes
            // below it.
            reach = Mathf.Max(reach, Vector2.Dot(new Vector2(min.x, min.y) - center, dir));
            reach = Mathf.Max(reach, Vector2.Dot(new Vector2(min.x, max.y) - center, dir));
            reach = Mathf.Max(reach, Vector2.Dot(new Vector2(max.x, min.y) - center, dir));
            reach = Mathf.Max(reach, Vector2.Dot(new Vector2(max.x, max.y) - center, dir));
        }
        return reach;
    }
}
