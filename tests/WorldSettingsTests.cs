/*
 * These tests cover the World Settings tab. An end-to-end test shows that a server admin client
 * and the host both stage changes against a fingerprinted view. After the host applies its
 * changes, Bob's now stale change is refused. The applied world keys persist across a restart, and
 * a mere mod admin gets no tab. The other tests reach Plugin's private nested WorldSetting and
 * WorldChoice types and its static helpers through reflection. They build small catalogs and check
 * key rewriting, choice detection and the fingerprint. They also check that ReceiveWorldSettings
 * keeps its current view whenever any part of a snapshot is malformed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace AdminManager.Tests
{
    public class WorldSettingsTests
    {
        /// <summary>
        /// Covers both static and instance non-public members, so one flag set reaches every
        /// private field and method of Plugin used here.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        const string BobAccount = "76561192944827341"; // the account the stand-in gives the name Bob

        // The number `screen` gives the control `offset` lines after the first line holding text.
        static int Index(string screen, string text, int offset = 0)
        {
            var lines = screen.Split('\n').ToList();
            // The assert fails with the whole screen in its message when the text is missing. The
            // offset then moves to the control's own line; for example, a label followed two lines
            // later by "[14] slider" gives 14.
            int at = lines.FindIndex(l => l.Contains(text));
            Assert.True(at >= 0, "no " + text + " in\n" + screen);
            return int.Parse(Regex.Match(lines[at + offset], @"^\[(\d+)\]").Groups[1].Value);
        }

        /// <summary>
        /// The first world-report line starting with "keys:" lists the world's global keys.
        /// </summary>
        static string Keys(GameProcess game) => game.World().Split('\n').First(l => l.StartsWith("keys:"));

        static void OpenTab(GameProcess game)
        {
            game.Send("key F4", "click World Settings");
            // The "Map available" label shows that the tab has rendered its settings.
            game.Await("Map available");
        }

        [Fact]
        public void HostAndAdminClientApplyWorldSettingsLive()
        {
            int port = GameProcess.FreePort();
            string root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Listing Bob's account in the game's adminlist.txt lets him join as a server admin,
            // which the tab requires.
            File.WriteAllText(Path.Combine(root, "adminlist.txt"), BobAccount + "\n");
            using (var host = GameProcess.Host("Alice", port, root))
            {
                host.WaitFor("Hosting world");
                using var bob = GameProcess.Join("Bob", port);
                bob.WaitFor("Joined world TestWorld as a server admin");
                host.WaitFor("Player Bob connected");
                OpenTab(bob);
                string screen = bob.Screen();
                // Sets the slider two lines below the Combat difficulty label to 4 and opens the
                // review. Bob's change stays staged and is not yet sent.
                bob.Send("set " + Index(screen, "\"Combat difficulty\"", 2) + " 4", "click Review changes");
                bob.Await("Combat difficulty: Normal → Very hard");

                OpenTab(host);
                screen = host.Screen();
                // The host clicks the Map toggle, sets the resource slider to 4, and reviews both
                // changes before confirming.
                host.Send("click " + Index(screen, "\"Map available\"", 2), "set " + Index(screen, "\"Resource / drop rate\"", 2) + " 4", "click Review changes");
                host.Await("Map available: On → Off");
                host.Await("Resource / drop rate: Normal → Much more");
                host.Send("click Confirm apply");
                host.Await("World settings applied live. A world save is queued.");
                // The save queued by the apply must finish before the restart reads the world
                // back.
                host.WaitFor("[Game] World saved");

                // Bob staged against the old view: refused as stale if sent, or marked stale by the refresh.
                bob.Send("click Confirm apply");
                bob.Await("Settings changed or the result is unknown. Refresh before applying again.");
                // Both sides hold the host's keys. The missing enemydamage key shows that Bob's
                // stale combat change never applied.
                foreach (string keys in new[] { Keys(host), Keys(bob) })
                {
                    Assert.Contains("nomap", keys);
                    Assert.Contains("resourcerate 200", keys);
                    Assert.DoesNotContain("enemydamage", keys);
                }
                // The resourcerate 200 key shows up in Bob's rates as a multiplier of 2.
                Assert.Contains("rates: resourcerate=2 ", bob.World());
            }

            // Restarted without Bob on the game's admin list: the keys stayed, and Bob as a mod admin has no tab.
            File.Delete(Path.Combine(root, "adminlist.txt"));
            using (var host = GameProcess.Host("Alice", port, root))
            {
                host.WaitFor("Hosting world");
                using var bob = GameProcess.Join("Bob", port);
                host.WaitFor("Player Bob connected");
                Assert.Contains("nomap", Keys(host));
                Assert.Contains("resourcerate 200", Keys(host));
                // Without the game's admin list, Bob is made a mod admin through Perms. He gets
                // the Players tab but not World Settings.
                host.Send("key F4", "click Perms", "click Bob", "click Make this player Admin  (all perms)");
                host.Await("Admin: ALL PERMS");
                bob.Send("key F4");
                bob.Await("Admin  |  client");
                string screen = bob.Screen();
                Assert.Contains("button \"Players\"", screen);
                Assert.DoesNotContain("World Settings", screen);
            }
        }

        static Type Nested(string name) => typeof(Plugin).GetNestedType(name, BindingFlags.NonPublic);
        /// <summary>
        /// Invokes a static private Plugin method. Anything the method throws arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static object Call(string name, params object[] args) => typeof(Plugin).GetMethod(name, Any).Invoke(null, args);

        /// <summary>
        /// The choice's Name is set equal to its Id, so tests can refer to either.
        /// </summary>
        static object Choice(string id, params string[] keys)
        {
            object c = Activator.CreateInstance(Nested("WorldChoice"));
            c.GetType().GetField("Id").SetValue(c, id);
            c.GetType().GetField("Name").SetValue(c, id);
            c.GetType().GetField("Keys").SetValue(c, keys);
            return c;
        }

        static object Setting(string id, string def, params object[] choices)
        {
            object s = Activator.CreateInstance(Nested("WorldSetting"));
            s.GetType().GetField("Id").SetValue(s, id);
            s.GetType().GetField("Name").SetValue(s, id);
            s.GetType().GetField("Default").SetValue(s, def);
            // The Choices list is read from the new object and appended to, so it must already
            // exist after construction.
            var list = (IList)s.GetType().GetField("Choices").GetValue(s);
            foreach (object c in choices) list.Add(c);
            return s;
        }

        /// <summary>
        /// Each default choice has no keys. For resources, "0" writes resourcerate 50 and "2"
        /// writes resourcerate 200.
        /// </summary>
        static object Rates() => Setting("resources", "1", Choice("0", "resourcerate 50"), Choice("1"), Choice("2", "resourcerate 200"));
        static object Map() => Setting("map", "on", Choice("off", "nomap"), Choice("on"));
        static object Combat() => Setting("combat", "1", Choice("0", "playerdamage 200", "enemydamage 50"), Choice("1"));

        static IDictionary Catalog(params object[] settings)
        {
            // The catalog is a Dictionary keyed by setting Id with ordinal comparison, of the
            // exact generic type the private method expects.
            var catalog = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), Nested("WorldSetting")), StringComparer.Ordinal);
            foreach (object s in settings) catalog[(string)s.GetType().GetField("Id").GetValue(s)] = s;
            return catalog;
        }

        static IList Values(params object[] settings)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Nested("WorldSetting")));
            foreach (object s in settings) list.Add(s);
            return list;
        }

        [Fact]
        public void BuildWorldKeyChangesReplacesOnlyTheChosenSettingsKeys()
        {
            IDictionary catalog = Catalog(Rates(), Map(), Combat());
            Func<string[], Dictionary<string, string>, HashSet<string>> build = (current, changes) =>
                (HashSet<string>)Call("BuildWorldKeyChanges", current, catalog, changes);
            // Resources set to "2" removes "ResourceRate 50" despite its case and adds
            // "resourcerate 200", and map set to "off" adds "nomap". The preset key is dropped,
            // while the untouched combat keys and the unrelated key stay.
            var result = build(new[] { "ResourceRate 50", "defeated_eikthyr", "preset combat_hard", "playerdamage 200", "enemydamage 50" },
                new Dictionary<string, string> { ["resources"] = "2", ["map"] = "off" });
            Assert.Equal(new[] { "defeated_eikthyr", "enemydamage 50", "nomap", "playerdamage 200", "resourcerate 200" }, result.OrderBy(k => k, StringComparer.Ordinal));
            // A default choice writes no key: the setting's keys are only removed.
            Assert.Equal(new[] { "defeated_eikthyr" }, build(new[] { "defeated_eikthyr", "playerdamage 200", "enemydamage 50" }, new Dictionary<string, string> { ["combat"] = "1" }));
            // An empty change set, an unknown setting id and an unknown choice each raise a
            // FormatException.
            foreach (var bad in new[] { new Dictionary<string, string>(), new Dictionary<string, string> { ["speed"] = "1" }, new Dictionary<string, string> { ["map"] = "maybe" } })
                Assert.IsType<FormatException>(Assert.Throws<TargetInvocationException>(() => build(new string[0], bad)).InnerException);
        }

        [Fact]
        public void DetectWorldChoiceMatchesExactlyOneChoiceOrNone()
        {
            Func<object, string[], string> detect = (s, keys) => (string)Call("DetectWorldChoice", s, keys);
            Assert.Equal("1", detect(Rates(), new[] { "defeated_eikthyr" }));       // no managed key: the default
            Assert.Equal("2", detect(Rates(), new[] { "ResourceRate 200", "nomap" }));
            Assert.Equal("off", detect(Map(), new[] { "nomap" }));
            Assert.Equal("0", detect(Combat(), new[] { "enemydamage 50", "playerdamage 200" }));
            // Only one of the two keys of combat choice "0" is present, so no choice matches and
            // the result is the empty string.
            Assert.Equal("", detect(Combat(), new[] { "enemydamage 50" }));           // part of a choice
            Assert.Equal("", detect(Rates(), new[] { "resourcerate 120" }));      // a value no choice has
        }

        [Fact]
        public void WorldSettingsFingerprintIgnoresOrderAndUnrelatedKeys()
        {
            IList catalog = Values(Rates(), Map());
            Func<string[], string, string> fp = (keys, world) => (string)Call("WorldSettingsFingerprint", keys, catalog, world);
            string a = fp(new[] { "nomap", "resourcerate 200" }, "W_1");
            // The fingerprint is 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", a);
            // Key case, order and unmanaged keys leave the fingerprint unchanged. A different
            // managed value, a preset key or a different world name changes it.
            Assert.Equal(a, fp(new[] { "defeated_bonemass", "ResourceRate 200", "nomap", "nobuildcost" }, "W_1"));
            Assert.NotEqual(a, fp(new[] { "nomap", "resourcerate 50" }, "W_1"));
            Assert.NotEqual(a, fp(new[] { "nomap", "resourcerate 200", "preset easy" }, "W_1"));
            Assert.NotEqual(a, fp(new[] { "nomap", "resourcerate 200" }, "W_2"));
        }

        [Fact]
        public void ReceiveWorldSettingsRefusesAMalformedSnapshotWhole()
        {
            string dir = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            // BepInEx paths point at a fresh temporary folder for this test.
            BepInEx.Paths.SetRoot(dir);
            var net = new GameObject("net").AddComponent<ZNet>();
            typeof(ZNet).GetField("m_isServer", Any).SetValue(net, true); // the host may open the tab
            try
            {
                object plugin = Activator.CreateInstance(typeof(Plugin));
                // The static Log is set because the receive method writes to it.
                typeof(Plugin).GetField("Log", Any).SetValue(null, new BepInEx.Logging.ManualLogSource("test"));
                MethodInfo receive = typeof(Plugin).GetMethod("ReceiveWorldSettings", Any);
                var view = (IList)typeof(Plugin).GetField("m_worldView", Any).GetValue(plugin);
                string fp = new string('a', 64);
                // The snapshot layout is: a bool, the fingerprint, and a setting count. Then each
                // setting has an id, name, default, current value and choice count, followed by id
                // and name pairs. The package is rewound before it is read.
                Func<Action<ZPackage>, ZPackage> snapshot = edit =>
                {
                    var p = new ZPackage();
                    p.Write(false); p.Write(fp); p.Write(1);
                    p.Write("map"); p.Write("Map available"); p.Write("on"); p.Write("off"); p.Write(2);
                    p.Write("off"); p.Write("Off"); p.Write("on"); p.Write("On");
                    edit?.Invoke(p);
                    p.SetPos(0);
                    return p;
                };
                receive.Invoke(plugin, new object[] { snapshot(null) });
                // The well-formed snapshot becomes the single entry of the view.
                Assert.Single(view);
                object accepted = view[0];

                var malformed = new List<ZPackage> { snapshot(p => p.Write(7)) };     // trailing data
                // The five cases are: an unknown id, a default that is not a choice, a current
                // value that is not a choice, only one choice, and a repeated choice.
                foreach (var (id, def, current, count, first) in new[] { ("speed", "on", "off", 2, "off"), ("map", "auto", "off", 2, "off"), ("map", "on", "dim", 2, "off"), ("map", "on", "off", 1, "off"), ("map", "on", "on", 2, "on") })
                {
                    var p = new ZPackage();
                    p.Write(false); p.Write(fp); p.Write(1);
                    p.Write(id); p.Write("Map available"); p.Write(def); p.Write(current); p.Write(count);
                    p.Write(first); p.Write("Off"); if (count > 1) { p.Write("on"); p.Write("On"); }
                    p.SetPos(0);
                    malformed.Add(p);                                                  // unknown id, default or current not a choice, one choice, repeated choice
                }
                // One package claims two settings but has no data after the count, and another has
                // a three-character fingerprint.
                var shortOne = new ZPackage(); shortOne.Write(false); shortOne.Write(fp); shortOne.Write(2); shortOne.SetPos(0);
                var badFp = new ZPackage(); badFp.Write(false); badFp.Write("abc"); badFp.Write(1); badFp.SetPos(0);
                malformed.Add(shortOne); malformed.Add(badFp);
                foreach (ZPackage p in malformed) receive.Invoke(plugin, new object[] { p });
                Assert.Single(view);
                // After every malformed package, the view still holds the same accepted object
                // with its current value "off", so a bad snapshot replaces nothing.
                Assert.Same(accepted, view[0]);
                Assert.Equal("off", accepted.GetType().GetField("Current").GetValue(accepted));
            }
            finally { UnityEngine.Object.DestroyImmediate(net.gameObject); }
        }
    }
}
