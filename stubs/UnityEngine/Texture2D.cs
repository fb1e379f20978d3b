// Stand-in for the engine's textures: a Texture2D holds real pixels, rows bottom-up as the
// engine stores them.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public abstract class Texture : Object
    {
        public abstract int width { get; }
        public abstract int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private int textureWidth;
        private int textureHeight;
        private Color32[] pixels;

        /// <summary>
        /// mipChain is ignored, so the texture always has a single level; in Unity a true value
        /// adds mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        public override int width => textureWidth;

        public override int height => textureHeight;

        internal void Resize(int width, int height)
        {
            textureWidth = width;
            textureHeight = height;
            pixels = new Color32[width * height];
            byte alpha = 255;
            for (int i = 0; i < pixels.Length; i++) pixels[i].a = alpha;
        }

        /// <summary>Pixels row by row from the bottom-left corner.</summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, pixels.Length);
            if (format == TextureFormat.RGB24)
            {
                for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
            }
        }

        public Color GetPixel(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(x, 0, textureWidth - 1) : ((x % textureWidth) + textureWidth) % textureWidth;
            y = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(y, 0, textureHeight - 1) : ((y % textureHeight) + textureHeight) % textureHeight;
            return pixels[y * textureWidth + x];
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Nothing is uploaded to a graphics device here: the pixels are the texture.
        }
    }
}
