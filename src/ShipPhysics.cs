/*
 * Damps a 2D rigidbody's spin each physics step by a per-second factor raised to the step length,
 * so the decay per second stays the same whatever the step size.
 */
using UnityEngine;

/// <summary>
/// Applies uniform angular velocity decay.
/// </summary>
[RequireComponent(typeof(Rigidbody2D))]
public class ShipPhysics : MonoBehaviour
{
    [Header("Angular Damping")]
    [SerializeField, Range(0f, 1f)] private float angularDampingPerSecond = 0.85f;

    private Rigidbody2D rb;
    private bool initialised;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        initialised = rb != null;
    }

    private void FixedUpdate()
    {
        if(!initialised)
            return;

        // At 0.85 and a 0.02 s step this multiplies by about 0.9968, and fifty steps compound to
        // 0.85; 1 leaves spin untouched, 0 stops it.
        rb.angularVelocity *= Mathf.Pow(angularDampingPerSecond, Time.fixedDeltaTime);
    }
}
