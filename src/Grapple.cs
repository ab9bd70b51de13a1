using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The player's tether. E, or a click on the aim marker, fires a line at the
/// nearest point in the aim cone; the head flies out and, on arrival, a rope
/// holds the target. Scroll with the wheel to play out or take in line on a
/// held object. Collectible chunks are reeled in and handed to the cargo hold.
/// Q, or a click on the release marker, lets go of the most recent one.
///
/// Every force is a <see cref="DistanceJoint2D"/> that may only pull. Nothing
/// here adds a <see cref="Rigidbody2D"/>.
/// </summary>
public class Grapple : MonoBehaviour
{
    private const string MuzzleName = "2a_body_upper 1";
    private const string LineShaderName = "Universal Render Pipeline/2D/Sprite-Unlit-Default";

    /// <summary>
    /// How close the flying head has to get to its target before the rope is made.
    /// </summary>
    private const float HookArrive = 0.4f;
    private const float ReelCatchup = 0.25f;

    /// <summary>
    /// A touch of slack at the joint so two rigid hulls do not lock against
    /// each other when the limit lands and the rope pulls back.
    /// </summary>
    private const float SlackFraction = 0.12f;
    private const float SlackMin = 0.5f;
    private const float TautSlack = 0.05f;

    /// <summary>
    /// How much the drawn line bows for each world unit of rope that is paid out
    /// past the straight distance. Zero when there is nothing to spare.
    /// </summary>
    private const float SagPerSpare = 1f;
    private const float SagMax = 4f;
    private const int BowPoints = 8;

    /// <summary>
    /// One scroll notch.
    /// </summary>
    private const float WheelStep = 0.75f;

    private const float LineWidth = 0.15f;
    private const int LineSortingOrder = 40;

    private static Material sharedLineMaterial;
    private static bool warnedLineShader;

    private sealed class Rope
    {
        public TetherPoint Point;
        public DistanceJoint2D Joint;
        public LineRenderer Line;
        public List<IgnoredPair> Ignored;
        public float SagSign;
        public float HoldLength;
        public bool Flying;
        public Vector2 Head;
    }

    private struct IgnoredPair
    {
        public Collider2D Hull;
        public Collider2D Target;
    }

    private Rope[] ropes = System.Array.Empty<Rope>();
    private float range = 22f;
    private float halfAngle = 50f;
    private float flySpeed = 40f;
    private float reelSpeed = 8f;
    private float catchDistance = 0.75f;
    private Cargo cargo;
    private TetherAim aim;
    private TetherAim release;

    public int MaxRopes => ropes.Length;

    public int LiveCount
    {
        get
        {
            int count = 0;
            for (int i = 0; i < ropes.Length; i++)
            {
                if (ropes[i] != null) count++;
            }

            return count;
        }
    }

    /// <summary>
    /// One set per ship, on its own child, like the cargo hold.
    /// </summary>
    public static Grapple Attach(ShipRig ship, BootConfig config, Cargo cargo)
    {
        if (ship == null) return null;
        Transform mount = Mount(ship);
        if (mount == null) return null;

        var go = new GameObject("Grapple");
        go.transform.SetParent(mount, false);
        // The world rotation matches the ship's, whatever the mount's own rotation.
        go.transform.rotation = ship.transform.rotation;

        var grapple = go.AddComponent<Grapple>();
        grapple.Initialise(config, cargo);
        return grapple;
    }

    public void DropAll()
    {
        ReleaseAll();
    }

    private void Initialise(BootConfig config, Cargo cargoHold)
    {
        cargo = cargoHold;
        if (config == null) return;
        range = Mathf.Max(0.1f, config.TetherRange);
        halfAngle = Mathf.Clamp(config.TetherHalfAngle, 1f, 89f);
        flySpeed = Mathf.Max(0.01f, config.TetherFlySpeed);
        reelSpeed = Mathf.Max(0.01f, config.TetherReelSpeed);
        // The catch distance is kept between TautSlack and range, so the hold lower bound never
        // exceeds it.
        catchDistance = Mathf.Clamp(config.TetherCatchDistance, TautSlack, range);
        // One to eight slots; with no config, ropes stays empty and nothing fires.
        ropes = new Rope[Mathf.Clamp(config.MaxTethers, 1, 8)];
    }

    private void Update()
    {
        // Losing control drops every rope, so an uncontrolled ship never keeps joints on other
        // bodies.
        if (!HasControl())
        {
            ReleaseAll();
            return;
        }
        // Inert under the dialogue pause, like the weapon.
        if (Time.timeScale <= 0f) return;

        // Q runs before E, so pressing both in one frame lets go of the newest rope before a new
        // one takes a free slot.
        if (FlightKeys.ConsumePress(KeyCode.Q))
        {
            ReleaseNewest();
        }

        if (FlightKeys.ConsumePress(KeyCode.E))
        {
            TryFire();
        }

        if (FlightKeys.ConsumeClick() && PointerWorld(out Vector2 point))
        {
            // A click on the release marker lets go; a click on the aim marker fires.
            if (release != null && release.KeyContains(point)) ReleaseNewest();
            else if (aim != null && aim.KeyContains(point)) TryFire();
        }

        // Positive notches pay out line, negative take it in; PayLine clamps the result.
        int notches = FlightKeys.ConsumeScroll();
        if (notches != 0) PayLine(notches);
    }

    /// <summary>
    /// The only place a tether changes a body, following the convention of
    /// moving rigidbodies from FixedUpdate. A flying head is walked toward its
    /// target here; held ropes keep their length and collectibles are reeled in.
    /// </summary>
    private void FixedUpdate()
    {
        if (!HasControl()) return;

        float reel = reelSpeed * Time.fixedDeltaTime;
        for (int slot = 0; slot < ropes.Length; slot++)
        {
            Rope rope = ropes[slot];
            if (rope == null) continue;

            if (rope.Flying)
            {
                Fly(slot, flySpeed * Time.fixedDeltaTime);
                continue;
            }

            // A held rope whose joint, point or connected body has gone is dropped rather than
            // left with a dangling joint.
            if (rope.Joint == null || rope.Point == null || rope.Joint.connectedBody == null)
            {
                Release(slot);
                continue;
            }

            // Held objects get their joint settings reapplied each step, so the length always
            // equals the last wheel-set HoldLength.
            if (!rope.Point.Collectible)
            {
                // Holds at the length the wheel last set.
                rope.Joint.enabled = true;
                rope.Joint.autoConfigureDistance = false;
                rope.Joint.maxDistanceOnly = true;
                rope.Joint.distance = rope.HoldLength;
                continue;
            }

            // Hull parts that broke away since the last step collide with the chunk again before
            // it is reeled further.
            ShedDetached(rope);

            // Winding in never closes the gap faster than the rope already is.
            // The paid-out length reels toward the shorter target at reelSpeed,
            // but this clamp keeps the diminishing-separation invariant.
            float separation = Separation(rope.Joint);
            float reeled = Mathf.MoveTowards(rope.Joint.distance, catchDistance, reel);
            // The clamp keeps the paid-out length no more than ReelCatchup (0.25) short of the
            // real gap, so a chunk far behind the target is pulled gently instead of snapped in.
            // Example: distance 6, separation 9, reel step 0.16 gives MoveTowards 5.84, then
            // Max(5.84, 8.75) = 8.75.
            rope.Joint.distance = Mathf.Max(reeled, separation - ReelCatchup);

            // The catch test uses the ship centre, not the muzzle, against catchDistance.
            if (InsideCatch(rope.Point))
            {
                Catch(slot);
            }
        }
    }

    private void LateUpdate()
    {
        for (int slot = 0; slot < ropes.Length; slot++)
        {
            Rope rope = ropes[slot];
            if (rope == null || rope.Line == null) continue;
            if (rope.Flying) DrawFlight(rope);
            else if (rope.Joint != null) DrawRope(rope);
        }
        UpdateAim();
        UpdateRelease();
    }

    private void OnDestroy()
    {
        ReleaseAll();
        if (aim != null) Destroy(aim.gameObject);
        if (release != null) Destroy(release.gameObject);
    }

    private void UpdateAim()
    {
        if (!HasControl() || Time.timeScale <= 0f || FreeSlot() < 0)
        {
            if (aim != null) aim.Hide();
            return;
        }

        TetherPoint target = FindTarget();
        if (target == null)
        {
            if (aim != null) aim.Hide();
            return;
        }

        if (aim == null) aim = TetherAim.Create();
        aim.Show(target);
    }

    private void UpdateRelease()
    {
        if (!HasControl() || Time.timeScale <= 0f)
        {
            if (release != null) release.Hide();
            return;
        }

        Rope newest = Newest();
        if (newest == null || newest.Point == null)
        {
            if (release != null) release.Hide();
            return;
        }

        if (release == null)
        {
            release = TetherAim.Create();
            release.name = "Tether release";
        }

        Vector3 p = newest.Point.transform.position;
        p.y = TopOf(newest.Point);
        release.ShowAbove(p);
    }

    /// <summary>
    /// Pays out or takes in line on the newest held, non-collectible rope.
    /// </summary>
    private void PayLine(int notches)
    {
        // A newer rope still flying or reeling a collectible is passed over for an older held one.
        Rope rope = null;
        for (int slot = ropes.Length - 1; slot >= 0 && rope == null; slot--)
        {
            Rope held = ropes[slot];
            if (held != null && held.Joint != null && held.Point != null && !held.Point.Collectible) rope = held;
        }
        if (rope == null) return;

        float length = rope.HoldLength + notches * WheelStep;
        // The hold length stays between catchDistance and twice the range. Example: range 22 caps
        // it at 44; from 10, two notches out give 11.5.
        rope.HoldLength = Mathf.Clamp(length, catchDistance, range * 2f);

        rope.Joint.autoConfigureDistance = false;
        rope.Joint.maxDistanceOnly = true;
        rope.Joint.distance = rope.HoldLength;
    }

    /// <summary>
    /// The most recent line that is still held or still leaving. Empty slots
    /// are null and are passed over.
    /// </summary>
    private Rope Newest()
    {
        // Slots fill lowest first, so the highest filled slot is taken as the most recent rope;
        // this can differ from firing order once a lower slot has been freed and refilled.
        for (int slot = ropes.Length - 1; slot >= 0; slot--)
        {
            if (ropes[slot] != null) return ropes[slot];
        }

        return null;
    }

    /// <summary>
    /// The top of what would be caught: the highest enabled collider on the
    /// point's body, or under the point if it has no body. With none, the
    /// point's own height is used.
    /// </summary>
    private static float TopOf(TetherPoint point)
    {
        float high = point.transform.position.y;
        Rigidbody2D body = point.Body;
        Collider2D[] colliders = body != null
            ? body.GetComponentsInChildren<Collider2D>()
            : point.GetComponentsInChildren<Collider2D>();
        bool seen = false;
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider2D collider = colliders[i];
            if (collider == null || !collider.enabled) continue;
            // With a body, only colliders attached to that same body count, so children on other
            // bodies are ignored.
            if (body != null && collider.attachedRigidbody != body) continue;
            // The first enabled collider replaces the point's own height; later ones can only
            // raise it.
            high = seen ? Mathf.Max(high, collider.bounds.max.y) : collider.bounds.max.y;
            seen = true;
        }

        return high;
    }

    /// <summary>
    /// Where the cursor is on the plane the ship sits in. The depth comes from
    /// the ship's distance to the camera.
    /// </summary>
    private bool PointerWorld(out Vector2 world)
    {
        world = default;
        Camera cam = Camera.main;
        if (cam == null || !FlightKeys.HasPointer) return false;

        Vector3 screen = FlightKeys.Pointer;
        // The screen depth is the grapple's own distance from the camera, which places the pointer
        // on the ship's plane under a perspective camera.
        screen.z = cam.WorldToScreenPoint(transform.position).z;
        world = cam.ScreenToWorldPoint(screen);
        return true;
    }

    private void TryFire()
    {
        int slot = FreeSlot();
        if (slot < 0) return;

        TetherPoint target = FindTarget();
        if (target == null || target.Body == null) return;

        // A rope that anchors to nothing on the ship is worse than no rope.
        if (GetComponentInParent<Rigidbody2D>() == null) return;

        // The target is marked occupied at firing time, while the head is still flying, so it is
        // already taken during flight.
        target.SetOccupied(true);
        ropes[slot] = new Rope
        {
            Point = target,
            Flying = true,
            Head = transform.position,
            Line = CreateLine(target.Collectible),
            SagSign = Random.value < 0.5f ? -1f : 1f,
        };
    }

    /// <summary>
    /// Where the flying end lands. Until then the rope does not exist, so the
    /// anchor is the muzzle and there is no length to tighten.
    /// </summary>
    private void Connect(int slot)
    {
        Rope rope = ropes[slot];
        TetherPoint point = rope != null ? rope.Point : null;
        Rigidbody2D host = GetComponentInParent<Rigidbody2D>();

        if (rope == null || point == null || point.Body == null || host == null)
        {
            Release(slot);
            return;
        }

        rope.Flying = false;
        Vector3 anchor = transform.position;
        Vector3 far = point.transform.position;
        float separation = Vector2.Distance(anchor, far);

        // Release first, then hand the chunk to the cargo hold.
        if (point.Collectible && InsideCatch(point))
        {
            Release(slot);
            point.ResolveCatch(cargo);
            return;
        }
        // A target almost on the muzzle gets no rope, since there is no length to hold.
        if (separation < TautSlack)
        {
            Release(slot);
            return;
        }

        bool catchable = point.Collectible;
        // A little slack beyond the straight distance, so the rope does not
        // start taut.
        float carry = separation + Mathf.Max(SlackMin, separation * SlackFraction);

        var joint = host.gameObject.AddComponent<DistanceJoint2D>();
        // The joint stays disabled while it is configured, so it is never simulated with default
        // distance or anchors.
        joint.enabled = false;
        joint.autoConfigureDistance = false;
        joint.enableCollision = true;
        joint.connectedBody = point.Body;
        // Body-local, so the point keeps hanging where the line was cast.
        joint.anchor = host.transform.InverseTransformPoint(anchor);
        joint.connectedAnchor = point.Body.transform.InverseTransformPoint(far);
        // Pull only, so shortening never pushes.
        joint.maxDistanceOnly = true;
        // Infinite break force and torque mean the joint is never broken by the physics engine;
        // only Release removes it.
        joint.breakForce = float.PositiveInfinity;
        joint.breakTorque = float.PositiveInfinity;
        // A collectible starts with HoldLength 0, which PayLine never reads because it skips
        // collectibles; a held object starts at the slack length.
        float start = catchable ? 0f : carry;
        joint.distance = carry;
        joint.enabled = true;

        rope.Joint = joint;
        rope.HoldLength = start;

        DrawRope(rope);

        // Collectible chunks pass through the hull while they are reeled in.
        if (catchable) IgnoreHull(rope);
    }

    /// <summary>
    /// Walks the flying head toward its target and makes the rope once it
    /// arrives. The line is drawn from the muzzle to the head.
    /// </summary>
    private void Fly(int slot, float step)
    {
        Rope rope = ropes[slot];
        // A target that is deactivated or loses its body during flight cancels the shot.
        if (rope == null || rope.Point == null || rope.Point.Body == null || !rope.Point.isActiveAndEnabled)
        {
            Release(slot);
            return;
        }

        Vector2 target = rope.Point.transform.position;
        rope.Head = Vector2.MoveTowards(rope.Head, target, step);

        if (Vector2.Distance(rope.Head, target) <= HookArrive) Connect(slot);
    }

    private void Catch(int slot)
    {
        TetherPoint point = ropes[slot] != null ? ropes[slot].Point : null;
        // Point is read before Release, because Release clears the slot and its rope.
        Release(slot);

        // The chunk hands off to the cargo hold.
        if (point != null && point.Collectible) point.ResolveCatch(cargo);
    }

    private void ReleaseNewest()
    {
        for (int slot = ropes.Length - 1; slot >= 0; slot--)
        {
            if (ropes[slot] == null) continue;
            Release(slot);
            return;
        }
    }

    private void ReleaseAll()
    {
        for (int slot = 0; slot < ropes.Length; slot++) Release(slot);
    }

    private void Release(int slot)
    {
        if (slot < 0 || slot >= ropes.Length) return;
        Rope rope = ropes[slot];
        if (rope == null) return;

        // The slot is cleared first, so a second Release on the same slot does nothing.
        ropes[slot] = null;
        RestoreHull(rope);
        if (rope.Point != null) rope.Point.SetOccupied(false);
        if (rope.Joint != null)
        {
            // The joint is disabled at once; Destroy only takes effect later in the frame, and it
            // must not pull until then.
            rope.Joint.enabled = false;
            Destroy(rope.Joint);
        }
        if (rope.Line != null) Destroy(rope.Line.gameObject);
    }

    private int FreeSlot()
    {
        for (int slot = 0; slot < ropes.Length; slot++)
        {
            if (ropes[slot] == null) return slot;
        }

        return -1;
    }

    /// <summary>
    /// A point in the cone and in range. Nearest wins, and everything taken by
    /// this ship's own ropes is passed over.
    /// </summary>
    private TetherPoint FindTarget()
    {
        Vector2 origin = transform.position;
        Vector2 aim = transform.up;
        // A transform whose up axis projects to almost nothing in the plane has no aim direction.
        if (aim.sqrMagnitude < 0.0001f) return null;
        aim.Normalize();

        // Distances are compared squared, so reach is range squared and no square roots are taken.
        float reach = range * range;
        TetherPoint best = null;
        float bestDistance = float.MaxValue;

        IReadOnlyList<TetherPoint> points = TetherPoint.All;
        for (int i = 0; i < points.Count; i++)
        {
            TetherPoint point = points[i];
            if (!IsCandidate(point)) continue;

            Vector2 to = (Vector2)point.transform.position - origin;
            float distance = to.sqrMagnitude;
            // Points almost on top of the muzzle are skipped; the angle to them is not meaningful.
            if (distance < 0.0001f || distance > reach || distance >= bestDistance) continue;
            // The cone is measured from the grapple's up axis; halfAngle lies between 1 and 89
            // degrees.
            if (Vector2.Angle(aim, to) > halfAngle) continue;

            bestDistance = distance;
            best = point;
        }

        return best;
    }

    private bool IsCandidate(TetherPoint point)
    {
        if (point == null || !point.CanLatch) return false;
        // Parts of the controlled ship that are still attached can never be targeted; detached
        // parts can.
        if (IsOwnHull(point.Body)) return false;
        return !BodyHeld(point.Body);
    }

    private bool BodyHeld(Rigidbody2D body)
    {
        if (body == null) return false;

        // Shot ropes count too. Two lines fired at one chunk in the same frame
        // both clear the occupancy flag, and the later snapshot would otherwise
        // bond a second joint to a body already on the rope.
        for (int slot = 0; slot < ropes.Length; slot++)
        {
            Rope rope = ropes[slot];
            if (rope != null && rope.Point != null && rope.Point.Body == body) return true;
        }

        return false;
    }

    private static bool IsOwnHull(Rigidbody2D body)
    {
        if (body == null) return false;
        var hull = body.GetComponent<ShipComponent>();
        if (hull == null || hull.IsDetached) return false;
        // Only the controlled ship's attached hull counts as own hull.
        return hull.GetComponentInParent<ShipRig>() == ShipRig.Controlled;
    }

    private bool HasControl()
    {
        ShipRig rig = GetComponentInParent<ShipRig>();
        return rig != null && rig == ShipRig.Controlled;
    }

    private Vector2 ShipCenter()
    {
        ShipRig rig = GetComponentInParent<ShipRig>();
        if (rig != null && rig.CameraAnchor != null)
        {
            return rig.CameraAnchor.position;
        }

        var host = GetComponentInParent<Rigidbody2D>();
        if (host != null) return host.position;
        return transform.position;
    }

    private bool InsideCatch(TetherPoint point)
    {
        if (point == null || point.Body == null) return false;
        return Vector2.Distance(point.Body.position, ShipCenter()) <= catchDistance;
    }

    /// <summary>
    /// A collectible chunk ignores collisions with every attached part of the
    /// hull; each pair is remembered so it can be restored.
    /// </summary>
    private static void IgnoreHull(Rope rope)
    {
        var ship = rope.Joint != null ? rope.Joint.GetComponentInParent<ShipAssembly>() : null;
        if (ship == null || rope.Point == null || rope.Point.Body == null) return;

        var chunkParts = rope.Point.Body.GetComponentsInChildren<Collider2D>();
        System.Collections.Generic.IReadOnlyList<ShipComponent> parts = ship.Attached;
        rope.Ignored = new System.Collections.Generic.List<IgnoredPair>();

        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (part == null || part.IsDetached) continue;

            foreach (var hullCollider in part.GetComponentsInChildren<Collider2D>())
            {
                if (hullCollider == null) continue;
                for (int c = 0; c < chunkParts.Length; c++)
                {
                    Collider2D chunkCollider = chunkParts[c];
                    // A collider is never paired with itself, for a chunk collider that is also
                    // found under a hull part.
                    if (chunkCollider == null || chunkCollider == hullCollider) continue;

                    Physics2D.IgnoreCollision(hullCollider, chunkCollider, true);
                    rope.Ignored.Add(new IgnoredPair
                    {
                        Hull = hullCollider,
                        Target = chunkCollider,
                    });
                }
            }
        }
    }

    /// <summary>
    /// Hull parts that have broken away get their collisions back and leave the
    /// list; pairs with a destroyed collider are dropped.
    /// </summary>
    private static void ShedDetached(Rope rope)
    {
        if (rope.Ignored == null) return;
        for (int i = rope.Ignored.Count - 1; i >= 0; i--)
        {
            IgnoredPair pair = rope.Ignored[i];
            if (pair.Hull == null || pair.Target == null)
            {
                rope.Ignored.RemoveAt(i);
                continue;
            }

            var hull = pair.Hull.GetComponentInParent<ShipComponent>();
            if (hull == null || hull.IsDetached)
            {
                // Collisions with a broken-away part come back immediately, so it no longer passes
                // through the chunk.
                Physics2D.IgnoreCollision(pair.Hull, pair.Target, false);
                rope.Ignored.RemoveAt(i);
            }
        }
    }

    private static void RestoreHull(Rope rope)
    {
        if (rope.Ignored == null) return;
        for (int i = 0; i < rope.Ignored.Count; i++)
        {
            IgnoredPair pair = rope.Ignored[i];
            if (pair.Hull != null && pair.Target != null)
            {
                Physics2D.IgnoreCollision(pair.Hull, pair.Target, false);
            }
        }

        rope.Ignored.Clear();
    }

    /// <summary>
    /// World-space distance between the joint's two anchor points. Not
    /// <c>distance</c>: that is the paid-out line length and only becomes the real
    /// separation once the rope is taut.
    /// </summary>
    private static float Separation(DistanceJoint2D joint)
    {
        Vector2 a = AnchorWorld(joint.transform, joint.anchor);
        Vector2 b = OtherEnd(joint);
        return Vector2.Distance(a, b);
    }

    private static Vector3 OtherEnd(DistanceJoint2D joint)
    {
        if (joint.connectedBody == null)
        {
            return AnchorWorld(joint.transform, joint.connectedAnchor);
        }

        return AnchorWorld(joint.connectedBody.transform, joint.connectedAnchor);
    }

    private static Vector3 AnchorWorld(Transform host, Vector2 anchor)
    {
        return host.TransformPoint(new Vector3(anchor.x, anchor.y, 0f));
    }

    /// <summary>
    /// A world-space LineRenderer that shares one unlit sprite material for
    /// every rope.
    /// </summary>
    private LineRenderer CreateLine(bool collectible)
    {
        var go = new GameObject("Rope");
        go.transform.SetParent(transform, false);

        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.startWidth = LineWidth;
        line.endWidth = LineWidth;
        line.numCapVertices = 4;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.sortingOrder = LineSortingOrder;
        line.textureMode = LineTextureMode.Stretch;

        Color colour = collectible
            ? new Color(1f, 0.78f, 0.25f, 0.95f)
            : new Color(0.55f, 0.86f, 1f, 0.95f);
        line.startColor = colour;
        line.endColor = colour;

        Material material = SharedLineMaterial();
        // Without the shader the line is disabled, so the rope still works but is not drawn.
        if (material != null) line.sharedMaterial = material;
        else line.enabled = false;

        return line;
    }

    private static Material SharedLineMaterial()
    {
        // One material is shared by every rope, made once and kept for the whole session.
        if (sharedLineMaterial != null) return sharedLineMaterial;

        Shader shader = Shader.Find(LineShaderName);
        if (shader == null)
        {
            if (!warnedLineShader)
            {
                warnedLineShader = true;
                Debug.LogWarning("Tether rope is missing shader " + LineShaderName + ".");
            }

            return null;
        }

        sharedLineMaterial = new Material(shader)
        {
            name = "Tether rope",
            hideFlags = HideFlags.HideAndDontSave,
        };
        sharedLineMaterial.mainTexture = Texture2D.whiteTexture;
        sharedLineMaterial.SetColor("_Color", Color.white);
        sharedLineMaterial.SetColor("_RendererColor", Color.white);
        return sharedLineMaterial;
    }

    /// <summary>
    /// A bolt in flight is always straight, from the muzzle to its head.
    /// </summary>
    private void DrawFlight(Rope rope)
    {
        LineRenderer line = rope.Line;
        if (line == null) return;

        Vector3 from = transform.position;
        Vector3 to = rope.Head;
        to.z = from.z;

        line.positionCount = 2;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
    }

    /// <summary>
    /// Straight when pulled taut, otherwise a quadratic curve bowed by the spare
    /// rope length between the anchors.
    /// </summary>
    private static void DrawRope(Rope rope)
    {
        LineRenderer line = rope.Line;
        if (line == null || rope.Joint == null) return;

        Vector3 anchor = AnchorWorld(rope.Joint.transform, rope.Joint.anchor);
        Vector3 end = OtherEnd(rope.Joint);
        float separation = Vector2.Distance(anchor, end);
        // Spare is line paid out past the straight gap; at or below TautSlack (0.05) the rope is
        // drawn straight.
        float spare = rope.Joint.distance - separation;

        if (spare <= TautSlack)
        {
            line.positionCount = 2;
            line.SetPosition(0, anchor);
            line.SetPosition(1, end);
            return;
        }

        Vector2 between = end - anchor;
        Vector2 side = between.sqrMagnitude > 0.0001f
            ? new Vector2(-between.y, between.x).normalized
            : Vector2.right;
        // Example: 2 units spare bows the middle 2 units sideways; 6 spare is capped at SagMax 4.
        float bow = Mathf.Min(spare * SagPerSpare, SagMax);
        // The middle point is a quadratic Bezier control point, so the drawn curve's deepest point
        // is half the bow distance.
        Vector3 middle = (anchor + end) * 0.5f + (Vector3)(side * rope.SagSign * bow);

        line.positionCount = BowPoints;
        int last = BowPoints - 1;
        for (int i = 0; i < BowPoints; i++)
        {
            // last is BowPoints - 1, so t runs from exactly 0 to exactly 1 and the curve ends on
            // both anchors.
            float t = (float)i / last;
            float u = 1f - t;
            Vector3 on = u * u * anchor + 2f * u * t * middle + t * t * end;
            line.SetPosition(i, on);
        }
    }

    /// <summary>
    /// The named child, the illuminator, the scanner, then the camera anchor.
    /// Each fallback logs a warning so a missing child is seen.
    /// </summary>
    private static Transform Mount(ShipRig ship)
    {
        Transform muzzle = FindNamed(ship.transform, MuzzleName);
        if (muzzle != null) return muzzle;

        Transform lantern = FindNamed(ship.transform, "Illuminator");
        if (lantern != null)
        {
            Debug.LogWarning("[Boot] " + ship.name + " has no " + MuzzleName
                             + ". Grapple aims along the illuminator.");
            return lantern;
        }

        var scanner = ship.GetComponentInChildren<Scanner>(true);
        if (scanner != null)
        {
            Debug.LogWarning("[Boot] " + ship.name + " has no upper body. Grapple aims along the scanner.");
            return scanner.transform;
        }

        if (ship.CameraAnchor != null)
        {
            Debug.LogWarning("[Boot] " + ship.name + " has no upper body. Grapple aims along the camera anchor.");
            return ship.CameraAnchor;
        }

        Debug.LogWarning("[Boot] " + ship.name + " has nowhere to mount the grapple.");
        return null;
    }

    private static Transform FindNamed(Transform root, string childName)
    {
        // The search includes inactive children, so a disabled muzzle is still found.
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name == childName) return all[i];
        }

        return null;
    }
}
