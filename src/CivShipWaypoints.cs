/*
 * On the first physics step, collects the active child markers as stops, spawns the ship prefab at
 * each one, and keeps each ship's body, thruster and current target stop. Every FixedUpdate then
 * flies each ship: once it is inside the arrive radius of its target it picks another stop, turns
 * so its thruster's up faces that stop, and burns at full level. Update and OnDisable only set the
 * burn flag, from whether a target exists and to off respectively.
 */
using System.Collections.Generic;
using UnityEngine;

// Civilian traffic as empty happy places. Put this on a container, give it child
// markers at the stops, and every child turns into a ship flown from one to the next.
// Because a ship is a thruster and a body, the regime beacons and the inspector both
// see it with no special casing. Runs before the default order on purpose, so a ship
// burns before its thruster damps itself this frame.
[DefaultExecutionOrder(-100)]
public class CivShipWaypoints : MonoBehaviour
{
    /// <summary>
    /// Arrive radius used whenever no BalanceConfig is current.
    /// </summary>
    const float FallbackRadius = 12f;

    [SerializeField] GameObject shipPrefab;

    readonly List<Transform> stops = new List<Transform>();
    /// <summary>
    /// One entry per spawned ship that had both a Rigidbody2D and a Thruster.
    /// </summary>
    readonly List<Craft> craft = new List<Craft>();
    bool spawned;

    void OnDisable()
    {
        for (int i = 0; i < craft.Count; i++)
        {
            if (craft[i].Thruster != null)
                craft[i].Thruster.SetPilotBurn(false);
        }
    }

    void Update()
    {
        for (int i = 0; i < craft.Count; i++)
        {
            Thruster thruster = craft[i].Thruster;
            if (thruster == null)
                continue;
            thruster.SetPilotBurn(craft[i].Target != null);
        }
    }

    void FixedUpdate()
    {
        // Set even when the prefab is missing, so a failed spawn is never retried.
        if (!spawned)
        {
            Spawn();
            spawned = true;
        }

        float arrive = ArriveRadius();
        float arriveSqr = arrive * arrive;
        for (int i = 0; i < craft.Count; i++)
            Fly(craft[i], arriveSqr);
    }

    void Spawn()
    {
        stops.Clear();
        for (int child = 0; child < transform.childCount; child++)
        {
            Transform marker = transform.GetChild(child);
            // Inactive markers are left out of the stops, though OnDrawGizmos still draws a sphere
            // for them.
            if (marker.gameObject.activeInHierarchy)
                stops.Add(marker);
        }

        if (shipPrefab == null)
        {
            Debug.LogWarning(name + " needs the civilian ship prefab.", this);
            return;
        }

        float arrive = ArriveRadius();
        float arriveSqr = arrive * arrive;
        for (int i = 0; i < stops.Count; i++)
        {
            Transform at = stops[i];
            GameObject body = Instantiate(shipPrefab, at.position, at.rotation);
            Rigidbody2D rb = body.GetComponent<Rigidbody2D>();
            Thruster thruster = body.GetComponentInChildren<Thruster>(true);
            if (rb == null || thruster == null)
            {
                Debug.LogWarning(name + " spawned a ship with no body or thruster.", body);
                continue;
            }
            // The spawn stop is passed as current, so a ship never starts targeting the marker it
            // sits on.
            craft.Add(new Craft { Body = rb, Thruster = thruster, Target = Pick(at, at.position, arriveSqr) });
        }
    }

    // Aim the ship then burn. No pilot, no steering randomness, just catch up.
    void Fly(Craft ship, float radiusSqr)
    {
        if (ship.Body == null || ship.Thruster == null)
            return;
        if (ship.Target == null)
        {
            ship.Thruster.SetPilotBurn(false);
            return;
        }

        Vector2 position = ship.Body.position;
        Vector2 towards = (Vector2)ship.Target.position - position;
        // Squared distances spare a square root; a zero radius arrives only on an exact hit.
        if (towards.sqrMagnitude <= radiusSqr)
        {
            ship.Target = Pick(ship.Target, position, radiusSqr);
            if (ship.Target == null)
            {
                ship.Thruster.SetPilotBurn(false);
                return;
            }
            towards = (Vector2)ship.Target.position - position;
        }
        // Guards SignedAngle against a near-zero vector when the new stop lies on the ship.
        if (towards.sqrMagnitude < 0.0001f)
        {
            ship.Thruster.SetPilotBurn(false);
            return;
        }

        // The body is rotated by the full signed angle in one step, and zeroing angular velocity
        // removes any spin left over.
        float turn = Vector2.SignedAngle(ship.Thruster.transform.up, towards);
        ship.Body.rotation += turn;
        ship.Body.angularVelocity = 0f;
        ship.Thruster.Level = 1f;
        ship.Thruster.SetPilotBurn(true);
    }

    // Far-from-here marker. Failing that, anywhere but here, failing that, stay.
    Transform Pick(Transform current, Vector2 from, float radiusSqr)
    {
        Transform best = null;
        int bestCount = 0;
        Transform other = null;
        int otherCount = 0;

        for (int i = 0; i < stops.Count; i++)
        {
            Transform stop = stops[i];
            if (stop == null || stop == current)
                continue;

            otherCount++;
            // Keeps a uniform random pick in one pass: the third candidate replaces the choice
            // when Random.Range(0, 3) returns 0, a one-in-three chance.
            if (Random.Range(0, otherCount) == 0)
                other = stop;

            // Stops already inside the radius around the ship stay in the fallback pool but cannot
            // become the preferred pick.
            if (((Vector2)stop.position - from).sqrMagnitude <= radiusSqr)
                continue;

            bestCount++;
            if (Random.Range(0, bestCount) == 0)
                best = stop;
        }

        // Null only when no other non-null stop exists, which makes Fly stop burning.
        return best != null ? best : other;
    }

    static float ArriveRadius()
    {
        BalanceConfig config = BalanceConfig.Current;
        if (config == null)
            return FallbackRadius;
        // A negative configured radius is clamped to zero.
        return Mathf.Max(0f, config.CivArriveRadius);
    }

    void OnDrawGizmos()
    {
        float radius = ArriveRadius();
        Gizmos.color = new Color(0.4f, 0.85f, 1f, 0.9f);
        for (int child = 0; child < transform.childCount; child++)
            Gizmos.DrawWireSphere(transform.GetChild(child).position, radius);
    }

    sealed class Craft
    {
        public Rigidbody2D Body;
        public Thruster Thruster;
        public Transform Target;
    }
}
