/*
 * Holds the global input-block flags and installs Harmony patches that enforce them. While the
 * admin window is open, the game's TakeInput checks report false and fresh button presses and
 * wheel input are swallowed. While BuildCam is active, the player controller is muted so the build
 * camera can drive the view alone. Apply installs each patch independently and returns how many
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdminManager.Patches
{
    public static class InputBlock
    {
        // Active is set while the admin window is open, so the game sees no
        // input. TextEntry is set while an input field owns the keyboard, so
        // named button presses don't trigger game actions mid-typing.
        public static bool Active;
        public static bool TextEntry;

        /// <summary>
        /// Clearing the block also clears text entry, so a field left focused when the window
        /// closes cannot keep suppressing buttons.
        /// </summary>
        public static void Set(bool value)
        {
            // Setting true leaves TextEntry as it was; only clearing resets it.
            Active = value;
            if (!value)
            {
                TextEntry = false;
            }
        }

        public static void SetTextEntry(bool value)
        {
            TextEntry = value;
        }
    }

    public static class InputBlockPatches
    {
        public static int Apply(Harmony harmony, Action<string> log, Action<string> logError)
        {
            // TakeInput results and the camera's mouse capture are overridden
            // after the game's own code runs; named button presses and the
            // mouse wheel are suppressed before it.
            Target[] targets = new[]
            {
                new Target(typeof(Character), "TakeInput", Type.EmptyTypes, typeof(InputBlockPatches).GetMethod("CharacterTakeInput", BindingFlags.Static | BindingFlags.NonPublic)),
                new Target(typeof(Player), "TakeInput", Type.EmptyTypes, typeof(InputBlockPatches).GetMethod("PlayerTakeInput", BindingFlags.Static | BindingFlags.NonPublic)),
                new Target(typeof(PlayerController), "TakeInput", new[] { typeof(bool) }, typeof(InputBlockPatches).GetMethod("PlayerControllerTakeInput", BindingFlags.Static | BindingFlags.NonPublic)),
                new Target(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes, typeof(InputBlockPatches).GetMethod("CursorTakeover", BindingFlags.Static | BindingFlags.NonPublic)),
                new Target(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }, null, typeof(InputBlockPatches).GetMethod("SuppressNamedButtons", BindingFlags.Static | BindingFlags.NonPublic)),
                new Target(typeof(ZInput), "GetMouseScrollWheel", Type.EmptyTypes, null, typeof(InputBlockPatches).GetMethod("SuppressMouseWheel", BindingFlags.Static | BindingFlags.NonPublic)),
            };
            // Each target is patched in its own try block, so one missing or failing method
            // doesn't stop the rest; failures are collected and logged after the summary.
            int applied = 0;
            List<string> skipped = new List<string>();
            for (int i = 0; i < targets.Length; i++)
            {
                Target target = targets[i];
                string label = target.Owner.Name + "." + target.Method;
                try
                {
                    MethodBase original = AccessTools.Method(target.Owner, target.Method, target.Parameters);
                    if (original == null)
                    {
                        skipped.Add(label + ": no such method");
                        continue;
                    }
                    if (target.Prefix == null && target.Postfix == null)
                    {
                        skipped.Add(label + ": patch method missing");
                        continue;
                    }
                    // Target's constructor takes the postfix before the optional prefix: the four
                    // TakeInput and cursor entries are postfixes, and the two ZInput entries,
                    // which pass null there, are prefixes.
                    HarmonyMethod prefix = target.Prefix == null ? null : new HarmonyMethod(target.Prefix);
                    HarmonyMethod postfix = target.Postfix == null ? null : new HarmonyMethod(target.Postfix);
                    harmony.Patch(original, prefix, postfix);
                    applied++;
                    if (log != null)
                    {
                        log("patched " + label);
                    }
                }
                catch (Exception ex)
                {
                    skipped.Add(label + ": " + ex.Message);
                }
            }
            if (log != null)
            {
                log(string.Format("Harmony: {0} of {1} patches applied.", applied, targets.Length));
            }
            if (skipped.Count > 0)
            {
                foreach (string s in skipped)
                {
                    if (logError != null)
                    {
                        logError("Harmony patch skipped, " + s);
                    }
                }
            }
            return applied;
        }

        /// <summary>
        /// Runs after the game's method and only forces false, so a false result from the game
        /// stays false.
        /// </summary>
        private static void CharacterTakeInput(ref bool __result)
        {
            try
            {
                if (InputBlock.Active)
                {
                    __result = false;
                }
            }
            catch
            {
            }
        }

        private static void PlayerTakeInput(ref bool __result)
        {
            try
            {
                if (InputBlock.Active)
                {
                    __result = false;
                }
            }
            catch
            {
            }
        }

        private static void PlayerControllerTakeInput(bool look, ref bool __result)
        {
            try
            {
                // Also mutes the controller during build mode and free fly, so movement and look
                // keys reach only the build camera. The look argument is not consulted.
                if (InputBlock.Active || BuildCam.Active || BuildCam.FreeFly)
                {
                    __result = false;
                }
            }
            catch
            {
            }
        }

        // Fresh presses of every named ZInput button return false while a
        // modal owns input or a text field owns the keyboard.
        private static bool SuppressNamedButtons(string __0, ref bool __result)
        {
            try
            {
                // Applies to every button name alike, and returning false skips the original. Only
                // GetButtonDown is covered; held-button queries through GetButton still pass.
                if (InputBlock.TextEntry || InputBlock.Active)
                {
                    __result = false;
                    return false;
                }
            }
            catch
            {
                return true;
            }
            return true;
        }

        private static bool SuppressMouseWheel(ref float __result)
        {
            try
            {
                if (InputBlock.Active)
                {
                    __result = 0f;
                    return false;
                }
                // When the speed modifier is held, the game sees no wheel. The build camera reads
                // Input.GetAxis directly rather than ZInput, so it can still use the wheel to
                // change speed.
                if (BuildCam.Active || BuildCam.FreeFly)
                {
                    if (BuildCam.SpeedModifierHeld)
                    {
                        __result = 0f;
                        return false;
                    }
                }
            }
            catch
            {
                return true;
            }
            return true;
        }

        /// <summary>
        /// Postfix, so it overrides whatever lock state the game just set each frame the window is
        /// open.
        /// </summary>
        private static void CursorTakeover()
        {
            try
            {
                if (!InputBlock.Active)
                {
                    return;
                }
                // Unlocks and shows the cursor so the admin window can be clicked.
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Describes one patch: the method to find by owner, name and parameter types, plus the
        /// prefix and/or postfix to attach.
        /// </summary>
        private readonly struct Target
        {
            public readonly Type Owner;
            public readonly string Method;
            public readonly Type[] Parameters;
            public readonly MethodInfo Prefix;
            public readonly MethodInfo Postfix;

            public Target(Type owner, string method, Type[] parameters, MethodInfo postfix, MethodInfo prefix = null)
            {
                Owner = owner;
                Method = method;
                Parameters = parameters;
                Postfix = postfix;
                Prefix = prefix;
            }
        }
    }
}
