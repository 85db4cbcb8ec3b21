/*
 * These smoke tests start the game and check that the plug-in loads with all six Harmony patches
 * and no exception, and that a client can join and the F4 window opens on the host with the World
 * Settings tab and closes again. A last test builds the fallback star sprite and checks its
 * pixels, to confirm that the star points upward.
 */
using Xunit;

namespace AdminManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatch()
        {
            using var host = GameProcess.Host("Alice", GameProcess.FreePort());
            host.WaitFor("Admin Manager RPC registered.");
            string output = host.Output;
            Assert.Contains("Admin Manager loaded.", output);
            Assert.Contains("Harmony: 6 of 6 patches applied.", output);
            Assert.DoesNotContain("Harmony patch skipped", output);
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void HostAndClientConnectAndTheWindowToggles()
        {
            int port = GameProcess.FreePort();
            using var host = GameProcess.Host("Alice", port);
            host.WaitFor("Admin Manager RPC registered.");
            using var client = GameProcess.Join("Bob", port);
            // The client registers its RPC as well before it spawns.
            client.WaitFor("Admin Manager RPC registered.");
            client.WaitFor("Spawned Bob");
            host.WaitFor("Player Bob connected");
            // Bob's character reaches the host after Bob has joined.
            GameProcess.Until(host.World, w => w.Contains("player Bob "));

            host.Send("key F4");
            host.Await("Admin Manager  v1.0.2  |  Admin  |  host");
            Assert.Contains("button \"World Settings\"", host.Screen());
            host.Send("key F4");
            Assert.DoesNotContain("window \"Admin Manager\"", host.Screen());
        }

        [Fact]
        public void HeaderStarPointsUp()
        {
            // Texture rows grow upward: a quarter from the top lies inside the upper point, and
            // near the bottom row the gap between the two lower points is clear.
            var sprites = new AdminManager.UI.FallbackSpriteFactory();
            sprites.EnsureBuilt();
            UnityEngine.Texture2D star = sprites.Star.texture;
            UnityEngine.Color32[] pixels = star.GetPixels32();
            int size = star.width;
            // The pixels are stored row by row from the bottom. For a size of 64, this reads row
            // 48 (a quarter from the top) at column 32, which is index 3104, and that pixel must
            // be opaque.
            Assert.NotEqual(0, pixels[size * 3 / 4 * size + size / 2].a);
            // Row 3 at the centre column falls between the two lower points, so it must be
            // transparent.
            Assert.Equal(0, pixels[3 * size + size / 2].a);
        }
    }
}
