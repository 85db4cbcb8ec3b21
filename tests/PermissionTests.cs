/*
 * These tests run real host and client game processes on a free port, send them key presses and
 * clicks, and check the text dump of each screen and the per-player lines of the world report.
 * HostAndClient returns only after three events: the host has registered its RPC, Bob has spawned
 * on his client, and the host has logged Bob's connection. The tests check three things. The
 * window blocks movement and shows tabs by role. A toggle key edited in the config file takes
 * effect after a restart. Global and per-player grants reach the client, and mod admin rights
 * persist in the host's data folder across a restart.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AdminManager.Tests
{
    // The admin window, permissions and mod admins, and the self abilities.
    public class PermissionTests
    {
        /// <summary>
        /// Reads the first coordinate from "pos=(x," with the invariant culture, so the decimal
        /// point parses the same in any locale. For example, "pos=(-3.25,0,1)" gives -3.25.
        /// </summary>
        static float X(string playerLine) => float.Parse(Regex.Match(playerLine, @"pos=\((-?[\d.]+),").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        static (GameProcess, GameProcess) HostAndClient(int port, string hostRoot = null)
        {
            var host = GameProcess.Host("Alice", port, hostRoot);
            // The client joins only after the host's RPC is registered, so the plug-in is ready to
            // answer it.
            host.WaitFor("Admin Manager RPC registered.");
            var client = GameProcess.Join("Bob", port);
            client.WaitFor("Spawned Bob");
            // Waiting for the host's connect message means both sides know of Bob before a test
            // acts on him.
            host.WaitFor("Player Bob connected");
            return (host, client);
        }

        [Fact]
        public void WindowBlocksInputShowsTabsByRoleAndUsesTheConfiguredKey()
        {
            int port = GameProcess.FreePort();
            var (host, client) = HostAndClient(port);
            using (host)
            using (client)
            {
                host.Send("key F4");
                Assert.Contains("button \"World Settings\"", host.Screen());
                client.Send("key F4");
                string screen = client.Screen();
                // A client with no permissions gets the Commands tab but not Players, and its
                // header shows a zero permission count.
                Assert.Contains("button \"Commands\"", screen);
                Assert.DoesNotContain("button \"Players\"", screen);
                Assert.Matches(@"Player  \|  client  pid=\d+  perms=0/0", screen);
                float start = X(client.PlayerLine("Bob"));
                // While the window is open, holding Right must leave Bob's X unchanged, because
                // the window swallows movement input.
                client.Send("hold Right 20");
                Assert.Equal(start, X(client.PlayerLine("Bob")));
                // The second F4 closes the window, so the same hold now moves Bob more than one
                // unit.
                client.Send("key F4", "hold Right 20");
                Assert.True(X(client.PlayerLine("Bob")) > start + 1f);
            }
            // A key changed in the config file is the toggle key after a restart.
            string root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            // The first start in a fresh folder writes the default config. Disposing the process
            // stops it before the file is edited.
            using (var alone = GameProcess.Host("Carol", GameProcess.FreePort(), root)) alone.WaitFor("Admin Manager RPC registered.");
            string config = Path.Combine(root, "BepInEx", "config", "adminmanager.cfg");
            // The replace only works if the file holds the exact text "ToggleKey = F4".
            File.WriteAllText(config, File.ReadAllText(config).Replace("ToggleKey = F4", "ToggleKey = F6"));
            using (var again = GameProcess.Host("Carol", GameProcess.FreePort(), root))
            {
                again.WaitFor("Toggle key: F6");
                again.Send("key F4");
                Assert.DoesNotContain("window \"Admin Manager\"", again.Screen());
                again.Send("key F6");
                Assert.Contains("window \"Admin Manager\"", again.Screen());
            }
        }

        [Fact]
        public void GlobalGrantReachesClientAndItsRevokeSwitchesTheAbilityOff()
        {
            var (host, client) = HostAndClient(GameProcess.FreePort());
            using (host)
            using (client)
            {
                client.Send("key F4");
                Assert.DoesNotContain("God Mode", client.Screen());
                // In the Perms tab, the "- God" card grants to everyone and "+ God" revokes.
                host.Send("key F4", "click Perms", "click - God");
                host.Await("God allowed for every player.");
                // The God Mode button appears on the client only once the grant has arrived over
                // the network.
                client.Await("God Mode");
                client.Send("click God Mode");
                client.Await("God enabled.");
                Assert.Contains(" god=1 ", client.PlayerLine("Bob"));
                // The host's copy of Bob's state lags behind the client, so it is polled instead
                // of read once.
                GameProcess.Until(() => host.PlayerLine("Bob"), l => l.Contains(" god=1 "));
                host.Send("click + God");
                host.Await("God revoked for every player.");
                // A revoke both resets the client's permission count and switches the active
                // ability off on both sides.
                client.Await("perms=0/0");
                Assert.Contains(" god=0 ", client.PlayerLine("Bob"));
                GameProcess.Until(() => host.PlayerLine("Bob"), l => l.Contains(" god=0 "));
            }
        }

        [Fact]
        public void ModAdminGrantsItselfAnAbilityAndRightsSurviveAHostRestart()
        {
            int port = GameProcess.FreePort();
            // A fixed data folder lets the restarted host read the rights it saved.
            string hostRoot = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            var (host, client) = HostAndClient(port, hostRoot);
            using (client)
            {
                using (host)
                {
                    // Bob is made a mod admin, so his header should now read Admin.
                    host.Send("key F4", "click Perms", "click Bob", "click Make this player Admin  (all perms)");
                    host.Await("Mod admin granted.");
                    client.Send("key F4");
                    client.Await("Admin Manager  v1.0.2  |  Admin  |  client");
                    client.Send("click Perms", "click Bob");
                    client.Await("Admin: ALL PERMS");
                    // The player's own cards follow the global ones.
                    var cards = Regex.Matches(client.Screen(), @"\[(\d+)\] label ""- Fly""");
                    // The last "- Fly" label is Bob's own card, which is listed after the global
                    // ones. Its button carries the number just before the label; if that label is
                    // [57], the test clicks 56.
                    client.Send("click " + (int.Parse(cards[cards.Count - 1].Groups[1].Value) - 1));
                    client.Await("Fly allowed for this player.");
                    client.Send("click Commands", "click Fly");
                    client.Await("Fly enabled.");
                    GameProcess.Until(() => host.PlayerLine("Bob"), l => l.Contains(" fly=1 "));
                }
                // Disposing the host ends the session, and the client must see the disconnect
                // before the restart.
                client.WaitFor("Disconnected from server");
            }
            using var restarted = GameProcess.Host("Alice", port, hostRoot);
            restarted.WaitFor("Admin Manager RPC registered.");
            using var rejoined = GameProcess.Join("Bob", port);
            rejoined.WaitFor("Spawned Bob");
            rejoined.Send("key F4");
            rejoined.Await("Admin Manager  v1.0.2  |  Admin  |  client");
            rejoined.Send("click Perms", "click Bob");
            // Bob's card showing "+ Fly" means his per-player Fly grant survived the restart.
            rejoined.Await("+ Fly");
        }
    }
}
