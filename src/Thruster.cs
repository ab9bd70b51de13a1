using UnityEngine;

/// <summary>
/// Pushes the rigidbody it is mounted on along its up axis while its key is held and fuel remains.
/// </summary>
public class Thruster : MonoBehaviour
{
    [Header("Force")]
    [Tooltip("Row on BalanceConfig. Empty keeps the force below.")]
    [SerializeField] private string balanceId;

    [Tooltip("Used when Balance Id is empty or missing from BalanceConfig.")]
    [SerializeField] private float thrustForce = 5f;

    [Header("Input")]
    [SerializeField] private KeyCode thrustKey = KeyCode.W;

    [Header("Physics")]
    [SerializeField] private bool applyAtCenterOfMass;

    Rigidbody2D shipBody;

    // The block this thruster is mounted on, if any — see OnShip.
    ShipComponent piece;

    // The spacecraft this block belongs to, once it belongs to one at all.
    ShipRig rig;

    // Reserve tank for the same ship. Found once, the first time it is needed.
    Fuel fuel;
    /// <summary>
    /// Separate flag so a ship with no Fuel is looked up once, not every frame; a null fuel then
    /// means unlimited burn.
    /// </summary>
    bool fuelResolved;

    // Set from outside to fire this thruster on a ship that is not the one being steered.
    bool pilotBurn;

    /// <summary>
    /// Starts at full thrust; Level scales Force, so 2 doubles it and 0 keeps the thruster from
    /// firing.
    /// </summary>
    float level = 1f;

    public const float MaxLevel = 10f;

    public bool  IsThrusting        { get; private set; }
    public bool  HasEverThrusted    { get; private set; }

    public float Force
    {
        get
        {
            // A configured row wins over thrustForce; an empty id, no config or an unknown id
            // falls back to it.
            if (!string.IsNullOrEmpty(balanceId))
            {
                BalanceConfig config = BalanceConfig.Current;
                if (config != null && config.Thruster(balanceId, out float configured))
                    return configured;
            }
            return thrustForce;
        }
    }

    /// <summary>Multiplier on full thrust, held between 0 and MaxLevel.</summary>
    public float Level
    {
        get => level;
        set => level = Mathf.Clamp(value, 0f, MaxLevel);
    }

    /// <summary>
    /// What was last applied, in world space. Zero while unfuelled or not firing.
    /// </summary>
    public Vector2 AppliedForce { get; private set; }

    public Rigidbody2D Body => shipBody;

    /// <summary>
    /// Fires this thruster without input while its ship is not the one being steered.
    /// Cleared by OnDisable.
    /// </summary>
    public void SetPilotBurn(bool burn) => pilotBurn = burn;

    /// <summary>
    /// Still this ship's and still hooked to it.
    /// </summary>
    bool OnShip
    {
        get
        {
            // Once it belongs to a rig, a block carried out of that rig's hierarchy counts as off
            // the ship even if never marked detached.
            if (rig != null && !transform.IsChildOf(rig.transform)) return false;
            return piece == null || !piece.IsDetached;
        }
    }

    /// <summary>
    /// Fired from outside on a ship that is not the one being steered.
    /// </summary>
    bool Piloting => pilotBurn && rig != ShipRig.Controlled;

    void Awake()
    {
        // The nearest parent body is the one pushed, which may be a block other than this object's
        // own.
        shipBody = GetComponentInParent<Rigidbody2D>();
        if (shipBody != null) piece = shipBody.GetComponent<ShipComponent>();
        if (shipBody == null)
            Debug.LogWarning("Thruster on "
                + gameObject.name + " could not find a Rigidbody2D in parent.");
        rig = GetComponentInParent<ShipRig>();
    }

    /// <summary>
    /// No ship at all, or the ship that is being steered.
    /// </summary>
    bool HasControl => rig == null || rig == ShipRig.Controlled;

    void ResolveFuel()
    {
        if (fuelResolved) return;
        fuel = GetComponentInParent<Fuel>();
        fuelResolved = true;
    }

    void Update()
    {
        ResolveFuel();

        // Driven from elsewhere — burns for as long as its tank lasts.
        if (Piloting)
        {
            // An outside burn needs no key and ignores which ship is steered.
            IsThrusting = Fueled && Level > 0f;
            if (IsThrusting) HasEverThrusted = true;
            return;
        }

        // Thrusters on ships other than the steered one never read input.
        if (!HasControl) { IsThrusting = false; return; }

        // Either the keyboard or FlightKeys can hold the key.
        bool held = Input.GetKey(thrustKey) || FlightKeys.Held(thrustKey);
        IsThrusting = held && Fueled && Level > 0f;
        if (IsThrusting) HasEverThrusted = true;
    }

    /// <summary>
    /// A disabled thruster stops firing and forgets any outside burn.
    /// </summary>
    void OnDisable()
    {
        pilotBurn    = false;
        AppliedForce = Vector2.zero;
        IsThrusting  = false;
    }

    void FixedUpdate()
    {
        ResolveFuel();

        if (Piloting)
        {
            // Recomputed here rather than trusting Update, which may not have run since the burn
            // was set.
            IsThrusting = shipBody != null && Fueled && Level > 0f;
            if (!IsThrusting) { AppliedForce = Vector2.zero; return; }

            // Off the ship, or with no tank, it burns at full flow; otherwise the tank's throttle
            // scales it, e.g. Force 5, Level 2, throttle 0.5 gives 5.
            float flow = OnShip && fuel != null ? fuel.Throttle : 1f;
            if (flow <= 0f) { AppliedForce = Vector2.zero; IsThrusting = false; return; }

            // Outside burns always push through the center of mass, ignoring applyAtCenterOfMass.
            Vector2 driven = (Vector2)transform.up * (Force * Level * flow);
            AppliedForce   = driven;
            shipBody.AddForce(driven);
            HasEverThrusted = true;
            return;
        }

        if (!HasControl)
        {
            IsThrusting = false;
            AppliedForce = Vector2.zero;
            return;
        }

        // AppliedForce is zeroed on every path that does not push, so it never holds a stale
        // value.
        if (!IsThrusting || shipBody == null) { AppliedForce = Vector2.zero; return; }

        // A block off the ship no longer draws on the ship's fuel.
        float throttle = OnShip && fuel != null ? fuel.Throttle : 1f;
        if (throttle <= 0f) { AppliedForce = Vector2.zero; return; }

        Vector2 force = (Vector2)transform.up * (Force * Level * throttle);
        AppliedForce  = force;

        // Off-center thrust adds torque; at the center it only translates.
        if (applyAtCenterOfMass)
            shipBody.AddForce(force);
        else
            shipBody.AddForceAtPosition(force, transform.position);
    }

    /// <summary>False only for a block still on a ship whose fuel has run dry. Loose debris burns on.</summary>
    bool Fueled => !OnShip || fuel == null || fuel.Throttle > 0f;

    void OnDrawGizmos()
    {
        Gizmos.color = IsThrusting ? Color.yellow : Color.cyan;
        Gizmos.DrawWireSphere(transform.position, 0.08f);
        Gizmos.DrawLine(transform.position,
                        transform.position + transform.up * 0.5f);

        // Show center of mass to verify alignment
        if (shipBody != null)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(shipBody.worldCenterOfMass, 0.1f);
        }
    }
}
