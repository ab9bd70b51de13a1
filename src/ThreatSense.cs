using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks the bodies that threaten the player's ship with an <see cref="ImportantRing"/>, which turns red while it stands.
///
/// A thing is a threat when it moves fast enough relative to the ship and its path runs into the
/// ship's reach, or it is inside that reach already.
///
/// A welded assembly counts as one vessel: its parts each carry their own rigidbody, so they are
/// grouped by their ShipRig, judged together, and one body of the group carries the ring.
/// </summary>
[DefaultExecutionOrder(220)]
public class ThreatSense : MonoBehaviour
{
    [Tooltip("Relative speed, body minus ship, below which a collision course is not a threat. The spawner's default shot is 5.")]
    [SerializeField] private float minSpeed = 4f;

    // Per-vessel bookkeeping for this frame's pass, reused every LateUpdate.
    private struct Vessel
    {
        public ShipRig Rig;
        public Rigidbody2D Host;          // the rigidbody that gets the ring - the one with the lowest instance id
        public bool Danger;               // set when any of the vessel's bodies is dangerous
        public Bounds Bounds;             // combined extent of every dynamic body of this vessel
        public bool HasBounds;
        public Vector2 VelocitySum;       // mass-weighted, for the vessel's average velocity
        public float Mass;
    }

    private readonly List<Vessel> vessels = new List<Vessel>();

    // LateUpdate, so the bodies are integrated before they are judged.
    private void LateUpdate()
    {
        ShipRig ship = ShipRig.Controlled;
        Transform mine = ship != null ? ship.transform : null;
        bool haveShip = ship != null && ship.CameraAnchor != null;
        Vector2 shipPos = haveShip ? (Vector2)ship.CameraAnchor.position : Vector2.zero;
        Vector2 shipVel = haveShip ? ShipVelocity(ship) : Vector2.zero;
        float shipReach = haveShip ? ShipReach(ship, shipPos) : 0f;
        float minSqr = minSpeed * minSpeed;

        // Every pass rescans the scene, so bodies spawned or destroyed since the last frame are
        // picked up without registration.
        Rigidbody2D[] all = FindObjectsOfType<Rigidbody2D>();

        // Group the assembly's bodies first: one vessel, one threat, one ring.
        vessels.Clear();
        // First pass: group bodies by rig, choose each vessel's host and gather danger, mass,
        // velocity and bounds. Rings on grouped bodies are written only in the second pass, once
        // every vessel is complete.
        for (int i = 0; i < all.Length; i++)
        {
            Rigidbody2D body = all[i];
            // Kinematic and static bodies never carry or lose a ring here; a ring they already
            // hold is left as it is.
            if (body.bodyType != RigidbodyType2D.Dynamic)
            {
                continue;
            }
            // The player's own parts are never a threat to themselves, and any ring left on them
            // from an earlier frame is cleared.
            if (mine != null && body.transform.IsChildOf(mine))
            {
                ClearThreat(body);
                continue;
            }
            // The nearest ShipRig up the hierarchy decides the vessel, so nested bodies of one
            // assembly share a group.
            ShipRig rig = body.GetComponentInParent<ShipRig>();
            if (rig == null)
            {
                MarkLone(body, haveShip, shipPos, shipVel, shipReach, minSqr);
                continue;
            }

            // A linear search keeps the list free of allocations; the number of vessels in a scene
            // is expected to stay small.
            int index = VesselIndex(rig);
            if (index < 0)
            {
                // A new vessel starts with its first body as host, so Host is never null while the
                // vessel is being built.
                vessels.Add(new Vessel { Rig = rig, Host = body });
                index = vessels.Count - 1;
            }
            Vessel vessel = vessels[index];
            // The lowest instance id hosts the ring, so the choice does not depend on the search order.
            if (body.GetInstanceID() < vessel.Host.GetInstanceID())
            {
                vessel.Host = body;
            }
            // One dangerous part is enough to flag the whole vessel. Without a ship, no vessel is
            // ever dangerous.
            if (haveShip && Dangerous(body, shipPos, shipVel, shipReach, minSqr))
            {
                vessel.Danger = true;
            }
            Accumulate(body, ref vessel);
            // Vessel is a struct, so the edited copy must be written back, or the changes are
            // lost.
            vessels[index] = vessel;
        }

        // Second pass: the same filters as the first, so every grouped body is seen again and
        // either hosts the ring or has it cleared.
        for (int i = 0; i < all.Length; i++)
        {
            Rigidbody2D body = all[i];
            if (body.bodyType != RigidbodyType2D.Dynamic)
            {
                continue;
            }
            if (mine != null && body.transform.IsChildOf(mine))
            {
                continue;
            }
            ShipRig rig = body.GetComponentInParent<ShipRig>();
            if (rig == null)
            {
                continue;
            }
            int index = VesselIndex(rig);
            if (index < 0)
            {
                continue;
            }
            Vessel vessel = vessels[index];
            // Only the host keeps the ring. Every other body of the vessel is cleared, so the
            // group never shows two rings.
            if (!vessel.Danger || body != vessel.Host)
            {
                ClearThreat(body);
                continue;
            }

            HullPose(vessel, out Vector2 center, out float radius);
            // Mass-weighted mean: a 1 kg part at (2,0) with a 3 kg part at (6,0) gives (5,0). With
            // zero total mass the host's own velocity stands in.
            Vector2 average = vessel.Mass > 0f ? vessel.VelocitySum / vessel.Mass : body.velocity;
            ImportantRing ring = body.GetComponent<ImportantRing>();
            if (ring == null)
            {
                // The ring is added on first need and reused afterwards. It is not removed when
                // the threat ends; only its state is cleared.
                ring = body.gameObject.AddComponent<ImportantRing>();
            }
            ring.SetThreatPose(center, radius, average);
            ring.Threat = true;
        }
    }

    // A dynamic body that belongs to no ShipRig: judged on its own, and the body is its own pose.
    private static void MarkLone(Rigidbody2D body, bool haveShip, Vector2 shipPos, Vector2 shipVel, float shipReach,
        float minSqr)
    {
        if (!haveShip || !Dangerous(body, shipPos, shipVel, shipReach, minSqr))
        {
            ClearThreat(body);
            return;
        }

        ImportantRing ring = body.GetComponent<ImportantRing>();
        if (ring == null)
        {
            ring = body.gameObject.AddComponent<ImportantRing>();
        }
        // A lone body has no combined hull, so any pose left from an earlier grouping is dropped
        // and the ring follows the body itself.
        ring.ClearThreatPose();
        ring.Threat = true;
    }

    // Clears only a ring that is already there; bodies without one are left without one.
    private static void ClearThreat(Rigidbody2D body)
    {
        ImportantRing ring = body.GetComponent<ImportantRing>();
        if (ring == null)
        {
            return;
        }
        ring.Threat = false;
        ring.ClearThreatPose();
    }

    private int VesselIndex(ShipRig rig)
    {
        for (int i = 0; i < vessels.Count; i++)
        {
            if (vessels[i].Rig == rig)
            {
                return i;
            }
        }
        return -1;
    }

    private static void Accumulate(Rigidbody2D body, ref Vessel vessel)
    {
        float mass = body.mass;
        vessel.Mass += mass;
        vessel.VelocitySum += body.velocity * mass;

        // Bounds are world-space axis-aligned boxes, so a rotated part widens the combined extent.
        Collider2D[] cols = body.GetComponentsInChildren<Collider2D>();
        for (int c = 0; c < cols.Length; c++)
        {
            // GetComponentsInChildren includes colliders on child rigidbodies too; those belong to
            // another body and are read when that body's turn comes.
            if (cols[c].attachedRigidbody != body)
            {
                continue;
            }
            // The first collider seeds the box. Encapsulating into a default Bounds would also
            // pull in the world origin.
            if (!vessel.HasBounds)
            {
                vessel.Bounds = cols[c].bounds;
                vessel.HasBounds = true;
            }
            else
            {
                vessel.Bounds.Encapsulate(cols[c].bounds);
            }
        }
    }

    // The whole combined hull: the extent's centre, and the radius that reaches its far corner from
    // there. Without bounds the pose falls back to the host rigidbody.
    private static void HullPose(Vessel vessel, out Vector2 center, out float radius)
    {
        // A vessel whose bodies have no colliders of their own has no bounds; it falls back to the
        // host's centre of mass and reach.
        if (!vessel.HasBounds)
        {
            center = vessel.Host != null ? vessel.Host.worldCenterOfMass : Vector2.zero;
            radius = vessel.Host != null ? BodyReach(vessel.Host) : 0f;
            return;
        }
        center = vessel.Bounds.center;
        radius = BoundsReach(center, vessel.Bounds);
    }

    // A body is dangerous when its velocity relative to the ship reaches minSpeed and it is either
    // within reach already or its relative path ahead passes within reach of the ship.
    private static bool Dangerous(Rigidbody2D body, Vector2 shipPos, Vector2 shipVel, float shipReach, float minSqr)
    {
        // Both sides are compared squared, which avoids a square root; minSqr is minSpeed squared.
        Vector2 rel = body.velocity - shipVel;
        if (rel.sqrMagnitude < minSqr)
        {
            return false;
        }
        Vector2 q = shipPos - body.worldCenterOfMass;
        float reach = shipReach + BodyReach(body);
        // Both are treated as circles, so any overlap of the two reaches counts, whatever the
        // direction of travel.
        if (q.sqrMagnitude <= reach * reach)
        {
            return true;
        }
        // t is the time of closest approach along the relative path. For example, q=(10,0) and
        // rel=(5,0) give t=2, and the miss distance is |q-rel*t| = 0, a direct hit.
        float t = Vector2.Dot(q, rel) / rel.sqrMagnitude;
        // At zero or negative t the closest point is already behind, so a body moving away is
        // never a threat.
        if (t <= 0f)
        {
            return false;
        }
        // The path is not limited in time, so a far but aligned body counts as long as it is fast
        // enough.
        return (q - rel * t).sqrMagnitude <= reach * reach;
    }

    // Mass-weighted mean velocity of the attached parts. Missing parts and parts without a body are skipped.
    private static Vector2 ShipVelocity(ShipRig ship)
    {
        ShipAssembly assembly = ship.GetComponent<ShipAssembly>();
        if (assembly == null)
        {
            return Vector2.zero;
        }
        float total = 0f;
        Vector2 weighted = Vector2.zero;
        IReadOnlyList<ShipComponent> parts = assembly.Attached;
        for (int i = 0; i < parts.Count; i++)
        {
            ShipComponent part = parts[i];
            if (part == null || part.Body == null)
            {
                continue;
            }
            float m = part.Body.mass;
            total += m;
            weighted += part.Body.velocity * m;
        }
        // An assembly with no massive parts reads as standing still.
        return total > 0f ? weighted / total : Vector2.zero;
    }

    // How far the attached parts' colliders reach out from the anchor.
    private static float ShipReach(ShipRig ship, Vector2 anchor)
    {
        ShipAssembly assembly = ship.GetComponent<ShipAssembly>();
        if (assembly == null)
        {
            return 0f;
        }
        float reach = 0f;
        IReadOnlyList<ShipComponent> parts = assembly.Attached;
        for (int p = 0; p < parts.Count; p++)
        {
            ShipComponent part = parts[p];
            if (part == null || part.Col == null)
            {
                continue;
            }
            // Reach is measured from the camera anchor, not from the centre of mass, to match the
            // shipPos used in Dangerous.
            reach = Mathf.Max(reach, BoundsReach(anchor, part.Col.bounds));
        }
        return reach;
    }

    // How far the body's own colliders reach from its centre of mass, so it is not treated as a point.
    private static float BodyReach(Rigidbody2D body)
    {
        Vector2 origin = body.worldCenterOfMass;
        float reach = 0f;
        Collider2D[] cols = body.GetComponentsInChildren<Collider2D>();
        for (int c = 0; c < cols.Length; c++)
        {
            if (cols[c].attachedRigidbody != body)
            {
                continue;
            }
            reach = Mathf.Max(reach, BoundsReach(origin, cols[c].bounds));
        }
        return reach;
    }

    // Distance from origin to the box's outermost corner.
    private static float BoundsReach(Vector2 origin, Bounds bounds)
    {
        Vector3 c = bounds.center;
        Vector3 e = bounds.extents;
        // Adding the full extent on each axis measures to the farthest corner. For example, origin
        // (0,0), centre (3,0) and extents (1,2) give dx=4, dy=2 and a reach of sqrt(20), about
        // 4.47.
        float dx = Mathf.Abs(c.x - origin.x) + e.x;
        float dy = Mathf.Abs(c.y - origin.y) + e.y;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }
}
