/*
 * Draws simple procedural icons into new RGBA textures, picking a drawing routine from an icon
 * name. Create makes a transparent square canvas, dispatches on the name to one Draw routine, and
 * uploads the result. Each Draw routine composes shapes from a few shared helpers. Those helpers
 * all write through Put, which drops any pixel outside the canvas. Coordinates follow Unity's
 * texture convention: x grows rightwards and y grows upwards from the bottom-left, so a larger y
 * sits higher in the icon. Some routines scale with size, while others use fixed pixel offsets.
 */
namespace AdminManager.UI;

using UnityEngine;

// Primitive, colorful pixel icons drawn into a Texture2D at init. Everything comes from
// geometry helpers (rectangles, circles and arcs) rather than hand-painted pixel maps,
// so no detailed art assets are needed.
public static class IconFactory
{
    /// <summary>
    /// Returns a size×size texture that the caller owns. The name is matched exactly and
    /// case-sensitively. Any name not listed falls through to a plain dot.
    /// </summary>
    public static Texture2D Create(string name, int size)
    {
        Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Clamp stops edge pixels from sampling the opposite edge. Point filtering keeps the hard
        // pixel edges sharp when the icon is scaled.
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Point;
        Color clear = new Color(0, 0, 0, 0);
        // Clears every pixel to fully transparent before drawing, so anything the shape helpers
        // don't touch shows whatever is behind the icon.
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                t.SetPixel(x, y, clear);
            }
        }

        // c is the default fill colour and d is the dark detail colour. Routines that take colours
        // from here use them in that order.
        Color c = new Color(0.95f, 0.85f, 0.6f, 1f); // warm ivory body
        Color d = new Color(0.30f, 0.25f, 0.18f, 1f);

        // Several names share one routine. "freefly" and "freebuild" both get DrawFreeFly, and the
        // two weight names share DrawWeight. "sleep", "respawn" and "time" share the bed.
        // "killenemies" and "killall" both draw a sword, differing only in colour.
        switch (name)
        {
            case "carryweight":
            case "unlimitedweight":
                DrawWeight(t, size, c, d);
                break;
            case "unlimitedstamina":
                DrawStamina(t, size, new Color(0.9f, 0.8f, 0.2f, 1f));
                break;
            case "god":
                DrawGod(t, size, c, d);
                break;
            case "fly":
                DrawFly(t, size, c, d);
                break;
            case "ghost":
                DrawGhost(t, size, c, d);
                break;
            case "nocost":
                DrawNoCost(t, size, c, d);
                break;
            case "freefly":
                DrawFreeFly(t, size, c, d);
                break;
            case "freebuild":
                DrawFreeFly(t, size, c, d);
                break;
            case "devcommands":
                DrawDev(t, size, c, d);
                break;
            case "heal":
                DrawHeart(t, size, new Color(1f, 0.3f, 0.3f, 1f), d);
                break;
            case "repairall":
                DrawWrench(t, size, c, d);
                break;
            case "removedrops":
                DrawTrash(t, size, c, d);
                break;
            case "killenemies":
                DrawSword(t, size, c, d);
                break;
            case "killall":
                DrawSword(t, size, new Color(0.85f, 0.12f, 0.12f, 1f), d);
                break;
            case "kill":
                DrawSkull(t, size, new Color(0.93f, 0.90f, 0.85f, 1f), d);
                break;
            case "kick":
                DrawBoot(t, size, c, d);
                break;
            case "ban":
                DrawPerson(t, size, c, d);
                break;
            case "sleep":
            case "respawn":
            case "time":
                DrawBed(t, size, c, d);
                break;
            case "x_no":
                DrawNoEntry(t, size);
                break;
            case "plus":
                DrawPlus(t, size);
                break;
            case "zzz":
                DrawZzz(t, size);
                break;
            case "recycle":
                DrawRecycle(t, size);
                break;
            case "hammer":
                DrawHammer(t, size);
                break;
            case "infinity":
                DrawInfinity(t, size);
                break;
            default:
                DrawDot(t, size, c);
                break;
        }

        // SetPixel writes only to the CPU copy. Without Apply, the uploaded texture would not show
        // any of the drawing.
        t.Apply();
        return t;
    }

    // Two stacked passes (dark outline + white line) forming an infinity lemniscate.
    private static void DrawInfinity(Texture2D texture, int size)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 stamps wide dark dots and pass 1 stamps narrower white ones on top, leaving a
            // dark rim. With size 64 the radii are round(5.76)=6 and round(2.88)=3. Max keeps the
            // radius at least 1 on tiny icons.
            int half = Mathf.Max(1, Mathf.RoundToInt(size * (pass == 0 ? 0.09f : 0.045f)));
            Color stroke = pass == 0 ? new Color(0.06f, 0.06f, 0.06f, 0.95f) : Color.white;
            // Samples the curve x = 0.5+0.38·cos t, y = 0.5+0.23·sin 2t at one-degree steps.
            // Because y uses twice the angle, it crosses the centre at t = 90° and 270°, giving
            // two loops. Each sample stamps a filled circle, so the samples overlap into a
            // continuous stroke.
            for (int i = 0; i < 360; i++)
            {
                float ang = i * Mathf.PI / 180f;
                int cx = Mathf.RoundToInt(size * (0.5f + 0.38f * Mathf.Cos(ang)));
                int cy = Mathf.RoundToInt(size * (0.5f + 0.23f * Mathf.Sin(ang * 2f)));
                FillCircle(texture, cx, cy, half, stroke, size);
            }
        }
    }

    /// <summary>
    /// Every drawing path funnels through here. The bounds test clips shapes that run past an edge,
    /// so callers may pass off-canvas coordinates freely.
    /// </summary>
    private static void Put(Texture2D t, int x, int y, Color c, int size)
    {
        if (x < 0 || y < 0 || x >= size || y >= size)
        {
            return;
        }

        t.SetPixel(x, y, c);
    }

    /// <summary>
    /// Covers columns x0..x0+w−1 and rows y0..y0+h−1. A zero or negative width or height draws
    /// nothing.
    /// </summary>
    private static void FillRect(Texture2D t, int x0, int y0, int w, int h, Color c, int size)
    {
        for (int y = y0; y < y0 + h; y++)
        {
            for (int x = x0; x < x0 + w; x++)
            {
                Put(t, x, y, c, size);
            }
        }
    }

    /// <summary>
    /// Scans the bounding square and keeps points whose squared distance is at most r². With r = 0
    /// only the centre pixel is set, and a negative r draws nothing.
    /// </summary>
    private static void FillCircle(Texture2D t, int cx, int cy, int r, Color c, int size)
    {
        for (int y = cy - r; y <= cy + r; y++)
        {
            for (int x = cx - r; x <= cx + r; x++)
            {
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                {
                    Put(t, x, y, c, size);
                }
            }
        }
    }

    /// <summary>
    /// A ring of radius s/8 sits at three quarters height, with a dark centre punched in by the
    /// second, smaller circle. Below it is a body that narrows upwards by one pixel per side every
    /// four rows. With s = 32, rows 6..20 run from half-width 8 (16 px) at the bottom to half-width
    /// 5 (10 px) at the top.
    /// </summary>
    private static void DrawWeight(Texture2D t, int s, Color c, Color d)
    {
        FillCircle(t, s / 2, s * 3 / 4, s / 8, c, s);
        FillCircle(t, s / 2, s * 3 / 4, s / 16, d, s);
        for (int y = s / 5; y < s * 2 / 3; y++)
        {
            int wide = s / 4 - (y - s / 5) / 4;
            FillRect(t, s / 2 - wide, y, wide * 2, 1, c, s);
        }
    }

    /// <summary>
    /// Draws a slanted band s/6 wide whose centre moves right by one pixel every three rows. The
    /// offset restarts from s/2 at mid-height. With s = 32, the centre is at x 15 on row 15 and at
    /// x 16 on row 16, so the two halves meet almost seamlessly. A 4-pixel horizontal bar is then
    /// laid across the middle.
    /// </summary>
    private static void DrawStamina(Texture2D t, int s, Color c)
    {
        for (int y = s / 6; y < s * 5 / 6; y++)
        {
            int x = y < s / 2 ? s / 3 + y / 3 : s / 2 + (y - s / 2) / 3;
            FillRect(t, x - s / 12, y, s / 6, 1, c, s);
        }

        FillRect(t, s / 3, s / 2 - 2, s / 3, 4, c, s);
    }

    /// <summary>
    /// Mixes size-relative lengths with fixed offsets of 6 and 10 pixels, so the proportions change
    /// with the icon size. The parameter d is not used here.
    /// </summary>
    private static void DrawGod(Texture2D t, int s, Color c, Color d)
    {
        int cx = s / 2;
        FillRect(t, cx - 6, 2, 12, s / 2, c, s);
        FillCircle(t, cx, s - 6, 6, c, s);
        FillRect(t, cx - 10, s / 2 - 2, 6, 8, c, s);
    }

    /// <summary>
    /// Draws a radius-4 body with four 8-pixel strokes fanning left and right. Integer i/2 makes
    /// each stroke move one row for every two columns.
    /// </summary>
    private static void DrawFly(Texture2D t, int s, Color c, Color d)
    {
        int cx = s / 2;
        int cy = s / 2;
        FillCircle(t, cx, cy, 4, c, s);
        for (int i = 0; i < 8; i++)
        {
            Put(t, cx - 4 - i, cy + i / 2, c, s);
            Put(t, cx + 4 + i, cy + i / 2, c, s);
            Put(t, cx - 4 - i, cy - i / 2, c, s);
            Put(t, cx + 4 + i, cy - i / 2, c, s);
        }
    }

    /// <summary>
    /// Draws a disc plus a rectangle from the centre row up to five sixths of the height. Two
    /// radius-2 dark dots are placed 8 pixels apart, 2 pixels above centre.
    /// </summary>
    private static void DrawGhost(Texture2D t, int s, Color c, Color d)
    {
        int cx = s / 2;
        FillCircle(t, cx, s / 2, s / 3, c, s);
        FillRect(t, cx - s / 3, s / 2, s * 2 / 3, s / 3, c, s);
        FillCircle(t, cx - 4, s / 2 + 2, 2, d, s);
        FillCircle(t, cx + 4, s / 2 + 2, 2, d, s);
    }

    private static void DrawNoCost(Texture2D t, int s, Color c, Color d)
    {
        int cx = s / 2;
        int cy = s / 2;
        int r = s / 3;
        FillCircle(t, cx, cy, r, c, s);
        // Runs a one-pixel dark line through the centre with dx = −dy. It goes from the upper left
        // (cx−r, cy+r) to the lower right (cx+r, cy−r) of the disc.
        for (int i = -r; i <= r; i++)
        {
            Put(t, cx + i, cy - i, d, s);
        }
    }

    /// <summary>
    /// Shared by the "freefly" and "freebuild" names. It draws a wide band across the middle third
    /// and a narrower block above it, and marks the centre with a dark radius-4 dot.
    /// </summary>
    private static void DrawFreeFly(Texture2D t, int s, Color c, Color d)
    {
        FillRect(t, 4, s / 3, s - 8, s / 3, c, s);
        FillRect(t, s / 3, s / 3 + s / 3, s / 3, s / 6, c, s);
        FillCircle(t, s / 2, s / 2, 4, d, s);
    }

    private static void DrawDev(Texture2D t, int s, Color c, Color d)
    {
        // Draws a dark square inset 2 pixels, then two light marks on the middle row at fixed
        // columns 4..11 and 14..15. Those marks fit a small icon but do not move with size.
        FillRect(t, 2, 2, s - 4, s - 4, d, s);
        FillRect(t, 4, s / 2, 8, 2, c, s);
        FillRect(t, 14, s / 2, 2, 2, c, s);
    }

    private static void DrawHeart(Texture2D t, int s, Color c, Color d)
    {
        int cx = s / 2;
        int cy = s / 2;
        FillCircle(t, cx - 4, cy + 2, 4, c, s);
        FillCircle(t, cx + 4, cy + 2, 4, c, s);
        // Builds the lower point beneath the two lobes. Six rows go downwards from cy−2, each 2
        // pixels narrower and 1 pixel further in: widths 12, 10 … 2.
        for (int i = 0; i < 6; i++)
        {
            FillRect(t, cx - 6 + i, cy - 2 - i, 12 - i * 2, 1, c, s);
        }
    }

    /// <summary>
    /// Draws a 4-pixel-wide vertical shaft and a radius-5 ring near the bottom. The smaller dark
    /// circle hollows out the ring.
    /// </summary>
    private static void DrawWrench(Texture2D t, int s, Color c, Color d)
    {
        FillRect(t, s / 2 - 2, 4, 4, s - 8, c, s);
        FillCircle(t, s / 2, 6, 5, c, s);
        FillCircle(t, s / 2, 6, 2, d, s);
    }

    private static void DrawTrash(Texture2D t, int s, Color c, Color d)
    {
        // Draws three light blocks with no dark detail: a band near the top, a tall body below it,
        // and a small 8×3 block at the bottom edge.
        FillRect(t, 4, s - 8, s - 8, 4, c, s);
        FillRect(t, 6, 4, s - 12, s - 10, c, s);
        FillRect(t, s / 2 - 4, 2, 8, 3, c, s);
    }

    private static void DrawSword(Texture2D t, int s, Color c, Color d)
    {
        // Draws a two-pixel-thick diagonal from the upper left (4, s−4) down to the lower right. A
        // dark 4×6 block is then placed at the lower-right end.
        for (int i = 0; i < s - 6; i++)
        {
            Put(t, 4 + i, s - 4 - i, c, s);
            Put(t, 5 + i, s - 4 - i, c, s);
        }

        FillRect(t, s - 8, 2, 4, 6, d, s);
    }

    private static void DrawDoubleSword(Texture2D t, int s, Color c, Color d)
    {
        // Draws two mirrored two-pixel diagonals from the top corners towards the bottom, crossing
        // near the centre, with a dark block at bottom centre.
        for (int i = 0; i < s - 8; i++)
        {
            Put(t, 2 + i, s - 4 - i, c, s);
            Put(t, 3 + i, s - 4 - i, c, s);
            Put(t, s - 4 - i, s - 4 - i, c, s);
            Put(t, s - 5 - i, s - 4 - i, c, s);
        }

        FillRect(t, s / 2 - 2, 2, 4, 6, d, s);
    }

    private static void DrawDot(Texture2D t, int s, Color c)
    {
        // Fallback for unrecognised names: a single centred disc of radius s/4.
        FillCircle(t, s / 2, s / 2, s / 4, c, s);
    }

    // Red "no entry" disc: a red ring with a bold red diagonal bar and a dark outline around
    // the ring, so it stays legible on any surface colour.
    private static void DrawNoEntry(Texture2D t, int s)
    {
        int cx = s / 2;
        int cy = s / 2;
        float outer = s * 0.40f;               // outer edge of the red ring
        float thick = Mathf.Max(2f, s * 0.10f); // thickness of the red ring
        float diag = Mathf.Max(2f, s * 0.09f); // thickness of the diagonal bar
        const float invSqrt2 = 0.70710678f;

        Color red = new Color(0.87f, 0.14f, 0.14f, 1f);
        Color outline = new Color(0.18f, 0.03f, 0.03f, 1f);

        // Classifies each pixel by its distance from the centre. The ring band is outer ± thick/2.
        // The bar is the strip within diag/2 of the line dx = −dy, kept only inside the ring. The
        // outline is the 2-pixel band just beyond the ring. With s = 32, the ring covers radii
        // 11.2..14.4, the bar half-width is 1.44, and the outline covers 14.4..16.4.
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float dx = x - cx;
                float dy = y - cy;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                bool inRing = Mathf.Abs(r - outer) <= thick * 0.5f;
                // |dx+dy|·(1/√2) is the perpendicular distance from the line x+y = 0 through the
                // centre. That line runs from the upper left to the lower right.
                bool inBar = Mathf.Abs(dx + dy) * invSqrt2 <= diag * 0.5f && r <= outer - thick * 0.5f;
                if (inRing || inBar)
                {
                    Put(t, x, y, red, s);
                }
                else if (r > outer + thick * 0.5f && r <= outer + thick * 0.5f + 2f)
                {
                    Put(t, x, y, outline, s);
                }
            }
        }
    }

    // Thick circular arc (ring segment). Angles in degrees, measured from +x towards +y and normalised to 0..360;
    // a negative startDeg reaches back past 0.
    private static void RingArc(Texture2D t, int s, Color c, float r, float thickness, float startDeg, float endDeg)
    {
        // The arc is always centred on the canvas. Only the radius band and the angle range vary,
        // and every pixel is tested, so the cost grows with s².
        int cx = s / 2;
        int cy = s / 2;
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                float dx = x - cx;
                float dy = y - cy;
                float rad = Mathf.Sqrt(dx * dx + dy * dy);
                if (Mathf.Abs(rad - r) > thickness * 0.5f)
                {
                    continue;
                }

                // Atan2 returns values in −180..180. Adding 360 to negatives maps them onto
                // 0..360; ang − 360 is compared too, so an arc from −30 covers 330..360.
                float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                if (ang < 0)
                {
                    ang += 360f;
                }

                if ((ang >= startDeg && ang <= endDeg) || (ang - 360f >= startDeg && ang - 360f <= endDeg))
                {
                    Put(t, x, y, c, s);
                }
            }
        }
    }

    private static void DrawPlus(Texture2D t, int s)
    {
        Color c = new Color(0.35f, 1f, 0.4f, 1f);
        int cx = s / 2, cy = s / 2;
        int len = s / 4, width = Mathf.Max(2, s / 8);
        FillRect(t, cx - len, cy - width / 2, len * 2, width, c, s);
        FillRect(t, cx - width / 2, cy - len, width, len * 2, c, s);
    }

    // "zzz" for sleep: three Z letters of growing size.
    private static void DrawZzz(Texture2D t, int s)
    {
        Color c = new Color(0.55f, 0.8f, 1f, 1f);
        // With s = 32, the three Z boxes (x0, y0, w, h) are (10,16,8,6), (16,10,10,8) and
        // (21,5,16,16). Each larger Z sits further right and lower.
        DrawZ(t, s, s / 3, s / 2, s / 4, s / 5, c, s);
        DrawZ(t, s, s / 2, s / 3, s / 3, s / 4, c, s);
        DrawZ(t, s, s * 2 / 3, s / 6, s / 2, s / 2, c, s);
    }

    private static void DrawZ(Texture2D t, int s, int x0, int y0, int w, int h, Color col, int size)
    {
        // The diagonal divides by w−1, so a width below 2 would divide by zero. Tiny letters are
        // skipped altogether.
        if (w < 2 || h < 2)
        {
            return;
        }

        // The top bar is row y0+h−1 and the bottom bar is row y0, since y grows upwards.
        FillRect(t, x0, y0 + h - 1, w, 1, col, size);
        FillRect(t, x0, y0, w, 1, col, size);
        for (int i = 0; i < w; i++)
        {
            // Rows grow upward, so the diagonal runs from the bottom bar at i = 0 to the top bar at
            // i = w − 1. For example, with w = h = 8, the row rises by one per column.
            int y = y0 + i * (h - 1) / (w - 1);
            Put(t, x0 + i, y, col, size);
            // A second pixel one row lower thickens the diagonal. At i = 0 this lands one row
            // below the bottom bar.
            Put(t, x0 + i, y - 1, col, size);
        }
    }

    // Recycling arrows: two green ring segments plus an arrowhead at each end of the first arc.
    private static void DrawRecycle(Texture2D t, int s)
    {
        Color c = new Color(0.45f, 0.9f, 0.45f, 1f);
        float r = s * 0.30f;
        float thick = Mathf.Max(2f, s * 0.10f);

        // The first arc spans −30°..210° and the second spans 240°..330°. Since 330° is the same
        // direction as −30°, the only gap in the ring is 210°..240°.
        RingArc(t, s, c, r, thick, -30f, 210f);
        RingArc(t, s, c, r, thick, 240f, 330f);

        // Both heads sit on the first arc's endpoints. DrawArrowHead steps away from the tip in
        // the counter-clockwise direction.
        DrawArrowHead(t, s, r, -30f, c);
        DrawArrowHead(t, s, r, 210f, c);
    }

    // Small triangle pointing along the tangent of an arc at `angDeg`.
    private static void DrawArrowHead(Texture2D t, int s, float r, float angDeg, Color c)
    {
        float rad = angDeg * Mathf.Deg2Rad;
        float cx = s / 2;
        float cy = s / 2;
        float tipX = cx + Mathf.Cos(rad) * r;
        float tipY = cy + Mathf.Sin(rad) * r;
        // (tanX, tanY) is the counter-clockwise tangent at the tip, and (perpX, perpY) points
        // radially outward.
        float tanX = -Mathf.Sin(rad);
        float tanY = Mathf.Cos(rad);
        float perpX = Mathf.Cos(rad);
        float perpY = Mathf.Sin(rad);
        int head = Mathf.Max(2, Mathf.RoundToInt(s * 0.10f));
        // Fills a block head steps long along the tangent and 2·(head/2)+1 pixels across radially.
        // The width stays constant, so the block does not narrow. With s = 32, head is
        // round(3.2)=3, giving a 3×3 block.
        for (int i = 0; i < head; i++)
        {
            for (int w = -head / 2; w <= head / 2; w++)
            {
                int x = Mathf.RoundToInt(tipX + tanX * i + perpX * w);
                int y = Mathf.RoundToInt(tipY + tanY * i + perpY * w);
                Put(t, x, y, c, s);
            }
        }
    }

    // Skull for "Kill": white skull, dark eye sockets, nose and teeth.
    private static void DrawSkull(Texture2D t, int s, Color bone, Color d)
    {
        int cx = s / 2;
        // Draw order matters here. The bone shapes go down first and the dark details are painted
        // over them, so swapping the order would hide the eyes and teeth.
        FillCircle(t, cx, s * 5 / 8, s / 4, bone, s);              // cranium
        FillRect(t, cx - s / 6, s * 3 / 8, s / 3, s / 6, bone, s); // cheek/jaw area (tapers to the teeth)
        FillRect(t, cx - s / 7, s / 4, s * 2 / 7, s / 9, bone, s); // chin

        // Eye sockets (dark).
        FillCircle(t, cx - s / 8, s * 5 / 8, s / 14, d, s);
        FillCircle(t, cx + s / 8, s * 5 / 8, s / 14, d, s);

        // Nose (a small dark nub below the eyes).
        Put(t, cx, s * 3 / 5, d, s);

        // Teeth (dark vertical gaps across the lower jaw).
        for (int i = -1; i <= 1; i++)
        {
            // Places three 2-pixel gaps centred on cx−s/8, cx and cx+s/8. With s = 32, they cover
            // columns 11–12, 15–16 and 19–20, on rows 12..15.
            FillRect(t, cx + i * (s / 8) - 1, s * 3 / 8, 2, s / 8, d, s);
        }
    }

    // Boot for Kick: a tall shaft, a foot, and a dark sole strip.
    private static void DrawBoot(Texture2D t, int s, Color c, Color d)
    {
        // Shaft (upper part).
        FillRect(t, s * 5 / 12, s / 2, s / 6, s / 3, c, s);
        // Foot (lower part, wider).
        FillRect(t, s / 4, s / 3, s * 7 / 12 - s / 8, s / 5, c, s);
        // Dark strip along the bottom of the foot.
        FillRect(t, s / 4, s / 3, s / 6, 3, d, s);
    }

    // Person silhouette (head + body) for Ban.
    private static void DrawPerson(Texture2D t, int s, Color c, Color d)
    {
        FillCircle(t, s / 2, s * 2 / 3, s / 7, c, s);                // head
        // With s = 32, the head has radius 4 at (16,21), so its lowest row is 17. The body fills x
        // 10..19, y 5..16, which meets the head directly below.
        FillRect(t, s / 3, s / 6, s / 3, s * 2 / 5, c, s);           // body
        FillCircle(t, s * 2 / 3 + s / 24, s * 2 / 3 + s / 24, s / 16, d, s); // small marker at side
    }

    private static void DrawHammer(Texture2D t, int s)
    {
        Color handle = new Color(0.40f, 0.30f, 0.20f, 1f);
        Color head = new Color(0.90f, 0.86f, 0.72f, 1f);
        // With s = 32, the head bar fills x 6..24, y 19..23, and the handle fills x 14..17, y
        // 6..17. One empty row, y = 18, separates the two parts.
        FillRect(t, s / 5, s * 3 / 5, s * 3 / 5, s / 6, head, s);
        FillRect(t, s / 2 - s / 16, s / 5, s / 8, s * 2 / 5, handle, s);
    }

    // Simple bed for the sleep, respawn and time actions.
    private static void DrawBed(Texture2D t, int s, Color c, Color d)
    {
        // Draw order matters here. The dark boards and baseboard are painted after the mattress,
        // so they overlap its top edge rather than being covered by it.
        FillRect(t, s / 6, s * 2 / 5, s * 2 / 3, s / 5, c, s); // mattress
        FillRect(t, s / 6, s * 3 / 5, s / 8, s / 4, d, s);     // foot board
        FillRect(t, s * 2 / 3 + s / 12, s * 3 / 5, s / 8, s / 4, d, s); // head board
        FillRect(t, s / 6, s * 3 / 5, s * 2 / 3, s / 14, d, s); // baseboard
    }
}
