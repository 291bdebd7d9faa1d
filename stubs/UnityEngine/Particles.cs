// Stand-in for the Unity engine's particle systems: each module is plain data that writes
// through to its system; nothing is simulated or drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemAnimationRowMode { Custom, Random, MeshIndex }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { this.constant = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
        }

        public class Module { public bool enabled { get; set; } }

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; }
            /// <summary>
            /// Starts as transparent black here, where a new Unity particle system starts white.
            /// </summary>
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public int maxParticles { get; set; } = 1000;
        }

        public sealed class EmissionModule : Module { public MinMaxCurve rateOverTime { get; set; } }

        public sealed class ShapeModule : Module
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float angle { get; set; }
            public float radius { get; set; }
            public float length { get; set; }
        }

        public sealed class SizeOverLifetimeModule : Module { public MinMaxCurve size { get; set; } }
        public sealed class ColorOverLifetimeModule : Module { public MinMaxGradient color { get; set; } }
        public sealed class RotationOverLifetimeModule : Module { public MinMaxCurve z { get; set; } }

        public sealed class NoiseModule : Module
        {
            public MinMaxCurve strength { get; set; }
            public float frequency { get; set; }
            public MinMaxCurve scrollSpeed { get; set; }
            public bool damping { get; set; }
            public ParticleSystemNoiseQuality quality { get; set; }
        }

        public sealed class CollisionModule : Module
        {
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
            public int collidesWith { get; set; }
            public ParticleSystemCollisionQuality quality { get; set; }
            public MinMaxCurve dampen { get; set; }
            public MinMaxCurve bounce { get; set; }
            public MinMaxCurve lifetimeLoss { get; set; }
            public float radiusScale { get; set; }
        }

        public sealed class TextureSheetAnimationModule : Module
        {
            public ParticleSystemAnimationMode mode { get; set; }
            public int numTilesX { get; set; }
            public int numTilesY { get; set; }
            public ParticleSystemAnimationType animation { get; set; }
            public ParticleSystemAnimationRowMode rowMode { get; set; }
            public int rowIndex { get; set; }
            public MinMaxCurve frameOverTime { get; set; }
            public MinMaxCurve startFrame { get; set; }
            public int cycleCount { get; set; }
        }

        public class VelocityOverLifetimeModule : Module
        {
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class ForceOverLifetimeModule : VelocityOverLifetimeModule { }

        public sealed class LimitVelocityOverLifetimeModule : Module
        {
            public MinMaxCurve limit { get; set; }
            public MinMaxCurve limitX { get; set; }
            public MinMaxCurve limitY { get; set; }
            public MinMaxCurve limitZ { get; set; }
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule { enabled = true };
        /// <summary>
        /// Starts disabled with the Sphere shape, where a new Unity particle system has its shape
        /// module on with a cone.
        /// </summary>
        public ShapeModule shape { get; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public Module subEmitters { get; } = new Module();
        public Module trails { get; } = new Module();

        /// <summary>
        /// Starts false even with playOnAwake true, and nothing here reads playOnAwake. Unity would
        /// start such a system playing as soon as it is created.
        /// </summary>
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Sets only this system's flag, where Unity's Play also starts child particle systems.
        /// </summary>
        public void Play() { isPlaying = true; }
        /// <summary>
        /// withChildren and stopBehavior are both ignored, so child systems keep their state, where
        /// Unity's default also stops them.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { isPlaying = false; }
        // No particles are simulated, so there are none to clear.
        public void Clear(bool withChildren = true) { }
    }

    public sealed class ParticleSystemRenderer : Component
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        /// <summary>
        /// Starts at 0, where Unity's particle renderer starts at 0.5.
        /// </summary>
        public float maxParticleSize { get; set; }
        public float sortingFudge { get; set; }
        public Material sharedMaterial { get; set; }
    }
}
