/*
 * Checks the admin window's camera modes and card icons in two ways. Most tests start a hosted
 * game through GameProcess, send it keys, clicks and timed holds, then read the world dump and
 * parse positions with Pos, Line and Flat. CameraLimitsAndTheWorkbenchArea instead builds a
 * player, a camera and a crafting station in-process and calls private static methods of
 * BuildCameraPatches through Call, swapping the static s_allStations field for the duration. The
 * last test calls Plugin's private OverlayIcon on two 4x4 textures and checks the blend pixel by
 * pixel.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AdminManager.Patches;
using UnityEngine;
using Xunit;

namespace AdminManager.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Covers non-public static and instance members, which every reflection lookup in this
        /// class needs.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Reads the three numbers of a dump line's pos=(x,y,z) with the invariant culture, so
        /// pos=(10,0,-3.5) gives (10, 0, -3.5) on any locale; a line without it fails the test and
        /// shows the line.
        /// </summary>
        static Vector3 Pos(string line)
        {
            var m = Regex.Match(line, @"pos=\(([-\d.]+),([-\d.]+),([-\d.]+)\)");
            Assert.True(m.Success, line);
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        /// <summary>
        /// First line of the dump that starts with the prefix; First throws if there is none.
        /// </summary>
        static string Line(string world, string start) => world.Split('\n').First(l => l.StartsWith(start));
        /// <summary>
        /// Distance on the ground plane, ignoring height: (3,7,4) against the origin gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void FreeFlyMovesOnlyTheCameraAndStopsAt90m()
        {
            using var host = GameProcess.Host("Alice", GameProcess.FreePort());
            host.WaitFor("Spawned Alice");
            // F4 opens the window, the click switches mode, and the second F4 closes the window
            // again so the held keys reach the camera.
            host.Send("key F4", "click Free Fly", "key F4", "hold Forward 30");
            string world = host.World();
            Vector3 player = Pos(Line(world, "player Alice")), camera = Pos(Line(world, "camera:"));
            Assert.True(camera.z - player.z > 4f, world);                     // flew ahead of the player
            // Look, zoom and run far ahead; the camera must then sit at the 90 m horizontal limit
            // from the player, with a small margin for the rounded dump values.
            host.Send("hold Mouse Y 10", "hold LeftAlt+Mouse ScrollWheel 10", "hold Run+Forward 90");
            world = host.World();
            Assert.Equal(player, Pos(Line(world, "player Alice")));          // the player stood still
            Assert.InRange(Flat(Pos(Line(world, "camera:")), player), 89.9f, 90.05f);
            // Toggling Free Fly off again brings the camera back near the player and lets the
            // player walk.
            host.Send("key F4", "click Free Fly", "key F4", "hold Forward 10");
            world = host.World();
            Assert.True(Flat(Pos(Line(world, "camera:")), Pos(Line(world, "player Alice"))) < 5f, world);
            Assert.NotEqual(player, Pos(Line(world, "player Alice")));       // walks again
        }

        [Fact]
        public void BuildCamPlacesAndRemovesOnlyInsideAWorkbenchArea()
        {
            using var host = GameProcess.Host("Alice", GameProcess.FreePort());
            host.WaitFor("Spawned Alice");
            host.Send("give Hammer 1", "key F4", "click Build Cam", "key F4", "hold Attack 1");
            host.WaitFor("Placed wood_wall");                                 // no workbench at all: not restricted
            Assert.Contains("placedistance=1000", host.World());
            // Output lines before this mark are skipped below, so only messages from the next
            // steps are counted.
            int mark = host.Mark;
            // With a bench spawned away from the player, both the removal and the attack are
            // refused: one wall stays and two missing-station messages appear.
            host.Send("spawn piece_workbench 40", "hold Remove 1", "hold Attack 1");
            Assert.Single(host.World().Split('\n'), l => l.StartsWith("piece wood_wall"));
            Assert.Equal(2, host.Output.Split('\n').Skip(mark).Count(l => l == "[Message] $msg_missingstation"));
            // A closer bench brings the wall inside an allowed area, so the removal now succeeds.
            host.Send("spawn piece_workbench 5", "hold Remove 1");
            host.WaitFor("Removed wood_wall", mark);
            host.Send("hold Forward 200");
            string world = host.World();
            // Takes the bench line with the smallest z and requires the camera, driven far
            // forward, to stop 50 m from it.
            Vector3 bench = Pos(world.Split('\n').Where(l => l.StartsWith("piece piece_workbench")).OrderBy(l => Pos(l).z).First());
            Assert.InRange(Flat(Pos(Line(world, "camera:")), bench), 49.9f, 50.05f);   // build range 20 + 30
            host.Send("key F4", "click Free Fly");
            // Switching to Free Fly sets the placement distance back to 8.
            Assert.Contains("placedistance=8", host.World());
        }

        [Fact]
        public void EveryCardCarriesAnIcon()
        {
            using var host = GameProcess.Host("Alice", GameProcess.FreePort());
            host.WaitFor("Spawned Alice");
            host.Send("key F4");
            host.Await("Build Cam");
            string commands = host.Screen();
            host.Send("click Perms");
            host.Await("- Build Cam");
            string perms = host.Screen();
            host.Send("click Players", "click Alice");
            host.Await("God OFF");
            string players = host.Screen();
            foreach (string screen in new[] { commands, perms, players })
            {
                // An icon card is a button without text, an action card an image; each must carry one.
                var cards = screen.Split('\n').Where(l => Regex.IsMatch(l, @"^\[\d+\] (button|image)( img)?( disabled)?( color=\S+)?$")).ToList();
                // The count floor keeps the check from passing when the pattern matches no lines,
                // since Assert.All accepts an empty list.
                Assert.True(cards.Count >= 17, screen);
                Assert.All(cards, l => Assert.Contains(" img", l));
            }
        }

        /// <summary>
        /// Invokes a private static method of BuildCameraPatches by name with no instance; a
        /// misspelt name gives a null MethodInfo and so a NullReferenceException.
        /// </summary>
        static object Call(string name, params object[] args) => typeof(BuildCameraPatches).GetMethod(name, Any).Invoke(null, args);

        [Fact]
        public void CameraLimitsAndTheWorkbenchArea()
        {
            var playerGo = new GameObject("player"); playerGo.AddComponent<ZNetView>();
            // Registers the player as the local player the camera is checked against; finally
            // clears it again.
            Player.m_localPlayer = playerGo.AddComponent<Player>();
            var cam = new GameObject("camera").AddComponent<GameCamera>();
            CraftingStation station = null;
            FieldInfo stations = typeof(BuildCameraPatches).GetField("s_allStations", Any);
            // Keeps the field's current value so finally can put it back for other tests.
            object saved = stations.GetValue(null);
            try
            {
                playerGo.transform.position = new Vector3(10f, 0f, 10f);
                cam.transform.position = new Vector3(10f, 40f, 210f);
                // Player at (10,0,10), camera 200 m away along z: the offset is cut to 90 m,
                // giving z 100, and the height 40 is left alone.
                Call("ClampToLoadedArea", cam);                               // 90 m horizontally, height kept
                Assert.Equal(new Vector3(10f, 40f, 100f), cam.transform.position);
                // 60 m away horizontally, inside the limit, so the position stays unchanged.
                cam.transform.position = new Vector3(70f, 3f, 10f);
                Call("ClampToLoadedArea", cam);
                Assert.Equal(new Vector3(70f, 3f, 10f), cam.transform.position);

                // Points the patch's field at CraftingStation's own static station list, so the
                // bench added below is found.
                stations.SetValue(null, typeof(CraftingStation).GetField("m_allStations", Any));
                Func<Vector3, bool> allow = p => (bool)Call("AllowAt", p);
                Assert.True(allow(new Vector3(500f, 0f, 0f)));                // no station: not restricted
                station = new GameObject("bench").AddComponent<CraftingStation>();
                station.transform.position = new Vector3(0f, 0f, 0f);
                // The bench at the origin has a 20 m range: (19,30,0) is 19 m away on the ground,
                // (20.5,0,0) is just outside, and (15,0,15) is about 21.2 m away.
                Assert.True(allow(new Vector3(19f, 30f, 0f)));                // within 20 m on the ground plane
                Assert.False(allow(new Vector3(20.5f, 0f, 0f)));
                Assert.False(allow(new Vector3(15f, 0f, 15f)));

                // Build mode: within the nearest station's range + 30 m, and within 90 m of the player.
                cam.transform.position = new Vector3(-100f, 5f, 0f);
                // (-100,5,0) is 100 m from the bench, so it is pulled in to 20 + 30 = 50 m along
                // the same line, (-50,5,0); that point is about 60.8 m from the player, so the 90
                // m limit does not bite.
                Call("ClampToWorkbenchArea", cam);
                Assert.Equal(new Vector3(-50f, 5f, 0f), cam.transform.position);
            }
            finally
            {
                stations.SetValue(null, saved);
                if (station != null) UnityEngine.Object.DestroyImmediate(station.gameObject);
                UnityEngine.Object.DestroyImmediate(cam.gameObject);
                UnityEngine.Object.DestroyImmediate(playerGo);
                Player.m_localPlayer = null;
            }
        }

        [Fact]
        public void OverlayIconBlendsOverACopyOfTheBase()
        {
            var baseTex = new Texture2D(4, 4);
            var overlay = new Texture2D(4, 4);
            // Red rises with the index; the first eight pixels have alpha 200, the rest 60.
            var basePixels = Enumerable.Range(0, 16).Select(i => new Color32((byte)(10 * i), 20, 30, (byte)(i < 8 ? 200 : 60))).ToArray();
            var overlayPixels = Enumerable.Range(0, 16).Select(i =>
                i % 4 == 0 ? new Color32(255, 0, 0, 0) :                        // transparent
                i % 4 == 1 ? new Color32(0, 0, 255, 255) :                      // opaque
                new Color32(0, 255, 0, 100)).ToArray();                         // half
            baseTex.SetPixels32(basePixels); baseTex.Apply();
            overlay.SetPixels32(overlayPixels); overlay.Apply();
            var result = (Texture2D)typeof(Plugin).GetMethod("OverlayIcon", Any).Invoke(null, new object[] { baseTex, overlay, 1f, false });
            // OverlayIcon must return a new texture rather than draw on the base.
            Assert.NotSame(baseTex, result);
            Color32[] output = result.GetPixels32();
            // A transparent overlay leaves the base pixel and an opaque one replaces it; alpha
            // never falls below the base, and for the half overlay it is the larger of the two, so
            // pixel 2 keeps 200 and pixel 10 gets 100.
            for (int i = 0; i < 16; i++)
            {
                Color32 b = basePixels[i], o = output[i];
                if (i % 4 == 0) Assert.Equal(b, o);
                if (i % 4 == 1) Assert.Equal(new Color32(0, 0, 255, 255), o);
                Assert.True(o.a >= b.a, "alpha dropped at " + i);
                if (i % 4 == 2) Assert.Equal(Math.Max(b.a, (byte)100), o.a);
            }
            Assert.Equal(basePixels, baseTex.GetPixels32());                  // the base is left as it was
        }
    }
}
