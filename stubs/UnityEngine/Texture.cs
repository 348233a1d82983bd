// Stand-in of the Unity engine, written from the plug-in's calls: Texture, Texture2D and RenderTexture
// keeping their pixels, Graphics.Blit copying between them, and ImageConversion.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Bilinear = 1,
        Trilinear = 2
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2
    }

    public class Texture : Object
    {
        internal int w;
        internal int h;
        internal Color32[] pixels = new Color32[0];
        private TextureWrapMode wrapU = TextureWrapMode.Repeat;
        private TextureWrapMode wrapV = TextureWrapMode.Repeat;

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        public TextureWrapMode wrapMode
        {
            get => wrapU;
            set
            {
                wrapU = value;
                wrapV = value;
            }
        }

        public TextureWrapMode wrapModeU
        {
            get => wrapU;
            set => wrapU = value;
        }

        public TextureWrapMode wrapModeV
        {
            get => wrapV;
            set => wrapV = value;
        }

        internal override Object CloneObject()
        {
            Texture copy = (Texture)base.CloneObject();
            copy.pixels = (Color32[])pixels.Clone();
            return copy;
        }

        // The pixel nearest to (u, v), both 0 to 1 over the picture.
        internal Color32 Sample(float u, float v)
        {
            if (w == 0 || h == 0)
                return new Color32(0, 0, 0, 0);
            int x = Mathf.Clamp((int)(u * w), 0, w - 1);
            int y = Mathf.Clamp((int)(v * h), 0, h - 1);
            return pixels[y * w + x];
        }
    }

    public class Texture2D : Texture
    {
        private readonly TextureFormat format;
        private readonly bool mipChain;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("Texture dimensions must be positive.");
            w = width;
            h = height;
            format = textureFormat;
            this.mipChain = mipChain;
            pixels = new Color32[w * h];
            // A new texture starts grey and see-through, as Unity fills it.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(205, 205, 205, 205);
        }

        public int mipmapCount
        {
            get
            {
                if (!mipChain)
                    return 1;
                int n = 1, s = Math.Max(w, h);
                while (s > 1)
                {
                    s >>= 1;
                    n++;
                }
                return n;
            }
        }

        private void CheckReadable()
        {
            if (!readable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        // Only the full-size picture is kept; the smaller mip levels are made from it.
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0)
                return;
            if (colors == null || colors.Length != w * h)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data in the texture.");
            for (int i = 0; i < colors.Length; i++)
            {
                Color32 c = colors[i];
                // RGB24 keeps no alpha.
                if (format == TextureFormat.RGB24)
                    c.a = 255;
                pixels[i] = c;
            }
        }

        // Pixels live in memory here, so there is nothing to upload.
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        // After makeNoLongerReadable the pixels can no longer be read or written from scripts.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
                readable = false;
        }

        // Reads a block of the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            if (rt == null)
                throw new InvalidOperationException("ReadPixels was called with no active render texture.");
            int x0 = (int)source.x, y0 = (int)source.y, rw = (int)source.width, rh = (int)source.height;
            for (int y = 0; y < rh; y++)
            {
                for (int x = 0; x < rw; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.w || sy >= rt.h || dx < 0 || dy < 0 || dx >= w || dy >= h)
                        continue;
                    Color32 c = rt.pixels[sy * rt.w + sx];
                    if (format == TextureFormat.RGB24)
                        c.a = 255;
                    pixels[dy * w + dx] = c;
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        private RenderTexture(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color32[w * h];
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
                DestroyImmediate(temp);
        }
    }

    public static class Graphics
    {
        // Copies the source into the render texture, scaled to its size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null)
                throw new ArgumentNullException("dest");
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source != null ? source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h) : new Color32(0, 0, 0, 0);
        }
    }

    public static class ImageConversion
    {
        // The stand-in reads no compressed image files (the plug-in's pictures are not part of
        // it): it answers as Unity does for data it cannot read, leaving the texture as it was.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
                throw new ArgumentNullException("tex");
            return false;
        }
    }
}
