using UnityEngine;

#pragma warning disable CS8618

/// <summary>
/// One ship's fuel tank: the delta-V it has left. Spent each physics step by what the live
/// thrusters of this assembly push against its current mass. The tanks are separate; each
/// ship pays from its own.
/// </summary>
[DefaultExecutionOrder(-100)] //settles the fuel before Thruster.FixedUpdate applies the throttle for the step
public class Fuel : MonoBehaviour
{
    /// <summary>The full tank, for the gauge. A fill past it raises it.</summary>
    public float Max { get; private set; }

    /// <summary>The delta-V on board.</summary>
    public float Current { get; private set; }

    public bool IsEmpty => Current <= 0f;

    /// <summary>How far the engines may burn this step, 0 through 1, set in FixedUpdate from the delta-V left against the step's cost.</summary>
    public float Throttle { get; private set; } = 1f;

    private Thruster[] thrusters;

    private ShipAssembly assembly;

    public void Initialise(float max)
    {
        // A negative capacity counts as empty, and the throttle starts at zero.
        Max = Mathf.Max(0f, max);
        Current = Max;
        Throttle = Max > 0f ? 1f : 0f;
    }

    /// <summary>Charges one burn's cost against this tank. Refuses a negative cost or one past what is on board, leaving the tank untouched.</summary>
    public bool Spend(float deltaV)
    {
        // On refusal the tank is left as it was; the caller decides what to do with the false.
        if(deltaV < 0f || deltaV > Current)
            return false;

        Current -= deltaV;
        return true;
    }

    /// <summary>Puts delta-V in the tank, raising Max with it when it goes past.</summary>
    public void Add(float deltaV)
    {
        if(deltaV <= 0f)
            return;

        Current += deltaV;

        if(Current > Max)
            Max = Current;
    }

    private void Awake()
    {
        thrusters = GetComponentsInChildren<Thruster>(true);
        assembly = GetComponent<ShipAssembly>();

        //without the assembly the burn has no mass to resolve, so the tank opens shut rather than spending a fallback figure
        if(assembly == null)
            Debug.LogWarning($"{name} has no ShipAssembly, so the fuel tank stays closed.");
    }

    private void FixedUpdate()
    {
        // Also clamps any negative remainder back to zero.
        if(Current <= 0f)
        {
            Current = 0f;
            Throttle = 0f;
            return;
        }

        //with no mass to resolve the burn against, the engines get no fuel
        float mass = assembly != null ? assembly.Mass : 0f;

        if(mass <= 0f)
        {
            Throttle = 0f;
            return;
        }

        float deltaV = 0f;

        //partial thrust levels count for what they consume
        float step = Time.fixedDeltaTime;

        for(int i = 0; i < thrusters.Length; i++)
        {
            var thruster = thrusters[i];

            if(thruster == null || !thruster.IsThrusting || thruster.Body == null)
                continue;

            //Only the parts that still belong to this assembly may spend its propellant,
            //and a part that broke off has dropped with its own mass, so charging it would undercount.
            if(!thruster.transform.IsChildOf(transform))
                continue;

            var part = thruster.Body.GetComponent<ShipComponent>();

            if(part != null && part.IsDetached)
                continue;

            // Each engine's burn in delta-V is force over mass times the step, then multiplied by
            // WorldScale.MetersPerUnit and WorldScale.MissionTime.
            deltaV += thruster.Force * thruster.Level / mass * step * WorldScale.MetersPerUnit * WorldScale.MissionTime;
        }

        if(deltaV <= 0f)
        {
            // When nothing burns the throttle resets to full, ready for the next step.
            Throttle = 1f;
            return;
        }

        if(deltaV >= Current)
        {
            // Example: 0.3 left against a 1.2 cost gives a throttle of 0.25, and the tank ends at
            // exactly zero.
            Throttle = Current / deltaV;
            Current = 0f;
            return;
        }

        Throttle = 1f;
        Current -= deltaV;
    }
}
