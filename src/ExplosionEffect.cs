/*
 * A self-destroying explosion. In Start it pushes nearby rigidbodies through Explosion.Trigger.
 * Over ringDuration it grows the ring sprite, fades its alpha, and drives the material's noise and
 * dissolve values, and the object is destroyed 0.1 s after the ring ends.
 */
using UnityEngine;

public class ExplosionEffect : MonoBehaviour
{
    [Header("Force")]
    [SerializeField] float radius = 2.5f;
    [SerializeField] float forceAtCenter = 30f;
    [SerializeField] float forceAtEdge = 0f;
    [SerializeField] LayerMask affectLayers = ~0;

    [Header("Visual - Sprite")]
    [SerializeField] SpriteRenderer ringVisual;
    [SerializeField] float ringDuration = 0.35f;
    [SerializeField] float ringMaxScale = 4f;

    [Header("Visual - Noise")]
    [SerializeField] float noiseStrengthMax = 0.08f;
    [SerializeField] float noiseScrollSpeed = 5f;
    [SerializeField] float noiseScale = 10f;

    float ringTimer;
    Color ringStartColor;
    Material ringMaterial;

    static readonly int NoiseStrengthId = Shader.PropertyToID("_NoiseStrength");
    static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
    static readonly int NoiseTimeId = Shader.PropertyToID("_NoiseTime");
    static readonly int DissolveId = Shader.PropertyToID("_Dissolve");

    void Awake()
    {
        // Any scale on the prefab root is discarded; only the ring sprite is scaled, frame by
        // frame.
        transform.localScale = Vector3.one;

        if (ringVisual == null) return;

        ringStartColor = ringVisual.color;
        // Reading material gives this renderer its own instance, so the values set here affect
        // only this explosion.
        ringMaterial = ringVisual.material;
        ringMaterial.SetFloat(NoiseScaleId, noiseScale);
        ringMaterial.SetFloat(NoiseStrengthId, noiseStrengthMax);
        ringMaterial.SetFloat(NoiseTimeId, 0f);
        ringMaterial.SetFloat(DissolveId, 0f);
    }

    void Start()
    {
        Explosion.Trigger(transform.position, radius, forceAtCenter, forceAtEdge, affectLayers);
        Destroy(gameObject, ringDuration + 0.1f);
    }

    void Update()
    {
        if (ringVisual == null || ringMaterial == null) return;

        ringTimer += Time.deltaTime;
        // t runs from 0 to 1 over ringDuration: at 0.175 s of 0.35 s, t is 0.5, and the scale is
        // 2.05 with the default maximum of 4.
        float t = Mathf.Clamp01(ringTimer / ringDuration);

        float scale = Mathf.Lerp(0.1f, ringMaxScale, t);
        ringVisual.transform.localScale = new Vector3(scale, scale, 1f);

        Color c = ringStartColor;
        c.a = Mathf.Lerp(ringStartColor.a, 0f, t);
        ringVisual.color = c;

        // Squaring t keeps the noise strong early on: at t 0.5 it is still 75% of the maximum.
        float noiseStrength = Mathf.Lerp(noiseStrengthMax, 0f, t * t);
        ringMaterial.SetFloat(NoiseStrengthId, noiseStrength);
        ringMaterial.SetFloat(NoiseTimeId, ringTimer * noiseScrollSpeed);
        ringMaterial.SetFloat(DissolveId, t);
    }

    void OnDestroy()
    {
        // The renderer's own material copy is not freed with the object.
        if (ringMaterial != null) Destroy(ringMaterial);
    }
}
