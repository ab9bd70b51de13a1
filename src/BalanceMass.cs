/*
 * On Awake, replaces the attached Rigidbody2D's mass with the matching BalanceConfig row; an empty
 * id, missing config, unknown id or missing rigidbody leaves the authored mass.
 */
using UnityEngine;

public class BalanceMass : MonoBehaviour
{
    [Tooltip("Mass row on BalanceConfig. Empty keeps the rigidbody mass.")]
    [SerializeField] string balanceId;

    void Awake()
    {
        if (string.IsNullOrEmpty(balanceId)) return;

        BalanceConfig config = BalanceConfig.Current;
        if (config == null || !config.Mass(balanceId, out float mass)) return;

        Rigidbody2D body = GetComponent<Rigidbody2D>();
        if (body == null)
        {
            Debug.LogWarning($"{name} has balance id {balanceId} and no rigidbody.", this);
            return;
        }

        body.mass = mass;
    }
}
