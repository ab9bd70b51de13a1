using UnityEngine;

// One slab, one remote. The remote takes a GameObject and calls Open on it,
// so a door is the whole object and this script belongs on the door, not a child.
[RequireComponent(typeof(Rigidbody2D))]
public class Door : MonoBehaviour
{
    [Tooltip("World-space slide. These leaves are rotated, so a local offset would shove them through the thin axis.")]
    [SerializeField] Vector2 openOffset = new Vector2(3f, 0f);
    [Tooltip("Seconds to cover Open Offset. Zero snaps open.")]
    [SerializeField] float duration = 0.35f;

    Rigidbody2D body;
    Vector2 closed;
    Vector2 target;
    float travelled;
    bool opening;
    bool open;

    void Awake()
    {
        body = GetComponent<Rigidbody2D>();
        if (body == null)
        {
            Debug.LogWarning(name + " has no Rigidbody2D, so the door cannot slide.", this);
            return;
        }

        // Kinematic so the slab ignores collisions and gravity and moves only through
        // MovePosition.
        body.bodyType = RigidbodyType2D.Kinematic;
        body.velocity = Vector2.zero;
        body.angularVelocity = 0f;
        // Captured once in Awake. Moving the door later in the editor does not change where it
        // opens from.
        closed = body.position;
    }

    public void Open()
    {
        // Open is one-way and idempotent. Repeat calls while sliding or open do nothing, and
        // nothing ever closes the door.
        if (open || opening || body == null)
            return;

        opening = true;
        target = closed + openOffset;
        travelled = 0f;
        // The zero check also keeps FixedUpdate from dividing by zero duration.
        if (duration <= 0f)
            Arrive();
    }

    void FixedUpdate()
    {
        if (!opening || body == null)
            return;

        travelled += Time.fixedDeltaTime;
        // Lerp from the fixed closed point, not from the current position, so the speed stays
        // constant. With 0.35 s and a 0.02 s step, the slide takes 18 steps.
        float fraction = Mathf.Clamp01(travelled / duration);
        body.MovePosition(Vector2.Lerp(closed, target, fraction));
        if (fraction >= 1f)
            Arrive();
    }

    void Arrive()
    {
        opening = false;
        open = true;
        if (body == null)
            return;
        // Sets the exact end position, so rounding in the last Lerp leaves no gap.
        body.position = target;
    }

    void OnDrawGizmos()
    {
        Vector3 closedPos = transform.position;
        Vector3 openPos = closedPos + (Vector3)openOffset;
        Gizmos.color = new Color(1f, 0.35f, 0.3f, 0.9f);
        Gizmos.DrawLine(closedPos, openPos);

        // The slab in its open resting place, so the editor shows where it ends up.
        Collider2D collider = GetComponent<Collider2D>();
        Vector3 size = collider != null ? collider.bounds.size : Vector3.one * 0.4f;
        Gizmos.DrawWireCube(openPos, size);
    }
}
