/*
 * Instantiates a weighted-random prefab ahead of this transform along its up axis and sets every
 * dynamic Rigidbody2D on the instance to a fixed launch velocity. Four sources can call Spawn,
 * each switched on separately: a repeating coroutine, a key press, a mouse click that is not over
 * UI, and a solid collider entering this object's trigger. Zone entries are counted per root
 * object, so only the first collider of a root to arrive spawns. Roots of instances this spawner
 * created, and its own root, are never counted. Each configuration problem is logged once per
 * component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
public class Spawner : MonoBehaviour
{
    /// <summary>
    /// Pick skips an entry in both of its passes when its prefab is null or its weight is zero or
    /// less.
    /// </summary>
    [System.Serializable]
    private class Choice
    {
        public GameObject prefab;

        [UnityEngine.Min(0f)]
        [UnityEngine.Tooltip("Relative weight. 2 is twice as likely as 1. Zero is skipped.")]
        public float weight = 1f;
    }
    [Header("Spawn")]
    [SerializeField] private List<Choice> choices = new List<Choice>();

    [Tooltip("How far ahead of this transform the instance appears, along up.")]
    [SerializeField] private float spawnAhead;

    [Tooltip("Speed applied to every dynamic body on the instance, along up, in units per second.")]
    [SerializeField] private float speed = 5f;

    [Header("Timer")]
    [SerializeField] private bool onTimer;

    [Tooltip("Seconds between spawns. Zero or less never fires.")]
    [SerializeField] private float interval = 1f;

    [SerializeField] private float startDelay;

    [Header("Key")]
    [SerializeField] private bool onKey;

    [SerializeField] private KeyCode key;

    [Header("Click")]
    [SerializeField] private bool onClick;

    [Header("Zone")]
    [SerializeField] private bool onZoneEnter;
    /// <summary>
    /// ~0 sets every bit, so by default a collider on any layer can count for the zone.
    /// </summary>
    [SerializeField] private LayerMask zoneLayers = ~0;

    /// <summary>
    /// Kept only so OnDisable can stop the timer; it stays null when no timer was started.
    /// </summary>
    private Coroutine loop;
    /// <summary>
    /// Maps a root's instance ID to how many of that root's colliders are inside the trigger now.
    /// </summary>
    private readonly Dictionary<int, int> insideCounts = new Dictionary<int, int>();
    /// <summary>
    /// Instance IDs of every object Spawn created; IDs are only added here, never removed.
    /// </summary>
    private readonly HashSet<int> spawnedIds = new HashSet<int>();
    private readonly List<RaycastResult> uiHits = new List<RaycastResult>();

    /// <summary>
    /// Each flag makes its warning log once per component instance.
    /// </summary>
    private bool warnedMissingCollider;
    private bool warnedNoChoice;
    private bool warnedNoBody;

    private void OnEnable()
    {
        WarnIfColliderMissing();

        // With the timer off or a non-positive interval, no coroutine starts and loop stays null.
        if (!onTimer || interval <= 0f)
        {
            return;
        }

        loop = StartCoroutine(TimerLoop());
    }

    private void OnDisable()
    {
        // Counts start fresh after re-enabling, so the next entry of any root is treated as a
        // first entry.
        insideCounts.Clear();

        if (loop == null)
        {
            return;
        }

        StopCoroutine(loop);
        loop = null;
    }

    private void Update()
    {
        if (!onKey || key == KeyCode.None)
        {
            return;
        }

        var direct = Input.GetKeyDown(key);
        // Both calls run every frame before the test, so ConsumePress is called even when
        // GetKeyDown already saw the key.
        var pressed = FlightKeys.ConsumePress(key);

        if (direct || pressed)
        {
            Spawn();
        }
    }

    private void OnMouseDown()
    {
        if (!onClick)
        {
            return;
        }

        // A click landing on a UI element is swallowed rather than spawning.
        if (PointerOverUi())
        {
            return;
        }

        Spawn();
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!onZoneEnter)
        {
            return;
        }

        if (!CountsForZone(other))
        {
            return;
        }

        int root = RootId(other);
        // For a root not yet seen, TryGetValue leaves count at 0, so its first collider stores 1
        // and spawns.
        insideCounts.TryGetValue(root, out int count);
        insideCounts[root] = count + 1;

        // Only a first entry spawns, so a body whose several colliders cross the zone
        // does not stack one spawn per collider.
        if (count == 0)
        {
            Spawn();
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (!onZoneEnter)
        {
            return;
        }

        if (!CountsForZone(other))
        {
            return;
        }

        int root = RootId(other);

        // An exit from a root that was never counted is ignored, so no count goes negative.
        if (!insideCounts.TryGetValue(root, out int count))
        {
            return;
        }

        // Example: two colliders of one body enter, giving 2; one exits, leaving 1; the other
        // exits and the entry is removed, so the next entry spawns again.
        count--;

        if (count <= 0)
        {
            insideCounts.Remove(root);
        }
        else
        {
            insideCounts[root] = count;
        }
    }

    public void Spawn()
    {
        // Converting to Vector2 drops z; the same direction gives both the spawn offset and the
        // velocity.
        Vector2 launch = transform.up;
        Quaternion rot = transform.rotation;

        Vector3 origin = transform.position + (Vector3)(launch * spawnAhead);

        // With no eligible prefab, one warning is logged and nothing is created.
        GameObject prefab = Pick();

        if (prefab == null)
        {
            if (!warnedNoChoice)
            {
                warnedNoChoice = true;
                Debug.LogWarning("Spawner has no prefab with a weight above zero.", this);
            }

            return;
        }

        GameObject instance = Instantiate(prefab, origin, rot);
        // Recording the instance root lets CountsForZone ignore it if it later crosses this zone.
        spawnedIds.Add(instance.GetInstanceID());

        var bodies = instance.GetComponentsInChildren<Rigidbody2D>();
        bool pushed = false;

        for (int i = 0; i < bodies.Length; i++)
        {
            Rigidbody2D body = bodies[i];

            if (body.bodyType != RigidbodyType2D.Dynamic)
            {
                continue;
            }

            // Set, not added, so the requested speed arrives and does not compound with
            // whatever the instance already moves at.
            body.velocity = launch * speed;
            pushed = true;
        }

        // Warns only when a nonzero speed found no dynamic body anywhere in the instance's
        // hierarchy.
        if (!pushed && speed != 0f && !warnedNoBody)
        {
            warnedNoBody = true;
            Debug.LogWarning("Spawner speed is set, but the prefab has no dynamic Rigidbody2D.", this);
        }
    }

    private GameObject Pick()
    {
        // Totals every eligible choice, then walks them again until a random value within
        // that total runs out, so a weight of 2 is hit twice as often as 1. The final loop
        // catches float error leaving the value a hair above zero after the walk.
        float total = 0f;

        for (int i = 0; i < choices.Count; i++)
        {
            Choice choice = choices[i];

            if (choice.prefab == null || choice.weight <= 0f)
            {
                continue;
            }

            total += choice.weight;
        }

        if (total <= 0f)
        {
            return null;
        }

        // Example: weights 1 and 3 give a total of 4; a roll of 2.5 drops to 1.5 after the first
        // entry and -1.5 after the second, so the second prefab is chosen.
        float roll = Random.value * total;

        for (int i = 0; i < choices.Count; i++)
        {
            Choice choice = choices[i];

            if (choice.prefab == null || choice.weight <= 0f)
            {
                continue;
            }

            roll -= choice.weight;

            if (roll <= 0f)
            {
                return choice.prefab;
            }
        }

        // Fallback walks backwards and returns the last eligible entry.
        for (int i = choices.Count - 1; i >= 0; i--)
        {
            Choice choice = choices[i];

            if (choice.prefab != null && choice.weight > 0f)
            {
                return choice.prefab;
            }
        }

        return null;
    }

    private IEnumerator TimerLoop()
    {
        if (startDelay > 0f)
        {
            yield return new WaitForSeconds(startDelay);
        }

        // interval is read once and the wait object is reused, so later edits apply only after a
        // restart; the first spawn comes right after startDelay.
        var wait = new WaitForSeconds(interval);

        while (true)
        {
            Spawn();
            yield return wait;
        }
    }

    private void WarnIfColliderMissing()
    {
        if (warnedMissingCollider)
        {
            return;
        }

        if (!onClick && !onZoneEnter)
        {
            return;
        }

        // Click only needs some Collider2D; the zone also needs at least one of them set as a
        // trigger.
        var cols = GetComponents<Collider2D>();

        if (cols.Length == 0)
        {
            warnedMissingCollider = true;
            Debug.LogWarning(
                "Spawner click and zone triggers need a Collider2D on this object.", this);
            return;
        }

        if (!onZoneEnter)
        {
            return;
        }

        for (int i = 0; i < cols.Length; i++)
        {
            if (cols[i].isTrigger)
            {
                return;
            }
        }

        warnedMissingCollider = true;
        Debug.LogWarning(
            "Spawner zone trigger needs a Collider2D set to Is Trigger.", this);
    }

    private bool CountsForZone(Collider2D other)
    {
        // Trigger colliders entering are ignored, so only solid colliders count.
        if (other.isTrigger)
        {
            return false;
        }

        // Tests the collider's layer bit against the mask; layer 8, for example, checks bit 256.
        if (((1 << other.gameObject.layer) & zoneLayers) == 0)
        {
            return false;
        }

        // A body with several colliders entering is one entry, not several, so everything
        // keys on the root. This spawner's own root and anything it spawned are ignored.
        Transform root = other.attachedRigidbody != null
            ? other.attachedRigidbody.transform.root
            : other.transform.root;

        if (root == transform.root)
        {
            return false;
        }

        if (spawnedIds.Contains(root.gameObject.GetInstanceID()))
        {
            return false;
        }

        return true;
    }

    private static int RootId(Collider2D other)
    {
        // Must choose the root the same way as CountsForZone, so enter and exit update the same
        // entry.
        Transform root = other.attachedRigidbody != null
            ? other.attachedRigidbody.transform.root
            : other.transform.root;

        return root.gameObject.GetInstanceID();
    }

    private bool PointerOverUi()
    {
        EventSystem es = EventSystem.current;

        if (es == null)
        {
            return false;
        }

        // Raycasts through every UI raycaster at the mouse position, reusing uiHits instead of a
        // new list per click.
        var data = new PointerEventData(es)
        {
            position = Input.mousePosition
        };

        uiHits.Clear();
        es.RaycastAll(data, uiHits);

        return uiHits.Count > 0;
    }

    private void OnDrawGizmos()
    {
        Vector3 pos = transform.position;
        Vector3 dir = transform.up;

        // Needs to be visible at zero speed, because a still spawner has no velocity to
        // show anything greater.
        float len = Mathf.Max(0.6f, Mathf.Abs(speed) * 0.25f);

        Gizmos.color = new Color(0.2f, 0.85f, 1f, 0.9f);
        Gizmos.DrawLine(pos, pos + dir * len);

        // The sphere marks the spawn point only when it is offset from this transform.
        if (spawnAhead == 0f)
        {
            return;
        }

        Gizmos.DrawWireSphere(pos + dir * spawnAhead, 0.12f);
    }
}
