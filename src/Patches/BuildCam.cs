namespace AdminManager.Patches;

using UnityEngine;

// Shared state for the "freebuild" camera.
public static class BuildCam
{
    public static bool Active;      // camera is engaged
    public static bool FreeFly;     // current camera mode

    /// <summary>
    /// WorkbenchMargin and LoadedAreaLimit are distances in world units.
    /// </summary>
    public const float WorkbenchMargin = 30f;
    public const float LoadedAreaLimit = 90f;

    // Hold Alt to roam at fast speed; normal speed otherwise.
    public static bool SpeedModifierHeld
    {
        get
        {
            // Either Alt key counts.
            return ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);
        }
    }

    // Disengage the camera, reset its mode and restore the placement range.
    public static void Reset(Player local)
    {
        Active = false;
        FreeFly = false;
        // A negative saved value means nothing was saved, so the player's current range is left
        // untouched.
        if (local != null && SavedMaxPlaceDistance >= 0f)
        {
            local.m_maxPlaceDistance = SavedMaxPlaceDistance;
        }

        // Clearing the saved value makes a second Reset a no-op for the range, so an old value
        // cannot be reapplied.
        SavedMaxPlaceDistance = -1f;
    }

    public static float Speed = 3f;

    // Saved so the placement-range bonus can be removed when freebuild is disengaged.
    public static float SavedMaxPlaceDistance = -1f;
}
