// Stand-in for the Unity engine's materials, shaders and textures, and the HD render pipeline's
// HDMaterial helpers. A material is a table of properties; nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static void SetSurfaceType(Material material, bool transparent)
        {
            if (material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
        }

        // Syncs the surface keyword with the surface property.
        public static void ValidateMaterial(Material material)
        {
            // Replaces all keywords with just this one or none. HDRP's ValidateMaterial sets up
            // many more keywords and properties from the material's settings.
            material.shaderKeywords = material.GetFloat("_SurfaceType") == 1f ? new[] { "_SURFACE_TYPE_TRANSPARENT" } : new string[0];
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    // The host makes the shaders that the game ships; Find looks among those made so far.
    public sealed class Shader : Object
    {
        readonly (string Name, ShaderPropertyType Type)[] _properties;

        public Shader(string name, params (string, ShaderPropertyType)[] properties) { this.name = name; _properties = properties; }
        public static Shader Find(string name) { return Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name); }
        public int GetPropertyCount() { return _properties.Length; }
        public string GetPropertyName(int index) { return _properties[index].Name; }
        public ShaderPropertyType GetPropertyType(int index) { return _properties[index].Type; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                ShaderPropertyType t = shader.GetPropertyType(i);
                // New values start as white, 0 or null by type, where Unity takes each property's
                // default from the shader source.
                _values[shader.GetPropertyName(i)] = t == ShaderPropertyType.Color ? Color.white : t == ShaderPropertyType.Texture ? null : (object)0f;
            }
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            shaderKeywords = (string[])source.shaderKeywords.Clone();
        }

        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public bool HasProperty(string n) { return _values.ContainsKey(n); }
        public Color GetColor(string n) { return _values.TryGetValue(n, out object v) && v is Color c ? c : default(Color); }
        public float GetFloat(string n) { return _values.TryGetValue(n, out object v) && v is float f ? f : 0f; }
        public Texture GetTexture(string n) { return _values.TryGetValue(n, out object v) ? v as Texture : null; }
        public void SetColor(string n, Color value) { Set(n, value); }
        public void SetFloat(string n, float value) { Set(n, value); }
        public void SetTexture(string n, Texture value) { Set(n, value); }
        void Set(string n, object value) { if (HasProperty(n)) _values[n] = value; }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { _pixels = new Color[width * height]; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixels(Color[] colors) { _pixels = colors; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
