/*
 * Spawns the explosion prefab at this object's position on a timer while enabled, after an
 * optional first delay; disabling stops the coroutine, and re-enabling restarts it from the delay.
 */
using UnityEngine;

public class AutoBoomer : MonoBehaviour
{
    [SerializeField] ExplosionEffect explosionPrefab;
    [SerializeField] float interval = 1f;
    [SerializeField] float startDelay;

    Coroutine loop;

    void OnEnable()
    {
        if (explosionPrefab == null) return;
        loop = StartCoroutine(BoomLoop());
    }

    void OnDisable()
    {
        if (loop == null) return;
        StopCoroutine(loop);
        loop = null;
    }

    System.Collections.IEnumerator BoomLoop()
    {
        if (startDelay > 0f) yield return new WaitForSeconds(startDelay);
        // The wait is built once, so interval edits only apply after the next enable.
        var wait = new WaitForSeconds(interval);
        while (true)
        {
            Instantiate(explosionPrefab, transform.position, Quaternion.identity);
            yield return wait;
        }
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.45f, 0.1f, 0.85f);
        Gizmos.DrawWireSphere(transform.position, 0.25f);
    }
}
