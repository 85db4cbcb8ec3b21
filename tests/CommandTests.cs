/*
 * Drives the admin window's Commands tab end to end with a host Alice and a client Bob in separate
 * game processes. Start launches both and waits until the host lists Bob, and Open opens each
 * window. The host's clicks act at once, while a client card is first shown missing by Refused and
 * then made available by Grant, which ticks permissions on the host's Perms tab until the card
 * reaches the client. The tests read world dumps, player lines and screens, polling where state
 * arrives late; the last three call the server's pure rules through GameProcess.Rule and
 * reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace AdminManager.Tests
{
    // The Commands tab's world and self actions (issue 6).
    public class CommandTests
    {
        // Host Alice and client Bob.
        static (GameProcess, GameProcess) Start(string root = null)
        {
            // Waits for the RPC and Alice's spawn before Bob joins, and returns only once the
            // host's world lists Bob; the caller disposes both processes.
            int port = GameProcess.FreePort();
            var host = GameProcess.Host("Alice", port, root);
            host.WaitFor("Admin Manager RPC registered.");
            host.WaitFor("Spawned Alice");
            var client = GameProcess.Join("Bob", port);
            client.WaitFor("Spawned Bob");
            Poll(host.World, "player Bob ");
            return (host, client);
        }

        // Opens the window (on the Commands tab); it holds back movement while open.
        static void Open(params GameProcess[] games)
        {
            // Awaiting the title before moving on keeps later clicks from landing before the
            // window is shown.
            foreach (GameProcess g in games) { g.Send("key F4"); g.Await("Admin Manager  v"); }
        }

        // The host ticks the global permission cards; the client sees the last one's card.
        static void Grant(GameProcess host, GameProcess client, string card, params string[] perms)
        {
            // A click on "- name" ticks that permission; only the named card is polled for on the
            // client, so pass the permission granted last.
            host.Send("click Perms");
            foreach (string perm in perms) host.Send("click - " + perm);
            host.Send("click Commands");
            Poll(client.Screen, "\"" + card + "\"");
        }

        static void Refused(GameProcess client, string card)
        {
            // A card the client lacks is not drawn, so clicking it reports no such control; the
            // mark limits the wait to output after this click.
            int mark = client.Mark;
            client.Send("click " + card);
            client.WaitFor("click: no such control " + card, mark);
        }

        /// <summary>
        /// Repeats read until its text contains the given string and returns that text.
        /// </summary>
        static string Poll(Func<string> read, string text) => GameProcess.Until(read, s => s.Contains(text));

        /// <summary>
        /// Returns the bracketed control number on the first screen line holding part, so "[7] ...
        /// (5.00..100.00)" gives 7; Regex.Escape keeps the parentheses and dots literal, and no
        /// match makes int.Parse throw.
        /// </summary>
        static int Index(string screen, string part) =>
            int.Parse(Regex.Match(screen, @"\[(\d+)\][^\n]*" + Regex.Escape(part)).Groups[1].Value);

        [Fact]
        public void HealRepairAndClearStatusRestoreTheOwner()
        {
            var (host, client) = Start();
            using (host) using (client)
            {
                foreach (GameProcess g in new[] { host, client })
                {
                    // The checks below confirm each player ends hurt, poisoned and holding a sword
                    // at 100 of 200 durability before any card is used.
                    g.Send("give SwordIron 1", "spawn Greyling 1");
                    Poll(() => g.PlayerLine(g.Name), "status=[Poison]");
                    g.Send("hold Backward 30");
                    string hurt = g.World();
                    Assert.DoesNotContain("health=100/100", g.PlayerLine(g.Name));
                    Assert.Contains("dur=100/200", hurt);
                }
                Open(host, client);
                // The host's clicks act on Alice directly; after the grant Bob's go through the
                // server, so his line is polled until the status list is empty.
                Refused(client, "Heal");
                host.Send("click Heal", "click Repair", "click Clear Status");
                host.Await("Clear Status applied.");
                string world = host.World();
                Assert.Contains("dur=200/200", world);
                string alice = host.PlayerLine("Alice"); Assert.True(Regex.IsMatch(alice, "health=100/100 .* status=\\[\\]"), alice);

                Grant(host, client, "Clear Status", "Heal", "Repair", "Clear Status");
                client.Send("click Heal", "click Repair", "click Clear Status");
                client.Await("Clear Status sent to the player.");
                Assert.Matches("health=100/100 .* status=\\[\\]", Poll(() => client.PlayerLine("Bob"), "status=[]"));
                Assert.Contains("dur=200/200", client.World());
            }
        }

        [Fact]
        public void AreaActionsKeepToTheRadiusAndKillEnemiesSparesTheTamed()
        {
            var (host, client) = Start();
            using (host) using (client)
            {
                Open(host, client);
                // The checks below show what lay inside the 30 m radius: the boar is tamed but the
                // hen is not, one Greyling dies while the one at z 45 or more survives, one wood
                // stack goes, and the dummy keeps full health.
                host.Send("spawn Boar 10", "spawn Hen 40", "spawn Greyling 20", "spawn Greyling 45", "spawn Wood 10", "spawn Wood 45", "spawn piece_trainingdummy 5");
                host.Send("click Tame");
                host.Await("Tame applied to eligible loaded creatures within 30 m.");
                host.Send("click Kill Enemies");
                // Only one creature is damaged: the boar, tamed a moment before, is spared, and
                // Bob stays at full health.
                host.Await("Damage sent to 1 loaded creatures within 30 m.");
                host.Send("click Remove Drops");
                host.Await("Removed 1 loaded item stacks within 30 m.");
                string world = host.World();
                Assert.Matches("creature Boar .* tamed=1", world);
                Assert.Matches("creature Hen .* tamed=0", world);
                Assert.Matches("creature Greyling .*pos=\\(-?[\\d.]+,0,4[5-9]", world);
                Assert.Single(Regex.Matches(world, "creature Greyling"));
                Assert.Single(Regex.Matches(world, "\ndrop Wood"));
                Assert.Contains("health=1000/1000 tamed=0 piece", world);
                Assert.Contains("health=100/100", host.PlayerLine("Bob"));

                Refused(client, "Kill All");
                Grant(host, client, "Kill All", "Kill All");
                // Sets the radius slider, found by its 5..100 range label, to 100; Kill All then
                // reaches the three remaining creatures, tamed boar included, while the dummy
                // piece survives.
                client.Send("set " + Index(client.Screen(), "(5.00..100.00)") + " 100", "click Kill All");
                client.Await("Damage sent to 3 loaded creatures within 100 m.");
                // The damage lands after the message, so the host's world is polled until the boar
                // is gone.
                Poll(() => host.World().Contains("creature Boar") ? "alive" : "gone", "gone");
                Assert.DoesNotContain("creature Hen", host.World());
                Assert.Contains("piece_trainingdummy", host.World());
            }
        }

        [Fact]
        public void StopEventSleepAndSkipTimeRunOnTheServer()
        {
            var (host, client) = Start();
            using (host) using (client)
            {
                Open(host, client);
                // Starts a raid through the console so Stop Event has something to end.
                host.Send("console event army");
                Assert.Contains("event=army", host.World());
                host.Send("click Stop Event");
                host.Await("Stop Event ran on the server.");
                Assert.Contains("event=none", host.World());

                Refused(client, "Sleep");
                Grant(host, client, "Skip Time", "Sleep", "Skip Time");
                client.Send("click Sleep");
                client.Await("Sleep ran on the server.");
                // Sleep leaves the host's world at a day fraction of 0.25.
                Assert.Contains("dayfraction=0.25", host.World());
                int mark = host.Mark;
                // The skip-time slider's 12, of its 0..24 range, shows in the host log as 600
                // seconds, half the 1200 that IsSupportedServerCommand accepts at most.
                client.Send("set " + Index(client.Screen(), "(0.00..24.00)") + " 12", "click Skip Time");
                client.Await("Skip Time ran on the server.");
                host.WaitFor("Skipping 600 seconds", mark);
            }
        }

        [Fact]
        public void SaveWorldForAdminsOnceIn15Seconds()
        {
            // Bob's account (the stand-in's name hash) goes on the game's admin list.
            string root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("Bob"));
            // The admin entry is "7656119" followed by the first eight bytes of SHA-256("Bob")
            // read as an unsigned 64-bit number, taken mod 10^10 and padded to ten digits.
            File.WriteAllText(Path.Combine(root, "adminlist.txt"), "7656119" + (BitConverter.ToUInt64(hash, 0) % 10000000000UL).ToString("D10") + "\n");
            var (host, client) = Start(root);
            using (host) using (client)
            {
                using var carol = GameProcess.Join("Carol", int.Parse(Regex.Match(host.Output, @"127\.0\.0\.1:(\d+)").Groups[1].Value));
                carol.WaitFor("Spawned Carol");
                Open(host, client, carol);
                // Carol is neither on the admin list nor granted anything, so the card is missing
                // for her.
                Refused(carol, "Save World");

                int mark = host.Mark;
                client.Send("click Save World");
                client.Await("World save started.");
                host.WaitFor("World saved", mark);
                // The host's own request right after Bob's is turned away, so the cooldown applies
                // across requesters.
                host.Send("click Save World");
                host.Await("A save was recently requested; wait a few seconds.");
            }
        }

        [Fact]
        public void CarryWeightAndStaminaFollowTheServerState()
        {
            var (host, client) = Start();
            using (host) using (client)
            {
                Open(host, client);
                int field = Index(host.Screen(), "field");
                // A thousands separator is rejected; the plain whole number 1000 is taken as a
                // floor on capacity.
                host.Send("set " + field + " 1,000", "click Apply cap");
                host.Await("Enter a whole carry capacity");
                host.Send("set " + field + " 1000", "click Apply cap");
                host.Await("Carry capacity set to at least 1000.");
                Assert.Contains("carry=1000", host.PlayerLine("Alice"));
                // Reset returns Alice to the normal 300.
                host.Send("click Reset weight");
                host.Await("Normal carry capacity restored.");
                Assert.Contains("carry=300", host.PlayerLine("Alice"));

                Refused(client, "Unlimited Carry");
                Grant(host, client, "Unlimited Stamina", "Unlimited Carry", "Unlimited Stamina");
                client.Send("click Unlimited Carry", "click Unlimited Stamina");
                client.Await("Unlimited stamina enabled.");
                // F4 closes the window, which holds back movement, and the inventory then shows
                // capacity as ∞.
                client.Send("key F4", "hold Inventory 1");
                Assert.Contains("/∞\"", client.World());
                // The host sees Bob's carry as Infinity only once the change has synced, hence the
                // poll.
                Assert.Contains("carry=Infinity", Poll(() => host.PlayerLine("Bob"), "carry=Infinity"));
                // After autorunning with Run held, z reaches ten or more (a digit 1-9 followed by
                // another) while stamina is still 100.
                client.Send("hold Inventory 1", "hold AutoRun 1", "hold Run 60", "hold AutoRun 1");
                Assert.Matches("pos=\\([-\\d.]+,0,[1-9]\\d.* stamina=100 ", client.PlayerLine("Bob"));

                // Losing the permission sets the state back to normal.
                host.Send("click Perms", "click + Unlimited Carry");
                Poll(() => client.PlayerLine("Bob"), "carry=300");
            }
        }

        [Fact]
        public void AreaRadiusAndSkipTimeBounds()
        {
            // Radius must lie in 5..100 inclusive; 0, NaN and infinity fail.
            foreach (float ok in new[] { 5f, 30f, 100f }) Assert.True((bool)GameProcess.Rule("ValidRadius", ok));
            foreach (float bad in new[] { 4.9f, 100.1f, 0f, float.NaN, float.PositiveInfinity }) Assert.False((bool)GameProcess.Rule("ValidRadius", bad));

            // skiptime takes plain digits from 0 to 1200 only: signs, blanks, extra words and 1201
            // fail, as do other commands such as event army and null.
            foreach (string ok in new[] { "skiptime 0", "skiptime 1200", "stopevent", "sleep" }) Assert.True((bool)GameProcess.Rule("IsSupportedServerCommand", ok));
            foreach (string bad in new[] { "skiptime 1201", "skiptime -5", "skiptime +5", "skiptime ", "skiptime 1 2", "event army", null })
                Assert.False((bool)GameProcess.Rule("IsSupportedServerCommand", bad));
            // skiptime is checked against the time permission, stopevent against its own.
            Assert.Equal("time", GameProcess.Rule("PermFor", "skiptime 600"));
            Assert.Equal("stopevent", GameProcess.Rule("PermFor", "stopevent"));
        }

        [Fact]
        public void CarryCapBoundsAndLosingThePermission()
        {
            // Capacity must be a whole number from 300 to 100000.
            foreach (float ok in new[] { 300f, 1000f, 100000f }) Assert.True((bool)GameProcess.Rule("ValidCarryCapacity", ok));
            foreach (float bad in new[] { 299f, 250f, 100001f, 300.5f, float.NaN }) Assert.False((bool)GameProcess.Rule("ValidCarryCapacity", bad));
            // A non-admin without the permission may only switch off or reset.
            Assert.False((bool)GameProcess.Rule("ResourceChangeAllowed", "carryweight", true, 250f, true, true, true, true));
            Assert.False((bool)GameProcess.Rule("ResourceChangeAllowed", "unlimitedweight", true, 0f, false, true, false, true));
            Assert.True((bool)GameProcess.Rule("ResourceChangeAllowed", "unlimitedweight", false, 0f, false, false, false, false));
            Assert.True((bool)GameProcess.Rule("ResourceChangeAllowed", "normalweight", false, 0f, false, false, false, false));
            // Mode 1 with a 250 cap still gives the base 300, and mode 2 gives infinity regardless
            // of the cap.
            Assert.Equal(300f, (float)GameProcess.Rule("CalculateCarryWeight", 300f, 1, 250f));
            Assert.Equal(float.PositiveInfinity, (float)GameProcess.Rule("CalculateCarryWeight", 300f, 2, 0f));

            Type type = typeof(Plugin).GetNestedType("ResourceState", BindingFlags.NonPublic);
            // ResourceState is a private nested type, so it is created and its fields set through
            // reflection, starting at carry mode 2 with unlimited stamina.
            object state = Activator.CreateInstance(type);
            type.GetField("CarryMode").SetValue(state, 2);
            type.GetField("UnlimitedStamina").SetValue(state, true);
            // The first flag mix changes nothing and returns false; the second drops carry to mode
            // 0 but keeps stamina and returns true; the third also clears stamina.
            Assert.False((bool)GameProcess.Rule("ConstrainResources", state, true, false, false, false));
            Assert.True((bool)GameProcess.Rule("ConstrainResources", state, false, true, false, true));
            Assert.Equal(0, type.GetField("CarryMode").GetValue(state));
            Assert.True((bool)type.GetField("UnlimitedStamina").GetValue(state));
            Assert.True((bool)GameProcess.Rule("ConstrainResources", state, false, true, true, false));
            Assert.False((bool)type.GetField("UnlimitedStamina").GetValue(state));
        }
    }
}
