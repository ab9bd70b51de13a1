using UnityEngine;

#pragma warning disable CS8618

/// <summary>
/// One detachable piece of a ship. The deal: every component talks to the assembly only
/// through the OnDetached event, raised once when the component severs, from whatever cause.
///
/// A joint break reaches OnJointBreak2D and severs the component there. A component destroyed
/// while still attached gets no such callback, so OnDestroy severs it as a safety net and the
/// assembly's part list stays true. Quitting skips it; the whole scene is going away.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
[RequireComponent(typeof(Collider2D))]
public class ShipComponent : MonoBehaviour
{
    /// <summary>
    /// Static and never reset, so it stays set once the application starts quitting.
    /// </summary>
    private static bool quitting;

    private Rigidbody2D body;
    private Collider2D col;

    /// <summary>Raised once, the moment this component severs, before any destruction.</summary>
    public event System.Action<ShipComponent> OnDetached;

    public bool IsDetached { get; private set; }

    /// <summary>
    /// Fetched lazily and cached, so it works even when called before Awake.
    /// </summary>
    public Rigidbody2D Body => body != null ? body : (body = GetComponent<Rigidbody2D>());

    public Collider2D Col => col != null ? col : (col = GetComponent<Collider2D>());

    private void OnJointBreak2D(Joint2D brokenJoint) => Sever();

    /// <summary>Detaches this component from its assembly. Safe to call more than once: the first call wins, every later one, including the destroy that may follow, returns without raising the event again.</summary>
    public void Sever()
    {
        if(IsDetached)
            return;

        // The flag is set before the event is raised, so a handler that calls Sever again returns
        // at once.
        IsDetached = true;
        OnDetached?.Invoke(this);
    }

    private void OnApplicationQuit() => quitting = true;

    private void OnDestroy()
    {
        //a component destroyed while still attached never feels a joint break; severing here
        //keeps the ship's part list true. detached pieces are already severed, so they skip
        if(quitting)
            return;

        // A part that was already severed returns inside Sever, so it never raises the event
        // twice.
        Sever();
    }
}
