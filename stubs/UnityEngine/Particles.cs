// Stand-in of the Unity engine, written from the plug-in's calls: ParticleSystem with its modules
// (handles onto the system's values, as in Unity), curves and gradients. Nothing is simulated.
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    public enum ParticleSystemScalingMode
    {
        Local = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet = 0
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0
    }

    public enum ParticleSystemSortMode
    {
        None = 0
    }

    public enum ParticleSystemOverlapAction
    {
        Ignore = 0,
        Kill = 1
    }

    public sealed class AnimationCurve
    {
        private readonly float[] times;
        private readonly float[] values;
        private readonly bool eased;

        private AnimationCurve(float[] times, float[] values, bool eased)
        {
            this.times = times;
            this.values = values;
            this.eased = eased;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd }, false);

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new[] { timeStart, timeEnd }, new[] { valueStart, valueEnd }, true);
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public sealed class Gradient
    {
        private GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // This stub accepts any number of keys; Unity's Gradient allows at most eight color
            // keys and eight alpha keys.
            this.colorKeys = colorKeys.OrderBy(k => k.time).ToArray();
            this.alphaKeys = alphaKeys.OrderBy(k => k.time).ToArray();
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public sealed class ParticleSystem : Component
    {
        private bool playing = true;
        private float duration = 5f;
        private bool loop = true;
        private MinMaxCurve startLifetime = 5f;
        private MinMaxCurve startSpeed = 5f;
        private MinMaxCurve startSize = 1f;
        private MinMaxCurve startRotation = 0f;
        private MinMaxGradient startColor = Color.white;
        private MinMaxCurve gravityModifier = 0f;
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        private ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        private int maxParticles = 1000;
        private bool emissionOn = true;
        private MinMaxCurve rateOverTime = 10f;
        private bool shapeOn = true;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float shapeAngle = 25f;
        private float shapeRadius = 1f;
        private Vector3 shapeRotation;
        private bool sizeOn;
        private MinMaxCurve sizeCurve = 1f;
        private bool colorOn;
        private MinMaxGradient colorGradient = Color.white;
        private bool sheetOn;
        private int tilesX = 1;
        private int tilesY = 1;
        private ParticleSystemAnimationType sheetAnimation;
        private MinMaxCurve frameOverTime = 0f;
        private int cycleCount = 1;
        private bool triggerOn;
        private Component[] triggerColliders = new Component[6];
        private ParticleSystemOverlapAction inside;
        private ParticleSystemOverlapAction outside;
        private ParticleSystemOverlapAction enter;
        private ParticleSystemOverlapAction exit;

        // Unity gives a particle system its renderer.
        internal override void OnAdded() => go.Require<ParticleSystemRenderer>();

        internal override Object CloneObject()
        {
            ParticleSystem copy = (ParticleSystem)base.CloneObject();
            copy.triggerColliders = (Component[])triggerColliders.Clone();
            return copy;
        }

        /// <summary>
        /// Only this system is marked as playing; in Unity, Play() also plays the child systems by
        /// default.
        /// </summary>
        public void Play() => playing = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (withChildren)
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                    child.playing = false;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public TriggerModule trigger => new TriggerModule(this);

        public struct MinMaxCurve
        {
            private readonly float min;
            private readonly float max;
            private readonly AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                min = constant;
                max = constant;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                min = multiplier;
                max = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private readonly Color min;
            private readonly Color max;
            private readonly Gradient gradient;

            public MinMaxGradient(Color color)
            {
                min = color;
                max = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this.min = min;
                this.max = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                min = Color.white;
                max = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public MinMaxCurve startRotation { get => ps.startRotation; set => ps.startRotation = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.gravityModifier; set => ps.gravityModifier = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.scalingMode; set => ps.scalingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.shapeOn; set => ps.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeType; set => ps.shapeType = value; }
            public float angle { get => ps.shapeAngle; set => ps.shapeAngle = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
            public Vector3 rotation { get => ps.shapeRotation; set => ps.shapeRotation = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.sizeOn; set => ps.sizeOn = value; }
            public MinMaxCurve size { get => ps.sizeCurve; set => ps.sizeCurve = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.colorOn; set => ps.colorOn = value; }
            public MinMaxGradient color { get => ps.colorGradient; set => ps.colorGradient = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem ps;

            internal TextureSheetAnimationModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.sheetOn; set => ps.sheetOn = value; }
            public int numTilesX { get => ps.tilesX; set => ps.tilesX = value; }
            public int numTilesY { get => ps.tilesY; set => ps.tilesY = value; }
            public ParticleSystemAnimationType animation { get => ps.sheetAnimation; set => ps.sheetAnimation = value; }
            public MinMaxCurve frameOverTime { get => ps.frameOverTime; set => ps.frameOverTime = value; }
            public int cycleCount { get => ps.cycleCount; set => ps.cycleCount = value; }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem ps;

            internal TriggerModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.triggerOn; set => ps.triggerOn = value; }
            public ParticleSystemOverlapAction inside { get => ps.inside; set => ps.inside = value; }
            public ParticleSystemOverlapAction outside { get => ps.outside; set => ps.outside = value; }
            public ParticleSystemOverlapAction enter { get => ps.enter; set => ps.enter = value; }
            public ParticleSystemOverlapAction exit { get => ps.exit; set => ps.exit = value; }
            public int maxColliderCount => ps.triggerColliders.Length;

            public Component GetCollider(int index) => ps.triggerColliders[index];

            public void SetCollider(int index, Component collider) => ps.triggerColliders[index] = collider;
        }
    }
}
