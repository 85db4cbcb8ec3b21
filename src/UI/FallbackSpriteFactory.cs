/*
 * Draws each fallback UI sprite pixel by pixel at runtime. EnsureBuilt creates the full set once
 * and uses Panel as its built marker. Each Build method fills a Color32 array, uploads it to a
 * texture, wraps the texture in a Sprite and records both objects in the tracking lists. Dispose
 * destroys everything in those lists and clears the properties, so a later EnsureBuilt draws a
 * fresh set. Surfaces use a signed-distance test, the star uses a polygon test, and the icon uses
 * plain square bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AdminManager.UI
{
    /// <summary>
    /// Fallback UI graphics generated at runtime without shipping any art assets.
    ///
    /// Every surface is generated here with a signed-distance rounded rectangle
    /// and a golden border.
    /// </summary>
    public sealed class FallbackSpriteFactory
    {
        /// <summary>
        /// Every texture and sprite created here is recorded in these lists. They are marked
        /// HideAndDontSave, which keeps Unity from unloading them with scenes, so Dispose has to
        /// destroy them itself.
        /// </summary>
        readonly List<Texture2D> m_textures = new List<Texture2D>();
        readonly List<Sprite> m_sprites = new List<Sprite>();

        /// <summary>
        /// Null until EnsureBuilt runs, and null again after Dispose.
        /// </summary>
        public Sprite Panel { get; private set; }
        public Sprite Button { get; private set; }
        public Sprite ButtonHover { get; private set; }
        public Sprite ButtonActive { get; private set; }
        public Sprite PanelHeader { get; private set; }
        public Sprite Slot { get; private set; }
        public Sprite Divider { get; private set; }
        public Sprite PlaceholderIcon { get; private set; }
        public Sprite Star { get; private set; }

        public void EnsureBuilt()
        {
            // Panel doubles as the built flag, so only the first call, or the first call after
            // Dispose, allocates anything.
            if (Panel != null) return;

            Color gold = new Color(0.680f, 0.520f, 0.240f, 1f);
            Color goldDim = new Color(0.440f, 0.340f, 0.160f, 1f);
            Color slotBorder = new Color(0.220f, 0.180f, 0.120f, 1f);

            // The arguments are width, height, corner radius, border width in pixels, top colour,
            // bottom colour and border colour. The three button sprites share one size and differ
            // only in colour.
            Panel = BuildSurface(72, 72, 12, 2.5f, new Color(0.135f, 0.118f, 0.096f, 0.98f), new Color(0.062f, 0.053f, 0.044f, 0.98f), goldDim);
            PanelHeader = BuildSurface(64, 30, 9, 2.5f, new Color(0.340f, 0.250f, 0.120f, 1f), new Color(0.150f, 0.110f, 0.060f, 1f), gold);
            Button = BuildSurface(48, 34, 9, 2.0f, new Color(0.310f, 0.250f, 0.170f, 1f), new Color(0.160f, 0.125f, 0.085f, 1f), goldDim);
            ButtonHover = BuildSurface(48, 34, 9, 2.0f, new Color(0.460f, 0.360f, 0.210f, 1f), new Color(0.250f, 0.185f, 0.110f, 1f), gold);
            ButtonActive = BuildSurface(48, 34, 9, 2.0f, new Color(0.620f, 0.480f, 0.190f, 1f), new Color(0.360f, 0.260f, 0.100f, 1f), gold);
            Slot = BuildSurface(48, 48, 9, 2.0f, new Color(0.105f, 0.098f, 0.088f, 0.95f), new Color(0.052f, 0.048f, 0.042f, 0.95f), slotBorder);
            // A border width of zero means the divider is all gradient. Its 5-pixel height limits
            // the radius to 2.
            Divider = BuildSurface(16, 5, 2, 0f, new Color(0.700f, 0.550f, 0.260f, 0.95f), new Color(0.300f, 0.220f, 0.100f, 0.95f), gold);
            // Both 48s matter here: the first is the size in pixels and the second is pixels per
            // unit.
            PlaceholderIcon = BuildIcon(48, 48, new Color(0.740f, 0.700f, 0.600f, 1f));
            Star = BuildStar(48, new Color(0.970f, 0.800f, 0.320f, 1f));
        }

        /// <summary>
        /// Release fallback Texture2D and Sprite objects when the interface is destroyed.
        /// </summary>
        public void Dispose()
        {
            // Sprites are destroyed before the textures they were made from. The null test skips
            // objects Unity has already destroyed, because a destroyed object compares equal to
            // null.
            for (int i = 0; i < m_sprites.Count; i++)
            {
                if (m_sprites[i] != null) Object.Destroy(m_sprites[i]);
            }

            m_sprites.Clear();

            for (int i = 0; i < m_textures.Count; i++)
            {
                if (m_textures[i] != null) Object.Destroy(m_textures[i]);
            }

            m_textures.Clear();
            // Clearing Panel resets the guard in EnsureBuilt.
            Panel = null;
            PanelHeader = null;
            Button = null;
            ButtonHover = null;
            ButtonActive = null;
            Slot = null;
            Divider = null;
            PlaceholderIcon = null;
            Star = null;
        }

        Sprite BuildSurface(int width, int height, int radius, float borderWidth, Color top, Color bottom, Color borderColor)
        {
            // Uses integer division, so a 16x5 divider allows a radius of at most 5/2 = 2.
            radius = Mathf.Clamp(radius, 0, Mathf.Min(width, height) / 2);
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "AM_UI",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };

            Color32[] pixels = new Color32[width * height];
            float halfWidth = width * 0.5f;
            float halfHeight = height * 0.5f;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Samples each pixel at its centre, measured from the rectangle's centre.
                    float localX = x + 0.5f - halfWidth;
                    float localY = y + 0.5f - halfHeight;
                    float distance = SdRoundRect(localX, localY, halfWidth, halfHeight, radius);
                    // Antialiasing alpha. A distance of -0.5 or less is fully opaque, 0.5 or more
                    // is transparent, and values in between fall off linearly; for example, a
                    // distance of 0.2 gives a coverage of 0.3.
                    float coverage = Mathf.Clamp01(0.5f - distance);
                    if (coverage <= 0f)
                    {
                        pixels[y * width + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    Color color;
                    // Pixels within borderWidth of the outline take the border colour. Example: in
                    // the 72x72 panel with radius 12, pixel (0, 36) is at local (-35.5, 0.5) with
                    // distance -0.5, so its coverage is 1, and -0.5 is above -2.5, so it is
                    // border.
                    bool borderZone = borderWidth > 0f && distance > -borderWidth;
                    if (borderZone)
                    {
                        color = borderColor;
                    }
                    else
                    {
                        // Texture2D rows start at the bottom, so vertical is near 0 on the bottom
                        // row and near 1 on the top row, and the top colour is at the top.
                        float vertical = (y + 0.5f) / height;
                        color = Color.Lerp(bottom, top, vertical);
                        // The top 22% is blended toward a brightened top colour, reaching a 40%
                        // blend at the top edge. For example, vertical 0.89 gives (0.11 / 0.22) *
                        // 0.40 = 0.20.
                        if (vertical > 0.78f)
                        {
                            Color highlight = new Color(top.r * 1.35f, top.g * 1.30f, top.b * 1.18f, top.a);
                            color = Color.Lerp(color, highlight, (vertical - 0.78f) / 0.22f * 0.40f);
                        }
                    }

                    // Only alpha is scaled by coverage; the colour channels are not premultiplied.
                    pixels[y * width + x] = new Color(color.r, color.g, color.b, coverage * color.a);
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            m_textures.Add(texture);
            // The 9-slice border is one pixel beyond the corner radius, capped at half the shorter
            // side minus one. Panel gives 13, a 48x34 button gives 10, and Divider gives Clamp(3,
            // 1, 1) = 1.
            int inset = Mathf.Clamp(radius + 1, 1, Mathf.Min(width, height) / 2 - 1);
            // The border vector lets the sprite be drawn sliced, so stretching it keeps the corner
            // pixels undistorted. The sprite has a centre pivot and 32 pixels per unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 32f, 0, SpriteMeshType.FullRect,
                new Vector4(inset, inset, inset, inset));
            sprite.name = "AM_UI";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            m_sprites.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// Returns the signed distance in pixels to a rounded rectangle centred at the origin:
        /// negative inside, zero on the outline, positive outside. dx and dy measure how far the
        /// point lies beyond a rectangle shrunk by r. The Min term covers points inside that
        /// rectangle, and the square root covers points beyond it, measured to the corner arc.
        /// </summary>
        static float SdRoundRect(float px, float py, float hw, float hh, float r)
        {
            float dx = Mathf.Abs(px) - hw + r;
            float dy = Mathf.Abs(py) - hh + r;
            float outside = Mathf.Max(dx, 0f);
            float outsideVertical = Mathf.Max(dy, 0f);
            return Mathf.Min(Mathf.Max(dx, dy), 0f) + Mathf.Sqrt(outside * outside + outsideVertical * outsideVertical) - r;
        }

        Sprite BuildIcon(int size, int pixelsPerUnit, Color fill)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "VIS_UI_ICON",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };

            Color32[] pixels = new Color32[size * size];
            // For size 48 the margin is 10.56, the ring is max(2, 2.88) = 2.88 thick, the centre
            // is 23.5 and the disc radius is 6.24. The filled square covers columns and rows 11 to
            // 37, and the outer three of each form the ring.
            float inner = size * 0.22f;
            float ring = Mathf.Max(2f, size * 0.06f);
            float center = (size - 1) * 0.5f;
            float disc = size * 0.13f;
            // The ring and centre disc use a darker fill at 85% opacity; the area between them
            // uses the fill at 30% opacity.
            Color dark = new Color(fill.r * 0.55f, fill.g * 0.55f, fill.b * 0.55f, fill.a * 0.85f);
            Color light = new Color(fill.r, fill.g, fill.b, fill.a * 0.30f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool inside = x >= inner && x < size - inner && y >= inner && y < size - inner;
                    if (!inside)
                    {
                        pixels[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    bool ringPixel = x < inner + ring || x >= size - inner - ring || y < inner + ring || y >= size - inner - ring;
                    if (ringPixel)
                    {
                        pixels[y * size + x] = dark;
                        continue;
                    }

                    float dx = x - center;
                    float dy = y - center;
                    bool discPixel = dx * dx + dy * dy <= disc * disc;
                    pixels[y * size + x] = discPixel ? dark : light;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            m_textures.Add(texture);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0, SpriteMeshType.FullRect);
            sprite.name = "VIS_UI_ICON";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            m_sprites.Add(sprite);
            return sprite;
        }

        Sprite BuildStar(int size, Color fill)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "VIS_UI_STAR",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };

            // For size 48 the outer points are 23.04 pixels from the centre and the inner points
            // are 10.368.
            float center = (size - 1) * 0.5f;
            float outer = size * 0.48f;
            float innerRadius = outer * 0.45f;
            Vector2[] points = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                // Ten vertices π/5 apart alternate between outer and inner radius, starting at
                // π/2 (straight up from the centre, since texture rows grow upward).
                float angle = Mathf.PI * 0.5f + i * Mathf.PI / 5f;
                float radius = i % 2 == 0 ? outer : innerRadius;
                points[i] = new Vector2(center + Mathf.Cos(angle) * radius, center + Mathf.Sin(angle) * radius);
            }

            Color border = new Color(fill.r * 0.60f, fill.g * 0.55f, fill.b * 0.45f, fill.a);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 sample = new Vector2(x + 0.5f, y + 0.5f);
                    float edge = DistanceToPolygon(sample, points);
                    bool inside = InsidePolygon(sample, points);
                    if (!inside)
                    {
                        pixels[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // Brightness rises from 0.85 on the bottom row to about 1.10 on the top row
                    // (0.85 + 0.25 * 47/48).
                    float vertical = 0.85f + 0.25f * ((float)y / size);
                    Color color = new Color(fill.r * vertical, fill.g * vertical, fill.b * vertical, fill.a);
                    // Pixels inside the star and within 1.1 pixels of the outline take the border
                    // colour. No partial alpha is used, so the star has a hard edge.
                    pixels[y * size + x] = edge < 1.1f ? border : color;
                }
            }

            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            m_textures.Add(texture);
            // Uses 22 pixels per unit, unlike the surfaces' 32 and the icon's 48.
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 22f, 0, SpriteMeshType.FullRect);
            sprite.name = "VIS_UI_STAR";
            sprite.hideFlags = HideFlags.HideAndDontSave;
            m_sprites.Add(sprite);
            return sprite;
        }

        /// <summary>
        /// Even-odd ray cast: a ray from p toward +x toggles inside at each edge it crosses. The
        /// crosses test requires the edge to straddle p.y, which also keeps the denominator from
        /// being zero. j trails i, so the last vertex pairs with the first.
        /// </summary>
        static bool InsidePolygon(Vector2 p, Vector2[] points)
        {
            bool inside = false;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                bool crosses = (points[i].y > p.y) != (points[j].y > p.y);
                if (crosses && p.x < (points[j].x - points[i].x) * (p.y - points[i].y) / (points[j].y - points[i].y) + points[i].x)
                    inside = !inside;
            }

            return inside;
        }

        /// <summary>
        /// Projects p onto each edge and clamps t to 0..1 so the nearest point stays on the
        /// segment. The 0.0001 floor avoids dividing by zero on a zero-length edge. The result is
        /// the same whether p is inside or outside.
        /// </summary>
        static float DistanceToPolygon(Vector2 p, Vector2[] points)
        {
            float best = float.MaxValue;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                Vector2 a = points[j];
                Vector2 b = points[i];
                Vector2 edge = b - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, edge) / Mathf.Max(0.0001f, edge.sqrMagnitude));
                best = Mathf.Min(best, (a + edge * t - p).magnitude);
            }

            return best;
        }

        /// <summary>
        /// Works in 0..1 coordinates. Clamping finds the nearest point of the inner rectangle, and
        /// the offset from it, scaled by the radii, must lie within the unit circle. With both
        /// radii 0.25, (0.05, 0.05) gives offsets of -0.8 each, a sum of squares of 1.28, so the
        /// point is outside.
        /// </summary>
        static bool InsideRoundedRect(float u, float v, float radiusX, float radiusY)
        {
            float x = Mathf.Clamp(u, radiusX, 1f - radiusX);
            float y = Mathf.Clamp(v, radiusY, 1f - radiusY);
            float dx = (u - x) / Mathf.Max(0.0001f, radiusX);
            float dy = (v - y) / Mathf.Max(0.0001f, radiusY);
            return dx * dx + dy * dy <= 1f;
        }
    }
}
