using UnityEngine;

/// <summary>
/// One player-owned spacecraft made of separate rigidbody blocks.
/// </summary>
public class ShipRig : MonoBehaviour
{
    [Header("Camera")]
    [SerializeField] private Transform cameraAnchor;

    [Tooltip("Camera switches to its alternate balance once all of these have broken.")]
    [SerializeField] private FixedJoint2D[] cameraSwitchJoints;

    /// <summary>
    /// Only one rig is steered at a time; thrusters under any other rig stay idle unless given an
    /// outside burn.
    /// </summary>
    public static ShipRig Controlled { get; private set; }
    public Transform CameraAnchor   => cameraAnchor;
    public FixedJoint2D[] CameraSwitchJoints => cameraSwitchJoints;

    /// <summary>No one is steered at scene start or after play mode exits.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => Controlled = null;

    /// <summary>
    /// Makes this the spacecraft being steered.
    /// </summary>
    public void TakeControl() => Controlled = this;

    public void Launch(Vector2 velocity)
    {
        // A zero launch leaves the blocks' current velocities alone rather than stopping them.
        if (velocity == Vector2.zero) return;
        // Every block gets the same velocity, inactive children included, so the ship leaves as
        // one piece.
        foreach (Rigidbody2D rb in GetComponentsInChildren<Rigidbody2D>(true))
            rb.velocity = velocity;
    }
}
