// Stand-in for the Unity engine: textures that really hold pixels (Texture2D, RenderTexture), Graphics.Blit, Sprite and Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Color[] ue_pixels;
        internal int ue_width, ue_height;

        internal Texture(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture size must be positive: " + width + "x" + height);
            ue_width = width; ue_height = height;
            ue_pixels = new Color[width * height];
        }

        public virtual int width => ue_width;
        public virtual int height => ue_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        protected override void OnCloned(Object original) => ue_pixels = (Color[])ue_pixels.Clone();

        internal Color Sample(int x, int y) => ue_pixels[Mathf.Clamp(y, 0, ue_height - 1) * ue_width + Mathf.Clamp(x, 0, ue_width - 1)];
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < ue_width && y < ue_height) ue_pixels[y * ue_width + x] = color;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > ue_width || y + blockHeight > ue_height)
                throw new ArgumentException("Texture2D.GetPixels: block is out of bounds");
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(ue_pixels, (y + j) * ue_width + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < ue_pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array is too small");
            Array.Copy(colors, ue_pixels, ue_pixels.Length);
        }
        public Color32[] GetPixels32()
        {
            var r = new Color32[ue_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = ue_pixels[i];
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < ue_pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array is too small");
            for (int i = 0; i < ue_pixels.Length; i++) ue_pixels[i] = colors[i];
        }
        /// <summary>
        /// Empty here, since pixel writes are visible at once; Unity's Apply uploads the changed
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies from RenderTexture.active; source uses the bottom-left origin.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels: no active RenderTexture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int px = sx + i, py = sy + j, dx = destX + i, dy = destY + j;
                    if (px < 0 || py < 0 || px >= rt.ue_width || py >= rt.ue_height) continue;
                    if (dx < 0 || dy < 0 || dx >= ue_width || dy >= ue_height) continue;
                    ue_pixels[dy * ue_width + dx] = rt.ue_pixels[py * rt.ue_width + px];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if ((object)active == temp) active = null;
            DestroyImmediate(temp);
        }
        public void DiscardContents() { }
    }

    public static class Graphics
    {
        // Nearest-neighbour copy of every pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest just returns here, whereas Unity blits to the screen; the source's
            // filterMode is also ignored.
            if (source == null || dest == null) return;
            int sw = source.ue_width, sh = source.ue_height, dw = dest.ue_width, dh = dest.ue_height;
            var dst = dest.ue_pixels;
            for (int y = 0; y < dh; y++)
                for (int x = 0; x < dw; x++)
                    dst[y * dw + x] = source.Sample(x * sw / dw, y * sh / dh);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// <summary>
        /// Only texture and rect are kept; Unity also stores pivot and pixels per unit on the
        /// sprite and builds its mesh from the other arguments.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.LiveSnapshot()) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }
}
