/*
 * These tests cover the Players tab, with one Alice host and clients joined on a free port. Join
 * and HostOnPlayers only start a process and wait for its ready message. Open toggles the window,
 * picks the Players tab, waits for the named entry and selects it. The helpers read positions from
 * world-report lines, poll until a line matches, and compare positions within a small tolerance.
 * Each test drives the admin's window and then checks the target's own world report. It covers
 * abilities, teleports, freezing, kill and respawn, protection of the host, and relays that time
 * out when the target does not answer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AdminManager.Tests
{
    public class PlayersTabTests
    {
        internal static GameProcess Join(string name, int port, string extra = "")
        {
            // The extra arguments pass through to the game, for example "--vanilla" to join
            // without the plug-in.
            var client = GameProcess.Join(name, port, extra: extra);
            client.WaitFor("Spawned " + name);
            return client;
        }

        internal static GameProcess HostOnPlayers(int port, string root = null)
        {
            var host = GameProcess.Host("Alice", port, root);
            host.WaitFor("Admin Manager RPC registered.");
            return host;
        }

        // Opens the window on the Players tab and selects a player.
        internal static void Open(GameProcess admin, string select)
        {
            admin.Send("key F4", "click Players");
            // The list fills asynchronously, so the name must be on screen before it is clicked.
            admin.Await(select);
            admin.Send("click " + select);
            // "Drag to rotate" marks the point at which the character preview for the selection is
            // showing.
            admin.Await("Drag to rotate");
        }

        internal static float[] Pos(string line)
        {
            // Captures the three comma-separated numbers inside " pos=(...)". For example, "
            // pos=(1.5,-2,30)" gives [1.5, -2, 30].
            Match m = Regex.Match(line, @" pos=\(([-\d.]+),([-\d.]+),([-\d.]+)\)");
            return Enumerable.Range(1, 3).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        // Polls a player's line in the world report until it matches.
        internal static string Until(GameProcess game, string player, Func<string, bool> ok) => GameProcess.Until(() => game.PlayerLine(player), ok);

        static void Near(float[] expected, float[] actual)
        {
            // Each axis may differ by at most 0.05 in either direction.
            for (int i = 0; i < 3; i++) Assert.InRange(actual[i], expected[i] - 0.05f, expected[i] + 0.05f);
        }

        [Fact]
        public void ListShowsPlayersAndBotsWithTheCharacterPreview()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            // The bot spawned here appears in the list as Bot1.
            bob.Send("spawn Player 3");
            bob.WaitFor("Spawned Player");
            Open(host, "Bob");
            host.Await("Bot1");
            string screen = host.Screen();
            foreach (string name in new[] { "Alice", "Bob", "Bot1" }) Assert.Contains("button \"" + name + "\"", screen);
            // These clicks and the mouse drag exercise every preview control. The later check on
            // "no such control" proves that each one was found.
            host.Send("click Back", "click Zoom -", "click Zoom +", "click Front", "hold Mouse X 3");
            screen = host.Screen();
            // The regex requires the Character label, the preview image and the Front button on
            // three consecutive numbered lines.
            Assert.Matches("label \"Character\"\n\\[\\d+\\] image img\n\\[\\d+\\] button \"Front\"", screen);
            Assert.DoesNotContain("Preview unavailable", screen);
            Assert.DoesNotContain("no such control", host.Output);
        }

        [Fact]
        public void AbilitiesAndCommandsReachAnotherPlayer()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            bob.Send("give SwordIron 1", "spawn Greyling 1");
            // The Greyling poisons and wounds Bob. The test waits until his status shows Poison
            // and his health line starts with 9, so Heal and Clear Status have something to undo.
            Until(bob, "Bob", l => l.Contains("status=[Poison]") && l.Contains(" health=9"));
            Open(host, "Bob");
            host.Send("click God OFF", "click Ghost OFF", "click Fly OFF", "click No Cost OFF");
            // Only the last toggle's message is awaited. The final check confirms that all four
            // abilities took effect.
            host.Await("No Cost enabled.");
            host.Send("click Heal", "click Repair", "click Clear Status");
            host.Await("Clear Status sent to the player.");
            Until(bob, "Bob", l => l.Contains("health=100/100") && l.Contains("god=1 ghost=1 fly=1 nocost=1") && l.Contains("status=[]"));
            // Repair brings the sword to its full 200/200 durability.
            Assert.Contains("SwordIron x1 @0,0 E dur=200/200", bob.World());
            // A rights change for someone else (the host's own God card) and the client's perms
            // poll (every 3 s) leave what the admin gave alone.
            host.Send("click Perms", "click Alice");
            host.Await("Make this player Admin");
            // Takes the last "- God" label on the screen, which is Alice's own card, and clicks
            // the number just before it.
            string godCard = "click " + (int.Parse(Regex.Matches(host.Screen(), @"\[(\d+)\] label ""- God""")[^1].Groups[1].Value) - 1);
            host.Send(godCard);
            host.Await("God allowed for this player.");
            host.Send(godCard);
            host.Await("God revoked for this player.");
            // Four seconds is longer than the three-second permission poll, so at least one poll
            // runs before the check.
            Thread.Sleep(4000);
            // On failure the message includes Bob's output, for diagnosis.
            string after = bob.PlayerLine("Bob"); Assert.True(after.Contains("god=1 ghost=1 fly=1 nocost=1"), after + "\n" + bob.Output);
            Assert.Contains("god=1 ghost=1 fly=1 nocost=1", host.PlayerLine("Bob"));
        }

        [Fact]
        public void TeleportToAndBringLandBesideTheOther()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            Open(host, "Bob");
            float[] bobAt = Pos(host.PlayerLine("Bob"));
            host.Send("click Teleport to Player");
            host.Await("Teleport to player started.");
            float[] aliceAt = Pos(host.PlayerLine("Alice"));
            // Teleport to Player places Alice 2 units along X and 1 unit up from Bob. If Bob is at
            // (10, 0, 5), Alice should be at (12, 1, 5).
            Near(new[] { bobAt[0] + 2f, bobAt[1] + 1f, bobAt[2] }, aliceAt);
            host.Send("click Bring Player");
            host.Await("Bring player started.");
            // Bring runs on Bob's own client, which counts it in the teleports field. The same +2
            // X, +1 Y offset from Alice is checked.
            string line = Until(bob, "Bob", l => l.Contains("teleports=1"));
            Near(new[] { aliceAt[0] + 2f, aliceAt[1] + 1f, aliceAt[2] }, Pos(line));
        }

        [Fact]
        public void FreezeHoldsThePlayerOnItsOwnerUntilUnfreeze()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            Open(host, "Bob");
            host.Send("click Freeze");
            host.Await("Player frozen.");
            // Freezing applies FreezeAll constraints to the body on the client that owns it.
            string before = Until(bob, "Bob", l => l.Contains("constraints=FreezeAll"));
            // Walking, turning and attacking all leave the frozen position unchanged. The yaw must
            // not read exactly 0, and the attack counter must stay at 0.
            bob.Send("hold Forward 20", "hold Mouse X 5", "hold Attack 2");
            string frozen = bob.PlayerLine("Bob");
            Assert.Equal(Pos(before), Pos(frozen));
            Assert.DoesNotContain(" yaw=0 ", frozen);
            Assert.Contains("attack=0", frozen);
            host.Send("click Bring Player");
            // A teleport is refused while the target is frozen.
            host.Await("Unfreeze the player before teleporting.");
            host.Send("click Unfreeze");
            host.Await("Player unfrozen.");
            // After unfreezing, the body goes back to rotation-only constraints, and Bob can walk
            // again.
            Until(bob, "Bob", l => l.Contains("constraints=FreezeRotation"));
            bob.Send("hold Forward 20");
            Assert.NotEqual(Pos(before), Pos(bob.PlayerLine("Bob")));

            // A frozen bot moves to the server when its owner leaves; the server freezes it again there.
            bob.Send("spawn Player 3");
            bob.WaitFor("Spawned Player");
            host.Send("click Players");
            host.Await("Bot1");
            host.Send("click Bot1");
            host.Await("Drag to rotate");
            host.Send("click Freeze");
            host.Await("Player frozen.");
            // The world report shows the bot's line as "...". While Bob owns the bot, only his
            // copy carries FreezeAll, and the host's copy keeps FreezeRotation.
            Until(bob, "...", l => l.Contains("constraints=FreezeAll"));
            Assert.Contains("constraints=FreezeRotation", host.PlayerLine("..."));
            bob.Dispose();
            // The host's own uid comes from its "self:" line and is used to recognise the moment
            // the host becomes the bot's owner.
            string uid = Regex.Match(host.World(), @"self: Alice account=\d+ uid=(\d+)").Groups[1].Value;
            Until(host, "...", l => l.Contains("owner=" + uid + " ") && l.Contains("constraints=FreezeAll"));
        }

        [Fact]
        public void OtherOnlinePlayersActOnAPlayerNotLoadedHere()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            // Going 500 units away puts Bob outside the host's character view, so he is listed
            // under other online players.
            bob.Send("give Wood 10", "goto 500 0");
            bob.WaitFor("Bob went to");
            host.Send("key F4", "click Players");
            host.Await("Other online players (outside character view)");
            host.Send("click Bob");
            host.Await("Admin preview |");
            // The Wood tooltip shows that Bob's inventory reached the admin preview through the
            // relay.
            Assert.Contains("button tip=\"Wood\"", host.Screen());
            host.Send("click Freeze");
            host.Await("Player frozen.");
            Until(bob, "Bob", l => l.Contains("constraints=FreezeAll"));
            host.Send("click Unfreeze");
            host.Await("Player unfrozen.");
            host.Send("click Bring Player");
            host.Await("Bring player started.");
            float[] aliceAt = Pos(host.PlayerLine("Alice"));
            Near(new[] { aliceAt[0] + 2f, aliceAt[1] + 1f, aliceAt[2] }, Pos(Until(bob, "Bob", l => l.Contains("teleports=1"))));
            // After the bring, Bob is near Alice again, and his line on the host shows a position.
            Until(host, "Bob", l => l.Contains("pos=("));
        }

        [Fact]
        public void KillAndRespawnActOnTheTargetsClient()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            Open(host, "Bob");
            string first = bob.WaitFor("Spawned Bob");
            // Mark records how much output has been read, so that later waits only match new
            // lines.
            int mark = bob.Mark;
            host.Send("click Kill");
            host.Await("Kill sent to the player.");
            bob.WaitFor("Bob died", mark);
            string spawned = bob.WaitFor("Spawned Bob", mark);
            // The respawn after the kill must produce a spawn line different from the first one.
            Assert.NotEqual(first, spawned);
            // After the kill, the test selects Bob again before sending Respawn.
            host.Send("click Players");
            host.Await("Bob");
            host.Send("click Bob");
            host.Await("Drag to rotate");
            mark = bob.Mark;
            host.Send("click Respawn");
            host.Await("Respawn sent to the player.");
            string again = bob.WaitFor("Spawned Bob", mark);
            Assert.NotEqual(spawned, again);
        }

        [Fact]
        public void HostIsProtectedFromAModAdmin()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            using var carol = Join("Carol", port);
            host.Send("give Wood 10");
            Open(host, "Bob");
            host.Send("click Grant Admin");
            // The button changes to Remove Admin once the grant has taken effect.
            host.Await("Remove Admin");
            bob.Send("key F4");
            bob.Await("|  Admin  |  client");
            // The second F4 closes the window so that Open can open it again on the Players tab.
            bob.Send("key F4");
            Open(bob, "Alice");
            bob.Await("Admin preview |");
            string screen = bob.Screen();
            foreach (string card in new[] { "Respawn", "Freeze", "Unfreeze", "Kill", "Kick", "Ban" })
                Assert.Contains("button tip=\"" + card + "\" disabled", screen);
            bob.Send("click Wood", "click Take", "click Confirm take");
            bob.Await("The host's inventory is protected.");
            // The refused take leaves the host's ten Wood in place.
            Assert.Contains("Wood x10", host.World());

            // The mod admin acts on the other client.
            bob.Send("click Carol");
            bob.Await("Drag to rotate");
            // The same mod admin's Kill does reach the other client, Carol.
            bob.Send("click God OFF", "click Kill");
            bob.Await("Kill sent to the player.");
            carol.WaitFor("Carol died");
        }

        [Fact]
        public void UnansweredTeleportAndInventoryRelayTimeOut()
        {
            int port = GameProcess.FreePort();
            // The host admits a client without the plug-in, which never answers.
            string root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            // The config is written before the host starts, so that the host reads it at startup
            // and admits a client without the plug-in.
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "adminmanager.cfg"), "[Server]\nRequireMatchingClient = false\n");
            using var host = HostOnPlayers(port, root);
            using var dave = Join("Dave", port, "--vanilla");
            Open(host, "Dave");
            host.Send("click Bring Player");
            // Bring is sent, but it only waits, because the vanilla client never answers. Both the
            // inventory preview and the teleport then report a timeout.
            host.Await("Bring player sent; waiting for the player's client.");
            host.Await("Inventory preview timed out; check the player's mod version.");
            host.Await("No teleport response; check that the player has the same mod version.");
        }
    }
}
