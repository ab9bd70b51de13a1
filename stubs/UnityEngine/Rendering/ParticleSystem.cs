// Plain stand-in for the Unity engine: ParticleSystem. Play/Stop set isPlaying; the modules
// are views on one settings holder, so what is set through them is kept. No particles move.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal class Settings
        {
            public float duration = 5f, gravityModifier, rateOverTime = 10f;
            public bool loop = true, playOnAwake = true, colorEnabled, sizeEnabled, noiseEnabled, noiseDamping = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, sizeOverLifetime = 1f;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white;
            public float noiseStrength = 1f, noiseFrequency = 0.5f, noiseScrollSpeed;
        }

        [SerializeField] internal Settings settings = new Settings();
        [NonSerialized] bool playing;

        public bool isPlaying => playing;

        // playOnAwake: a system in the scene starts playing at once.
        internal override void OnAttached() => playing = settings.playOnAwake && !gameObject.IsAsset;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            playing = true;
            if (withChildren) foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>()) child.playing = true;
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored, since no particles exist to clear; in Unity,
        /// StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (withChildren) foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>()) child.playing = false;
        }

        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(settings);
        public NoiseModule noise => new NoiseModule(settings);

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            /// <summary>
            /// This setter and the other float-backed ones (rateOverTime, noise strength,
            /// scrollSpeed) keep only value.constant, so a curve or two-constant setting reads back
            /// as a plain constant; Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value.constant; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value.constant; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }

        public struct NoiseModule
        {
            readonly Settings s;
            internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value.constant; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScrollSpeed; set => s.noiseScrollSpeed = value.constant; }
            public bool damping { get => s.noiseDamping; set => s.noiseDamping = value; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public float constant { get => constantMax; set => constantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }

            public Color color { get => colorMax; set => colorMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }
}
