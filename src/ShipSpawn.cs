using UnityEngine;

/// <summary>
/// Marks where the ship spawns and gives its starting velocity, either at rest or on a circular
/// orbit.
/// </summary>
public class ShipSpawn : MonoBehaviour
{
    [Tooltip(
        "Empty spawns at rest. A body here starts the ship on a circular orbit "
        + "around it, counterclockwise. A region you reach by transfer uses this, "
        + "and the route price includes that capture burn.")]
    [SerializeField] private GravityWell orbit;

    public Vector2 StartVelocity()
    {
        if (orbit == null || !orbit.IsBody)
        {
            return Vector2.zero;
        }

        Vector2 offset = (Vector2)(transform.position - orbit.transform.position);
        // A spawn within 0.01 units of the body's centre has no direction for an orbit, so it
        // starts at rest.
        if (offset.sqrMagnitude < 0.0001f)
        {
            return Vector2.zero;
        }

        // counterclockwise: up when the spawn is to the right of the body
        Vector2 tangent = new Vector2(-offset.y, offset.x).normalized;
        return tangent * orbit.OrbitSpeedAt(offset.magnitude);
    }

    private void OnDrawGizmos()
    {
        // where the ship appears, and which way it is facing
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position, 0.3f);
        Gizmos.DrawLine(transform.position, transform.position + transform.up * 0.8f);
    }
}
