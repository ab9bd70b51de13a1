using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Collects the gravitational pulls a body receives during a physics tick. Sources
/// hand their pull in through <see cref="Add"/>; the strongest one is kept, and
/// <see cref="ApplyPending"/> turns it into a force on the Rigidbody2D.
/// Readings are only valid during the tick in which they were written.
/// </summary>
public class GravityPull : MonoBehaviour
{
    /// <summary>The strongest pull recorded this tick.</summary>
    public Vector2 Current
    {
        get
        {
            if (!Fresh)
            {
                return Vector2.zero;
            }
            return acceleration;
        }
    }

    /// <summary>The strongest pull recorded this tick from sources that are not bodies.</summary>
    public Vector2 FieldCurrent
    {
        get
        {
            if (!Fresh)
            {
                return Vector2.zero;
            }
            return fieldAcceleration;
        }
    }

    /// <summary>The source behind <see cref="Current"/>.</summary>
    public string SourceName
    {
        get
        {
            if (!Fresh)
            {
                return null;
            }
            return sourceName;
        }
    }

    /// <summary>The source behind <see cref="FieldCurrent"/>.</summary>
    public string FieldSourceName
    {
        get
        {
            if (!Fresh)
            {
                return null;
            }
            return fieldSourceName;
        }
    }
    private bool Fresh
    {
        get
        {
            // A reading belongs to one fixed step; once Time.fixedTime moves on, every getter
            // reports zero or null until Add writes again.
            return writtenTime == Time.fixedTime;
        }
    }

    private static readonly List<GravityPull> pending = new List<GravityPull>();
    private static GravityApply runner;

    private Rigidbody2D body;
    private Vector2 acceleration;
    private Vector2 fieldAcceleration;
    private float strongestSqr;
    private float strongestFieldSqr;
    /// <summary>
    /// Starts at -1 so a new component is never taken as fresh on the first tick at time 0.
    /// </summary>
    private float writtenTime = -1f;
    private string sourceName;
    private string fieldSourceName;
    private bool listed;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // Clears state left from a previous play session when domain reload is disabled.
        pending.Clear();
        // The hidden runner outlives a play session, so the old one goes before a new one is made.
        if (runner != null) Destroy(runner.gameObject);
        runner = null;
    }

    /// <summary>
    /// Makes sure the tick that turns the accumulated pulls into forces is alive.
    /// It is created on demand so prefabs do not need a manager, and hidden so it
    /// does not clutter the hierarchy.
    /// </summary>
    public static void EnsureRunner()
    {
        if (runner != null)
        {
            return;
        }
        GameObject owner = new GameObject("[Gravity] Apply");
        // HideAndDontSave keeps the runner out of the hierarchy and alive across scene loads.
        owner.hideFlags = HideFlags.HideAndDontSave;
        runner = owner.AddComponent<GravityApply>();
    }

    /// <summary>
    /// Hands this body one pull for the tick being simulated. Later calls in the same
    /// tick are folded in: the strongest contribution sets both the applied
    /// acceleration and its source name, and a pull that declares itself a body
    /// keeps out of the field reading.
    /// </summary>
    public void Add(Vector2 accel, string name, bool isBody)
    {
        if (body == null)
        {
            body = GetComponent<Rigidbody2D>();
        }
        // The first Add of a tick wipes the previous tick's values before comparing, so old pulls
        // never beat new ones.
        if (!Fresh)
        {
            acceleration = Vector2.zero;
            fieldAcceleration = Vector2.zero;
            writtenTime = Time.fixedTime;
            strongestSqr = 0f;
            strongestFieldSqr = 0f;
            sourceName = null;
            fieldSourceName = null;
            // The flag keeps a body listed once even when ApplyPending has not yet run this tick.
            if (!listed)
            {
                pending.Add(this);
                listed = true;
            }
        }
        float sqr = accel.sqrMagnitude;
        // Using >= lets a later pull of equal strength take over the name and vector.
        if (sqr >= strongestSqr)
        {
            strongestSqr = sqr;
            sourceName = name;
            acceleration = accel;
        }
        if (isBody)
        {
            return;
        }
        if (sqr >= strongestFieldSqr)
        {
            strongestFieldSqr = sqr;
            fieldSourceName = name;
            fieldAcceleration = accel;
        }
    }

    /// <summary>
    /// Applies every pull recorded this tick to dynamic bodies with mass. Zero pulls
    /// leave no trace.
    /// </summary>
    public static void ApplyPending()
    {
        for (int i = 0; i < pending.Count; i++)
        {
            GravityPull pull = pending[i];
            if (pull == null)
            {
                continue;
            }
            // Cleared before the freshness check so a stale entry can be listed again on its next
            // Add.
            pull.listed = false;
            if (!pull.Fresh)
            {
                continue;
            }
            Rigidbody2D rigidBody = pull.body;
            if (rigidBody == null || rigidBody.bodyType != RigidbodyType2D.Dynamic || rigidBody.mass <= 0f)
            {
                continue;
            }
            Vector2 accel = pull.acceleration;
            // Tiny pulls below 1e-7 squared are dropped instead of adding a negligible force.
            if (accel.sqrMagnitude <= 1e-7f)
            {
                continue;
            }
            // Multiplying by mass turns the acceleration into a force, so every body falls alike
            // whatever its mass.
            rigidBody.AddForce(accel * rigidBody.mass);
        }
        // Emptied every run; pulls added after this wait for the next call.
        pending.Clear();
    }
}
