/*
 * Removes dynamic physics bodies that come inside a circle around a Deleter, and draws that circle
 * as a dark disc; GravityApply in the same file calls GravityPull.ApplyPending once per physics
 * step. Each FixedUpdate, the Deleter reads its radius from a BalanceConfig row or its serialized
 * field. It collects overlapping colliders into a shared buffer and keeps one entry per qualifying
 * body. For each, it calls Sever on the body's ShipComponent, removes joints that touch it, raises
 * Swallowed and destroys it. LateUpdate reads the same radius and scales a child sprite, built
 * from one generated texture shared by every Deleter, so the disc covers the removal area.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Order 10 puts this FixedUpdate after every script left at the default order 0 in the same
/// physics step.
/// </summary>
[DefaultExecutionOrder(10)]
public class GravityApply : MonoBehaviour
{
    private void FixedUpdate()
    {
        GravityPull.ApplyPending();
    }
}

public class Deleter : MonoBehaviour
{
    private const int DiscSize = 128;
    /// <summary>
    /// 64 pixels per unit makes the 128 px disc 2 units wide at scale 1, a radius of 1 unit, so
    /// scaling the child by the hole radius gives that radius in world units.
    /// </summary>
    private const float PixelsPerUnit = DiscSize / 2f;

    /// <summary>
    /// OverlapCircle writes at most 64 colliders here; any beyond that are not seen in this step.
    /// </summary>
    private static readonly Collider2D[] resultsBuffer = new Collider2D[64];
    // consumed synchronously in FixedUpdate and not kept after it returns
    private static readonly HashSet<Rigidbody2D> seen = new HashSet<Rigidbody2D>();
    /// <summary>
    /// Built on first use by SharedDisc and reused by every Deleter's renderer.
    /// </summary>
    private static Sprite sharedDisc;

    [Tooltip("World-unit radius. A dynamic body is removed when its collider crosses this circle. Used when Balance Id is empty or has no row.")]
    [SerializeField] private float radius = 3f;
    [Tooltip("Well row on BalanceConfig. That row's hole is this radius. Empty keeps the radius below.")]
    [SerializeField] private string balanceId;
    /// <summary>
    /// ~0 sets every bit, so all layers are tested.
    /// </summary>
    [SerializeField] private LayerMask affectLayers = ~0;
    [Tooltip("Only a body with Crew, or the first rubbish, is removed.")]
    [SerializeField] private bool crewOnly;
    [SerializeField] private Color discColor = new Color(0.02f, 0.02f, 0.02f, 0.92f);
    [Tooltip("Drawn over the gravity-well tint (-20) and under a normal sprite.")]
    [SerializeField] private int sortingOrder = -15;

    private SpriteRenderer discRenderer;

    /// <summary>
    /// Raised with the body's GameObject just before Destroy is called, so subscribers still see a
    /// live object.
    /// </summary>
    public static event Action<GameObject> Swallowed;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // SubsystemRegistration runs when play starts, so handlers from an earlier play session
        // without a domain reload are dropped.
        Swallowed = null;
    }

    private void Awake()
    {
        discRenderer = CreateDisc();
    }

    private void OnDisable()
    {
        if (discRenderer != null)
        {
            // LateUpdate sets enabled again every frame, so the disc comes back once the component
            // is re-enabled.
            discRenderer.enabled = false;
        }
    }

    public void RefreshFromSheet()
    {
    }

    /// <summary>
    /// A matching row wins over the field: a row without a deleter gives 0, which turns off both
    /// removal and the disc. A missing sheet or row falls back to the serialized radius.
    /// </summary>
    private float Radius
    {
        get
        {
            if (!string.IsNullOrEmpty(balanceId))
            {
                BalanceConfig sheet = BalanceConfig.Current;
                BalanceConfig.FieldBalance row;
                if (sheet != null && sheet.Field(balanceId, out row))
                {
                    if (!row.HasDeleter)
                        return 0f;
                    return row.DeleteRadius;
                }
            }
            return radius;
        }
    }

    private void FixedUpdate()
    {
        float hole = Radius;
        // Zero or a negative serialized radius also turns removal off.
        if (hole <= 0f)
        {
            return;
        }

        // Trigger colliders count too, so a body is caught by any collider on a selected layer.
        ContactFilter2D filter = new ContactFilter2D
        {
            useTriggers = true,
            useLayerMask = true,
            layerMask = affectLayers
        };

        int count = Physics2D.OverlapCircle(transform.position, hole, filter, resultsBuffer);

        // Cleared every step, so a body is handled at most once per step, not once for the whole
        // run.
        seen.Clear();

        // found once, and only in a frame that removes a body
        Joint2D[] joints = null;

        for (int i = 0; i < count; i++)
        {
            Rigidbody2D body = resultsBuffer[i].attachedRigidbody;
            // Skips colliders without a rigidbody, kinematic and static bodies, bodies with mass
            // at or below zero, and bodies already handled this step.
            if (body == null || body.bodyType != RigidbodyType2D.Dynamic || body.mass <= 0f || !seen.Add(body))
            {
                continue;
            }

            if (body.transform == transform || body.transform.IsChildOf(transform))
            {
                // the deleter and anything under it is never removed
                continue;
            }

            // With crewOnly set, a body is kept unless its own GameObject carries Crew or
            // RubbishPass.
            if (crewOnly && body.GetComponent<Crew>() == null && body.GetComponent<RubbishPass>() == null)
            {
                continue;
            }

            // let go of a block the body is carrying first
            ShipComponent attachment = body.GetComponent<ShipComponent>();
            if (attachment != null)
            {
                attachment.Sever();
            }

            if (joints == null)
            {
                // One scene-wide search of active joints is made for the step and reused for every
                // body removed after it.
                joints = UnityEngine.Object.FindObjectsByType<Joint2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            }
            SeverJoints(joints, body);

            // off before the destroy, so the body stops colliding for the rest of the frame
            body.simulated = false;
            // The event fires after the joints are cut and simulation is off, but before the
            // object is destroyed.
            Swallowed?.Invoke(body.gameObject);
            UnityEngine.Object.Destroy(body.gameObject);
        }
    }

    /// <summary>
    /// Each matching joint is disabled and unlinked at once, because Destroy only takes effect at
    /// the end of the frame.
    /// </summary>
    private static void SeverJoints(Joint2D[] joints, Rigidbody2D body)
    {
        for (int i = 0; i < joints.Length; i++)
        {
            Joint2D joint = joints[i];
            if (joint == null)
                continue;
            // either end counts: the body is removed whether it is the anchor or the connected one
            if (joint.attachedRigidbody != body && joint.connectedBody != body)
                continue;

            joint.enabled = false;
            joint.connectedBody = null;
            UnityEngine.Object.Destroy(joint);
        }
    }

    private void LateUpdate()
    {
        if (discRenderer == null)
        {
            return;
        }

        // The radius is read again each frame, so a change to the sheet or field shows on the disc
        // as well.
        float hole = Radius;
        bool visible = hole > 0f;
        discRenderer.enabled = visible;
        if (!visible)
            return;

        discRenderer.color = discColor;
        discRenderer.sortingOrder = sortingOrder;

        // the unit texture is 128 px, but the world size depends on this object's scale
        Vector3 scale = transform.lossyScale;
        // The local scale is divided by the parent's world scale so the disc's world radius equals
        // the hole. For example, a parent scale of 2 and a hole of 3 give a local scale of 1.5, a
        // world scale of 3 and a disc 6 units across.
        discRenderer.transform.localScale = new Vector3(
            hole / SafeScale(scale.x),
            hole / SafeScale(scale.y),
            1f);
    }

    private SpriteRenderer CreateDisc()
    {
        GameObject child = new GameObject("Disc");
        // DontSave keeps the generated child out of the saved scene.
        child.hideFlags = HideFlags.DontSave;
        child.transform.SetParent(transform, false);

        SpriteRenderer renderer = child.AddComponent<SpriteRenderer>();
        renderer.sprite = SharedDisc();
        renderer.color = discColor;
        renderer.sortingOrder = sortingOrder;
        // The disc stays hidden until LateUpdate finds a radius above zero.
        renderer.enabled = false;
        return renderer;
    }

    private static Sprite SharedDisc()
    {
        if (sharedDisc != null)
        {
            return sharedDisc;
        }

        Texture2D texture = new Texture2D(DiscSize, DiscSize, TextureFormat.RGBA32, false);
        texture.name = "Deleter disc";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture.hideFlags = HideFlags.HideAndDontSave;

        Color[] pixels = new Color[DiscSize * DiscSize];
        // The centre is 63.5 for 128 px. Pixels whose normalised distance is at most 1 are white,
        // so the renderer colour tints them, and the others are clear.
        float centre = (DiscSize - 1) / 2f;
        for (int y = 0; y < DiscSize; y++)
        {
            float dy = (y - centre) / centre;
            for (int x = 0; x < DiscSize; x++)
            {
                float dx = (x - centre) / centre;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                pixels[y * DiscSize + x] = distance <= 1f ? Color.white : Color.clear;
            }
        }

        texture.SetPixels(pixels);
        // No mipmaps are built, and the CPU copy of the pixels is released once the texture is
        // uploaded.
        texture.Apply(false, true);
        sharedDisc = Sprite.Create(
            texture,
            new Rect(0f, 0f, DiscSize, DiscSize),
            new Vector2(0.5f, 0.5f),
            PixelsPerUnit);

        sharedDisc.name = "Deleter disc";
        sharedDisc.hideFlags = HideFlags.HideAndDontSave;
        return sharedDisc;
    }

    /// <summary>
    /// A scale within 0.0001 of zero is replaced by 1 or -1 with the same sign, so the division in
    /// LateUpdate never divides by zero. For example, 0.00005 becomes 1, -0.00005 becomes -1 and 0
    /// becomes 1.
    /// </summary>
    private static float SafeScale(float scale)
    {
        if (Mathf.Abs(scale) >= 0.0001f)
        {
            return scale;
        }
        return scale < 0f ? -1f : 1f;
    }
}
