using UnityEngine;

// Granted when the player gets close, and only then. The smudges on the hull
// read as something to go and fetch, not as something lying at arm's length.
public class FuelBarrel : MonoBehaviour
{
    [Tooltip("Added to the tank on collect, in the same 1:10 m/s as Fuel. 20000 reads as 2 000 m/s.")]
    [SerializeField] float deltaV = 20000f;

    /// <summary>
    /// A negative inspector value grants nothing rather than draining the tank.
    /// </summary>
    public float DeltaV => Mathf.Max(0f, deltaV);

    public void Grant()
    {
        // Looks up the player's ship at collect time, so a missing context only logs a warning and
        // the barrel grants nothing.
        ShipRig ship = Bootstrapper.Context != null ? Bootstrapper.Context.Ship : null;
        Fuel tank = ship != null ? ship.GetComponent<Fuel>() : null;
        if (tank == null)
        {
            Debug.LogWarning(name + " was collected, but there is no fuel tank to fill.", this);
            return;
        }

        tank.Add(DeltaV);
    }
}
