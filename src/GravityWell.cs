/*
 * Draws and applies a gravity well around this object's position. A serialized balance block
 * supplies the numbers, but when the current balance sheet has a row under its source name, that
 * row replaces the shape, radius and pull values while the look settings stay local. Each physics
 * step the well finds dynamic rigidbodies inside its radius and hands one acceleration per body to
 * a GravityPull component, adding a GravityDeltaV pip for field pulls. Enabled wells in play mode
 * register in static lists that NearestBody and ZoomWell scan. Present redraws the tint sprite,
 * dash ring mesh and edge label, rebuilding the cached texture and mesh only when their inputs
 * change.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

/// A gravity decal: a tinted disc, a dashed ring at the edge, and a label naming the
/// edge distance. Everything scales from the well's own transform.
///
/// Two shapes. Field: a falloff curve to one radius. Body: inverse square, pull g * R²/r².
/// The pull is one acceleration for every body, so heavy and light bodies fall together.
/// The wording around the ring is built from the radius and the balance name.
public class GravityWell : MonoBehaviour
{
    const string EditorBorderName = "Border";
    const string SurfaceRingName = "Surface ring";
    /// <summary>
    /// Child whose colliders MeasureDrawnSurface reads first as the drawn ground.
    /// </summary>
    const string GroundName = "Surface";
    /// <summary>
    /// Looked up by name with Shader.Find; if it is missing, one warning is logged and the ring
    /// material stays null.
    /// </summary>
    const string RingShaderName = "Universal Render Pipeline/2D/Sprite-Unlit-Default";
    /// <summary>
    /// Side of the square tint texture in pixels; at the 128 pixels per unit used by Sprite.Create
    /// the sprite is 2 units wide.
    /// </summary>
    const int FillSize = 256;
    /// <summary>
    /// World-unit inset from the screen edge that the label's outside spot must keep, multiplied by
    /// the HUD factor.
    /// </summary>
    const float LabelPad = 0.8f;
    /// <summary>
    /// Cap on dashes per ring; a larger ring keeps the dash-to-pitch ratio but stretches both to
    /// fit this count.
    /// </summary>
    const int MaxDashes = 512;

    /// <summary>
    /// One material for every well's ring, made on first use; warnedRingShader limits the
    /// missing-shader warning to a single log.
    /// </summary>
    static Material sharedRingMaterial;
    static bool warnedRingShader;

    enum WellKind { Field, Body }

    [System.Serializable]
    class GravityBalance
    {
        [Tooltip("Field: linear falloff in world units, for anomalies. Body: inverse-square planet or moon, authored in 1:10 meters.")]
        [SerializeField] WellKind kind;
        [Header("Pull")]
        [SerializeField] string sourceName = "Gravity";
        [Tooltip("Words on the ring and the gravity pip. Empty shows the balance id.")]
        [SerializeField] string shownName = "";
        [Header("Field")]
        [Tooltip("World-unit radius. Pull is pullAtCenter at the epicenter and the falloff curve at the edge. The default curve is zero there.")]
        [SerializeField] float radius = 20f;
        [Tooltip("Field only, in world units. Inner edge for camera zoom. A body uses its body radius instead. Pull is unchanged.")]
        [SerializeField] float surfaceRadius;
        [Tooltip("Acceleration at the epicenter, meters per second squared. Applied as mass times this, so heavy and light bodies fall together.")]
        [SerializeField] float pullAtCenter = 8f;
        /// <summary>
        /// The default keys have tangent -1 at both ends, which gives a straight line from 1 to 0:
        /// at half the radius the curve is 0.5, so with pullAtCenter 8 the pull is 4.
        /// </summary>
        [Tooltip("Horizontal axis is distance / radius. 1 at the epicenter and 0 at the edge is a linear fade to nothing.")]
        [SerializeField] AnimationCurve falloff =
            new AnimationCurve(new Keyframe(0f, 1f, -1f, -1f), new Keyframe(1f, 0f, -1f, -1f));
        [Header("Body")]
        [Tooltip("Pull at the surface, real m/s squared. The Moon is 1.62. Gravity is not scaled.")]
        [SerializeField] float surfaceGravity = 1.62f;
        [Tooltip("Surface radius, 1:10 meters (" + nameof(WorldScale) + "." + nameof(WorldScale.MissionScale) + "). The Moon is 173700. Must match the drawn dirt.")]
        [SerializeField] float bodyRadius = 173700f;
        [Tooltip("Pull stops here, 1:10 meters. The edge of the play area around this body.")]
        [SerializeField] float influenceRadius = 694800f;
        [Space]
        [SerializeField] LayerMask affectLayers = ~0;
        [Header("Edge")]
        [Tooltip("Word in front of the distance. This well ends at the radius. A later one can say it begins there.")]
        [SerializeField] string edgeWord = "конец";
        [Tooltip("Dash length along the border, in world units. The same on every well.")]
        [SerializeField] float dashLength = 3f;
        [Tooltip("Gap between dashes, in world units. It stretches a little so the pattern meets.")]
        [SerializeField] float dashGap = 2.1f;
        [Tooltip("Dash thickness, in world units.")]
        [SerializeField] float dashThickness = 0.55f;
        [SerializeField] Color ringColor = Color.white;
        [Header("Tint")]
        [SerializeField] Color tint = new Color(0.55f, 0.75f, 1f, 0.18f);
        [SerializeField] int fillSortingOrder = -20;
        [SerializeField] int ringSortingOrder = -10;
        [Header("Label")]
        [SerializeField] float fontSize = 8f;
        [Tooltip("How far the words sit off the dashes, in world units.")]
        [SerializeField] float labelGap = 0.6f;
        [SerializeField] int labelSortingOrder = 50;

        /// <summary>
        /// The shown name wins when set and is what the label and the pull source carry, while
        /// sheet lookups always use sourceName.
        /// </summary>
        public string SourceName => string.IsNullOrEmpty(shownName) ? sourceName : shownName;

        /// A body is decided by the sheet once the name is found.
        public bool IsBody
        {
            // A sheet row's kind, when a row exists, overrides the serialized kind; the row uses
            // BalanceConfig's own WellKind enum.
            get { return Sheet(out var row) ? row.Kind == BalanceConfig.WellKind.Body : kind == WellKind.Body; }
        }

        public float Radius
        {
            get
            {
                // A body's reach is its influence radius converted from mission meters; a field's
                // is its world-unit radius as is.
                if (Sheet(out var row))
                    return row.Kind == BalanceConfig.WellKind.Body
                        ? WorldScale.MissionMetersToUnits(row.InfluenceRadius)
                        : row.Radius;
                return kind == WellKind.Body ? WorldScale.MissionMetersToUnits(influenceRadius) : radius;
            }
        }

        public float BodyRadiusUnits
        {
            get
            {
                // Zero for a field, so OrbitSpeedAt and NearestBody treat a field's surface as its
                // center.
                if (Sheet(out var row))
                    return row.Kind == BalanceConfig.WellKind.Body ? WorldScale.MissionMetersToUnits(row.BodyRadius) : 0f;
                return kind == WellKind.Body ? WorldScale.MissionMetersToUnits(bodyRadius) : 0f;
            }
        }

        /// The inner edge of a field, for camera zoom. Only a field has one; a body uses bodyRadius.
        public float SurfaceRadiusUnits
        {
            get
            {
                // For a body this is the same value as BodyRadiusUnits, so ZoomWell measures a
                // body's altitude from its surface.
                if (Sheet(out var row))
                    return row.Kind == BalanceConfig.WellKind.Body
                        ? WorldScale.MissionMetersToUnits(row.BodyRadius)
                        : row.SurfaceRadius;
                return kind == WellKind.Body ? WorldScale.MissionMetersToUnits(bodyRadius) : surfaceRadius;
            }
        }

        public float SurfaceGravityUnits
        {
            get
            {
                if (Sheet(out var row)) return row.Kind == BalanceConfig.WellKind.Body ? WorldScale.ToUnits(row.SurfaceGravity) : 0f;
                return kind == WellKind.Body ? WorldScale.ToUnits(surfaceGravity) : 0f;
            }
        }

        /// Whether this well may pull the camera out; without a sheet row only a body does.
        public bool CameraZoomsOut
        {
            get { return Sheet(out var row) ? row.CameraZoomsOut : kind == WellKind.Body; }
        }

        /// <summary>
        /// Field-only values; PullAt reads them only when IsBody is false.
        /// </summary>
        public float PullAtCenter => Sheet(out var row) ? row.PullAtCenter : pullAtCenter;
        public AnimationCurve Falloff => Sheet(out var row) ? row.Falloff : falloff;

        /// <summary>
        /// Looks up a row in BalanceConfig.Current by sourceName. An empty sourceName or no current
        /// config gives false with row null, so each getter above falls back to the serialized
        /// fields.
        /// </summary>
        bool Sheet(out BalanceConfig.FieldBalance row)
        {
            row = null;
            if (string.IsNullOrEmpty(sourceName)) return false;
            var config = BalanceConfig.Current;
            return config != null && config.Field(sourceName, out row);
        }

        public LayerMask AffectLayers => affectLayers;
        public string EdgeWord => edgeWord;
        public float DashLength => dashLength;
        public float DashGap => dashGap;
        public float DashThickness => dashThickness;
        public Color RingColor => ringColor;
        public Color Tint => tint;
        public int FillSortingOrder => fillSortingOrder;
        public int RingSortingOrder => ringSortingOrder;
        public float FontSize => fontSize;
        public float LabelGap => labelGap;
        public int LabelSortingOrder => labelSortingOrder;
    }

    /// The ring's renderer and mesh, with the inputs the mesh was last built from.
    sealed class RingMesh
    {
        public readonly MeshRenderer Renderer;
        public readonly Mesh Mesh;
        float radius;
        float scaleX;
        float scaleY;
        float length;
        float gap;
        float thickness;
        Color color;
        /// <summary>
        /// Stays false until the first Remember, so Matches fails and the first ApplyRing always
        /// builds the mesh.
        /// </summary>
        bool built;

        public RingMesh(MeshRenderer renderer, Mesh mesh)
        {
            Renderer = renderer;
            Mesh = mesh;
        }

        public bool Matches(float nextRadius, float nextScaleX, float nextScaleY,
            float nextLength, float nextGap, float nextThickness, Color nextColor)
        {
            // Exact equality on every input: any change at all, even a small scale drift, triggers
            // a full rebuild.
            return built && radius == nextRadius && scaleX == nextScaleX && scaleY == nextScaleY
                && length == nextLength && gap == nextGap && thickness == nextThickness && color == nextColor;
        }

        public void Remember(float nextRadius, float nextScaleX, float nextScaleY,
            float nextLength, float nextGap, float nextThickness, Color nextColor)
        {
            radius = nextRadius;
            scaleX = nextScaleX;
            scaleY = nextScaleY;
            length = nextLength;
            gap = nextGap;
            thickness = nextThickness;
            color = nextColor;
            built = true;
        }

        public void DestroyMesh()
        {
            if (Mesh == null) return;
            // Deferred Destroy is for play mode; in edit mode the mesh is removed at once with
            // DestroyImmediate.
            if (Application.isPlaying) { Destroy(Mesh); return; }
            DestroyImmediate(Mesh);
        }
    }

    [SerializeField] GravityBalance balance = new GravityBalance();

    /// <summary>
    /// Added in Awake with DontSave, so it is created again on each Awake rather than stored in the
    /// scene.
    /// </summary>
    GravityWellView view;
    SpriteRenderer fillRenderer;
    RingMesh ring;
    TextMeshPro label;
    /// <summary>
    /// Last text pushed to the label; UpdateLabel compares against it so label.text is only
    /// reassigned when it changes.
    /// </summary>
    string labelText = "";
    Texture2D fillTexture;
    Sprite fillSprite;
    /// <summary>
    /// Starts true so the first Present builds the tint; RefreshFromSheet sets it again.
    /// </summary>
    bool fillDirty = true;
    /// <summary>
    /// Set once the surface mismatch warning has been logged; RefreshFromSheet clears it.
    /// </summary>
    bool warnedSurface;

    /// <summary>
    /// Shared by all wells and never shrunk: FixedUpdate doubles it whenever a query fills it.
    /// </summary>
    static Collider2D[] resultsBuffer = new Collider2D[64];
    /// <summary>
    /// Shared scratch set, cleared at the start of each well's FixedUpdate, so it removes
    /// duplicates within one well's query but not across wells: a rigidbody inside two wells is
    /// pulled by both.
    /// </summary>
    static readonly HashSet<Rigidbody2D> affectedThisStep = new HashSet<Rigidbody2D>();
    /// <summary>
    /// Filled in OnEnable during play and emptied in OnDisable; bodies holds wells that are bodies,
    /// zoomWells those that may zoom the camera.
    /// </summary>
    static readonly List<GravityWell> bodies = new List<GravityWell>();
    static readonly List<GravityWell> zoomWells = new List<GravityWell>();

    // One mesh buffer, refilled per ring. Kept across fields to avoid garbage.
    static readonly List<Vector3> ringVerts = new List<Vector3>(256);
    static readonly List<Vector2> ringUvs = new List<Vector2>(256);
    static readonly List<Color> ringColors = new List<Color>(256);
    static readonly List<int> ringTris = new List<int>(384);

    public static IReadOnlyList<GravityWell> Bodies => bodies;
    public bool IsBody => balance.IsBody;
    public bool CameraZoomsOut => balance.CameraZoomsOut;
    public string SourceName => balance.SourceName;
    public float BodyRadius => balance.BodyRadiusUnits;
    public float SurfaceGravity => balance.SurfaceGravityUnits;
    /// <summary>
    /// Negative means not measured yet; DrawnSurfaceRadius measures on first read and
    /// RefreshFromSheet resets it to -1.
    /// </summary>
    float drawnSurface = -1;

    /// <summary>
    /// Runs before the first scene loads in play mode, so wells registered in an earlier session do
    /// not linger in the static lists.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        bodies.Clear();
        zoomWells.Clear();
    }

    /// Another sphere in reach. "Nearest" compares how far above each surface you are, so a
    /// small body under your nose beats a big one behind it. The altitude is above its surface.
    public static GravityWell NearestBody(Vector2 point, out float altitude)
    {
        // Only bodies whose influence radius contains the point compete. Example: a point 50 units
        // from a body of radius 40 has altitude 10, and one 200 units from a body of radius 195
        // has altitude 5, so the second wins. Below a surface the altitude is negative; with no
        // body in reach the result is null and altitude stays infinite.
        GravityWell nearest = null;
        altitude = float.PositiveInfinity;
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            if (body == null) continue;
            float distance = Vector2.Distance(point, body.transform.position);
            if (distance > body.InfluenceRadius) continue;
            float above = distance - body.BodyRadius;
            if (above < altitude) { altitude = above; nearest = body; }
        }
        return nearest;
    }

    /// Any well that may zoom the camera out, nearest first. This is wider than NearestBody:
    /// an authored field can zoom the camera too, measured from its inner edge.
    public static GravityWell ZoomWell(Vector2 point, out float altitude, out float span)
    {
        // span is the depth of the zoom band, outer minus inner. Example: outer 100, inner 20 and
        // a point 60 from the center give altitude 40 and span 80. With surfaceRadius 0 a field's
        // inner edge is its center. CameraZoomsOut is checked again here because the list is only
        // filled in OnEnable.
        GravityWell nearest = null;
        altitude = float.PositiveInfinity;
        span = 0f;
        for (int i = 0; i < zoomWells.Count; i++)
        {
            var well = zoomWells[i];
            if (well == null || !well.CameraZoomsOut) continue;
            float distance = Vector2.Distance(point, well.transform.position);
            float outer = well.InfluenceRadius;
            if (distance > outer) continue;
            float inner = well.balance.SurfaceRadiusUnits;
            float above = distance - inner;
            if (above < altitude) { altitude = above; span = outer - inner; nearest = well; }
        }
        return nearest;
    }

    /// GM = surface gravity * R². Public so circular orbit speed needs no second number.
    public float Mu => SurfaceGravity * BodyRadius * BodyRadius;
    /// <summary>
    /// Reach in world units: influence radius for a body, radius for a field; FixedUpdate queries
    /// this circle.
    /// </summary>
    public float InfluenceRadius => balance.Radius;

    /// Where the drawn ground actually is, measured from the colliders under this object.
    public float DrawnSurfaceRadius
    {
        get { if (drawnSurface < 0) drawnSurface = MeasureDrawnSurface(); return drawnSurface; }
    }

    /// Circular orbit speed at this distance from the center: sqrt(GM / r). Below the
    /// surface it is clamped to the surface.
    public float OrbitSpeedAt(float distance)
    {
        return Mathf.Sqrt(Mu / Mathf.Max(distance, BodyRadius));
    }

    public float AccelerationAt(float distance)
    {
        // Returns the pull magnitude with no direction. A field gives zero at or past its radius;
        // a body keeps its inverse-square falloff past the influence radius, even though
        // FixedUpdate only pulls inside it. Example: a body of radius 10 and gravity 2 at distance
        // 20 gives 0.5.
        float radius = balance.Radius;
        if (radius <= 0f) return 0f;
        if (!balance.IsBody && distance >= radius) return 0f;
        return Mathf.Max(0f, PullAt(Mathf.Max(distance, 0f), radius));
    }

    void Awake()
    {
        // The view is bound before BuildVisuals creates the tint, ring and label children.
        view = gameObject.AddComponent<GravityWellView>();
        view.hideFlags = HideFlags.DontSave;
        view.Bind(this);
        BuildVisuals();
    }

    void OnEnable()
    {
        // Registration and the surface check only happen in play mode; in the editor the well just
        // draws. The Contains checks keep a re-enabled well from being listed twice.
        if (Application.isPlaying)
        {
            /// Makes sure the pull runner exists alongside the well.
            GravityPull.EnsureRunner();
            if (balance.IsBody && !bodies.Contains(this)) bodies.Add(this);
            if (balance.CameraZoomsOut && !zoomWells.Contains(this)) zoomWells.Add(this);
            // Reads DrawnSurfaceRadius, which measures the child colliders on first use.
            if (balance.IsBody) WarnSurfaceMismatch();
        }
    }

    void OnDestroy()
    {
        // These are made by this well with DontSave, so they are destroyed with it.
        if (fillSprite != null) Destroy(fillSprite);
        if (fillTexture != null) Destroy(fillTexture);
        if (ring != null) ring.DestroyMesh();
    }

    void OnDisable()
    {
        // Runs in edit mode too; removing a well that was never listed changes nothing.
        bodies.Remove(this);
        zoomWells.Remove(this);
        if (fillRenderer != null) fillRenderer.enabled = false;
        if (ring != null && ring.Renderer != null) ring.Renderer.enabled = false;
        if (label != null) label.enabled = false;
    }

    /// <summary>
    /// Inspector edits only mark caches stale; the rebuild happens on the next Present.
    /// </summary>
    void OnValidate() => RefreshFromSheet();

    /// Marks the cached fill and surface measurement stale so they follow the balance sheet.
    public void RefreshFromSheet()
    {
        fillDirty = true;
        drawnSurface = -1;
        warnedSurface = false;
    }

    void FixedUpdate()
    {
        float radius = balance.Radius;
        if (radius <= 0f) return;

        // Triggers count, so a rigidbody whose only colliders are triggers is still pulled; only
        // layers in AffectLayers are found.
        var filter = new ContactFilter2D { useTriggers = true, useLayerMask = true, layerMask = balance.AffectLayers };
        Vector2 center = transform.position;
        int count = Physics2D.OverlapCircle(center, radius, filter, resultsBuffer);
        // A full buffer may mean results were cut off, so it is doubled and the query rerun until
        // a slot is left free: 64 hits reruns with room for 128.
        while (count == resultsBuffer.Length)
        {
            resultsBuffer = new Collider2D[resultsBuffer.Length * 2];
            count = Physics2D.OverlapCircle(center, radius, filter, resultsBuffer);
        }

        bool isBody = balance.IsBody;
        affectedThisStep.Clear();
        for (int i = 0; i < count; i++)
        {
            var rb = resultsBuffer[i].attachedRigidbody;
            // Kinematic and static bodies, and any with zero or negative mass, are skipped.
            if (rb == null || rb.bodyType != RigidbodyType2D.Dynamic || rb.mass <= 0f) continue;
            /// A rigidbody with several colliders is reported once per collider; the set
            /// makes sure it is pulled only once per step.
            if (!affectedThisStep.Add(rb)) continue;
            /// Bodies parented under this well are left alone.
            if (rb.transform.IsChildOf(transform)) continue;
            // Direction is taken to the center of mass, not to the collider that overlapped.
            var toCenter = center - rb.worldCenterOfMass;
            float distance = toCenter.magnitude;
            // A body at the center has no direction to normalise, so it is skipped.
            if (distance <= 0.001f) continue;
            // A collider can overlap the circle while its center of mass lies outside; clamping
            // keeps t at most 1 so the falloff curve is read within its authored range.
            float clamped = Mathf.Min(distance, radius);
            Vector2 accel = toCenter / distance * PullAt(clamped, radius);
            // Pulls under about 0.0003 are dropped, so near-zero pulls at a faded edge add no
            // GravityPull component.
            if (accel.sqrMagnitude <= 1e-7f) continue;
            NotePull(rb, accel, balance.SourceName, isBody);
        }
    }

    /// Field: the falloff curve to the rim. Body: inverse square past the surface.
    float PullAt(float distance, float radius)
    {
        // Body: over = r / max(d, r), so at or under the surface the full surface gravity applies;
        // r 10 and d 20 give over 0.5 and a quarter of surface gravity. Field: t = d / radius
        // feeds the falloff curve, or 1 - t without a curve, times PullAtCenter.
        if (balance.IsBody)
        {
            float r = balance.BodyRadiusUnits;
            float over = r / Mathf.Max(distance, r);
            return balance.SurfaceGravityUnits * over * over;
        }
        float t = distance / radius;
        float curve = balance.Falloff != null ? balance.Falloff.Evaluate(t) : 1f - t;
        return balance.PullAtCenter * curve;
    }

    static void NotePull(Rigidbody2D rb, Vector2 accel, string sourceName, bool isBody)
    {
        // GravityPull is added to the rigidbody's object the first time any well pulls it.
        var probe = rb.GetComponent<GravityPull>();
        if (probe == null) probe = rb.gameObject.AddComponent<GravityPull>();
        probe.Add(accel, sourceName, isBody);
        // Body pulls stop here, so only field pulls reach the pip.
        if (isBody) return;

        /// A field also shows a pip, except on parts that sit in an assembled ship and
        /// are not detached from it.
        var component = rb.GetComponent<ShipComponent>();
        // Returns for a part under a ShipAssembly unless it is a ShipComponent marked detached; a
        // rigidbody with no assembly above it always gets the pip.
        if (!(component != null && component.IsDetached) && rb.GetComponentInParent<ShipAssembly>() != null) return;

        var pip = rb.GetComponent<GravityDeltaV>();
        if (pip == null) pip = rb.gameObject.AddComponent<GravityDeltaV>();
        pip.ShowPip(rb.transform, GravityDeltaV.Style, 0f);
    }

    float MeasureDrawnSurface()
    {
        /// The ground child names where the dirt is. Failing that, every active child is
        /// read, and each may carry more than one collider (a circle plus an edge ring plus
        /// a polygon). Read them all, so the count does not decide whether the mismatch
        /// warning is right.
        var ground = transform.Find(GroundName);
        if (ground != null)
        {
            // The named ground wins when its colliders give a positive mean; otherwise every
            // active child is averaged.
            float ringMean = RimMean(ground, transform.position);
            if (ringMean > 0f) return ringMean;
        }
        // Each child adds its own mean once, so a child with many polygon points weighs the same
        // as one with a single circle. Children with no enabled colliders give 0 and are skipped;
        // with none left the result is 0, which silences the mismatch warning.
        float sum = 0f; int n = 0;
        for (int i = 0; i < transform.childCount; i++)
        {
            var child = transform.GetChild(i);
            if (!child.gameObject.activeInHierarchy) continue;
            float m = RimMean(child, transform.position);
            if (m <= 0f) continue;
            sum += m; n++;
        }
        return n > 0 ? sum / n : 0f;
    }

    /// Mean distance from the origin to every collider attached to one object.
    static float RimMean(Transform ground, Vector2 origin)
    {
        // Only colliders on this one object are read, not its children. Every sampled point counts
        // once, so within one object a polygon with many points outweighs a circle's eight
        // samples.
        var colliders = ground.GetComponents<Collider2D>();
        float sum = 0f; int n = 0;
        for (int i = 0; i < colliders.Length; i++)
        {
            var col = colliders[i];
            if (col == null || !col.enabled) continue;
            AccumulateRim(col, origin, ref sum, ref n);
        }
        return n > 0 ? sum / n : 0f;
    }

    static void AccumulateRim(Collider2D col, Vector2 origin, ref float sum, ref int n)
    {
        // Path points are local to the collider, so the offset is added before TransformPoint
        // moves them into world space.
        if (col is PolygonCollider2D polygon)
        {
            var transform = polygon.transform;
            for (int path = 0; path < polygon.pathCount; path++)
            {
                var points = polygon.GetPath(path);
                for (int p = 0; p < points.Length; p++)
                {
                    sum += Vector2.Distance(origin, transform.TransformPoint(points[p] + polygon.offset));
                    n++;
                }
            }
            return;
        }
        if (col is CircleCollider2D circle)
        {
            Vector2 center = circle.transform.TransformPoint(circle.offset);
            // The circle is sized by the larger absolute axis of the lossy scale and sampled at
            // eight points, 45 degrees apart.
            float k = Mathf.Max(Mathf.Abs(circle.transform.lossyScale.x), Mathf.Abs(circle.transform.lossyScale.y));
            float r = circle.radius * k;
            const int Steps = 8;
            for (int i = 0; i < Steps; i++)
            {
                float a = i * Mathf.PI * 2f / Steps;
                Vector2 p = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                sum += Vector2.Distance(origin, p);
                n++;
            }
            return;
        }
        // A box adds its four corners through TransformPoint, so rotation and scale apply; any
        // other collider type adds nothing.
        if (col is BoxCollider2D box)
        {
            Vector2 half = box.size * 0.5f;
            Vector2 o = box.offset;
            var tr = box.transform;
            Vector2[] corners = { o + new Vector2(-half.x, -half.y), o + new Vector2(-half.x, half.y),
                                  o + new Vector2(half.x, -half.y), o + new Vector2(half.x, half.y) };
            for (int i = 0; i < corners.Length; i++) sum += Vector2.Distance(origin, tr.TransformPoint(corners[i]));
            n += corners.Length;
        }
    }

    void WarnSurfaceMismatch()
    {
        // Warns once until RefreshFromSheet clears the flag, and stays silent when either radius
        // is zero or unknown.
        if (warnedSurface) return;
        float drawn = DrawnSurfaceRadius;
        float balanceRadius = BodyRadius;
        if (drawn <= 0f || balanceRadius <= 0f) return;
        // Tolerance is 5% of the drawn radius: drawn 100 accepts a balance radius from 95 to 105,
        // so 104 passes and 106 warns.
        if (Mathf.Abs(balanceRadius - drawn) <= drawn * 0.05f) return;
        warnedSurface = true;
        Debug.LogWarning(name + " gravity surface is " + balanceRadius.ToString("0.0") + " units but the drawn dirt is " + drawn.ToString("0.0") + ". Set bodyRadius to about " + WorldScale.UnitsToMissionMeters(drawn).ToString("0") + " m.", this);
    }

    /// Formatted as a mission distance, so the label reads in the game's own units.
    string EdgeDistance(float radius) => WorldScale.FormatMissionDistance(radius);

    /// Called every frame. The fill texture and ring mesh are cached and only rebuilt when
    /// their inputs change, so this stays cheap even with several wells visible.
    public void Present()
    {
        // A zero or negative radius hides fill, ring and label and skips all rebuilding.
        float radius = balance.Radius;
        bool visible = radius > 0f;
        if (fillRenderer != null) fillRenderer.enabled = visible;
        if (ring != null && ring.Renderer != null) ring.Renderer.enabled = visible;
        if (!visible) { if (label != null) label.enabled = false; return; }

        // The fill is rebuilt before ScaleToRadius so the new sprite gets the current scale in the
        // same frame.
        if (fillDirty) RebuildFill();
        ScaleToRadius(fillRenderer, radius);
        ApplyRing(ring, radius);
        if (fillRenderer != null) fillRenderer.sortingOrder = balance.FillSortingOrder;
        UpdateLabel(radius);
    }

    void BuildVisuals()
    {
        // Renderers start disabled; Present enables them once it has a positive radius.
        fillRenderer = CreateSprite("Tint", balance.FillSortingOrder);
        ring = CreateRing("Ring");
        BuildLabel();
        fillDirty = true;
    }

    SpriteRenderer CreateSprite(string objectName, int sortingOrder)
    {
        var go = new GameObject(objectName) { hideFlags = HideFlags.DontSave };
        go.transform.SetParent(transform, false);
        var r = go.AddComponent<SpriteRenderer>();
        r.sortingOrder = sortingOrder;
        r.enabled = false;
        return r;
    }

    void BuildLabel()
    {
        // Without TMP Settings or a default font asset no label is made; label stays null and
        // UpdateLabel returns at once.
        if (Resources.Load<TMP_Settings>("TMP Settings") == null || TMP_Settings.defaultFontAsset == null)
            return;

        var go = new GameObject("Edge label");
        go.transform.SetParent(transform, false);
        go.hideFlags = HideFlags.DontSave;
        label = go.AddComponent<TextMeshPro>();
        label.font = TMP_Settings.defaultFontAsset;
        label.fontSize = balance.FontSize;
        label.color = balance.RingColor;
        label.horizontalAlignment = HorizontalAlignmentOptions.Center;
        label.verticalAlignment = VerticalAlignmentOptions.Middle;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Overflow;
        // A small rect is enough because wrapping is off and overflow draws past it.
        label.rectTransform.sizeDelta = new Vector2(12f, 2f);
        label.sortingOrder = balance.LabelSortingOrder;
        label.enabled = false;
    }

    /// The tint is one procedural texture, cached per well. Rebuilt only when marked dirty;
    /// the old sprite/texture are destroyed so repeated rebuilds do not leak Texture2D instances.
    void RebuildFill()
    {
        // The flag clears first, so a missing renderer does not retry every frame.
        fillDirty = false;
        if (fillRenderer == null) return;
        if (fillSprite != null) Destroy(fillSprite);
        if (fillTexture != null) Destroy(fillTexture);

        const int Size = FillSize;
        fillTexture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        fillTexture.name = "Gravity well tint";
        fillTexture.wrapMode = TextureWrapMode.Clamp;
        fillTexture.filterMode = FilterMode.Bilinear;
        fillTexture.hideFlags = HideFlags.DontSave;
        Color tintColor = balance.Tint;
        var pixels = new Color[Size * Size];
        // Pixel centers map to u and v from -1 to 1 (for 256 pixels the center is 127.5), so t is
        // the distance as a fraction of the rim and pixels with t of 1 or more stay transparent.
        float c = (Size - 1) * 0.5f;
        bool body = balance.IsBody;
        float radius = balance.Radius;
        // Surface as a fraction of the rim; only the body branch reads it.
        float surfaceRatio = radius > 0f ? balance.BodyRadiusUnits / radius : 0f;
        for (int y = 0; y < Size; y++)
        {
            float v = (y - c) / c;
            for (int x = 0; x < Size; x++)
            {
                float u = (x - c) / c;
                float t = Mathf.Sqrt(u * u + v * v);
                float a = 0f;
                if (t < 1f)
                {
                    if (body)
                    {
                        // Same inverse-square shape as PullAt: full alpha inside the surface, then
                        // (ratio / t) squared. Example: ratio 0.25 at t 0.5 gives a quarter of the
                        // tint alpha. The 1e-4 floor keeps the division finite when t and ratio
                        // are both zero.
                        float over = surfaceRatio / Mathf.Max(t, surfaceRatio, 1e-4f);
                        a = tintColor.a * over * over;
                    }
                    else
                    {
                        float curve = balance.Falloff != null ? balance.Falloff.Evaluate(t) : 1f - t;
                        // Negative curve values are floored at zero alpha.
                        a = tintColor.a * Mathf.Max(0f, curve);
                    }
                }
                pixels[y * Size + x] = new Color(tintColor.r, tintColor.g, tintColor.b, a);
            }
        }
        fillTexture.SetPixels(pixels);
        fillTexture.Apply(false);
        // 128 pixels per unit makes the sprite 2 units across with a centered pivot, so
        // ScaleToRadius can scale it straight by the radius.
        fillSprite = Sprite.Create(fillTexture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 128, 0, SpriteMeshType.FullRect);
        fillSprite.name = "Gravity well tint";
        fillSprite.hideFlags = HideFlags.DontSave;
        fillRenderer.sprite = fillSprite;
        // A white renderer color leaves the tint baked into the pixels.
        fillRenderer.color = Color.white;
    }

    /// A dash ring is a set of solid quads, built around a circle in unscaled local units so
    /// that a scaled well renders the rim exactly where PullAt says it is.
    void ApplyRing(RingMesh target, float radius)
    {
        if (target == null || target.Renderer == null || target.Mesh == null) return;
        Vector3 s = transform.lossyScale;
        float length = balance.DashLength;
        float gap = balance.DashGap;
        // Thickness follows the HUD step, so a change of step rebuilds the ring.
        float thickness = balance.DashThickness * HudScale.Stepped;
        Color color = balance.RingColor;

        target.Renderer.sortingOrder = balance.RingSortingOrder;
        // Sorting and material are set on every call, before the cache check, so a material
        // created later still reaches the renderer.
        target.Renderer.sharedMaterial = SharedRingMaterial();
        if (target.Matches(radius, s.x, s.y, length, gap, thickness, color)) return;

        BuildDashMesh(target.Mesh, radius, s.x, s.y, length, gap, thickness, color);
        target.Remember(radius, s.x, s.y, length, gap, thickness, color);
    }

    static void BuildDashMesh(Mesh mesh, float radius, float scaleX, float scaleY,
        float length, float gap, float thickness, Color color)
    {
        // Floors keep dashes and thickness from collapsing to nothing and gaps from going
        // negative.
        length = Mathf.Max(0.05f, length);
        gap = Mathf.Max(0f, gap);
        thickness = Mathf.Max(0.01f, thickness);
        // Vertices are divided by the parent's lossy scale so the world-space ring lands on the
        // radius whatever the well's scale; SafeScale keeps that division finite.
        float sx = SafeScale(scaleX);
        float sy = SafeScale(scaleY);

        // The band straddles the radius by half the thickness each side, and its inner edge never
        // goes below zero.
        float inner = Mathf.Max(0f, radius - thickness * 0.5f);
        float outer = radius + thickness * 0.5f;
        float circumference = Mathf.PI * 2f * radius;

        ringVerts.Clear(); ringUvs.Clear(); ringColors.Clear(); ringTris.Clear();

        // A ring no longer than one dash is drawn as a solid loop of about one segment per world
        // unit of circumference, between 24 and 256 segments.
        if (circumference <= length)
        {
            /// A closed loop (or one dash may cover the whole circle).
            int steps = Mathf.Clamp(Mathf.CeilToInt(circumference / 1f), 24, 256);
            float step = Mathf.PI * 2f / steps;
            for (int i = 0; i < steps; i++)
                AppendQuad(i * step, (i + 1) * step, inner, outer, sx, sy, color);
        }
        else
        {
            // Dash count is circumference over pitch, rounded. Example: radius 20 gives about
            // 125.66; length 3 plus gap 2.1 is a pitch of 5.1, so 24.64 rounds to 25 dashes, and
            // the leftover 50.66 becomes gaps of about 2.03, closing the pattern evenly.
            int count = Mathf.Max(1, Mathf.RoundToInt(circumference / (length + gap)));
            if (count > MaxDashes)
            {
                // Keeps the dash share of each pitch: with the defaults, 3 / 5.1, about 59% of
                // each of the 512 pitches is dash.
                float ratio = length / (length + gap);
                count = MaxDashes;
                length = circumference / count * ratio;
            }
            while (count > 1 && count * length > circumference) count--;
            if (count * length > circumference)
            {
                int steps = Mathf.Clamp(Mathf.CeilToInt(circumference / 1f), 24, 256);
                float step = Mathf.PI * 2f / steps;
                for (int i = 0; i < steps; i++)
                    AppendQuad(i * step, (i + 1) * step, inner, outer, sx, sy, color);
            }
            else
            {
                // Gaps absorb whatever the rounded count leaves over, which is why the gap
                // stretches or shrinks slightly.
                float gapLength = (circumference - count * length) / count;
                float pitch = length + gapLength;
                for (int i = 0; i < count; i++)
                {
                    float begin = i * pitch;
                    // Arc length divided by radius is the angle in radians, so each dash spans its
                    // length along the circle.
                    AppendQuad(begin / radius, (begin + length) / radius, inner, outer, sx, sy, color);
                }
            }
        }

        // Cleared first so old triangles never index past the new vertex count.
        mesh.Clear();
        mesh.SetVertices(ringVerts);
        mesh.SetUVs(0, ringUvs);
        mesh.SetColors(ringColors);
        mesh.SetTriangles(ringTris, 0);
        mesh.RecalculateBounds();
    }

    static void AppendQuad(float angle0, float angle1, float inner, float outer, float sx, float sy, Color color)
    {
        // Outer vertices at both angles come first, then inner; the two triangles share the
        // diagonal between the second and third vertex, and UVs span 0 to 1 across each dash.
        int start = ringVerts.Count;
        ringVerts.Add(new Vector3(Mathf.Cos(angle0) * outer / sx, Mathf.Sin(angle0) * outer / sy, 0f));
        ringVerts.Add(new Vector3(Mathf.Cos(angle1) * outer / sx, Mathf.Sin(angle1) * outer / sy, 0f));
        ringVerts.Add(new Vector3(Mathf.Cos(angle0) * inner / sx, Mathf.Sin(angle0) * inner / sy, 0f));
        ringVerts.Add(new Vector3(Mathf.Cos(angle1) * inner / sx, Mathf.Sin(angle1) * inner / sy, 0f));
        ringUvs.Add(new Vector2(0f, 1f)); ringUvs.Add(new Vector2(1f, 1f));
        ringUvs.Add(new Vector2(0f, 0f)); ringUvs.Add(new Vector2(1f, 0f));
        ringColors.Add(color); ringColors.Add(color); ringColors.Add(color); ringColors.Add(color);
        ringTris.Add(start); ringTris.Add(start + 1); ringTris.Add(start + 2);
        ringTris.Add(start + 1); ringTris.Add(start + 3); ringTris.Add(start + 2);
    }

    static Material SharedRingMaterial()
    {
        if (sharedRingMaterial != null) return sharedRingMaterial;
        Shader shader = Shader.Find(RingShaderName);
        if (shader == null)
        {
            if (!warnedRingShader)
            {
                warnedRingShader = true;
                Debug.LogWarning("Gravity well border is missing shader " + RingShaderName + ".");
            }
            return null;
        }
        // HideAndDontSave keeps the material out of the hierarchy and the scene; the white texture
        // and colors keep them from tinting the ring.
        sharedRingMaterial = new Material(shader);
        sharedRingMaterial.name = "Gravity well border";
        sharedRingMaterial.hideFlags = HideFlags.HideAndDontSave;
        sharedRingMaterial.mainTexture = Texture2D.whiteTexture;
        sharedRingMaterial.SetColor("_Color", Color.white);
        sharedRingMaterial.SetColor("_RendererColor", Color.white);
        return sharedRingMaterial;
    }

    RingMesh CreateRing(string objectName)
    {
        var go = new GameObject(objectName) { hideFlags = HideFlags.DontSave };
        go.transform.SetParent(transform, false);
        var filter = go.AddComponent<MeshFilter>();
        var r = go.AddComponent<MeshRenderer>();
        var mesh = new Mesh();
        mesh.name = "Gravity well border";
        mesh.hideFlags = HideFlags.DontSave;
        // Marked dynamic because ApplyRing rewrites it whenever an input changes.
        mesh.MarkDynamic();
        filter.sharedMesh = mesh;
        /// A flat pass: no shadows and no probes on a readout.
        r.sharedMaterial = SharedRingMaterial();
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.lightProbeUsage = LightProbeUsage.Off;
        r.reflectionProbeUsage = ReflectionProbeUsage.Off;
        r.sortingOrder = balance.RingSortingOrder;
        r.enabled = false;
        return new RingMesh(r, mesh);
    }

    void ScaleToRadius(SpriteRenderer renderer, float worldScale)
    {
        // worldScale here is the radius: the sprite is 2 units wide, so a world scale equal to the
        // radius gives a disc of that radius, and dividing by the parent's lossy scale cancels the
        // well's own scale.
        if (renderer == null) return;
        Vector3 s = transform.lossyScale;
        renderer.transform.localScale = new Vector3(
            worldScale / SafeScale(s.x), worldScale / SafeScale(s.y), 1f);
    }

    /// <summary>
    /// Near-zero scales become 1 or -1 by sign, with exactly zero becoming 1, so divisions by scale
    /// stay finite.
    /// </summary>
    static float SafeScale(float scale) =>
        Mathf.Abs(scale) < 0.0001f ? (scale < 0f ? -1f : 1f) : scale;

    void UpdateLabel(float radius)
    {
        if (label == null) return;
        Camera cam = Camera.main;
        // Screen bounds are derived only for an orthographic main camera; any other camera hides
        // the label.
        if (cam == null || !cam.orthographic) { label.enabled = false; return; }

        float halfH = cam.orthographicSize;
        float halfW = halfH * cam.aspect;
        Vector2 camPos = cam.transform.position;
        float left = camPos.x - halfW;
        float right = camPos.x + halfW;
        float bottom = camPos.y - halfH;
        float top = camPos.y + halfH;

        Vector2 center = transform.position;
        // A ring with no part on screen gets no label.
        if (!RingEdge.EdgeOnScreen(center, radius, left, right, bottom, top))
        {
            label.enabled = false;
            return;
        }

        /// The ring point nearest the camera is tried first; when it is off screen, the
        /// closest point where the ring crosses the screen is used instead.
        Vector2 away = camPos - center;
        // With the camera exactly at the center there is no direction, so straight up is used.
        Vector2 dir = away.sqrMagnitude > 1e-6f ? away / away.magnitude : Vector2.up;
        Vector2 onRing = center + dir * radius;
        if (!RingEdge.Inside(onRing, left, right, bottom, top))
        {
            if (!RingEdge.ClosestEdgeHit(center, radius, camPos, left, right, bottom, top, out onRing))
            { label.enabled = false; return; }
            Vector2 toward = onRing - center;
            float reach = toward.magnitude;
            if (reach <= 0.0001f) { label.enabled = false; return; }
            dir = toward / reach;
        }

        /// The gap off the dashes and the screen inset both follow the HUD scale.
        float worldScale = HudScale.Factor;
        float gap = balance.LabelGap * worldScale;
        float inset = LabelPad * worldScale;

        /// The label sits just outside the ring; when that spot is too close to the screen
        /// edge, it moves just inside the ring instead.
        Vector2 outsideSpot = center + dir * radius + dir * gap;
        // The inside spot never reaches the center; it stays at least 0.05 out.
        Vector2 insideSpot = center + dir * Mathf.Max(0.05f, radius - gap);

        // Only the outside spot is tested against the inset screen; the inside spot is used
        // without a check.
        bool outsideShows = RingEdge.Inside(outsideSpot, left + inset, right - inset, bottom + inset, top - inset);
        Vector2 pos = outsideShows ? outsideSpot : insideSpot;

        label.enabled = true;
        label.fontSize = balance.FontSize;
        label.color = balance.RingColor;
        label.sortingOrder = balance.LabelSortingOrder;
        // Rotation is reset every frame, so the text stays upright whatever the well's rotation.
        label.transform.SetPositionAndRotation(new Vector3(pos.x, pos.y, transform.position.z), Quaternion.identity);
        Vector3 lossy = transform.lossyScale;
        // Dividing by the parent's lossy scale makes the label's world scale equal to the HUD
        // factor.
        label.transform.localScale = new Vector3(
            worldScale / SafeScale(lossy.x), worldScale / SafeScale(lossy.y), 1f);

        string word = EdgeDistance(radius);
        string line = string.IsNullOrEmpty(balance.EdgeWord) ? word : balance.EdgeWord + " " + word;
        // The first line is the shown name, the second the edge word and formatted distance, or
        // only the distance when the edge word is empty.
        string text = balance.SourceName + "\n" + line;
        if (text != labelText) { label.text = text; labelText = text; }
    }
}
