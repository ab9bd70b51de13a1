// Plain stand-in for the Unity engine: the 2D physics world. Each fixed step it integrates the
// bodies, solves the joints (iterated velocity impulses, then position correction), breaks
// overstrained joints and sends the trigger and collision messages. No contact response.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        static readonly List<Collider2D> colliders = new List<Collider2D>();
        static readonly List<Joint2D> joints = new List<Joint2D>();
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static Dictionary<(int, int), Pair> touching = new Dictionary<(int, int), Pair>();

        /// <summary>
        /// Each step runs 30 velocity and 10 position iterations here, while Unity's default solver
        /// settings are 8 and 3.
        /// </summary>
        const int VelocityIterations = 30, PositionIterations = 10;
        const float MaxLinearCorrection = 0.2f, MaxAngularCorrection = 8f * Mathf.Deg2Rad;

        sealed class Pair { public Collider2D a, b; public bool trigger; }

        /// <summary>A body during a step: centre of mass c, angle a (radians), velocities, inverse mass.</summary>
        sealed class State
        {
            public Rigidbody2D rb;
            public Vector2 com, c, v, keepVelocity;
            public float a, a0, w, invM, invI, keepAngular;
            public Vector2 c0;
            public bool moving, restore;
            public int depth;
        }

        sealed class Row
        {
            public Joint2D joint;
            public State A, B;
            public Vector2 lA, lB, P;
            public float reference, length, L;
            public bool isFixed, pullOnly;
        }

        internal static void Add(Rigidbody2D b) { if (!bodies.Contains(b)) bodies.Add(b); }
        internal static void Remove(Rigidbody2D b) => bodies.Remove(b);
        internal static void Add(Collider2D c) { if (!colliders.Contains(c)) colliders.Add(c); }
        internal static void Remove(Collider2D c) => colliders.Remove(c);
        internal static void Add(Joint2D j) { if (!joints.Contains(j)) joints.Add(j); }
        internal static void Remove(Joint2D j) => joints.Remove(j);

        internal static void Reset()
        {
            bodies.Clear();
            colliders.Clear();
            joints.Clear();
            ignored.Clear();
            touching.Clear();
            Physics2D.gravity = Physics2D.DefaultGravity;
            Physics2D.queriesHitTriggers = true;
        }

        static (int, int) Key(Collider2D a, Collider2D b) => a.id < b.id ? (a.id, b.id) : (b.id, a.id);

        internal static void Ignore(Collider2D a, Collider2D b, bool ignore)
        {
            if (a is null || b is null) return;
            if (ignore) ignored.Add(Key(a, b)); else ignored.Remove(Key(a, b));
        }

        internal static bool Ignored(Collider2D a, Collider2D b) => !(a is null) && !(b is null) && ignored.Contains(Key(a, b));

        static bool InWorld(Component c) => !c.destroyed && c.gameObject != null && c.gameObject.activeInHierarchy && !c.gameObject.IsAsset;

        static bool Live(Rigidbody2D b) => b != null && b.simulated && InWorld(b);

        static bool Live(Collider2D c)
        {
            if (c.destroyed || !c.enabled || !InWorld(c)) return false;
            Rigidbody2D body = c.attachedRigidbody;
            return body == null || body.simulated;
        }

        /// <summary>Colliders that queries and contacts see, in creation order.</summary>
        internal static List<Collider2D> Live()
        {
            List<Collider2D> live = new List<Collider2D>();
            foreach (Collider2D c in colliders) if (Live(c)) live.Add(c);
            return live;
        }

        /// <summary>The collider a click lands on: the nearest to the camera (lowest z) under the point.</summary>
        internal static IEnumerable<Collider2D> CollidersAt(Vector2 point)
        {
            Collider2D best = null;
            foreach (Collider2D c in Live())
            {
                if (c.isTrigger && !Physics2D.queriesHitTriggers || (Physics2D.DefaultRaycastLayers & (1 << c.gameObject.layer)) == 0) continue;
                if (c.OverlapPoint(point) && (best == null || c.transform.position.z < best.transform.position.z)) best = c;
            }
            if (best != null) yield return best;
        }

        // ---- mass from shapes ----

        static List<Collider2D> Shapes(Rigidbody2D body)
        {
            List<Collider2D> found = new List<Collider2D>();
            foreach (Collider2D c in body.gameObject.GetComponentsInChildren<Collider2D>(true))
                if (c.enabled && c.attachedRigidbody == body) found.Add(c);
            return found;
        }

        static void ShapeSums(Rigidbody2D body, out float area, out Vector2 centroid, out float moment)
        {
            area = 0f; moment = 0f;
            Vector2 sum = Vector2.zero;
            List<(float, Vector2, float)> parts = new List<(float, Vector2, float)>();
            foreach (Collider2D c in Shapes(body))
            {
                c.MassShape(out float a, out Vector2 at, out float j);
                if (a <= 0f) continue;
                parts.Add((a, at, j));
                area += a; sum += at * a;
            }
            centroid = area > 0f ? sum / area : body.position;
            foreach ((float a, Vector2 at, float j) in parts) moment += j + a * (at - centroid).sqrMagnitude;
        }

        internal static Vector2 ShapeCentroid(Rigidbody2D body)
        {
            ShapeSums(body, out float _, out Vector2 centroid, out float _);
            return Rigidbody2D.Rotate(centroid - body.position, -body.rotation);
        }

        /// <summary>From the colliders' second moment at the body's mass, else a unit square's.</summary>
        internal static float ShapeInertia(Rigidbody2D body)
        {
            ShapeSums(body, out float area, out Vector2 _, out float moment);
            return area > 0f ? body.mass * moment / area : body.mass / 6f;
        }

        // ---- the step ----

        static Vector2 Cross(float w, Vector2 r) => new Vector2(-w * r.y, w * r.x);
        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        static Vector2 Turn(Vector2 v, float radians) => Rigidbody2D.Rotate(v, radians * Mathf.Rad2Deg);

        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            Dictionary<Rigidbody2D, State> states = new Dictionary<Rigidbody2D, State>();
            foreach (Rigidbody2D rb in bodies.ToArray())
                if (Live(rb) && rb.bodyType != RigidbodyType2D.Static) states[rb] = Begin(rb, dt);

            List<Row> rows = new List<Row>();
            foreach (Joint2D joint in joints.ToArray())
            {
                Row row = MakeRow(joint, states);
                if (row != null) rows.Add(row);
            }

            for (int i = 0; i < VelocityIterations; i++)
                foreach (Row row in rows) SolveVelocity(row, dt);

            foreach (State s in states.Values)
            {
                if (!s.moving) continue;
                s.c += s.v * dt;
                s.a += s.w * dt;
            }

            for (int i = 0; i < PositionIterations; i++)
                foreach (Row row in rows) SolvePosition(row);

            List<State> order = new List<State>(states.Values);
            order.Sort((x, y) => x.depth.CompareTo(y.depth));
            HashSet<Transform> written = new HashSet<Transform>();
            foreach (State s in order) End(s, written);
            foreach (Rigidbody2D rb in bodies.ToArray())
            {
                rb.force = Vector2.zero;
                rb.torque = 0f;
                rb.movePosition = null;
                rb.moveRotation = null;
            }

            foreach (Row row in rows) Break(row, dt);
            Contacts(states);
        }

        static State Begin(Rigidbody2D rb, float dt)
        {
            State s = new State { rb = rb };
            for (Transform t = rb.transform.parentValue; t != null; t = t.parentValue) s.depth++;
            bool dynamic = rb.bodyType == RigidbodyType2D.Dynamic;
            bool freezeTurn = (rb.constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            if (dynamic && rb.movePosition.HasValue) rb.position = rb.movePosition.Value;
            if (dynamic && rb.moveRotation.HasValue) rb.rotation = rb.moveRotation.Value;
            float angle = rb.rotation;
            Vector2 position = rb.position;
            s.com = rb.centerOfMass;
            s.a = angle * Mathf.Deg2Rad;
            s.c = s.c0 = position + Turn(s.com, s.a);
            s.a0 = s.a;
            s.v = rb.velocity;
            s.w = rb.angularVelocity * Mathf.Deg2Rad;
            if (dynamic)
            {
                float mass = Mathf.Max(rb.mass, 0.0001f), inertia = rb.inertia;
                s.invM = 1f / mass;
                s.invI = inertia > 0f && !freezeTurn ? 1f / inertia : 0f;
                s.v += (Physics2D.gravity * rb.gravityScale + rb.force * s.invM) * dt;
                s.w += rb.torque * s.invI * dt;
                s.v *= 1f / (1f + dt * Mathf.Max(0f, rb.drag));
                s.w *= 1f / (1f + dt * Mathf.Max(0f, rb.angularDrag));
            }
            else if (rb.movePosition.HasValue || rb.moveRotation.HasValue)
            {
                // A kinematic move: the velocity that reaches the target this step, then the body's own again.
                s.restore = true;
                s.keepVelocity = rb.velocity;
                s.keepAngular = rb.angularVelocity;
                float toAngle = (rb.moveRotation ?? angle + rb.angularVelocity * dt) * Mathf.Deg2Rad;
                Vector2 toPosition = rb.movePosition ?? position + rb.velocity * dt;
                s.v = (toPosition + Turn(s.com, toAngle) - s.c) / dt;
                s.w = (toAngle - s.a) / dt;
            }
            if (freezeTurn) s.w = 0f;
            if ((rb.constraints & RigidbodyConstraints2D.FreezePositionX) != 0) s.v.x = 0f;
            if ((rb.constraints & RigidbodyConstraints2D.FreezePositionY) != 0) s.v.y = 0f;
            s.moving = s.v.x != 0f || s.v.y != 0f || s.w != 0f || s.invM > 0f;
            return s;
        }

        /// <summary>Writes the new pose to the transform when it moved, or when a parent body's write carried it.</summary>
        static void End(State s, HashSet<Transform> written)
        {
            Rigidbody2D rb = s.rb;
            rb.velocity = s.restore ? s.keepVelocity : s.v;
            rb.angularVelocity = s.restore ? s.keepAngular : s.w * Mathf.Rad2Deg;
            bool carried = false;
            for (Transform t = rb.transform.parentValue; t != null && !carried; t = t.parentValue) carried = written.Contains(t);
            bool turned = s.a != s.a0, moved = s.c.x != s.c0.x || s.c.y != s.c0.y;
            if (!turned && !moved && !carried) return;
            if (turned || carried) rb.rotation = s.a * Mathf.Rad2Deg;
            rb.position = s.c - Turn(s.com, s.a);
            written.Add(rb.transform);
        }

        // ---- joints ----

        static State Of(Rigidbody2D rb, Dictionary<Rigidbody2D, State> states)
            => states.TryGetValue(rb, out State s) ? s : new State { c = rb.worldCenterOfMass, a = rb.rotation * Mathf.Deg2Rad };

        static Row MakeRow(Joint2D joint, Dictionary<Rigidbody2D, State> states)
        {
            // A joint that is not an AnchoredJoint2D never acts in this stub, unlike Unity, where
            // TargetJoint2D and RelativeJoint2D derive straight from Joint2D and still drive their
            // bodies.
            if (!joint.enabled || !InWorld(joint) || !(joint is AnchoredJoint2D anchored)) return null;
            Rigidbody2D self = joint.attachedRigidbody, other = joint.connectedBody;
            if (!Live(self)) return null;
            // A connected body that is gone or not simulated leaves the joint holding nothing.
            if (!(other is null) && !Live(other)) return null;
            if (!joint.configured) anchored.Configure();
            // Every anchored joint other than FixedJoint2D is solved as a rigid distance row whose
            // rest length is zero unless it is a DistanceJoint2D, so a hinge acts as a bare pin.
            // No joint gets the motors, limits or spring softness that Unity's joint types offer,
            // and a FixedJoint2D is always rigid.
            Row row = new Row { joint = joint, A = Of(self, states), isFixed = joint is FixedJoint2D };
            row.B = other != null ? Of(other, states) : new State { c = anchored.WorldConnectedAnchor };
            row.lA = Turn(anchored.WorldAnchor - row.A.c, -row.A.a);
            row.lB = Turn(anchored.WorldConnectedAnchor - row.B.c, -row.B.a);
            if (joint is FixedJoint2D fixedJoint) row.reference = fixedJoint.referenceAngle * Mathf.Deg2Rad;
            if (joint is DistanceJoint2D distanceJoint)
            {
                row.L = distanceJoint.distance;
                row.pullOnly = distanceJoint.maxDistanceOnly;
            }
            joint.impulse = Vector2.zero;
            joint.angularImpulse = 0f;
            return row;
        }

        static void Apply(Row row, Vector2 P, Vector2 rA, Vector2 rB)
        {
            State A = row.A, B = row.B;
            A.v -= P * A.invM; A.w -= A.invI * Cross(rA, P);
            B.v += P * B.invM; B.w += B.invI * Cross(rB, P);
            row.P += P;
        }

        static bool Solve2(float k11, float k12, float k22, Vector2 rhs, out Vector2 x)
        {
            float det = k11 * k22 - k12 * k12;
            x = Vector2.zero;
            if (Mathf.Abs(det) < 1e-12f) return false;
            x = new Vector2(k22 * rhs.x - k12 * rhs.y, k11 * rhs.y - k12 * rhs.x) / det;
            return true;
        }

        static void SolveVelocity(Row row, float dt)
        {
            State A = row.A, B = row.B;
            if (A.invM + B.invM <= 0f && A.invI + B.invI <= 0f) return;
            Vector2 rA = Turn(row.lA, A.a), rB = Turn(row.lB, B.a);
            if (row.isFixed)
            {
                float k = A.invI + B.invI;
                if (k > 0f)
                {
                    float lambda = -(B.w - A.w) / k;
                    A.w -= A.invI * lambda;
                    B.w += B.invI * lambda;
                    row.joint.angularImpulse += lambda;
                }
                Vector2 cdot = B.v + Cross(B.w, rB) - A.v - Cross(A.w, rA);
                float m = A.invM + B.invM;
                if (Solve2(m + A.invI * rA.y * rA.y + B.invI * rB.y * rB.y, -A.invI * rA.x * rA.y - B.invI * rB.x * rB.y,
                        m + A.invI * rA.x * rA.x + B.invI * rB.x * rB.x, -cdot, out Vector2 P))
                    Apply(row, P, rA, rB);
                return;
            }
            Vector2 d = B.c + rB - A.c - rA;
            float length = d.magnitude;
            if (length < 1e-6f) return;
            Vector2 u = d / length;
            float C = length - row.L;
            float crA = Cross(rA, u), crB = Cross(rB, u);
            float kd = A.invM + B.invM + A.invI * crA * crA + B.invI * crB * crB;
            if (kd <= 0f) return;
            float rate = Vector2.Dot(u, B.v + Cross(B.w, rB) - A.v - Cross(A.w, rA));
            if (row.pullOnly && C < 0f) rate += C / dt;
            float impulse = -rate / kd;
            if (row.pullOnly)
            {
                float before = Vector2.Dot(row.P, u);
                impulse = Mathf.Min(before + impulse, 0f) - before;
            }
            Apply(row, u * impulse, rA, rB);
        }

        static void SolvePosition(Row row)
        {
            State A = row.A, B = row.B;
            if (A.invM + B.invM <= 0f && A.invI + B.invI <= 0f) return;
            if (row.isFixed)
            {
                float k = A.invI + B.invI;
                if (k > 0f)
                {
                    float C = Mathf.Clamp(B.a - A.a - row.reference, -MaxAngularCorrection, MaxAngularCorrection);
                    A.a += A.invI * C / k;
                    B.a -= B.invI * C / k;
                }
                Vector2 rA = Turn(row.lA, A.a), rB = Turn(row.lB, B.a);
                Vector2 error = Vector2.ClampMagnitude(B.c + rB - A.c - rA, MaxLinearCorrection);
                float m = A.invM + B.invM;
                if (Solve2(m + A.invI * rA.y * rA.y + B.invI * rB.y * rB.y, -A.invI * rA.x * rA.y - B.invI * rB.x * rB.y,
                        m + A.invI * rA.x * rA.x + B.invI * rB.x * rB.x, -error, out Vector2 P))
                    Move(A, B, P, rA, rB);
                return;
            }
            Vector2 ra = Turn(row.lA, A.a), rb = Turn(row.lB, B.a);
            Vector2 d = B.c + rb - A.c - ra;
            float length = d.magnitude;
            if (length < 1e-6f) return;
            Vector2 u = d / length;
            float Cd = length - row.L;
            if (row.pullOnly && Cd <= 0f) return;
            Cd = Mathf.Clamp(Cd, -MaxLinearCorrection, MaxLinearCorrection);
            float crA = Cross(ra, u), crB = Cross(rb, u);
            float kd = A.invM + B.invM + A.invI * crA * crA + B.invI * crB * crB;
            if (kd > 0f) Move(A, B, u * (-Cd / kd), ra, rb);
        }

        static void Move(State A, State B, Vector2 P, Vector2 rA, Vector2 rB)
        {
            A.c -= P * A.invM; A.a -= A.invI * Cross(rA, P);
            B.c += P * B.invM; B.a += B.invI * Cross(rB, P);
        }

        /// <summary>A joint whose needed force or torque passes its limit tells its object and goes.</summary>
        static void Break(Row row, float dt)
        {
            Joint2D joint = row.joint;
            joint.impulse = row.P;
            joint.lastDt = dt;
            if (joint.destroyed) return;
            if (row.P.magnitude / dt <= joint.breakForce && Mathf.Abs(joint.angularImpulse) / dt <= joint.breakTorque) return;
            joint.enabled = false;
            if (!joint.gameObject.destroyed) joint.gameObject.SendMessage("OnJointBreak2D", joint, SendMessageOptions.DontRequireReceiver);
            Object.Destroy(joint);
        }

        // ---- triggers and collisions ----

        static bool Linked(Rigidbody2D a, Rigidbody2D b)
        {
            foreach (Joint2D j in joints)
                if (!j.enableCollision && j.enabled && !j.destroyed
                    && (j.attachedRigidbody == a && j.connectedBody == b || j.attachedRigidbody == b && j.connectedBody == a))
                    return true;
            return false;
        }

        static bool Overlap(Collider2D a, Collider2D b)
        {
            if (a.Circle(out Vector2 ca, out float ra))
                return (b.ClosestPoint(ca) - ca).sqrMagnitude <= ra * ra;
            if (b.Circle(out Vector2 cb, out float rb))
                return (a.ClosestPoint(cb) - cb).sqrMagnitude <= rb * rb;
            // Two non-circle shapes count as touching whenever their bounds overlap, unlike Unity,
            // which tests the exact shapes.
            return true;
        }

        static void Contacts(Dictionary<Rigidbody2D, State> states)
        {
            List<Collider2D> live = Live();
            int n = live.Count;
            Bounds[] box = new Bounds[n];
            Rigidbody2D[] body = new Rigidbody2D[n];
            for (int i = 0; i < n; i++) { box[i] = live[i].bounds; body[i] = live[i].attachedRigidbody; }
            int[] order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            Array.Sort(order, (x, y) => box[x].min.x.CompareTo(box[y].min.x));

            Dictionary<(int, int), Pair> now = new Dictionary<(int, int), Pair>();
            for (int oi = 0; oi < n; oi++)
            {
                int i = order[oi];
                for (int oj = oi + 1; oj < n; oj++)
                {
                    int j = order[oj];
                    if (box[j].min.x >= box[i].max.x) break;
                    if (box[j].min.y >= box[i].max.y || box[i].min.y >= box[j].max.y) continue;
                    Collider2D a = live[i], b = live[j];
                    Rigidbody2D ba = body[i], bb = body[j];
                    if (ba is null && bb is null || ba == bb) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && !(ba != null && ba.bodyType == RigidbodyType2D.Dynamic || bb != null && bb.bodyType == RigidbodyType2D.Dynamic)) continue;
                    if (ignored.Contains(Key(a, b)) || ba != null && bb != null && Linked(ba, bb) || !Overlap(a, b)) continue;
                    now[Key(a, b)] = new Pair { a = a, b = b, trigger = trigger };
                }
            }

            Dictionary<(int, int), Pair> before = touching;
            touching = now;
            foreach (KeyValuePair<(int, int), Pair> gone in before)
                if (!now.TryGetValue(gone.Key, out Pair still) || still.trigger != gone.Value.trigger)
                    Tell(gone.Value, false, states);
            // Only enter and exit messages are sent. Unity also sends OnTriggerStay2D and
            // OnCollisionStay2D on each step while a pair keeps touching.
            foreach (KeyValuePair<(int, int), Pair> made in now)
                if (!before.TryGetValue(made.Key, out Pair was) || was.trigger != made.Value.trigger)
                    Tell(made.Value, true, states);
        }

        static void Tell(Pair pair, bool enter, Dictionary<Rigidbody2D, State> states)
        {
            string message = pair.trigger ? (enter ? "OnTriggerEnter2D" : "OnTriggerExit2D") : (enter ? "OnCollisionEnter2D" : "OnCollisionExit2D");
            Side(pair.a, pair.b, message, pair.trigger, states);
            Side(pair.b, pair.a, message, pair.trigger, states);
        }

        /// <summary>The message to self's object and, if another, its body's object, about other.</summary>
        static void Side(Collider2D self, Collider2D other, string message, bool trigger, Dictionary<Rigidbody2D, State> states)
        {
            if (self.destroyed) return;
            object arg = other;
            if (!trigger) arg = Hit(self, other);
            GameObject own = self.gameObject, bodyObject = self.attachedRigidbody?.gameObject;
            Send(own, message, arg);
            if (bodyObject != null && bodyObject != own) Send(bodyObject, message, arg);
        }

        static void Send(GameObject go, string message, object arg)
        {
            if (go != null && go.activeInHierarchy && !go.IsAsset) go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }

        static Collision2D Hit(Collider2D self, Collider2D other)
        {
            Bounds a = self.bounds, b = other.bounds;
            Vector2 point = (Vector2.Max(a.min, b.min) + Vector2.Min(a.max, b.max)) * 0.5f;
            if (self.Circle(out Vector2 centre, out float _)) point = other.ClosestPoint(centre);
            else if (other.Circle(out Vector2 oc, out float _)) point = self.ClosestPoint(oc);
            // Each collision message carries one contact point, estimated from bounds or a
            // circle's closest point, with a normal taken between bounds centres. Unity reports
            // the solver's contact points and normals instead.
            Vector2 normal = ((Vector2)a.center - (Vector2)b.center).normalized;
            Rigidbody2D mine = self.attachedRigidbody, theirs = other.attachedRigidbody;
            Vector2 relative = (theirs != null ? theirs.velocity : Vector2.zero) - (mine != null ? mine.velocity : Vector2.zero);
            Collision2D collision = new Collision2D { collider = other, otherCollider = self, relativeVelocity = relative };
            collision.contactPoints = new[]
            {
                new ContactPoint2D { point = point, normal = normal, relativeVelocity = relative, collider = other, otherCollider = self }
            };
            return collision;
        }
    }
}
