/*
 * Spawns count rocks from the prefab in Start. Each is placed at a seeded random angle and radius
 * in a ring around the body and given the tangential speed the well reports for a circular orbit
 * at that distance. The same seed and settings give the same belt. Nothing spawns without a prefab
 * and a body well.
 */
using UnityEngine;

// Fills a well's body with its own asteroids, each started on a circular
// orbit round the body.
[RequireComponent(typeof(GravityWell))]
public class RockBelt : MonoBehaviour
{
    [Tooltip("Needs a Rigidbody2D on its root. Anything else on it is kept.")]
    [SerializeField] GameObject rockPrefab;

    [Min(0)]
    [SerializeField] int count = 24;

    [Tooltip("World units from the body's center. Keep it outside the dirt and inside the influence ring.")]
    [SerializeField] float innerRadius = 25f;

    [Tooltip("World units from the body's center.")]
    [SerializeField] float outerRadius = 90f;

    [Tooltip("Uniform scale picked between these. Mass grows with area.")]
    [SerializeField] Vector2 scaleRange = new(0.6f, 2.2f);

    [SerializeField] Color color = new(0.62f, 0.58f, 0.52f, 1f);
    [SerializeField] int seed = 7;

    [Header("Scan")]
    [SerializeField] string scanTitle = "Астероид";
    [SerializeField, TextArea(3, 8)] string scanBody = "";

    void Start()
    {
        var well = GetComponent<GravityWell>();
        if (rockPrefab == null || well == null || !well.IsBody)
        {
            Debug.LogWarning(name + " needs a rock prefab and a body well to fill a belt.", this);
            return;
        }

        var rng = new System.Random(seed);
        var center = (Vector2)transform.position;
        // The ring never starts inside the body or past outerRadius, and outer is never below
        // inner. With BodyRadius 30, inner 25 and outer 90, the ring is 30 to 90. With outerRadius
        // 20 instead, both become 30 and every rock sits on one circle.
        var inner = Mathf.Max(well.BodyRadius, Mathf.Min(innerRadius, outerRadius));
        var outer = Mathf.Max(inner, outerRadius);

        for (var i = 0; i < count; i++)
        {
            // Each rock takes four draws in a fixed order, so reordering them reshuffles every
            // rock for a given seed.
            var angle = (float)rng.NextDouble() * Mathf.PI * 2f;
            // Interpolating squared radii spreads rocks evenly by area. With 30 and 90 at t = 0.5
            // this gives about 67.1 rather than 60.
            var distance = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, (float)rng.NextDouble()));
            var scale = Mathf.Lerp(scaleRange.x, scaleRange.y, (float)rng.NextDouble());
            var spin = (float)rng.NextDouble() * 360f;
            var travel = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            // Prefab scale is kept: only the generated factor is multiplied
            // in, so the prefab's own size stays the authored reference.
            var rock = Instantiate(rockPrefab, center + travel * distance, Quaternion.Euler(0f, 0f, spin));
            rock.name = scanTitle + " " + (i + 1);
            rock.transform.localScale *= scale;
            var sprite = rock.GetComponent<SpriteRenderer>();
            if (sprite != null) sprite.color = color;
            var scannable = rock.GetComponent<Scannable>();
            if (scannable != null) scannable.Describe(scanTitle, scanBody);

            var body = rock.GetComponent<Rigidbody2D>();
            // A rock without a Rigidbody2D keeps its place, name and colour but gets no mass
            // change or orbit velocity.
            if (body == null) continue;

            // Uniform density: mass grows with area, not radius.
            body.mass *= scale * scale;
            // The velocity is the outward direction turned a quarter turn counter-clockwise, so
            // every rock circles the body the same way.
            body.velocity = new Vector2(-travel.y, travel.x) * well.OrbitSpeedAt(distance);
        }
    }
}
