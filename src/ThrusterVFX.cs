/*
 * Builds a short, fading flame out of a particle system and switches it on or off each frame from
 * the nearest Thruster in its parents, or from a Sputter when there is no Thruster. Awake finds
 * both sources and applies the serialized shape. Use lets other code swap the material and shape
 * later, reapplying them and clearing particles already emitted. If both sources exist, the
 * Thruster wins.
 */
using UnityEngine;

/// <summary>
/// Drives one flame plume from its own thruster, or from a sputter where there is none.
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public class ThrusterVFX : MonoBehaviour
{
    [Header("Material")]
    [SerializeField] private Material  flameMaterial;

    [Header("Flame Shape")]
    [SerializeField] private float emissionRate = 200f;
    [SerializeField] private float lifetime     = 0.08f;
    [SerializeField] private float startSpeed   = 0.8f;
    [SerializeField] private float startSize    = 0.18f;
    [SerializeField] private float coneAngle    = 30f;

    ParticleSystem ps;
    Thruster thruster;

    // Debris has no Thruster; a Sputter lights its plume instead.
    Sputter sputter;

    void Awake()
    {
        ps = GetComponent<ParticleSystem>();
        thruster = GetComponentInParent<Thruster>();
        sputter  = GetComponentInParent<Sputter>();
        Configure();
    }

    /// <summary>Retunes the plume from code and clears what is already emitted.</summary>
    public void Use(Material material, float rate, float life, float speed, float size)
    {
        flameMaterial = material;
        emissionRate  = rate;
        lifetime      = life;
        startSpeed    = speed;
        startSize     = size;
        // If Use runs before Awake, the particle system is still unset, so the values are only
        // stored and Awake's Configure applies them later.
        if (ps == null) return;
        Configure();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    void Configure()
    {
        var main      = ps.main;
        main.loop               = true;
        // Update decides when the plume plays, so it must not start on its own.
        main.playOnAwake        = false;
        main.gravityModifier    = 0f;
        // Local space makes emitted particles move with the nozzle instead of trailing behind in
        // the world.
        main.simulationSpace    = ParticleSystemSimulationSpace.Local;
        // Each value becomes a random range below its setting: with lifetime 0.08, particles live
        // 0.048 to 0.08 seconds. Speed ranges from 30% to 100% of its setting and size from 40% to
        // 100%.
        main.startLifetime      = new ParticleSystem.MinMaxCurve(lifetime * 0.6f, lifetime);
        main.startSpeed         = new ParticleSystem.MinMaxCurve(startSpeed * 0.3f, startSpeed);
        main.startSize          = new ParticleSystem.MinMaxCurve(startSize * 0.4f, startSize);
        main.startColor         = new ParticleSystem.MinMaxGradient(
                                      new Color(1f, 0.95f, 0.6f),
                                      new Color(1f, 0.5f, 0.1f));

        var emission            = ps.emission;
        emission.rateOverTime   = emissionRate;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 1f, 0.8f), 0f),
                new GradientColorKey(new Color(1f, 0.5f, 0.1f), 0.4f),
                new GradientColorKey(new Color(0.6f, 0.1f, 0f), 1f)
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0.8f, 0.3f),
                new GradientAlphaKey(0f, 1f)
            });
        col.color = new ParticleSystem.MinMaxGradient(grad);

        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // Size runs from 0.2 of start size at birth, up to full size at 30% of lifetime, then down
        // to 0.3 at death.
        sol.size    = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(
                new Keyframe(0f, 0.2f, 0f, 4f),
                new Keyframe(0.3f, 1f, 0f, 0f),
                new Keyframe(1f, 0.3f, -2f, 0f)));

        var noise           = ps.noise;
        noise.enabled       = true;
        noise.strength      = 0.25f;
        noise.frequency     = 3f;
        noise.scrollSpeed   = 1.5f;
        noise.damping       = true;

        var rend            = GetComponent<ParticleSystemRenderer>();
        rend.renderMode     = ParticleSystemRenderMode.Billboard;
        if (flameMaterial != null)
            rend.material = flameMaterial;
    }

    void Update()
    {
        bool lit;
        if (thruster != null)
        {
            lit = thruster.IsThrusting;
        }
        else if (sputter != null)
        {
            lit = sputter.Lit;
        }
        else
        {
            // With neither source, the plume is left in whatever state it already has.
            return;
        }

        // Play and Stop are called only when the state changes. Stop without arguments halts
        // emission but lets live particles finish.
        if (lit && !ps.isPlaying) ps.Play();
        if (!lit && ps.isPlaying) ps.Stop();
    }
}
