// Stand-in for the Unity engine: enums.
using System;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Trigger = 9 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum CursorLockMode { None, Locked }
    public enum EventType { MouseDrag = 3, ScrollWheel = 6, Repaint = 7, Used = 12 }
    public enum FilterMode { Point, Bilinear }
    public enum FindObjectsSortMode { None }
    public enum FontStyle { Normal, Bold }
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter, LowerRight = 8 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    /// <summary>
    /// Only a subset of Unity's keys is declared, so keys such as the keypad or mouse buttons have
    /// no member here.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }
}
