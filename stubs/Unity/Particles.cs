// Stand-in for the Unity engine (UnityEngine): particle systems with the modules the plug-in
// sets, gradients and curves. A system counts its live particles; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale;
        public float lengthScale = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public float constant { get { return constantMax; } set { constantMin = constantMax = value; } }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        [Serializable]
        internal sealed class Settings
        {
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityX, velocityY, velocityZ;
            public bool colorEnabled;
            public MinMaxGradient colorOverLifetime = Color.white;
        }

        [SerializeField] private Settings _settings = new Settings();
        private readonly List<float> _ages = new List<float>();
        private float _owed;
        private bool _decided, _playing;

        public MainModule main { get { return new MainModule(_settings); } }
        public EmissionModule emission { get { return new EmissionModule(_settings); } }
        public ShapeModule shape { get { return new ShapeModule(_settings); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { return new VelocityOverLifetimeModule(_settings); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(_settings); } }

        public bool isPlaying { get { return _playing; } }
        public bool isEmitting { get { return _playing && _settings.emissionEnabled; } }
        public int particleCount { get { return _ages.Count; } }

        // Ages the live particles and emits rateOverTime a second while playing and emitting.
        internal void Step(float dt)
        {
            if (!_decided) { _decided = true; _playing = _settings.playOnAwake; }
            float life = _settings.startLifetime.constantMax;
            for (int i = _ages.Count - 1; i >= 0; i--)
                if ((_ages[i] += dt) >= life) _ages.RemoveAt(i);
            if (!isEmitting) { _owed = 0f; return; }
            _owed += _settings.rateOverTime.constantMax * dt;
            for (; _owed >= 1f; _owed -= 1f)
                if (_ages.Count < _settings.maxParticles) _ages.Add(0f);
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return s.gravityModifier; } set { s.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return s.simulationSpace; } set { s.simulationSpace = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.scalingMode; } set { s.scalingMode = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.emissionEnabled; } set { s.emissionEnabled = value; } }
            public MinMaxCurve rateOverTime { get { return s.rateOverTime; } set { s.rateOverTime = value; } }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.shapeEnabled; } set { s.shapeEnabled = value; } }
            public ParticleSystemShapeType shapeType { get { return s.shapeType; } set { s.shapeType = value; } }
            public float radius { get { return s.radius; } set { s.radius = value; } }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.velocityEnabled; } set { s.velocityEnabled = value; } }
            public ParticleSystemSimulationSpace space { get { return s.velocitySpace; } set { s.velocitySpace = value; } }
            public MinMaxCurve x { get { return s.velocityX; } set { s.velocityX = value; } }
            public MinMaxCurve y { get { return s.velocityY; } set { s.velocityY = value; } }
            public MinMaxCurve z { get { return s.velocityZ; } set { s.velocityZ = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get { return s.colorEnabled; } set { s.colorEnabled = value; } }
            public MinMaxGradient color { get { return s.colorOverLifetime; } set { s.colorOverLifetime = value; } }
        }
    }
}
