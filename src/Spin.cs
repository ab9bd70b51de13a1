/*
 * Holds three separate components. Spin, once given its impulse, resets a Rigidbody2D's angular
 * velocity to a fixed rate every physics step. Sputter creates a flame child and switches Lit on
 * for short puffs after random quiet gaps. TriggerZone counts the colliders of the controlled ship
 * inside its trigger and fires onEnter when the first arrives and onExit when the last leaves.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A body that keeps turning at a set rate once given its impulse, until stopped.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class Spin : MonoBehaviour
{
    [Tooltip("Off spins clockwise (right). On spins counterclockwise (left).")]
    [SerializeField] private bool spinLeft;

    [Tooltip("Give the spin impulse when the scene starts.")]
    [SerializeField] private bool spinOnStart;

    private Rigidbody2D body;
    private bool spinning;
    private bool blocked;

    private void Awake()
    {
        body = GetComponent<Rigidbody2D>();
        if (body == null)
        {
            Debug.LogWarning(name + " has no Rigidbody2D, so it cannot spin.", this);
            return;
        }
        // With rotation frozen, Impulse and Stop stay no-ops for this object.
        if ((body.constraints & RigidbodyConstraints2D.FreezeRotation) != 0)
        {
            blocked = true;
            Debug.LogWarning(name + " has Freeze Rotation on, so the spin impulse does nothing.", this);
            return;
        }
        if (body.bodyType == RigidbodyType2D.Dynamic)
        {
            // Setting the centre of mass to the local origin makes a dynamic body turn about its
            // pivot.
            body.centerOfMass = Vector2.zero;
        }
    }

    private void Start()
    {
        if (spinOnStart) { Impulse(); }
    }

    public void Impulse()
    {
        if (body == null || blocked) { return; }
        // Only sets the flag. FixedUpdate applies the rate from the next physics step on.
        spinning = true;
    }

    public void Stop()
    {
        // Cleared even when blocked, so a later unblock couldn't resume a stopped spin.
        spinning = false;
        if (body == null || blocked) { return; }
        body.angularVelocity = 0f;
    }

    private void FixedUpdate()
    {
        if (!spinning || body == null || blocked) { return; }
        // Abs ignores the sign of speed. Direction comes only from spinLeft, positive being
        // counterclockwise. For example, speed −45 with spinLeft off still gives −45°/s.
        float rate = (spinLeft ? 1f : -1f) * Mathf.Abs(speed);
        // Rewritten every step, so collisions or drag can't slow the spin for long.
        body.angularVelocity = rate;
        if (body.bodyType == RigidbodyType2D.Kinematic)
        {
            // Kinematic bodies are also turned by rate × step. For example, 45°/s at a 0.02 s step
            // gives 0.9° per step.
            body.MoveRotation(body.rotation + rate * Time.fixedDeltaTime);
        }
    }

    [Tooltip("Degrees per second. Direction comes from Spin Left.")]
    [SerializeField] private float speed = 45f;
}

/// <summary>
/// A small thruster that puffs a short flame now and then, at random gaps.
/// </summary>
public class Sputter : MonoBehaviour
{
    [Header("Flame")]
    [SerializeField] private Material flameMaterial;

    [Header("Timing")]
    [Tooltip("Shortest quiet stretch between puffs, in seconds.")]
    [SerializeField] private float gapMin = 3f;

    [Tooltip("Longest quiet stretch between puffs, in seconds.")]
    [SerializeField] private float gapMax = 9f;

    [Tooltip("How long the flame stays on, in seconds.")]
    [SerializeField] private float puffSeconds = 0.15f;

    [Tooltip("Particles per second while the puff is on. The main engine is 800.")]
    [SerializeField] private float emissionRate = 160f;

    [SerializeField] private float lifetime = 0.12f;
    [SerializeField] private float startSpeed = 1.5f;
    [SerializeField] private float startSize = 0.06f;

    private float wait;
    private float burnUntil;

    public bool Lit { get; private set; }
    private void OnValidate()
    {
        // Keeps 0 ≤ gapMin ≤ gapMax and a non-negative puff length in the inspector.
        if (gapMin < 0f) { gapMin = 0f; }
        if (gapMax < gapMin) { gapMax = gapMin; }
        if (puffSeconds < 0f) { puffSeconds = 0f; }
    }

    private void Awake()
    {
        var flame = new GameObject("Flame");
        flame.transform.SetParent(transform, false);
        flame.AddComponent<ParticleSystem>();
        flame.AddComponent<ThrusterVFX>().Use(flameMaterial, emissionRate, lifetime, startSpeed, startSize);
        // Starts with a random first gap, so several sputters don't puff in step. The 0.01 floor
        // keeps the range valid when gapMax is 0.
        wait = Random.Range(0f, Mathf.Max(gapMax, 0.01f));
    }

    private void OnDisable()
    {
        Lit = false;
    }

    private void Update()
    {
        if (Lit)
        {
            // The countdown doesn't run while lit, so each gap is measured from the end of the
            // previous puff.
            if (Time.time >= burnUntil) { Lit = false; }
            return;
        }

        wait -= Time.deltaTime;
        if (wait > 0f) { return; }

        // With puffSeconds 0, no puff lights up and only the next gap is drawn.
        Lit = puffSeconds > 0f;
        burnUntil = Time.time + puffSeconds;
        wait = Random.Range(gapMin, Mathf.Max(gapMin, gapMax));
    }
}

/// <summary>
/// An invisible area, told when the flown ship comes into it. Put a Collider2D on the
/// object, mark it as a trigger, and write what should happen in the two events.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class TriggerZone : MonoBehaviour
{
    [Tooltip("On Enter fires once. On Exit still fires each time the ship leaves.")]
    [SerializeField] private bool once = true;


    [SerializeField] private UnityEvent onEnter = new();
    [SerializeField] private UnityEvent onExit = new();

    /// <summary>
    /// Instance id of a ship mapped to how many of its colliders are inside.
    /// </summary>
    private readonly Dictionary<int, int> inside = new();
    private bool entered;
    private bool warned;
    private void OnEnable()
    {
        // Warns at most once per component, when no attached Collider2D is a trigger.
        if (warned) { return; }
        var all = GetComponents<Collider2D>();
        if (all.Length == 0)
        {
            warned = true;
            Debug.LogWarning($"{name} needs a Collider2D set to Is Trigger.", this);
            return;
        }
        foreach (var it in all) { if (it.isTrigger) { return; } }
        warned = true;
        Debug.LogWarning($"{name} needs a Collider2D set to Is Trigger.", this);
    }

    private void OnDisable()
    {
        // Clears the counts so a re-enabled zone starts empty. The entered flag stays.
        inside.Clear();
    }

    // Every collider under a ship counts toward that ship, so a ship made of several
    // colliders enters once and leaves once.
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!Counts(other)) { return; }
        var id = ShipId(other);
        inside.TryGetValue(id, out int held);
        inside[id] = held + 1;
        // Another collider of the same ship is already inside, so this isn't a new entry.
        if (held > 0) { return; }
        // With once set, later entries are counted but don't fire onEnter again.
        if (once && entered) { return; }
        entered = true;
        onEnter.Invoke();
    }
    private void OnTriggerExit2D(Collider2D other)
    {
        if (!Counts(other)) { return; }
        var id = ShipId(other);
        // Ignores exits of colliders whose entry was never counted.
        if (!inside.TryGetValue(id, out int held)) { return; }
        held--;
        if (held > 0) { inside[id] = held; return; }
        inside.Remove(id);
        onExit.Invoke();
    }

    // The zone stays invisible in the running game, this is only where it is
    // while editing.
    private void OnDrawGizmos()
    {
        var col = GetComponent<Collider2D>();
        if (col == null) { return; }
        Gizmos.color = new Color(0.2f, 0.9f, 0.45f, 0.9f);
        var bounds = col.bounds;
        Gizmos.DrawWireCube(bounds.center, bounds.size);
    }

    private static bool Counts(Collider2D other)
    {
        // Only solid colliders under the ShipRig that is currently controlled count.
        if (other == null || other.isTrigger) { return false; }
        var rig = other.GetComponentInParent<ShipRig>();
        return rig != null && rig == ShipRig.Controlled;
    }

    private static int ShipId(Collider2D other)
    {
        var rig = other.GetComponentInParent<ShipRig>();
        // Called only after Counts returned true, so rig is present.
        return rig.GetInstanceID();
    }
}
