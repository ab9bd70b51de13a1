using UnityEngine;

/// <summary>
/// Where a circle meets the sides of an axis-aligned rectangle, such as the visible
/// screen area, for placing marks along the screen's edges.
/// </summary>
public static class RingEdge
{
    /// <summary>Room for both crossings on each of the four sides.</summary>
    static readonly Vector2[] edgeHits = new Vector2[8];

    /// <summary>
    /// Whether the circle lies wholly inside the rectangle, or its edge crosses one
    /// of the rectangle's sides.
    /// </summary>
    public static bool EdgeOnScreen(Vector2 center, float radius,
                                    float xMin, float xMax, float yMin, float yMax)
    {
        // A circle wholly inside touches no side, so it is checked first; the side tests would
        // miss it.
        if (center.x - radius >= xMin && center.x + radius <= xMax
            && center.y - radius >= yMin && center.y + radius <= yMax) return true;

        return CountHits(new Vector2(xMin, yMin), new Vector2(xMax, yMin), center, radius, 0) > 0
            || CountHits(new Vector2(xMax, yMin), new Vector2(xMax, yMax), center, radius, 0) > 0
            || CountHits(new Vector2(xMax, yMax), new Vector2(xMin, yMax), center, radius, 0) > 0
            || CountHits(new Vector2(xMin, yMax), new Vector2(xMin, yMin), center, radius, 0) > 0;
    }

    /// <summary>
    /// The point nearest to <paramref name="camPos"/> at which the circle's edge
    /// crosses one of the rectangle's four sides. False when it crosses none.
    /// </summary>
    public static bool ClosestEdgeHit(Vector2 center, float radius, Vector2 camPos,
                                      float xMin, float xMax, float yMin, float yMax,
                                      out Vector2 anchor)
    {
        int count = 0;
        // Sides are walked in turn, each adding its crossings after the last. A circle passing
        // through a corner can be counted on both sides that meet there.
        count = CountHits(new Vector2(xMin, yMin), new Vector2(xMax, yMin), center, radius, count);
        count = CountHits(new Vector2(xMax, yMin), new Vector2(xMax, yMax), center, radius, count);
        count = CountHits(new Vector2(xMax, yMax), new Vector2(xMin, yMax), center, radius, count);
        count = CountHits(new Vector2(xMin, yMax), new Vector2(xMin, yMin), center, radius, count);

        anchor = default;
        if (count == 0) return false;

        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            float d = (edgeHits[i] - camPos).sqrMagnitude;
            // On a tie the earlier hit is kept.
            if (d >= nearest) continue;
            nearest = d;
            anchor = edgeHits[i];
        }
        return true;
    }

    /// <summary>Whether the point lies in the rectangle, its sides included.</summary>
    public static bool Inside(Vector2 point, float xMin, float xMax, float yMin, float yMax)
    {
        return point.x >= xMin && point.x <= xMax
            && point.y >= yMin && point.y <= yMax;
    }

    /// <summary>
    /// Adds every point where the circle's edge crosses the segment from a to b,
    /// solving |a + dt - c|^2 = r^2 for t. Only crossings with t in [0, 1] count,
    /// and a tangent touch counts once.
    /// </summary>
    static int CountHits(Vector2 a, Vector2 b, Vector2 center, float radius, int count)
    {
        Vector2 d = b - a;
        Vector2 f = a - center;

        float qa = Vector2.Dot(d, d);
        // A zero-length side has no direction to solve along. Hits stop once the eight slots are
        // full.
        if (qa < 1e-8f || count >= edgeHits.Length) return count;

        float qb = 2f * Vector2.Dot(f, d);
        float qc = Vector2.Dot(f, f) - radius * radius;

        float disc = qb * qb - 4f * qa * qc;
        // A negative discriminant means the line misses the circle.
        if (disc < 0f) return count;

        float k = 0.5f / qa;
        float sqrt = Mathf.Sqrt(disc);
        // t0 is never larger than t1, because qa is positive.
        float t0 = (-qb - sqrt) * k;
        float t1 = (-qb + sqrt) * k;

        if (t0 >= 0f && t0 <= 1f) edgeHits[count++] = a + d * t0;
        // A discriminant near zero means a tangent, where t0 and t1 coincide, so only t0 is added.
        if (disc > 1e-6f && t1 >= 0f && t1 <= 1f && count < edgeHits.Length)
            edgeHits[count++] = a + d * t1;

        return count;
    }
}
