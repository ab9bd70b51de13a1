/*
 * Draws a scan cone ahead of the controlled ship and advances the scan progress of Scannable
 * contacts each frame. Awake builds the textures, sprites and child renderers once. Each Update
 * checks whether this ship is ShipRig.Controlled and shows or hides the visuals through Present;
 * while time is running, Step then asks FindLock for one contact, fills that contact and drains
 * the others. ConeCorners gives the triangle used by the lock test and by the editor gizmo, and
 * PlaceFill scales the cone sprite to cover the same area. OnDestroy releases the generated
 * textures and sprites.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ship's scanning beam: a cone ahead of the controlled ship, drawn as a faint wash with a
/// sweeping line across it, plus a small square marking the ship itself. While the beam is on,
/// the contact it locks onto fills its scan progress and is committed to the scan log once full;
/// every other undiscovered contact drains back toward nothing.
/// </summary>
public class Scanner : MonoBehaviour
{
    /// <summary>
    /// This value also sets the cone's pixel array length and sprite rect. At 8 pixels per unit,
    /// the unscaled cone sprite spans 16 world units per side.
    /// </summary>
    const int ConeSize = 128;            // cone texture, pixels per side
    const int SweepWidthPx = 32;         // sweep texture width
    const int SweepHeightPx = 128;       // sweep texture height
    /// <summary>
    /// This value is shared by all three sprites and by PlaceFill and PlaceSweep, which divide
    /// pixel sizes by it to get world sizes.
    /// </summary>
    const float PixelsPerUnit = 8f;
    const float WashAlpha = 0.35f;       // the cone fill is a faint wash of the beam colour
    const float SweepWorldWidth = 0.26f; // sweep line width in world units
    const float SweepReach = 0.8f;       // sweep line length, as a fraction of the cone's reach
    const float SweepEdgeStart = 0.75f;  // where the sweep starts fading toward the cone's edges

    [SerializeField] float range = 14f;
    [SerializeField] float halfAngle = 20f;
    /// <summary>
    /// Step clamps this to at least 0.05 s. At the default value and 50 frames per second, each
    /// frame adds 0.02/2.2 ≈ 0.009, so a full scan takes about 110 frames.
    /// </summary>
    [SerializeField] float fillDuration = 2.2f;   // seconds for a locked contact to scan fully
    [SerializeField] float drainDuration = 3.5f;  // seconds for an unlocked contact to drain fully
    [SerializeField] float sweepDuration = 1.4f;  // seconds for one pass of the sweep line
    [SerializeField] Color beamColor = new Color(0.2f, 0.9f, 1f, 1f);
    [SerializeField] float squareSize = 0.18f;

    Transform visualRoot;
    SpriteRenderer square;
    SpriteRenderer fill;
    SpriteRenderer sweep;
    Texture2D squareTexture;
    Texture2D coneTexture;
    Texture2D sweepTexture;
    Sprite squareSprite;
    Sprite fillSprite;
    Sprite sweepSprite;

    public bool BeamOn { get; private set; }

    /// <summary>
    /// Reach and Half clamp the inspector values so that the tangent and the scales stay finite. At
    /// the 75° cap, tan ≈ 3.73, so a 14-unit reach spreads about 52 units to each side.
    /// </summary>
    float Reach => Mathf.Max(0.1f, range);
    float Half => Mathf.Clamp(halfAngle, 1f, 75f);

    public void ToggleBeam()
    {
        // This only flips the flag, and Step reads it on the next update. Turning the beam off
        // leaves existing progress to drain.
        BeamOn = !BeamOn;
    }

    void Awake()
    {
        BuildVisuals();
    }

    void OnDestroy()
    {
        // The sprites and textures are created with HideAndDontSave, so unloading the scene does
        // not release them; they are destroyed here instead.
        if (squareSprite != null) Destroy(squareSprite);
        if (fillSprite != null) Destroy(fillSprite);
        if (sweepSprite != null) Destroy(sweepSprite);
        if (squareTexture != null) Destroy(squareTexture);
        if (coneTexture != null) Destroy(coneTexture);
        if (sweepTexture != null) Destroy(sweepTexture);
    }

    void Update()
    {
        // Only the ship the player controls scans; any other ship carrying a scanner shows nothing.
        ShipRig ship = GetComponentInParent<ShipRig>();
        bool controlled = ship != null && ship == ShipRig.Controlled;
        // Present runs before the early return, so a ship that loses control hides its cone and
        // square in the same frame. Progress only changes while this ship is controlled and time
        // is running.
        Present(controlled && BeamOn, controlled);
        if (!controlled || Time.timeScale <= 0f) return;
        Step(Time.deltaTime);
    }

    void Step(float dt)
    {
        // When the beam is off there is no lock, so every partly scanned contact drains.
        Scannable locked = BeamOn ? FindLock() : null;
        float fillStep = dt / Mathf.Max(0.05f, fillDuration);
        float drainStep = dt / Mathf.Max(0.05f, drainDuration);
        IReadOnlyList<Scannable> all = Scannable.All;
        for (int i = 0; i < all.Count; i++)
        {
            Scannable s = all[i];
            // Discovered contacts are skipped, so their progress is left as it is.
            if (s == null || s.Discovered) continue;
            if (s == locked)
            {
                float progress = s.Progress + fillStep;
                // Reaching 1 hands the contact to ScanLog.Commit instead of storing the value.
                if (progress >= 1f) ScanLog.Commit(s);
                else s.SetProgress(progress);
            }
            else if (s.Progress > 0f)
            {
                // Contacts already at zero are not touched. The others lose drainStep per frame,
                // so a full bar empties in drainDuration seconds.
                s.SetProgress(s.Progress - drainStep);
            }
        }
    }

    // A contact already part-way through its scan keeps the lock (earliest scan order first), so
    // swinging the cone past another contact doesn't steal it; otherwise the contact nearest the
    // cone's axis wins.
    Scannable FindLock()
    {
        // The origin is the same point that ConeCorners uses as the apex.
        Vector2 origin = transform.position;
        Vector3 apex, leftCorner, rightCorner;
        ConeCorners(out apex, out leftCorner, out rightCorner);
        Vector2 left = leftCorner;
        Vector2 right = rightCorner;
        Vector2 forward = transform.up;
        float length = forward.magnitude;
        // With no usable forward direction the angles would be meaningless, so no contact is
        // locked.
        if (length < 0.0001f) return null;
        forward /= length;

        Scannable inProgress = null;
        int bestOrder = int.MaxValue;
        Scannable nearest = null;
        float bestScore = float.MaxValue;
        IReadOnlyList<Scannable> all = Scannable.All;
        for (int i = 0; i < all.Count; i++)
        {
            Scannable s = all[i];
            if (s == null || s.Discovered) continue;
            Vector2 offset = (Vector2)s.transform.position - origin;
            // Positions are flattened to the XY plane. A contact sitting on the origin is skipped,
            // and a contact on a cone edge counts as inside.
            if (offset.sqrMagnitude < 0.0001f || !PointInTriangle(origin + offset, origin, left, right)) continue;
            // Among contacts with progress and a positive ScanOrder, the lowest ScanOrder wins,
            // even if it lies farther off the axis than other contacts.
            if (s.Progress > 0f && s.ScanOrder > 0 && s.ScanOrder < bestOrder)
            {
                bestOrder = s.ScanOrder;
                inProgress = s;
            }
            // The score is the angle in degrees plus a tiny distance term that only breaks
            // near-ties. Two contacts at 5°, one 10 units away and one 3 units away, score 5.001
            // and 5.0003, so the closer one wins.
            float score = Vector2.Angle(forward, offset) + offset.magnitude * 0.0001f;
            if (score < bestScore)
            {
                bestScore = score;
                nearest = s;
            }
        }
        return inProgress != null ? inProgress : nearest;
    }

    void Present(bool showCone, bool showSquare)
    {
        // Present can run before the visuals exist; this guard covers that case.
        if (visualRoot == null) return;
        CompensateScale();
        // The whole root is deactivated when neither part should show, which skips all the
        // placement work below.
        visualRoot.gameObject.SetActive(showCone | showSquare);
        if (!showCone && !showSquare) return;

        if (square != null)
        {
            square.enabled = showSquare;
            // The square is always drawn opaque, whatever alpha beamColor has.
            square.color = new Color(beamColor.r, beamColor.g, beamColor.b, 1f);
            square.transform.localScale = Vector3.one * Mathf.Max(0.02f, squareSize);
        }
        if (fill != null) fill.enabled = showCone;
        if (sweep != null) sweep.enabled = showCone;
        if (!showCone) return;

        float reach = Reach;
        PlaceFill(reach);
        PlaceSweep(reach);
    }

    void PlaceFill(float reach)
    {
        float spriteSize = ConeSize / PixelsPerUnit;
        float spriteHalfWidth = spriteSize * 0.5f;
        float halfWidth = Mathf.Tan(Half * Mathf.Deg2Rad) * reach;
        Transform t = fill.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        // The unscaled sprite is 16×16 units with half-width 8. At the defaults, halfWidth = tan
        // 20° × 14 ≈ 5.10, giving an x scale of about 0.64 and a y scale of 14/16 = 0.875. Because
        // the pivot is at the bottom centre, the apex lands on the ship, matching the triangle
        // from ConeCorners.
        t.localScale = new Vector3(halfWidth / spriteHalfWidth, reach / spriteSize, 1f);
        Color colour = beamColor;
        colour.a *= WashAlpha;
        fill.color = colour;
    }

    void PlaceSweep(float reach)
    {
        float duration = Mathf.Max(0.05f, sweepDuration);
        float swing = Mathf.Sin(Time.time * Mathf.PI / duration);
        // The sine gives an angle that moves between +Half and −Half, one pass every sweepDuration
        // seconds. At 20°, cos ≈ 0.94, so the line is 0.8 × 14 / 0.94 ≈ 11.9 units long, against
        // 11.2 units on the axis.
        float angle = -swing * Half;
        // Lengthen the line as it swings out, so it keeps reaching the same depth into the cone.
        float length = SweepReach * reach / Mathf.Max(0.2f, Mathf.Cos(angle * Mathf.Deg2Rad));
        Transform t = sweep.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.Euler(0f, 0f, angle);
        float spriteHeight = SweepHeightPx / PixelsPerUnit;
        float spriteWidth = SweepWidthPx / PixelsPerUnit;
        // The sweep sprite is 4×16 units, so the x scale is 0.26/4 = 0.065 and the y scale is
        // length/16.
        t.localScale = new Vector3(SweepWorldWidth / spriteWidth, length / spriteHeight, 1f);
        Color colour = beamColor;
        // The alpha multiplier runs from 1 on the axis down to SweepEdgeStart, 0.75, at either end
        // of the swing.
        colour.a *= Mathf.SmoothStep(1f, SweepEdgeStart, Mathf.Abs(swing));
        sweep.color = colour;
    }

    // Undo the parent's scale, so the beam keeps its world size whatever the ship is scaled to.
    void CompensateScale()
    {
        Vector3 scale = transform.lossyScale;
        visualRoot.localPosition = Vector3.zero;
        visualRoot.localRotation = Quaternion.identity;
        // For example, a ship with lossyScale 2 gets a root scale of 0.5, so the cone math above
        // can stay in world units.
        visualRoot.localScale = new Vector3(1f / Mathf.Max(0.0001f, scale.x),
                                            1f / Mathf.Max(0.0001f, scale.y),
                                            1f / Mathf.Max(0.0001f, scale.z));
    }

    void BuildVisuals()
    {
        // This 8×8 white block at 8 pixels per unit is one world unit wide; squareSize then scales
        // it.
        squareTexture = NewTexture(8, 8, FilterMode.Point);
        Color[] pixels = new Color[64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
        squareTexture.SetPixels(pixels);
        squareTexture.Apply();
        coneTexture = BuildConeTexture();
        sweepTexture = BuildSweepTexture();

        squareSprite = Sprite.Create(squareTexture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), PixelsPerUnit);
        squareSprite.hideFlags = HideFlags.HideAndDontSave;
        // The bottom-centre pivot puts the apex row on the ship. FullRect keeps the full quad
        // instead of a mesh trimmed to the opaque pixels.
        fillSprite = Sprite.Create(coneTexture, new Rect(0f, 0f, ConeSize, ConeSize), new Vector2(0.5f, 0f),
                                   PixelsPerUnit, 0u, SpriteMeshType.FullRect);
        fillSprite.hideFlags = HideFlags.HideAndDontSave;
        sweepSprite = Sprite.Create(sweepTexture, new Rect(0f, 0f, SweepWidthPx, SweepHeightPx), new Vector2(0.5f, 0f),
                                    PixelsPerUnit, 0u, SpriteMeshType.FullRect);
        sweepSprite.hideFlags = HideFlags.HideAndDontSave;

        GameObject root = new GameObject("Scanner visual");
        root.hideFlags = HideFlags.DontSave;
        visualRoot = root.transform;
        visualRoot.SetParent(transform, false);
        // The sorting orders draw the square above the sweep and the sweep above the fill.
        square = NewSprite("Square", squareSprite, 30);
        fill = NewSprite("Fill", fillSprite, 18);
        sweep = NewSprite("Sweep", sweepSprite, 20);
    }

    static Texture2D NewTexture(int width, int height, FilterMode filter)
    {
        // Clamp wrapping keeps bilinear sampling at the borders from blending in pixels from the
        // opposite edge.
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        texture.filterMode = filter;
        texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
    }

    // A triangle widening from the apex at the bottom, soft at its sides and fading toward the far end.
    static Texture2D BuildConeTexture()
    {
        Texture2D texture = NewTexture(ConeSize, ConeSize, FilterMode.Bilinear);
        Color[] pixels = new Color[ConeSize * ConeSize];
        float last = ConeSize - 1;
        for (int row = 0; row < ConeSize; row++)
        {
            // SetPixels fills rows from the bottom, so row 0 is the apex. Depth 0 there gives full
            // fade, and the far row fades to 0.
            float depth = row / last;
            float fade = Mathf.SmoothStep(0f, 1f, 1f - depth);
            // The edges spread from the centre (63.5) out to columns 0 and 127. At row 64, depth ≈
            // 0.504, giving edges at about 31.5 and 95.5 and a half-width of about 32.
            float leftEdge = Mathf.Lerp(last * 0.5f, 0f, depth);
            float rightEdge = Mathf.Lerp(last * 0.5f, last, depth);
            float centre = (leftEdge + rightEdge) * 0.5f;
            // The 0.5 floor keeps the division below finite on the apex row, where the two edges
            // meet.
            float halfWidth = Mathf.Max((rightEdge - leftEdge) * 0.5f, 0.5f);
            for (int col = 0; col < ConeSize; col++)
            {
                float distance = Mathf.Abs(col + 0.5f - centre);
                // Alpha falls smoothly from 1 on the centre line to 0 at each side, so only the
                // middle column is fully solid.
                float edge = distance > halfWidth ? 0f : Mathf.SmoothStep(0f, 1f, 1f - distance / halfWidth);
                pixels[row * ConeSize + col] = new Color(1f, 1f, 1f, fade * edge);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    // A soft vertical line, brightest at its base.
    static Texture2D BuildSweepTexture()
    {
        Texture2D texture = NewTexture(SweepWidthPx, SweepHeightPx, FilterMode.Bilinear);
        Color[] pixels = new Color[SweepWidthPx * SweepHeightPx];
        float last = SweepHeightPx - 1;
        for (int row = 0; row < SweepHeightPx; row++)
        {
            // Row alpha runs from 1 at the base row to 0.65 at the top row.
            float fade = Mathf.SmoothStep(1f, 0.65f, row / last);
            for (int col = 0; col < SweepWidthPx; col++)
            {
                // offCentre runs from about 0.03 in the middle columns to about 0.97 at the outer
                // columns; for column 0 it is |0.5/32 − 0.5| × 2 ≈ 0.97.
                float offCentre = Mathf.Abs((col + 0.5f) / SweepWidthPx - 0.5f) * 2f;
                float edge = Mathf.SmoothStep(1f, 0f, offCentre);
                pixels[row * SweepWidthPx + col] = new Color(1f, 1f, 1f, edge * fade);
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    SpriteRenderer NewSprite(string label, Sprite sprite, int sortingOrder)
    {
        GameObject go = new GameObject(label) { hideFlags = HideFlags.DontSave };
        go.transform.SetParent(visualRoot, false);
        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.sortingOrder = sortingOrder;
        return renderer;
    }

    /// <summary>
    /// The gizmo uses the same ConeCorners triangle that FindLock tests against, so the outline
    /// matches the lock area.
    /// </summary>
    void OnDrawGizmos()
    {
        Vector3 apex, left, right;
        ConeCorners(out apex, out left, out right);
        Gizmos.color = new Color(beamColor.r, beamColor.g, beamColor.b, 0.9f);
        Gizmos.DrawLine(apex, left);
        Gizmos.DrawLine(apex, right);
        Gizmos.DrawLine(left, right);

        // The square outline is centred on the apex and follows the transform's axes.
        float half = Mathf.Max(0.02f, squareSize) * 0.5f;
        Vector3 across = transform.right * half;
        Vector3 up = transform.up * half;
        Vector3 bottomLeft = apex - across - up;
        Vector3 bottomRight = apex + across - up;
        Vector3 topRight = apex + across + up;
        Vector3 topLeft = apex - across + up;
        Gizmos.DrawLine(bottomLeft, bottomRight);
        Gizmos.DrawLine(bottomRight, topRight);
        Gizmos.DrawLine(topRight, topLeft);
        Gizmos.DrawLine(topLeft, bottomLeft);
    }

    void ConeCorners(out Vector3 apex, out Vector3 left, out Vector3 right)
    {
        apex = transform.position;
        Vector3 forward = transform.up;
        float length = forward.magnitude;
        if (length < 0.0001f) forward = Vector3.up;
        else forward /= length;
        float reach = Reach;
        float halfWidth = Mathf.Tan(Half * Mathf.Deg2Rad) * reach;
        // Side is forward turned a quarter-turn clockwise in the XY plane, and z is ignored. With
        // forward (0,1), side is (1,0), so left lies at negative x.
        Vector3 side = new Vector3(forward.y, -forward.x, 0f);
        Vector3 end = apex + forward * reach;
        left = end - side * halfWidth;
        right = end + side * halfWidth;
    }

    /// <summary>
    /// A point is outside only if the edge tests give both signs. Zero results count as inside, and
    /// the test works for either winding of the corners.
    /// </summary>
    static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = Sign(p, a, b);
        float d2 = Sign(p, b, c);
        float d3 = Sign(p, c, a);
        bool hasNegative = d1 < 0f || d2 < 0f || d3 < 0f;
        bool hasPositive = d1 > 0f || d2 > 0f || d3 > 0f;
        return !(hasNegative & hasPositive);
    }

    static float Sign(Vector2 p1, Vector2 p2, Vector2 p3)
    {
        // This is the 2D cross product of (p1 − p3) and (p2 − p3). Its sign tells which side of
        // the line through p2 and p3 the point p1 lies on.
        return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
    }
}
