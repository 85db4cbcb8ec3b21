/*
 * Replaces the game's camera and local-player update with a free camera while BuildCam.Active or
 * BuildCam.FreeFly is set. Apply resolves private game members by reflection and installs Harmony
 * prefixes. Each frame CameraPrefix hands control to UpdateBuildCamera, which turns input into
 * movement and into the shared s_yaw/s_pitch angles, then clamps the position to a station area or
 * to the player's surroundings. The placement and removal prefixes read the static
 * crafting-station list through AllStations. InitView should seed the shared angles from the live
 * camera before a flight starts; otherwise the first frame jumps to whatever angles were left
 * over.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AdminManager.Patches
{
    /// <summary>
    /// Authoritative build camera. While build mode or free fly is on,
    /// GameCamera.UpdateCamera and Player.Update are skipped and the camera is
    /// driven here instead: position from the movement buttons, rotation
    /// straight from the mouse and right stick, with Player.TakeInput's guard
    /// preserved. In build mode placing and removing pieces is limited to
    /// workbench build areas.
    /// </summary>
    public static class BuildCameraPatches
    {
        /// <summary>
        /// Look angles in degrees, accumulated across frames and rebuilt into the camera rotation
        /// every frame; pitch stays within -89..89.
        /// </summary>
        private static float s_yaw;
        private static float s_pitch;
        /// <summary>
        /// Reflection handles filled by Apply; each stays null if its lookup fails, and the code
        /// that uses it checks for that.
        /// </summary>
        private static MethodInfo s_updatePlacement;
        private static MethodInfo s_takeInput;
        private static FieldInfo s_placementGhost;
        private static FieldInfo s_allStations;

        private static List<CraftingStation> AllStations()
        {
            // Reads the game's static station list; a missing field or a failed cast yields null,
            // which callers treat as "no restriction".
            try
            {
                return s_allStations != null ? (List<CraftingStation>)s_allStations.GetValue(null) : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool InWorkbenchArea(Vector3 point)
        {
            // A null list means the stations can't be read, and in that case placement is allowed
            // rather than blocked.
            List<CraftingStation> stations = AllStations();
            if (stations == null)
            {
                return true;
            }
            for (int i = 0; i < stations.Count; i++)
            {
                CraftingStation station = stations[i];
                if (station == null)
                {
                    continue;
                }
                Vector3 p = station.transform.position;
                // Only horizontal distance counts: the point is moved to the station's height
                // first. For example, a station at (0,10,0) and a point at (3,50,4) are 5 apart,
                // so the 40 m height difference is ignored.
                Vector3 flat = point;
                flat.y = p.y;
                if (Vector3.Distance(p, flat) < station.GetStationBuildRange())
                {
                    return true;
                }
            }
            return false;
        }

        private static bool AllowAt(Vector3 point)
        {
            List<CraftingStation> stations = AllStations();
            if (stations == null)
            {
                return true;
            }
            // If the list holds only null entries, no station effectively exists and nothing is
            // restricted; otherwise the point must fall inside some station's range.
            bool any = false;
            for (int i = 0; i < stations.Count; i++)
            {
                if (stations[i] != null)
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                return true;
            }
            return InWorkbenchArea(point);
        }

        private static bool TakeInput(Player p)
        {
            try
            {
                // A missing TakeInput method counts as "no input" (false), but a call that throws
                // counts as "take input" (true).
                return s_takeInput != null && (bool)s_takeInput.Invoke(p, null);
            }
            catch
            {
                return true;
            }
        }

        public static void Apply(Harmony harmony, Action<string> log, Action<string> logError)
        {
            try
            {
                // The (bool, float) signature matches the argument array passed when
                // PlayerUpdatePrefix invokes it.
                s_updatePlacement = AccessTools.Method(typeof(Player), "UpdatePlacement", new[] { typeof(bool), typeof(float) });
                s_takeInput = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
                s_placementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
                s_allStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");
                // Set here because RemovePrefix's raycast reads it; until then its initial -1 sets
                // every bit, so the ray would hit all layers.
                s_removeMask = UnityEngine.LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle" });

                // Missing UpdateCamera or Player.Update is logged as an error, but missing
                // TryPlacePiece or RemovePiece is skipped silently. Because everything shares one
                // try block, an exception stops every patch after it.
                MethodBase target = AccessTools.Method(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) });
                if (target == null)
                {
                    if (logError != null) logError.Invoke("BuildCameraPatches: GameCamera.UpdateCamera not found");
                }
                else
                {
                    harmony.Patch(
                        target,
                        prefix: new HarmonyMethod(typeof(BuildCameraPatches).GetMethod("CameraPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    if (log != null) log.Invoke("patched GameCamera.UpdateCamera (build camera)");
                }

                MethodBase playerUpdate = AccessTools.Method(typeof(Player), "Update", Type.EmptyTypes);
                if (playerUpdate == null)
                {
                    if (logError != null) logError.Invoke("BuildCameraPatches: Player.Update not found");
                }
                else
                {
                    harmony.Patch(
                        playerUpdate,
                        prefix: new HarmonyMethod(typeof(BuildCameraPatches).GetMethod("PlayerUpdatePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    if (log != null) log.Invoke("patched Player.Update (build camera)");
                }

                MethodBase tryPlace = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
                if (tryPlace != null)
                {
                    harmony.Patch(
                        tryPlace,
                        prefix: new HarmonyMethod(typeof(BuildCameraPatches).GetMethod("TryPlacePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    if (log != null) log.Invoke("patched Player.TryPlacePiece (workbench area)");
                }

                MethodBase removePiece = AccessTools.Method(typeof(Player), "RemovePiece", Type.EmptyTypes);
                if (removePiece != null)
                {
                    harmony.Patch(
                        removePiece,
                        prefix: new HarmonyMethod(typeof(BuildCameraPatches).GetMethod("RemovePrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    if (log != null) log.Invoke("patched Player.RemovePiece (workbench area)");
                }
            }
            catch (Exception e)
            {
                if (logError != null) logError.Invoke("BuildCameraPatches: " + e.Message);
            }
        }

        public static void InitView(GameCamera cam)
        {
            try
            {
                Vector3 e = cam.transform.rotation.eulerAngles;
                // eulerAngles reports x in 0..360, so angles above 180 are mapped to negatives:
                // 350 becomes -10, which fits the -89..89 pitch clamp.
                s_pitch = e.x > 180f ? e.x - 360f : e.x;
                s_yaw = e.y;
            }
            catch
            {
                s_pitch = 0f;
                s_yaw = 0f;
            }
        }

        /// <summary>
        /// Returning false skips the game's own UpdateCamera. Even when no input is taken, the
        /// camera simply holds still instead of falling back to the game's follow camera. Any
        /// exception returns true, so the game's camera takes over for that frame.
        /// </summary>
        private static bool CameraPrefix(float dt, GameCamera __instance)
        {
            try
            {
                if ((!BuildCam.Active && !BuildCam.FreeFly) || __instance == null)
                {
                    return true;
                }
                Player player = Player.m_localPlayer;
                if (player != null && !InputBlock.Active && TakeInput(player))
                {
                    // This applies only in build mode; in free fly the camera keeps flying even if
                    // the piece bar is visible.
                    if (!BuildCam.FreeFly && Hud.IsPieceSelectionVisible())
                    {
                        // The piece hotbar is open: leave the mouse to it.
                        return false;
                    }
                    UpdateBuildCamera(dt, __instance, BuildCam.Active);
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        // Player.Update is skipped for the local player while the camera is
        // flown; in build mode only UpdatePlacement(takeInput, dt) is kept
        // running, so pieces keep ghosting, snapping and placing.
        private static bool PlayerUpdatePrefix(Player __instance)
        {
            try
            {
                // Other players' Update always runs; only the local player is intercepted.
                if ((!BuildCam.Active && !BuildCam.FreeFly) || __instance == null || __instance != Player.m_localPlayer)
                {
                    return true;
                }
                // While the admin window is open even placement is not updated.
                if (InputBlock.Active)
                {
                    return false;
                }
                // The prefix has no dt of its own, so Time.deltaTime is passed; true is passed as
                // takeInput because TakeInput was just checked.
                if (BuildCam.Active && TakeInput(__instance) && s_updatePlacement != null)
                {
                    s_updatePlacement.Invoke(__instance, new object[] { true, Time.deltaTime });
                }
                return false;
            }
            catch
            {
                return true;
            }
        }

        // In build mode a piece is refused outside every workbench build area,
        // so pieces can't be flung halfway across the world from a camera
        // position.
        private static bool TryPlacePrefix(Player __instance)
        {
            try
            {
                // Outside build mode, free-fly placement isn't restricted here.
                if (!BuildCam.Active || __instance == null)
                {
                    return true;
                }
                // The placement ghost's position is checked when it exists; otherwise it falls
                // back to the player's own position.
                Vector3 point = __instance.transform.position;
                if (s_placementGhost != null)
                {
                    GameObject ghost = s_placementGhost.GetValue(__instance) as GameObject;
                    if (ghost != null)
                    {
                        point = ghost.transform.position;
                    }
                }
                if (!AllowAt(point))
                {
                    HudMessage("$msg_missingstation");
                    return false;
                }
                return true;
            }
            catch
            {
                return true;
            }
        }

        // Removing a piece crosses the same boundary placing does: cast the
        // camera ray and refuse to remove a piece that sits outside every
        // workbench's build area. A clean miss is left to the game.
        private static int s_removeMask = -1;

        /// <summary>
        /// Casts 50 m along the camera's forward axis, not the player's. A hit on something that
        /// has no Piece in its parents passes through to the game.
        /// </summary>
        private static bool RemovePrefix(Player __instance)
        {
            try
            {
                if (!BuildCam.Active || __instance == null || GameCamera.instance == null)
                {
                    return true;
                }
                RaycastHit hit;
                if (!Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out hit, 50f, s_removeMask))
                {
                    return true;
                }
                Piece piece = hit.collider != null ? hit.collider.GetComponentInParent<Piece>() : null;
                if (piece != null && !AllowAt(piece.transform.position))
                {
                    HudMessage("$msg_missingstation");
                    return false;
                }
                return true;
            }
            catch
            {
                return true;
            }
        }

        private static void HudMessage(string msg)
        {
            try
            {
                // The message is shown centre-screen; any failure is swallowed, so a refusal still
                // returns false even if no message appears.
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, msg);
                }
            }
            catch
            {
            }
        }

        private static void UpdateBuildCamera(float dt, GameCamera cam, bool buildMode)
        {
            // 1) position: movement buttons in the camera's own frame, height
            // from Jump/Crouch, normalized to at most 1, joystick left stick on
            // top, times run/walk speed times BuildCam.Speed.
            Vector3 move = Vector3.zero;
            // Keyboard input is built in camera-local axes, with x as strafe, z as forward and y
            // as up.
            if (ZInput.GetButton("Left")) move -= Vector3.right;
            if (ZInput.GetButton("Right")) move += Vector3.right;
            if (ZInput.GetButton("Forward")) move += Vector3.forward;
            if (ZInput.GetButton("Backward")) move -= Vector3.forward;
            if (ZInput.GetButton("Jump")) move += Vector3.up;
            if (ZInput.GetButton("Crouch")) move -= Vector3.up;
            // Only the keyboard part is normalized: Forward+Right gives (1,0,1), magnitude about
            // 1.41, which becomes about 0.71 per axis. Stick input is added afterwards, so the
            // total can still exceed 1.
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }
            move += Vector3.right * ZInput.GetJoyLeftStickX();
            // Stick Y is multiplied by the backward vector, so a positive Y reading moves the
            // camera backward.
            move += (-Vector3.forward) * ZInput.GetJoyLeftStickY();
            float wheel = Input.GetAxis("Mouse ScrollWheel");
            // While the speed modifier is held, the wheel scales BuildCam.Speed instead. Each
            // notch multiplies by 1.2 or 0.8 within 0.5..60, so 10 goes to 12 or 8; the two steps
            // are not exact inverses (10 → 12 → 9.6).
            if (BuildCam.SpeedModifierHeld && Mathf.Abs(wheel) > 0.0001f)
            {
                BuildCam.Speed = Mathf.Clamp(BuildCam.Speed * (wheel > 0f ? 1.2f : 0.8f), 0.5f, 60f);
            }
            // Assumes Player.m_localPlayer is non-null; CameraPrefix only reaches here after
            // checking it.
            float speed = ZInput.GetButton("Run") ? Player.m_localPlayer.m_runSpeed : Player.m_localPlayer.m_walkSpeed;
            // TransformVector puts the move in the camera's frame, so Forward follows the pitch
            // and Jump follows the camera's tilted up axis.
            cam.transform.position += cam.transform.TransformVector(move) * (dt * speed * BuildCam.Speed);

            // 2) rotation: mouse axes and right stick go straight to the look
            // angles, honouring the invert-mouse setting; pitch is clamped.
            float yaw = PlayerController.m_mouseSens * Input.GetAxis("Mouse X") + ZInput.GetJoyRightStickX() * 110f * dt;
            float invert = PlayerController.m_invertMouse ? -1f : 1f;
            s_yaw += yaw;
            // Mouse Y and stick Y enter with opposite signs, and invert flips both together. The
            // ±89 clamp keeps the view from passing straight up or down.
            s_pitch = Mathf.Clamp(
                s_pitch - invert * (PlayerController.m_mouseSens * Input.GetAxis("Mouse Y") - ZInput.GetJoyRightStickY() * 110f * dt),
                -89f,
                89f);
            // Yaw is applied about world up, then pitch about the yawed X axis, so the camera
            // never rolls.
            cam.transform.rotation = Quaternion.Euler(0f, s_yaw, 0f) * Quaternion.Euler(s_pitch, 0f, 0f);

            if (buildMode)
            {
                ClampToWorkbenchArea(cam);
            }
            else
            {
                ClampToLoadedArea(cam);
            }
        }
        /// <summary>
        /// Pulls the camera horizontally back onto a circle of BuildCam.LoadedAreaLimit around the
        /// player and leaves height free. With a limit of 90 and the camera 120 m east, it is moved
        /// to 90 m east.
        /// </summary>
        private static void ClampToLoadedArea(GameCamera cam)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                Vector3 p = player.transform.position;
                Vector3 c = cam.transform.position;
                Vector3 d = new Vector3(c.x - p.x, 0f, c.z - p.z);
                if (d.magnitude > BuildCam.LoadedAreaLimit)
                {
                    d = d.normalized * BuildCam.LoadedAreaLimit;
                    c.x = p.x + d.x;
                    c.z = p.z + d.z;
                }
                cam.transform.position = c;
            }
            catch
            {
            }
        }

        // In build mode the camera is kept horizontally within the build range
        // of the crafting station nearest the player plus 30m, and within 90m
        // of the player. With no station it stays within 30m of the player.
        private static void ClampToWorkbenchArea(GameCamera cam)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                Vector3 playerPosition = player.transform.position;
                // With no readable station, the centre stays on the player and the radius is just
                // the margin.
                Vector3 station = playerPosition;
                float range = BuildCam.WorkbenchMargin;
                List<CraftingStation> stations = AllStations();
                if (stations != null)
                {
                    float best = float.MaxValue;
                    for (int i = 0; i < stations.Count; i++)
                    {
                        CraftingStation s = stations[i];
                        if (s == null)
                        {
                            continue;
                        }
                        // The station is chosen by its distance to the player, not to the camera,
                        // so flying toward another station does not switch the centre.
                        float dist = Vector3.Distance(s.transform.position, playerPosition);
                        if (dist < best)
                        {
                            best = dist;
                            station = s.transform.position;
                            range = s.GetStationBuildRange() + BuildCam.WorkbenchMargin;
                        }
                    }
                }
                Vector3 c = cam.transform.position;
                Vector3 d = new Vector3(c.x - station.x, 0f, c.z - station.z);
                if (d.magnitude > range)
                {
                    d = d.normalized * range;
                    c.x = station.x + d.x;
                    c.z = station.z + d.z;
                }
                // The player limit is applied second, so it wins whenever the station circle
                // reaches farther from the player than it allows.
                Vector3 fromPlayer = new Vector3(c.x - playerPosition.x, 0f, c.z - playerPosition.z);
                if (fromPlayer.magnitude > BuildCam.LoadedAreaLimit)
                {
                    fromPlayer = fromPlayer.normalized * BuildCam.LoadedAreaLimit;
                    c.x = playerPosition.x + fromPlayer.x;
                    c.z = playerPosition.z + fromPlayer.z;
                }
                cam.transform.position = c;
            }
            catch
            {
            }
        }
    }
}
