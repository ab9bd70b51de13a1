using UnityEngine;

/// <summary>
/// Keeps track of how much a body's velocity has changed because of gravity.
/// With a <see cref="ShipAssembly"/> on the object, every Rigidbody2D of the ship is
/// summed by mass; otherwise the body's own <see cref="GravityPull"/> is read.
/// Once no field acceleration is felt any more, the reading drops back to zero.
/// </summary>
[DefaultExecutionOrder(50)]
public class GravityDeltaV : MonoBehaviour
{
    /// <summary>The style used when a pip is shown through <see cref="HandPipTo"/> without an existing pip.</summary>
    public static PipStyle Style
    {
        get;
        private set;
    }

    /// <summary>The extra velocity gravity has given the body or assembly since it last let go.</summary>
    public Vector2 DeltaV
    {
        get;
        private set;
    }

    /// <summary>The HUD mark for this body; null until one has been shown.</summary>
    public TrackingPip Pip
    {
        get
        {
            return pip;
        }
    }

    private ShipAssembly assembly;
    private Rigidbody2D body;
    private Rigidbody2D[] shipBodies;
    private GravityPull ownPull;
    private TrackingPip pip;
    /// <summary>
    /// Set on the first show and on a handed-over pip, so later calls only retarget the existing
    /// pip instead of building a second one.
    /// </summary>
    private bool pipShown;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Style = null;
    }

    /// <summary>Sets the style for pips created later through <see cref="HandPipTo"/>.</summary>
    public static void UseStyle(PipStyle style)
    {
        Style = style;
    }

    private void Awake()
    {
        assembly = GetComponent<ShipAssembly>();
        body = GetComponent<Rigidbody2D>();
        if (assembly != null)
        {
            // Inactive children are included, so a body switched off at start still counts once it
            // is active; the list is fixed here and never refreshed.
            shipBodies = GetComponentsInChildren<Rigidbody2D>(true);
        }
    }

    /// <summary>
    /// Marks this body on the HUD. Called again after a pip was shown, it only hands the
    /// existing pip a new source or aim. Without a style nothing is shown.
    /// </summary>
    public void ShowPip(
    Transform center,
    PipStyle style,
    float trackingRadius = 0f,
    System.Func<Vector2> source = null,
    System.Func<Vector2> aim = null)
    {
        if (pipShown)
        {
            // The pip was shown once but later handed to another body, so this body shows nothing
            // again.
            if (pip == null)
            {
                return;
            }
            if (source != null)
            {
                pip.SetSource(source);
            }
            if (aim != null)
            {
                pip.SetAim(aim);
            }
            return;
        }
        if (style == null)
        {
            return;
        }
        if (center == null)
        {
            Debug.LogWarning(name + " has no center for its gravity pip.");
            return;
        }
        pipShown = true;
        GameObject pipObject = new GameObject("[HUD] " + name + " gravity pip");
        pip = pipObject.AddComponent<TrackingPip>();
        // Without an explicit source the pip reads this body's own DeltaV, read fresh each time
        // the pip asks.
        System.Func<Vector2> reading = source ?? (() => DeltaV);
        pip.Initialise(center, reading, "Гравитация", style, trackingRadius, aim);
    }

    /// <summary>
    /// Moves this body's pip over to the body that takes its place. Without a pip, the
    /// next body simply shows a new one with <see cref="Style"/>.
    /// </summary>
    public void HandPipTo(GravityDeltaV next, Transform center, System.Func<Vector2> source, System.Func<Vector2> aim)
    {
        if (next == null)
        {
            return;
        }
        // Nothing to hand over, so the next body builds its own pip with the shared style; with no
        // style set, none appears.
        if (pip == null)
        {
            next.ShowPip(center, Style, 0f, source, aim);
            return;
        }

        // The pip leaves this body before the next one takes it, so only one tracker ever points
        // at it and this body's later ShowPip calls do nothing.
        TrackingPip handed = pip;
        pip = null;
        // A pip the next body already shows gives way to the handed one.
        if (next.pip != null)
        {
            Destroy(next.pip.gameObject);
        }
        next.pip = handed;
        next.pipShown = true;
        handed.SetCenter(center);
        // Without a source the pip reads the next body's own DeltaV, as ShowPip's default does.
        handed.SetSource(source ?? (() => next.DeltaV));
        if (aim != null)
        {
            handed.SetAim(aim);
        }
    }

    private void FixedUpdate()
    {
        if (assembly != null)
        {
            ReadAssembly();
            return;
        }
        if (body == null)
        {
            return;
        }
        if (ownPull == null)
        {
            ownPull = GetComponent<GravityPull>();
        }
        if (ownPull == null)
        {
            return;
        }
        // Below about 0.001 per second squared the body counts as released and the reading resets
        // rather than decaying.
        if (ownPull.FieldCurrent.sqrMagnitude <= 1e-6f)
        {
            DeltaV = Vector2.zero;
            return;
        }
        // Euler step: a field of 9.8 over a 0.02 s tick adds 0.196 to DeltaV.
        DeltaV += ownPull.FieldCurrent * Time.fixedDeltaTime;
        if (pip != null)
        {
            pip.SetLabel(ownPull.FieldSourceName);
        }
    }

    private void ReadAssembly()
    {
        // Every body of the ship is weighted by its mass, which gives the ship's
        // average field acceleration; the label follows the strongest pull felt.
        float totalMass = 0f;
        Vector2 fieldAcceleration = Vector2.zero;
        string loudestSource = null;
        float loudest = 0f;
        for (int i = 0; i < shipBodies.Length; i++)
        {
            Rigidbody2D member = shipBodies[i];
            // Bodies detached from the ship stay in the array, so they are skipped by hierarchy
            // instead of being removed; a body switched off counts only while it is active.
            if (member == null || !member.transform.IsChildOf(transform) || !member.gameObject.activeInHierarchy)
            {
                continue;
            }
            totalMass += member.mass;
            GravityPull pull = member.GetComponent<GravityPull>();
            if (pull != null)
            {
                // The label goes to the strongest force (acceleration times mass), not the
                // strongest acceleration, and includes body pulls that FieldCurrent leaves out.
                float felt = pull.Current.magnitude * member.mass;
                if (felt > loudest && !string.IsNullOrEmpty(pull.SourceName))
                {
                    loudest = felt;
                    loudestSource = pull.SourceName;
                }
                fieldAcceleration += pull.FieldCurrent * member.mass;
            }
        }
        // A ship with no massless-free members gives no average, so DeltaV is left as it was
        // rather than divided by zero.
        if (totalMass <= 0f)
        {
            return;
        }
        // The release threshold is tested on the mean, as for a single body, not on the sum.
        if ((fieldAcceleration / totalMass).sqrMagnitude <= 1e-6f)
        {
            DeltaV = Vector2.zero;
        }
        else
        {
            // Mass-weighted mean: 2 kg at 10 and 3 kg at 0 give 20 / 5 = 4 per second squared.
            DeltaV += fieldAcceleration / totalMass * Time.fixedDeltaTime;
        }
        if (pip != null)
        {
            pip.SetLabel(loudestSource);
        }
    }
}
