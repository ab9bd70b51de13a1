using System.Collections.Generic;
using UnityEngine;

#pragma warning disable CS8618

/// <summary>
/// A composite ship made of independent components.
/// When a joint breaks, the ShipComponent script on the detaching
/// part raises its OnDetached event, and this script unlinks
/// it: it stops being the assembly's concern, stays in the scene, and keeps its
/// velocity. Each module's own isDetached flag then stops its thruster.
/// </summary>
public class ShipAssembly : MonoBehaviour
{
    public const float MaxMassScale = 10f;
    /// <summary>
    /// Lower clamp on MassScale, so no body is ever scaled to zero or negative mass.
    /// </summary>
    private const float MinMassScale = 0.01f;

    public IReadOnlyList<ShipComponent> Attached => attached;

    /// <summary>
    /// Combined mass of every part still bolted on, which tracks what fell off. This feeds
    /// the tuning equation, so its denominator has to follow the ship as it sheds parts or
    /// Vfin is computed against a mass it didn't have anymore, and the math/TWR become
    /// completely detached from what is on the screen.
    /// </summary>
    public float Mass
    {
        get
        {
            float total = 0f;

            // Only parts still in the attached list count; HandleDetached removes a part the
            // moment it severs.
            for(int i = 0; i < attached.Count; i++)
                total += attached[i].Body.mass;

            return total;
        }
    }

    /// <summary>Mass of the captured pieces still on the hull; before the capture, the whole Mass.</summary>
    public float HullMass
    {
        get
        {
            if(!captured)
                return Mass;

            float total = 0f;

            for(int i = 0; i < authored.Count; i++)
            {
                var piece = authored[i];

                if(OnHull(piece))
                    total += piece.Body.mass;
            }

            return total;
        }
    }

    /// <summary>
    /// Scales the combined mass of the hull about the level sheet, spread across the bodies
    /// by their captured masses. Each piece's inertia moves with its mass, so the same parts
    /// keep the spin they give it.
    /// </summary>
    public float MassScale
    {
        get => massScale;
        set
        {
            // Captures before the first scaling, so the snapshots always record unscaled,
            // level-authored masses.
            CaptureAuthored();
            massScale = Mathf.Clamp(value, MinMassScale, MaxMassScale);
            ApplyAuthored();
        }
    }

    /// <summary>A piece counts while it is attached and has a body to weigh.</summary>
    private static bool OnHull(PieceMass piece)
    {
        if(piece.Body == null)
            return false;

        return piece.Piece == null || !piece.Piece.IsDetached;
    }

    /// <summary>Records each piece's level weight once. The asset is never touched; everything after this is a scale of these snapshots.</summary>
    private void CaptureAuthored()
    {
        // Runs only once, and only with parts present; an early call on an empty list leaves a
        // later capture open.
        if(captured || attached.Count == 0)
            return;

        captured = true;

        foreach(var body in GetComponentsInChildren<Rigidbody2D>(true))
        {
            if(body == null)
                continue;

            var piece = body.GetComponent<ShipComponent>();

            //a loose piece drifting in the level has left this assembly's concern
            if(piece != null && piece.IsDetached)
                continue;

            if(body.inertia <= 0f)
                Debug.LogWarning($"{name} captured zero inertia on {body.name}. Scaling mass will not keep that body's spin.");

            authored.Add(new PieceMass { Body = body, Piece = piece, Mass = body.mass, Inertia = body.inertia });
        }

        //a factor of 1 leaves the Inspector masses untouched; otherwise the snapshots are
        //scaled so the hull sums to its balance row
        float factor = SheetFactor(SumAuthored());

        // An exact 1 means the sheet didn't apply or already matches, so the snapshots stay as
        // authored.
        if(factor == 1f)
            return;

        for(int i = 0; i < authored.Count; i++)
        {
            var piece = authored[i];
            piece.Mass *= factor;
            // Inertia scales by the same factor as mass, so each body's angular response to its
            // own torque stays the same.
            piece.Inertia *= factor;
            authored[i] = piece;
        }
    }

    /// <summary>Sets every hull piece's mass and inertia from its snapshot and the current scale.</summary>
    private void ApplyAuthored()
    {
        for(int i = 0; i < authored.Count; i++)
        {
            var piece = authored[i];

            if(!OnHull(piece))
                continue;

            // Detached pieces are skipped, so a loose part keeps the last mass it had on the hull.
            piece.Body.mass = piece.Mass * massScale;
            piece.Body.inertia = piece.Inertia * massScale;
        }
    }

    /// <summary>Hull mass as authored, summed from the snapshots.</summary>
    private float SumAuthored()
    {
        float total = 0f;

        for(int i = 0; i < authored.Count; i++)
            total += authored[i].Mass;

        return total;
    }

    /// <summary>Hull sheet mass over the summed snapshots; 1 when no balance row applies.</summary>
    private float SheetFactor(float sum)
    {
        if(sum <= 0f || string.IsNullOrEmpty(balanceId))
            return 1f;

        var balance = BalanceConfig.Current;

        // A missing config, a missing row or a zero or negative sheet value leaves the masses as authored.
        if(balance == null || !balance.Mass(balanceId, out float sheet) || sheet <= 0f)
            return 1f;

        // Example: sheet 50 over snapshots summing to 20 gives a factor of 2.5.
        return sheet / sum;
    }

    private void Awake()
    {
        //includes inactive modules, so the ship is whole even with most of it switched off
        attached.AddRange(GetComponentsInChildren<ShipComponent>(true));

        //a ship is one physics body made of components that don't collide with each other:
        //loose hull pieces must never physically interact, or a drifting component would
        //stop, stall, and get dragged around by the one still thrusting
        for(int i = 0; i < attached.Count; i++)
            for(int j = i + 1; j < attached.Count; j++)
                Physics2D.IgnoreCollision(attached[i].Col, attached[j].Col, true);

        for(int i = 0; i < attached.Count; i++)
            attached[i].OnDetached += HandleDetached;

        // Runs after the list is filled, since CaptureAuthored does nothing on an empty list.
        CaptureAuthored();
        ApplyAuthored();
    }

    private void HandleDetached(ShipComponent detached)
    {
        //the loose part becomes an independent body, so collisions with the rest are real again
        foreach(var part in attached)
            if(part != null && part != detached && detached.Col != null && part.Col != null)
                Physics2D.IgnoreCollision(detached.Col, part.Col, false);

        //unparent so the assembly can be destroyed without taking the detached part with it
        detached.transform.SetParent(null, true);
        attached.Remove(detached);
    }

    [Tooltip("Mass row on BalanceConfig. The hull is scaled so its pieces sum to that row. Empty keeps the rigidbody masses.")]
    [SerializeField] private string balanceId;

    private readonly List<ShipComponent> attached = new List<ShipComponent>();

    private readonly List<PieceMass> authored = new List<PieceMass>();

    private float massScale = 1f;
    private bool captured;

    private struct PieceMass
    {
        public Rigidbody2D Body;
        public ShipComponent Piece;
        public float Mass;
        public float Inertia;
    }
}
