// Stand-in for Unity's rendering objects: Camera, Light, particle force fields and textures (pixels kept in memory).
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
    }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>A field pushing particles away; endRange is its reach.</summary>
    public sealed class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        internal readonly int m_width, m_height;
        internal Color32[] m_pixels;
        internal bool m_readable = true;

        /// <summary>
        /// textureFormat and mipChain are ignored: pixels are always kept as Color32, and no
        /// mipmaps exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[width * height];
        }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                for (int i = 0; i < _white.m_pixels.Length; i++) _white.m_pixels[i] = new Color32(255, 255, 255, 255);
                return _white;
            }
        }

        /// <summary>Pixels row by row from the bottom.</summary>
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32: wrong number of pixels");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>RGBA32 bytes, rows from the bottom.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            Readable();
            if (data.Length < m_pixels.Length * 4) throw new ArgumentException("LoadRawTextureData: not enough data");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        /// <summary>
        /// Apply only checks readability and may clear it, and it ignores updateMipmaps; Unity's
        /// Apply also copies the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            Readable();
            if (makeNoLongerReadable) m_readable = false;
        }

        private void Readable()
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }
    }
}
