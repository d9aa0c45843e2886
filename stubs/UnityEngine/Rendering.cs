// Stand-in for the Unity engine's rendering: plain holders of what the plugin sets and reads; nothing is drawn.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material[] materials { get; internal set; } = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // A box at the renderer's position, as large as its scale.
        public Bounds bounds => new(transform.position, transform.lossyScale);

        internal override void Copied() => materials = materials.Select(m => m.Copy()).ToArray();
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new();

        internal Material(string name, Shader shader)
        {
            this.name = name;
            this.shader = shader;
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True only for names already set on this material, unlike Unity, which answers from the
        /// properties its shader declares.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public Texture? GetTexture(string name) => _properties.GetValueOrDefault(name) as Texture;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public Color GetColor(string name) => _properties.GetValueOrDefault(name) is Color color ? color : default;
        public void SetColor(string name, Color value) => _properties[name] = value;

        internal Material Copy()
        {
            Material copy = new(name, shader);
            foreach (KeyValuePair<string, object> property in _properties)
                copy._properties.Add(property.Key, property.Value);
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new();

        /// <summary>
        /// Any name yields a shader, created and cached on first request, unlike Unity, whose
        /// Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader? Find(string name)
        {
            if (!Shaders.TryGetValue(name, out Shader? shader))
                Shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the PNG's size from its header into the texture; the pixels themselves are not needed here.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted, so JPEG bytes give false here, unlike Unity, which also
            // decodes JPEG.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature))
                return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public enum LightType
    {
        Spot,
        Point = 2
    }

    public enum LightShadows
    {
        None
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public float bounceIntensity { get; set; }
        public int cullingMask { get; set; }
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public static class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
