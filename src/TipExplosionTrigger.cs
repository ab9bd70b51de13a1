/*
 * Spawns the assigned explosion prefab at the contact point when this collider meets a solid
 * collider on an accepted layer, through either trigger or collision callbacks.
 */
using UnityEngine;

/// <summary>
/// Spawns an explosion where this tip touches something on the chosen layers.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class TipExplosionTrigger : MonoBehaviour
{
    [Header("Filtering")]
    [SerializeField] private LayerMask triggerOnLayers = ~0;
    [SerializeField] private ExplosionEffect explosionPrefab;

    void OnTriggerEnter2D(Collider2D other)
    {
        // Other trigger volumes are ignored; only solid colliders set it off.
        if (other.isTrigger) return;

        Vector2 hitPoint = other.ClosestPoint(transform.position);
        TrySpawnExplosion(other.gameObject.layer, hitPoint);
    }

    void OnCollisionEnter2D(Collision2D collision)
    {
        Vector2 hitPoint = collision.GetContact(0).point;
        TrySpawnExplosion(collision.collider.gameObject.layer, hitPoint);
    }

    void TrySpawnExplosion(int otherLayer, Vector2 point)
    {
        // For layer 8 this tests bit 256 of the mask; the default of ~0 accepts every layer.
        if ((triggerOnLayers.value & (1 << otherLayer)) == 0) return;
        if (explosionPrefab == null)
        {
            Debug.LogWarning("TipExplosionTrigger has no explosionPrefab assigned.");
            return;
        }
        Instantiate(explosionPrefab, point, Quaternion.identity);
    }
}
