/*
 * This file tests quarantine at two levels. An end-to-end test turns a joined player into a
 * chicken. It checks that walking, chat and Esc still work, that other input is blocked, that eggs
 * are limited, and that release restores the player. It also checks that a quarantine saved for an
 * offline account applies at the next connection. The remaining tests use GameProcess.Rule to call
 * the snapshot reader, the account file format, the egg quota and the chat filter directly on
 * built inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using AdminManager;
using Xunit;
using static AdminManager.Tests.InvisibilityTests;

namespace AdminManager.Tests
{
    public class QuarantineTests
    {
        /// <summary>
        /// Base64 of the UTF-8 bytes, used to build the expected lines of the account and egg
        /// files.
        /// </summary>
        static string B64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// Keeps the " pos=..." text so positions can be compared as strings.
        /// </summary>
        static string Pos(string playerLine) => Regex.Match(playerLine, @" pos=\S+").Value;

        [Fact]
        public void QuarantinedPlayerIsAChickenThatWalksChatsAndLaysThreeEggs()
        {
            int port = GameProcess.FreePort();
            using var a = GameProcess.Host("Alice", port);
            a.WaitFor("Admin Manager RPC registered.");
            // Bob is not in a using block, so the finally can dispose him before the host waits
            // for his disconnect.
            var b = GameProcess.Join("Bob", port);
            try
            {
                b.WaitFor("Spawned Bob");
                a.WaitFor("Player Bob connected");
                a.Send("key F4", "click Players", "click Bob", "click Quarantine");
                a.Await("Player quarantined as a chicken; walking, chat and Esc remain available.");
                b.WaitFor("Quarantined: walking, chat and Esc are available.");
                // Until and Line come from InvisibilityTests. On the host, Bob's body, hair and
                // torch renderers are hidden and the chicken is shown.
                Until(a, x => Line(x, "player Bob ").Contains("renderers=Body:hidden,Hair:hidden,Torch:hidden light=on sound=0.8 chicken=shown"));

                string before = Pos(Line(b.World(), "player Bob (local)"));
                b.Send("hold Forward 20", "hold Attack 3", "hold Block 3", "hold Dodge 3", "hold Use 3", "hold Hotbar1 3", "hold GP 3",
                    "hold Inventory 1", "hold Map 1", "hold BuildMenu 1", "key F4", "console help");
                string w = b.World();
                string self = Line(w, "player Bob (local)");
                Assert.NotEqual(before, Pos(self));
                // All action counters stay at 0. The GUI stays closed, the admin window does not
                // open, and the console never echoes "help".
                Assert.Contains("chicken=shown actions: attack=0 jump=0 dodge=0 block=0 use=0 hotbar=0 gp=0", self);
                Assert.Contains("gui: inventory=closed weight=\"\" map=Small menu=closed pieceselection=closed buildmenu=0", w);
                Assert.DoesNotContain("window \"Admin Manager\"", b.Screen());
                Assert.False(b.Saw("> help"));

                int mark = b.Mark;
                b.Send("chat hello", "chat /kill");
                b.WaitFor("Quarantine: chat is available, commands are disabled.", mark);
                a.WaitFor("[Chat] Bob: hello");
                // Plain chat reaches the host, while "/kill" is refused before it can run.
                Assert.False(b.Saw("> kill", mark));

                // Each jump asks for an egg; the product throttles requests to one a second.
                foreach (string reply in new[] { "Egg laid (1/3", "Egg laid (2/3", "Egg laid (3/3", "Egg limit reached (3 per 10 minutes). Next egg in " })
                {
                    // Each wait of 1.5 seconds exceeds the one-second throttle, so every jump
                    // makes a real request. The fourth request gets the limit reply.
                    Thread.Sleep(1500);
                    mark = b.Mark;
                    b.Send("hold Jump 2");
                    b.WaitFor(reply, mark);
                }
                // The three eggs appear as drops in the host's world.
                Assert.Equal(3, Regex.Matches(a.World(), "drop ChickenEgg x1").Count);

                a.Send("click Release");
                a.Await("Player released from quarantine.");
                Assert.Contains("renderers=Body:shown,Hair:shown,Torch:shown light=on sound=0.8 chicken=none",
                    Line(Until(b, x => Line(x, "player Bob (local)").Contains("chicken=none")), "player Bob (local)"));
                b.Send("hold Jump 2", "key F4");
                b.Await("Admin Manager  v1.0.2");
                // After release, jump and the admin window work again.
                Assert.Contains("jump=1", Line(b.World(), "player Bob (local)"));
            }
            finally { b.Dispose(); }
            // Bob must be offline before the Offline list can hold him.
            a.WaitFor("Player Bob disconnected");

            // Quarantined by profile while offline: it applies at the next connection.
            a.Send("click Offline", "click Bob", "click Quarantine");
            a.Await("Quarantine saved for this account's next connection.");
            using var again = GameProcess.Join("Bob", port);
            again.WaitFor("Quarantined: walking, chat and Esc are available.");
            Until(a, x => Line(x, "player Bob ").Contains("chicken=shown"));
        }

        static ZPackage Snapshot(int revision, bool local, ZDOID[] characters, long[] profiles, bool trailing = false)
        {
            var p = new ZPackage();
            p.Write(revision); p.Write(local);
            p.Write(characters.Length); foreach (var id in characters) p.Write(id);
            p.Write(profiles.Length); foreach (long id in profiles) p.Write(id);
            if (trailing) p.Write(0);
            return new ZPackage(p.GetArray());
        }

        [Fact]
        public void QuarantineSnapshotIsReadWholeOrRejected()
        {
            ZDOID one = new ZDOID(3, 1), two = new ZDOID(3, 2);
            object s = GameProcess.Rule("ReadQuarantineSnapshot", Snapshot(4, true, new[] { one, two }, new[] { 11L, 12L }));
            Type t = s.GetType();
            Assert.Equal(4, t.GetField("Revision").GetValue(s));
            Assert.Equal(true, t.GetField("Local").GetValue(s));
            Assert.Equal(2, ((HashSet<ZDOID>)t.GetField("Characters").GetValue(s)).Count);
            Assert.Equal(new[] { 11L, 12L }, ((HashSet<long>)t.GetField("Profiles").GetValue(s)).OrderBy(x => x));
            // Empty lists are accepted, so this call must not throw.
            GameProcess.Rule("ReadQuarantineSnapshot", Snapshot(0, false, new ZDOID[0], new long[0]));

            // The bad snapshots are: a repeated character, ZDOID.None, a repeated profile, a zero
            // profile, 513 characters, 4097 profiles, trailing data, and a 65537-byte block of
            // zeros.
            var bad = new[]
            {
                Snapshot(1, false, new[] { one, one }, new long[0]),
                Snapshot(1, false, new[] { ZDOID.None }, new long[0]),
                Snapshot(1, false, new ZDOID[0], new[] { 5L, 5L }),
                Snapshot(1, false, new ZDOID[0], new[] { 0L }),
                Snapshot(1, false, Enumerable.Range(1, 513).Select(i => new ZDOID(1, (uint)i)).ToArray(), new long[0]),
                Snapshot(1, false, new ZDOID[0], Enumerable.Range(1, 4097).Select(i => (long)i).ToArray()),
                Snapshot(1, false, new[] { one }, new[] { 5L }, trailing: true),
                new ZPackage(new byte[65537]),
            };
            foreach (var p in bad) Assert.Throws<FormatException>(() => GameProcess.Rule("ReadQuarantineSnapshot", p));
        }

        [Fact]
        public void QuarantineAccountsFileRoundTripsAndRejectsBadEntries()
        {
            // Serializing sorts the entries ordinally and drops the repeat, the empty string, the
            // whitespace-only entry and the entry containing a newline. Each account is written as
            // one base64 line.
            string data = (string)GameProcess.Rule("SerializeQuarantineAccounts", new[] { "b", "a", "b", "", " ", "x\ny" } as IEnumerable<string>);
            Assert.Equal(B64("a") + "\n" + B64("b"), data);
            // Blank trailing lines are ignored when parsing.
            Assert.Equal(new[] { "a", "b" }, ((HashSet<string>)GameProcess.Rule("ParseQuarantineAccounts", data + "\n\n")).OrderBy(x => x, StringComparer.Ordinal));

            string many = string.Join("\n", Enumerable.Range(0, 4096).Select(i => B64("acct" + i)));
            Assert.Equal(4096, ((HashSet<string>)GameProcess.Rule("ParseQuarantineAccounts", many)).Count);
            // 4096 lines parse. The inputs that throw are: one more line repeating acct0, text
            // that is not base64, an account containing a tab, a 257-character account, text of
            // 2097153 characters, and null.
            foreach (string bad in new[] { many + "\n" + B64("acct0"), "not base64!", B64("a\tb"), B64(new string('a', 257)), new string('A', 2097153), null })
                Assert.Throws<FormatException>(() => GameProcess.Rule("ParseQuarantineAccounts", bad));
        }

        [Fact]
        public void EggQuotaAllowsThreePerTenMinutesAndRoundTrips()
        {
            long window = TimeSpan.FromMinutes(10).Ticks, now = DateTime.UtcNow.Ticks;
            var times = new List<long>();
            // Reservations at now, now+1 and now+2 fill the quota, so the one at now+3 is refused.
            for (int i = 0; i < 3; i++) Assert.True((bool)GameProcess.Rule("ReserveChickenEgg", times, now + i));
            Assert.False((bool)GameProcess.Rule("ReserveChickenEgg", times, now + 3));
            // The oldest leaves the window exactly ten minutes later.
            Assert.True((bool)GameProcess.Rule("ReserveChickenEgg", times, now + window));
            // At now+window the entry at now is exactly ten minutes old and drops out. The list
            // then holds now+1, now+2 and now+window.
            Assert.Equal(new[] { now + 1, now + 2, now + window }, times);
            // A time of 0, or one past the largest DateTime tick count, is refused.
            Assert.False((bool)GameProcess.Rule("ReserveChickenEgg", new List<long>(), 0L));
            Assert.False((bool)GameProcess.Rule("ReserveChickenEgg", new List<long>(), DateTime.MaxValue.Ticks + 1));

            var accounts = new Dictionary<string, List<long>> { ["b"] = new List<long> { now, now + 1 }, ["a"] = new List<long> { now - window }, ["c"] = new List<long> { now - 5 } };
            string data = (string)GameProcess.Rule("SerializeChickenEggTimes", accounts, now);
            // Account "a" is dropped because its only time is a full window old. The others are
            // written in order b, c as base64, a pipe, then comma-separated ticks.
            Assert.Equal(B64("b") + "|" + now + "," + (now + 1) + "\n" + B64("c") + "|" + (now - 5), data);
            var parsed = (Dictionary<string, List<long>>)GameProcess.Rule("ParseChickenEggTimes", data + "\n" + B64("old") + "|" + (now - window), now);
            Assert.Equal(new[] { now, now + 1 }, parsed["b"]);
            // An account whose times have all expired still parses, with an empty list.
            Assert.Empty(parsed["old"]);
            Assert.Throws<FormatException>(() => GameProcess.Rule("SerializeChickenEggTimes", new Dictionary<string, List<long>> { [" "] = new List<long> { now } }, now));

            string a = B64("a") + "|";
            foreach (string bad in new[] { a + "1,2,3,4", a + "+5", a + " 5", a + "0", a + (DateTime.MaxValue.Ticks + 1), a, a + "5|6", B64("a"),
                a + "5\n" + a + "6", B64(" ") + "|5", "?|5", new string('x', 2097153), null })
                Assert.Throws<FormatException>(() => GameProcess.Rule("ParseChickenEggTimes", bad, now));
        }

        [Fact]
        public void QuarantineChatRefusesCommandsAndBlankText()
        {
            // A slash counts as a command only at the start of the text after leading whitespace.
            // Blank text and null are refused.
            Assert.True((bool)GameProcess.Rule("QuarantineChatAllowed", "hello /there"));
            foreach (string text in new[] { "/kill", "   /kill", "", "  \t", null })
                Assert.False((bool)GameProcess.Rule("QuarantineChatAllowed", text));
        }
    }
}
