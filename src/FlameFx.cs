/*
 * Builds a layered orange muzzle flame under a weapon object and silences the object's own
 * particle systems. Build finds the first child particle system that has a material, creates a
 * holder child, and calls BuildLayer once for each of three Layer presets. BuildLayer sets up a
 * new particle system and gets its material from MakeMaterial, which either copies the found
 * material or makes an HDRP/Unlit one textured by Blob. Static state is shared across calls: the
 * IDs of silenced systems (queried through IsHiddenVanilla), the cached Blob texture, and a flag
 * that lets LogShader run only once. Because the holder carries a fixed name, a second Build on
 * the same root does nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
namespace BoltActionCrits
{
    /// <summary>
    /// Replaces a weapon's vanilla muzzle particle effects with a layered orange flame
    /// built from particle systems that travel, fade and optionally collide with the world.
    /// </summary>
    internal static class FlameFx
    {
        /// <summary>
        /// Child name that marks a root as already processed; Build looks for it before doing any
        /// work.
        /// </summary>
        internal const string HolderName = "Pelmetix_OrangeFlame";

        /// <summary>
        /// Soft round texture made once by Blob and reused by every fallback material.
        /// </summary>
        static Texture2D _blob;
        //  Instance IDs of vanilla particle systems whose emission was turned off.
        static readonly HashSet<int> HiddenVanilla = new HashSet<int>();
        /// <summary>
        /// Set when the first template material is logged, so LogShader runs at most once for the
        /// whole process, not once per weapon.
        /// </summary>
        static bool _loggedMaterial;
        /// <summary>
        /// A null system gives false. Matching is by instance ID, so this holds only for the exact
        /// objects Build silenced.
        /// </summary>
        internal static bool IsHiddenVanilla(ParticleSystem ps) => ps != null && HiddenVanilla.Contains(ps.GetInstanceID());
        /// <summary>
        /// Per-layer tuning. Reach is a fraction of the reach passed to Build, Life is particle
        /// lifetime in seconds, Size is the target size, Rate is particles per second and Angle is
        /// the cone angle in degrees. Rise is negated into the gravity modifier, and a Noise of
        /// zero leaves the noise module off.
        /// </summary>
        struct Layer
        {
            public string Name;
            public Color Col;
            public float Reach;
            public float Life;
            public float Size;
            public float Rate;
            public float Angle;
            public float Rise;
            public float Noise;
            public Layer(string n, Color c, float reach, float life, float size, float rate, float angle, float rise, float noise)
            {
                Name = n; Col = c; Reach = reach; Life = life; Size = size;
                Rate = rate; Angle = angle; Rise = rise; Noise = noise;
            }
        }

        /// <summary>Muzzle flame: three particle layers using a copy of the first vanilla particle material found (HDRP/Unlit fallback otherwise); the vanilla particle systems stop emitting once at least one layer is built. stopAtWalls enables world collision when the Default/Room/Colliders/Terrain/Railing layer mask is non-empty.</summary>
        internal static void Build(GameObject root, float reach, float glow, bool stopAtWalls)
        {
            // A null root or an existing holder returns at once, so calling Build twice on one
            // weapon does not stack two flames.
            if (root == null || root.transform.Find(HolderName) != null)
            {
                return;
            }
            // Inactive children are included, so hidden effects are found here and silenced later
            // too.
            ParticleSystem[] psAll = root.GetComponentsInChildren<ParticleSystem>(true);
            Material src = null;
            ParticleSystem template = null;
            ParticleSystemRenderer templateRenderer = null;
            // Only the first system whose renderer has a shared material becomes the template; the
            // src == null test skips every later match.
            foreach (ParticleSystem p in psAll)
            {
                ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                if (src == null && r != null && r.sharedMaterial != null)
                {
                    src = r.sharedMaterial;
                    template = p;
                    templateRenderer = r;
                }
            }
            // The holder sits at the root's origin with identity rotation and scale and takes the
            // root's layer, so the layer cones emit along the root's local forward axis.
            GameObject holder = new GameObject(HolderName);
            holder.layer = root.layer;
            holder.transform.SetParent(root.transform, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;
            // Layers run from a bright narrow core to dark wide tips; each later one reaches
            // further, lives longer, starts larger and spreads wider.
            Layer[] layers = new Layer[]
            {
                new Layer("Core", new Color(1f, 0.82f, 0.45f), 0.55f, 0.26f, 0.55f, 170f, 2f, 0.05f, 0.05f),
                new Layer("Body", new Color(1f, 0.42f, 0.07f), 0.90f, 0.40f, 1.60f, 230f, 4f, 0.12f, 0.30f),
                new Layer("Tips", new Color(0.85f, 0.16f, 0.02f), 1.00f, 0.48f, 2.40f, 120f, 5.5f, 0.25f, 0.45f),
            };
            int built = 0;
            foreach (Layer l in layers)
            {
                // A layer that throws is logged and skipped, and the others stay. If MakeMaterial
                // finds neither a template nor the HDRP/Unlit shader, all three layers fail this
                // way.
                try
                {
                    BuildLayer(holder, l, reach, glow, stopAtWalls, src, template, templateRenderer);
                    built++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Flame visual] layer " + l.Name + " failed: " + e.Message);
                }
            }
            // With no layer built, the empty holder is destroyed and the vanilla effects keep
            // playing untouched.
            if (built == 0)
            {
                UnityEngine.Object.Destroy(holder);
                return;
            }
            // Vanilla systems are silenced only after a successful build. Each one has its
            // emission turned off and its live particles cleared, and its ID is recorded for
            // IsHiddenVanilla.
            foreach (ParticleSystem p in psAll)
            {
                if (p == null)
                {
                    continue;
                }
                HiddenVanilla.Add(p.GetInstanceID());
                ParticleSystem.EmissionModule em = p.emission;
                em.enabled = false;
                p.Clear(false);
            }
            Plugin.Log.LogInfo("[Flame visual] orange flame built: " + built + " layers, reach " + reach.ToString("0.0") + " m, material from " + (src != null ? "'" + src.name + "' (" + (src.shader != null ? src.shader.name : "?") + ")" : "HDRP/Unlit fallback") + ", stops at walls " + stopAtWalls + ".");
        }
        static void BuildLayer(GameObject holder, Layer l, float reach, float glow, bool stopAtWalls, Material template, ParticleSystem templatePs, ParticleSystemRenderer templateRenderer)
        {
            GameObject go = new GameObject("Pelmetix_OrangeFlame_" + l.Name);
            go.layer = holder.layer;
            go.transform.SetParent(holder.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The duration can't be changed while a system is playing, so the new system is
            // stopped and cleared before the main module is edited.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Distance in metres this layer should cover; for example, a reach of 4 on Body gives
            // 3.6.
            float speedToReach = reach * l.Reach;
            ParticleSystem.MainModule m = ps.main;
            m.duration = 1f;
            m.loop = true;
            // With playOnAwake off, the layer emits only once Play is called on it.
            m.playOnAwake = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(l.Life);
            // Speed is distance over lifetime, randomised between 92% and 100%. For Body with a
            // reach of 4, 3.6 / 0.40 = 9, so particles start at 8.28 to 9 m/s before gravity and
            // noise act.
            m.startSpeed = new ParticleSystem.MinMaxCurve(speedToReach / l.Life * 0.92f, speedToReach / l.Life);
            // Particles start at 30% of Size, and the size-over-lifetime curve scales them from
            // there.
            m.startSize = new ParticleSystem.MinMaxCurve(l.Size * 0.30f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831f);
            m.startColor = new ParticleSystem.MinMaxGradient(l.Col);
            // Negative gravity makes particles drift upward, and the outer layers rise more.
            m.gravityModifier = new ParticleSystem.MinMaxCurve(-l.Rise);
            // World space leaves emitted particles behind as the weapon moves, so the flame
            // trails.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.scalingMode = ParticleSystemScalingMode.Local;
            // Body, at 230 per second living 0.40 s, keeps about 92 particles alive, well under
            // this cap.
            m.maxParticles = 400;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(l.Rate);
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = l.Angle;
            // The small radius makes every layer start from nearly a point at the muzzle.
            sh.radius = 0.04f;
            ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // The multiplier times the curve gives 1 at birth, 3.33 at 85% of life and 0.5 at
            // death. For Tips, the start size of 0.72 grows to 2.4 and then falls to 0.36.
            sz.size = new ParticleSystem.MinMaxCurve(3.3333333f, new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.55f, 0.85f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0.15f)));
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // Multiplies the start colour: white at birth keeps the layer's colour, which then
            // shifts warmer. Alpha goes from 0.9 to 0.75 at 60% of life and reaches 0 at death, so
            // particles fade out rather than vanish.
            col.color = new ParticleSystem.MinMaxGradient(new Gradient { colorKeys = new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.7f, 0.5f), 1f) }, alphaKeys = new GradientAlphaKey[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.75f, 0.6f), new GradientAlphaKey(0f, 1f) } });
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Each particle gets a random spin between -3 and 3 radians per second.
            rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            // All three presets have noise. Core's 0.05 barely wobbles, while Tips at 0.45
            // flickers visibly.
            if (l.Noise > 0f)
            {
                ParticleSystem.NoiseModule no = ps.noise;
                no.enabled = true;
                no.strength = new ParticleSystem.MinMaxCurve(l.Noise);
                no.frequency = 1.4f;
                no.scrollSpeed = new ParticleSystem.MinMaxCurve(1.5f);
                no.damping = true;
                no.quality = ParticleSystemNoiseQuality.Low;
            }
            if (stopAtWalls)
            {
                // Names missing from the project add no bits. If none exist the mask is 0 and
                // collision stays off.
                int mask = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain", "Railing");
                if (mask != 0)
                {
                    ParticleSystem.CollisionModule co = ps.collision;
                    co.enabled = true;
                    co.type = ParticleSystemCollisionType.World;
                    co.mode = ParticleSystemCollisionMode.Collision3D;
                    co.collidesWith = mask;
                    // A hit removes 60% of a particle's speed, bounces it very little and costs it
                    // 35% of its lifetime, so the flame dies quickly against a wall. A radius
                    // scale of 0.25 lets large particles get close to surfaces.
                    co.quality = ParticleSystemCollisionQuality.Medium;
                    co.dampen = new ParticleSystem.MinMaxCurve(0.6f);
                    co.bounce = new ParticleSystem.MinMaxCurve(0.05f);
                    co.lifetimeLoss = new ParticleSystem.MinMaxCurve(0.35f);
                    co.radiusScale = 0.25f;
                }
            }
            // Copies grid sheet animation from the template, so a material holding a sprite grid
            // is sampled one tile at a time. The fallback material has no template, so it gets
            // none.
            if (templatePs != null)
            {
                ParticleSystem.TextureSheetAnimationModule t = templatePs.textureSheetAnimation;
                if (t.enabled && t.mode == ParticleSystemAnimationMode.Grid)
                {
                    ParticleSystem.TextureSheetAnimationModule st = ps.textureSheetAnimation;
                    st.enabled = true;
                    st.mode = ParticleSystemAnimationMode.Grid;
                    st.numTilesX = t.numTilesX;
                    st.numTilesY = t.numTilesY;
                    st.animation = t.animation;
                    st.rowMode = t.rowMode;
                    st.rowIndex = t.rowIndex;
                    st.frameOverTime = t.frameOverTime;
                    st.startFrame = t.startFrame;
                    st.cycleCount = t.cycleCount;
                }
            }
            // AddComponent<ParticleSystem> also adds this renderer, so it is never null here.
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // The cap is a fraction of the viewport size, so 2 lets a particle grow to twice the
            // screen.
            pr.maxParticleSize = 2f;
            // Copying the template's sorting fudge keeps the flame in the same sort order the
            // vanilla effect had.
            pr.sortingFudge = templateRenderer != null ? templateRenderer.sortingFudge : 0f;
            // Each layer gets its own material, since every layer has a different tint.
            pr.sharedMaterial = MakeMaterial(template, l.Col, glow, l.Name);
        }
        static Material MakeMaterial(Material template, Color c, float glow, string name)
        {
            Material mat;
            if (template != null)
            {
                // Working on a copy leaves the original shared material, and every other user of
                // it, unchanged.
                mat = new Material(template);
                if (!_loggedMaterial)
                {
                    _loggedMaterial = true;
                    LogShader(template);
                }
            }
            else
            {
                // The fallback is a transparent HDRP unlit material, with a blend mode set where
                // the shader offers one.
                Shader shader = Shader.Find("HDRP/Unlit");
                if (shader == null)
                {
                    // Caught in Build, which logs the failure and skips this layer.
                    throw new Exception("no flame material available");
                }
                mat = new Material(shader);
                HDMaterial.SetSurfaceType(mat, true);
                if (mat.HasProperty("_BlendMode"))
                {
                    mat.SetFloat("_BlendMode", 1f);
                }
                Texture2D tex = Blob();
                // The blob texture is set under whichever of these property names the shader has.
                foreach (string texProp in new string[] { "_UnlitColorMap", "_MainTex" })
                {
                    if (mat.HasProperty(texProp))
                    {
                        mat.SetTexture(texProp, tex);
                    }
                }
                // Lets HDRP refresh the material's keywords and passes after its surface settings
                // change.
                HDMaterial.ValidateMaterial(mat);
            }
            mat.name = "Pelmetix_OrangeFlame_" + name + "_Mat";
            // The material is hidden and not saved, but is freed when unused assets are unloaded
            // once the weapon that uses it is gone.
            mat.hideFlags = HideFlags.HideAndDontSave & ~HideFlags.DontUnloadUnusedAsset;
            string[] colorProps = new string[] { "_UnlitColor", "_BaseColor", "_Color", "_TintColor" };
            foreach (string colorProp in colorProps)
            {
                if (mat.HasProperty(colorProp))
                {
                    Color cur = mat.GetColor(colorProp);
                    // The tint replaces RGB but keeps the existing alpha, unless that alpha is
                    // zero or less; then it becomes 1 so the flame stays visible.
                    mat.SetColor(colorProp, new Color(c.r, c.g, c.b, cur.a <= 0f ? 1f : cur.a));
                }
            }
            if (mat.HasProperty("_EmissiveColor"))
            {
                Color cur = mat.GetColor("_EmissiveColor");
                // Emission is the layer colour times the brightest channel of the existing
                // emissive colour times glow. For example, an existing (2, 1, 0.5) with glow 1.5
                // on Core gives a peak of 2 and an emission of (3, 2.46, 1.35). A black emission
                // uses a peak of 1.
                float peak = Mathf.Max(cur.r, Mathf.Max(cur.g, cur.b));
                if (peak <= 0f)
                {
                    peak = 1f;
                }
                mat.SetColor("_EmissiveColor", new Color(c.r * peak * glow, c.g * peak * glow, c.b * peak * glow, cur.a));
            }
            return mat;
        }
        /// <summary>
        /// Logs the template's shader name, its keywords and each property. Colours, floats, ranges
        /// and texture names are written with their values, and other types by name only. Any
        /// failure becomes a warning and does not stop the build.
        /// </summary>
        static void LogShader(Material t)
        {
            try
            {
                Shader sh = t.shader;
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[Flame visual] template material '" + t.name + "' shader '" + (sh != null ? sh.name : "?") + "' keywords [" + string.Join(",", t.shaderKeywords) + "] props:");
                if (sh != null)
                {
                    for (int i = 0; i < sh.GetPropertyCount(); i++)
                    {
                        string n = sh.GetPropertyName(i);
                        ShaderPropertyType ty = sh.GetPropertyType(i);
                        sb.Append(' ').Append(n);
                        if (ty == ShaderPropertyType.Color && t.HasProperty(n))
                        {
                            sb.Append('=').Append(t.GetColor(n));
                        }
                        else if ((ty == ShaderPropertyType.Float || ty == ShaderPropertyType.Range) && t.HasProperty(n))
                        {
                            sb.Append('=').Append(t.GetFloat(n));
                        }
                        else if (ty == ShaderPropertyType.Texture && t.HasProperty(n))
                        {
                            Texture tx = t.GetTexture(n);
                            sb.Append('=').Append(tx != null ? tx.name : "none");
                        }
                    }
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Flame visual] shader log failed: " + e.Message);
            }
        }
        /// <summary>
        /// Built once and then cached. Alpha is the square of one minus the distance from the
        /// centre, in a -1 to 1 space, times a Perlin factor of about 0.65 to 1. The result is
        /// solid in the middle and zero at the edges and corners.
        /// </summary>
        static Texture2D Blob()
        {
            if (_blob != null)
            {
                return _blob;
            }
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float noise = (Mathf.PerlinNoise(x * 0.15f, y * 0.15f) * 0.35f + 0.65f);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * noise;
                    px[y * 64 + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            // Uploads the pixels and drops the CPU copy, so the texture can't be read or written
            // from script afterwards.
            t.Apply(false, true);
            t.hideFlags = HideFlags.HideAndDontSave;
            _blob = t;
            return t;
        }
    }
}
