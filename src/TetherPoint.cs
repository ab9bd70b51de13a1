using System.Collections.Generic;
using UnityEngine;

/// Opt-in tethering: attach to any body the player can hold.
public class TetherPoint : MonoBehaviour
{
    static readonly List<TetherPoint> all = new List<TetherPoint>();

    /// All registered points, enabled or not. Read-only view for geometry-layer queries
    /// (gravity shadow, etc.).
    public static IReadOnlyList<TetherPoint> All => all;

    /// Off: the point never latches.
    [SerializeField] bool tetherable = true;

    [SerializeField] bool collectible;

    /// Cargo units this body adds when it is caught.
    [SerializeField] int units = 1;

    [SerializeField] bool anchored;

    /// Level-owned catch slot the body snaps home at. Optional: catches bank as they come otherwise.
    [SerializeField] Transform home;

    /// Refuses the latch until a Scannable on this body is discovered.
    [SerializeField] bool requiresScan;

    Rigidbody2D body;

    public bool Tetherable => tetherable;
    public bool Collectible => collectible;
    public bool Anchored => anchored;
    public bool RequiresScan => requiresScan;
    public int Units => units;
    public Transform Home => home;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // This runs before scene load so that entries from a previous play session, with domain
        // reload off, do not linger.
        all.Clear();
    }

    private void Awake()
    {
        if (Body == null)
        {
            Debug.LogWarning($"{name} has no Rigidbody2D, so it cannot be tethered.");
            // A body-less point is switched off for good, so CanLatch never reads a null Body.
            tetherable = false;
        }
        else if (anchored)
        {
            Body.bodyType = RigidbodyType2D.Kinematic;
        }

        if (requiresScan && FindScan() == null)
        {
            Debug.LogWarning($"{name} requires a scan before it can be tethered, but it has no Scannable.");
        }
    }

    /// The body this point tethers, wherever in its parent chain its component sits.
    public Rigidbody2D Body
    {
        get
        {
            if (body == null)
            {
                body = GetComponent<Rigidbody2D>();
            }
            if (body == null)
            {
                body = GetComponentInParent<Rigidbody2D>();
            }
            return body;
        }
    }

    /// Gate for InputBrain: stale, occupied or unscanned registrations fail here.
    public bool CanLatch => tetherable
        && ScanOpen
        && !HiddenByBodyPoint
        && !BodyOccupied
        && isActiveAndEnabled
        && Body != null;

    /// One hit settles a body, and two points on one rigidbody double its yield and barrel.
    /// A point on the body's own object wins the click; the rest sit behind it.
    bool HiddenByBodyPoint
    {
        get
        {
            Rigidbody2D own = Body;
            // A point on the rigidbody's own object is never hidden. Only child points defer to
            // it.
            if (own == null || gameObject == own.gameObject) { return false; }
            for (int i = 0; i < all.Count; i++)
            {
                TetherPoint point = all[i];
                if (point == null || point == this || point.Body != own || point.gameObject != own.gameObject) { continue; }
                return true;
            }
            return false;
        }
    }

    bool ScanOpen
    {
        get
        {
            Rigidbody2D own = Body;

            // One hit settles the whole body: a companion sharing this rigidbody must be
            // scanned as well, so no point on it wins the click before then.
            if (own != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    TetherPoint point = all[i];
                    if (point == null || !point.requiresScan || point.Body != own) { continue; }
                    Scannable companion = point.FindScan();
                    // A companion with requiresScan but no Scannable locks the whole body for
                    // good.
                    if (companion == null || !companion.Discovered) { return false; }
                }
            }

            if (!requiresScan) { return true; }
            Scannable scan = FindScan();
            return scan != null && scan.Discovered;
        }
    }

    /// Another point already holds this rigidbody (Cargo grabs its whole group). One hit settles
    /// a body, and sibling points in a multi-point group would latch it too. Level gates defer
    /// here, so their mark also means a gate holds the body: opening one must not take the cargo.
    bool BodyOccupied
    {
        get
        {
            if (IsOccupied) { return true; }
            Rigidbody2D own = Body;
            if (own == null) { return false; }
            for (int i = 0; i < all.Count; i++)
            {
                TetherPoint point = all[i];
                // Disabled points are not in all, so occupancy marks on them are not seen here.
                if (point == null || point == this || !point.IsOccupied || point.Body != own) { continue; }
                return true;
            }
            return false;
        }
    }

    /// Settles a caught body: with a level-owned home it snaps there and stops latching;
    /// otherwise a barrel grants its fuel, the cargo counts this body's units and the body goes.
    public void ResolveCatch(Cargo cargo)
    {
        if (home != null)
        {
            PlaceAtHome();
            // Homed bodies stay in the scene but never latch again. Units are not counted for
            // them.
            tetherable = false;
            return;
        }

        // The whole rigidbody object goes, taking any sibling points with it, so the body cannot
        // be caught twice.
        GameObject carrier = Body != null ? Body.gameObject : gameObject;
        FuelBarrel barrel = carrier.GetComponent<FuelBarrel>();
        if (barrel != null)
        {
            barrel.Grant();
        }
        if (cargo != null)
        {
            cargo.Add(units);
        }
        Destroy(carrier);
    }

    void OnEnable()
    {
        // The guard keeps a repeated OnEnable from registering the point twice.
        if (!all.Contains(this)) { all.Add(this); }
    }

    void OnDisable()
    {
        all.Remove(this);
    }

    public void Configure(bool canTether, bool isCollectible, bool isAnchored, int cargoUnits, Transform homePoint, bool needsScan = false)
    {
        tetherable = canTether;
        collectible = isCollectible;
        anchored = isAnchored;
        requiresScan = needsScan;
        // A negative unit count is clamped to 0.
        units = Mathf.Max(0, cargoUnits);
        home = homePoint;

        if (anchored && Body != null)
        {
            Body.bodyType = RigidbodyType2D.Kinematic;
        }
    }

    /// Lifts the scan requirement from this point.
    public void OpenLatch() { requiresScan = false; }

    /// Cargo holds grabbed rigidbodies with their colliders off, so EVERY point on the body sees
    /// occupancy; skipping non-colliding points left a companion gate point latching a body the
    /// player's cargo had already taken.
    public void SetOccupied(bool occupied)
    {
        IsOccupied = occupied;
        Rigidbody2D own = Body;
        if (own == null) { return; }
        for (int i = 0; i < all.Count; i++)
        {
            TetherPoint point = all[i];
            if (point != null && point != this && point.Body == own)
            {
                // Every point on the rigidbody gets the same mark, and sets made from different
                // points overwrite each other.
                point.IsOccupied = occupied;
            }
        }
    }

    public bool IsOccupied { get; private set; }

    Scannable FindScan()
    {
        Scannable scan = GetComponent<Scannable>();
        if (scan != null) { return scan; }
        Rigidbody2D own = Body;
        return own != null ? own.GetComponentInChildren<Scannable>(true) : null;
    }

    void PlaceAtHome()
    {
        Rigidbody2D own = Body;
        Transform carried = own != null ? own.transform : transform;
        // The carried object is shifted by this point's offset, so the point itself lands on home
        // even when it sits on a child.
        carried.position += home.position - transform.position;
        carried.rotation = home.rotation;

        if (own == null) { return; }

        // Rigidbody2D position and rotation are set too, so physics does not pull the transform
        // back on the next step.
        own.position = carried.position;
        own.rotation = carried.eulerAngles.z;
        own.velocity = Vector2.zero;
        own.angularVelocity = 0f;
        own.bodyType = RigidbodyType2D.Kinematic;
    }
}
