/*
 * Builds one customised copy of the active IMGUI skin and caches it, so windows drawn with it
 * share one look. Get restyles the standard box, label, button, text field and toggle styles. It
 * then derives named styles from them and appends those to the skin's custom styles. The static
 * style properties look these names up on GUI.skin, so they only find them while the skin returned
 * by Get is the active GUI.skin. Fill supplies the small bordered textures behind every
 * background.
 */
namespace AdminManager.UI;

using UnityEngine;

internal static class ValheimMenuSkin
{
    /// <summary>
    /// Shared height used as the text field's and title's fixedHeight, so input boxes, titles and
    /// control labels line up in a row.
    /// </summary>
    public const float ButtonHeight = 34f;

    public static readonly Color Text = new Color(0.93f, 0.91f, 0.85f);
    public static readonly Color Gold = new Color(0.86f, 0.70f, 0.43f);
    public static readonly Color MutedText = new Color(0.64f, 0.69f, 0.69f);
    public static readonly Color DangerText = new Color(0.96f, 0.62f, 0.52f);

    /// <summary>
    /// Cached result of Get. It is rebuilt whenever the validity check in Get fails.
    /// </summary>
    private static GUISkin skin;

    public static GUIStyle Title { get { return GUI.skin.GetStyle("aiTitle"); } }
    public static GUIStyle Section { get { return GUI.skin.GetStyle("aiSection"); } }
    public static GUIStyle Muted { get { return GUI.skin.GetStyle("aiMuted"); } }
    public static GUIStyle Selected { get { return GUI.skin.GetStyle("aiSelected"); } }
    public static GUIStyle Card { get { return GUI.skin.GetStyle("aiCard"); } }
    public static GUIStyle Danger { get { return GUI.skin.GetStyle("aiDanger"); } }
    public static GUIStyle ControlLabel { get { return GUI.skin.GetStyle("aiControlLabel"); } }

    /// <summary>
    /// GUI.skin can only be read during OnGUI, so a rebuild must happen from there. The cache is
    /// reused only while the skin, its box style and the box background texture all still exist. A
    /// destroyed Unity object compares equal to null, which triggers a rebuild.
    /// </summary>
    public static GUISkin Get()
    {
        if (skin != null && skin.box != null && skin.box.normal.background != null)
        {
            return skin;
        }

        skin = Object.Instantiate(GUI.skin);
        // HideAndDontSave keeps the copy out of the hierarchy and away from unused-asset
        // unloading, so the cached skin survives scene changes.
        skin.hideFlags = HideFlags.HideAndDontSave;

        Color text = Text;
        Color gold = Gold;
        skin.box = new GUIStyle(skin.box)
        {
            normal = { background = Fill(new Color(0.085f, 0.100f, 0.105f), new Color(0.36f, 0.32f, 0.24f)), textColor = text },
            border = new RectOffset(1, 1, 1, 1),
            padding = new RectOffset(18, 18, 16, 16),
            margin = new RectOffset(0, 0, 0, 0),
            stretchWidth = true
        };
        skin.label = new GUIStyle(skin.label)
        {
            normal = { textColor = text },
            fontSize = 14,
            wordWrap = true,
            padding = new RectOffset(0, 0, 3, 3),
            margin = new RectOffset(0, 0, 0, 0)
        };
        skin.button = new GUIStyle(skin.button)
        {
            normal = { background = Fill(new Color(0.160f, 0.180f, 0.180f), new Color(0.28f, 0.30f, 0.28f)), textColor = text },
            hover = { background = Fill(new Color(0.250f, 0.250f, 0.210f), gold), textColor = Color.white },
            active = { background = Fill(new Color(0.320f, 0.280f, 0.190f), gold), textColor = Color.white },
            border = new RectOffset(1, 1, 1, 1),
            fontSize = 14,
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true,
            padding = new RectOffset(10, 10, 5, 5),
            margin = new RectOffset(3, 3, 3, 3),
            stretchWidth = true
        };
        skin.textField = new GUIStyle(skin.textField)
        {
            normal = { background = Fill(new Color(0.065f, 0.080f, 0.085f), new Color(0.28f, 0.30f, 0.28f)), textColor = text },
            focused = { background = Fill(new Color(0.100f, 0.120f, 0.120f), gold), textColor = text },
            border = new RectOffset(1, 1, 1, 1),
            fontSize = 14,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(10, 10, 9, 7),
            margin = new RectOffset(3, 3, 3, 3),
            fixedHeight = ButtonHeight
        };
        skin.toggle.fontSize = 14;
        skin.toggle.wordWrap = true;
        skin.toggle.stretchWidth = true;
        skin.toggle.normal.textColor = text;
        skin.toggle.onNormal.textColor = gold;
        skin.toggle.padding = new RectOffset(skin.toggle.padding.left, skin.toggle.padding.right, 3, skin.toggle.padding.bottom);
        skin.toggle.margin = new RectOffset(6, 6, 8, 8);

        // Derived styles copy the label, button and box styles that were just replaced. This is
        // why they are built after the reassignments: built earlier, they would inherit the
        // uncustomised look.
        GUIStyle title = new GUIStyle(skin.label)
        {
            name = "aiTitle",
            fontSize = 24,
            fontStyle = FontStyle.Bold,
            fixedHeight = ButtonHeight,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = gold }
        };
        GUIStyle section = new GUIStyle(skin.label)
        {
            name = "aiSection",
            fontSize = 16,
            fontStyle = FontStyle.Bold,
            normal = { textColor = gold }
        };
        GUIStyle muted = new GUIStyle(skin.label)
        {
            name = "aiMuted",
            fontSize = 12,
            normal = { textColor = MutedText }
        };
        // Inherits the customised button's hover and active states, and overrides only the idle
        // background and text colour to the gold highlight.
        GUIStyle selected = new GUIStyle(skin.button)
        {
            name = "aiSelected",
            normal = { background = Fill(new Color(0.290f, 0.250f, 0.160f), gold), textColor = gold }
        };
        GUIStyle card = new GUIStyle(skin.box)
        {
            name = "aiCard",
            normal = { background = Fill(new Color(0.120f, 0.140f, 0.145f), new Color(0.24f, 0.27f, 0.26f)) },
            padding = new RectOffset(12, 12, 10, 10),
            margin = new RectOffset(0, 0, 0, 10)
        };
        GUIStyle danger = new GUIStyle(skin.button)
        {
            name = "aiDanger",
            normal = { textColor = DangerText }
        };
        GUIStyle controlLabel = new GUIStyle(skin.label)
        {
            name = "aiControlLabel",
            fixedHeight = ButtonHeight,
            alignment = TextAnchor.MiddleLeft
        };

        // The new styles are appended to any custom styles already in the copied skin, so those
        // existing entries stay available.
        var styles = new System.Collections.Generic.List<GUIStyle>(skin.customStyles);
        styles.AddRange(new[] { title, section, muted, selected, card, danger, controlLabel });
        skin.customStyles = styles.ToArray();
        return skin;
    }

    public static Texture2D Fill(Color center, Color edge)
    {
        // Every style using these textures sets a 1-pixel border. IMGUI keeps that outer ring
        // fixed and stretches the single centre pixel, producing a flat panel with a one-pixel
        // edge line.
        Texture2D texture = new Texture2D(3, 3, TextureFormat.RGBA32, false);
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Point;
        // SetPixels fills row by row from the bottom-left. Index 4 is the middle pixel of the 3×3
        // grid, and all others are the edge colour. Point filtering stops the two colours blending
        // across the stretch.
        texture.SetPixels(new[] { edge, edge, edge, edge, center, edge, edge, edge, edge });
        texture.Apply();
        return texture;
    }
}
