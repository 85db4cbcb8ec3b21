/*
 * Tests admin moderation end to end. Started runs host Alice, waits until the plug-in's RPC is
 * registered and opens the panel. Joined returns only after a client has spawned. The tests drive
 * the Players, Bans and Offline tabs and check each effect through client disconnect messages,
 * bannedlist.txt under the instance root and the outcome of later joins. One test restarts the
 * host on the same root and port to prove that bans, rights and the offline roster persist. The
 * last test calls the private ParseRoster directly through reflection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace AdminManager.Tests
{
    public class ModerationTests
    {
        // "account" or "playerid" from the instance's start line.
        static string Id(GameProcess p, string key) => Regex.Match(p.WaitFor("[Game] Instance " + p.Name + " "), key + "=(\\d+)").Groups[1].Value;

        static GameProcess Joined(string name, int port)
        {
            var client = GameProcess.Join(name, port);
            client.WaitFor("Spawned " + name);
            return client;
        }

        // Polls the screen until it shows the text (a drawn line, e.g. `button "Carl"`).
        static void Shows(GameProcess p, string text)
        {
            // Polls the screen up to 60 times at 500 ms, about 30 s in all; the final Assert
            // reports the last screen if the text never appeared.
            for (int i = 0; i < 60 && !p.Screen().Contains(text); i++) System.Threading.Thread.Sleep(500);
            Assert.Contains(text, p.Screen());
        }

        static GameProcess Started(int port, string root = null)
        {
            var host = GameProcess.Host("Alice", port, root);
            host.WaitFor("Admin Manager RPC registered.");
            host.Send("key F4");
            host.Await("Admin Manager  v1.0.2");
            return host;
        }

        [Fact]
        public void KickAndBanDisconnectAndBanRefusesTheNextJoin()
        {
            int port = GameProcess.FreePort();
            using var host = Started(port);
            string account;
            using (var bob = Joined("Bob", port))
            using (var carl = Joined("Carl", port))
            {
                host.WaitFor("Player Carl connected");
                host.Send("click Players", "click Alice");
                // On the host's own card the Kick button is drawn disabled.
                Assert.Matches("button tip=\"Kick\".*disabled", host.Screen());
                host.Send("click Bob", "click Kick");
                host.Await("Kick requested.");
                bob.WaitFor("Disconnected from server: ErrorKicked");
                // Carl's account is read while he is connected because his process is disposed at
                // the end of the using block.
                account = Id(carl, "account");
                host.Send("click Carl", "click Ban");
                host.Await("Ban requested for Carl.");
                carl.WaitFor("Disconnected from server");
            }
            // The ban is written to bannedlist.txt in the host's root directory.
            Assert.Contains(account, File.ReadAllText(Path.Combine(host.Root, "bannedlist.txt")));
            using var carlAgain = GameProcess.Join("Carl", port);
            // Banned Carl is refused on join, while Bob, who was only kicked, joins again.
            carlAgain.WaitFor("Disconnected from server: ErrorBanned");
            host.WaitFor("Refused banned account " + account);
            using var bobAgain = Joined("Bob", port);
        }

        [Fact]
        public void BansTabListsRefreshesAndUnbans()
        {
            int port = GameProcess.FreePort();
            using var host = Started(port);
            string account;
            using (var carl = Joined("Carl", port))
            {
                account = Id(carl, "account");
                host.WaitFor("Player Carl connected");
                host.Send("click Bans");
                host.Await("No banned players.");
                host.Send("click Players", "click Carl", "click Ban");
                host.Await("Ban requested for Carl.");
                carl.WaitFor("Disconnected from server");
            }
            host.Send("click Bans");
            // The tab keeps the list it last loaded, so the new ban appears only after Refresh.
            Assert.Contains("Banned Players (0)", host.Screen());
            host.Send("click Refresh");
            // A ban row shows the name, three spaces and the account in parentheses.
            host.Await("Carl   (" + account + ")");
            Assert.Contains("Banned Players (1)", host.Screen());
            host.Send("click Unban");
            host.Await("Unbanned " + account + ".");
            Assert.Contains("No banned players.", host.Screen());
            // The unbanned account can join again.
            using var again = Joined("Carl", port);
        }

        [Fact]
        public void OfflineTabSearchesGrantsAndBansAndSurvivesARestart()
        {
            // The root is chosen here so the restarted host below reads the same files.
            string root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            int port = GameProcess.FreePort();
            string bobAccount, bobId;
            using (var host = Started(port, root))
            {
                using (var bob = Joined("Bob", port))
                using (var carl = Joined("Carl", port))
                {
                    bobAccount = Id(bob, "account"); bobId = Id(bob, "playerid");
                    host.WaitFor("Player Carl connected");
                    // The roster scan (every 5 s) records both before they leave.
                    string dir = Path.Combine(root, "BepInEx", "config", "AdminManager");
                    // Waits up to 100 × 300 ms until a players.txt somewhere under the config
                    // directory contains Carl's player id. Only then do the clients disconnect.
                    for (int i = 0; i < 100 && !(Directory.GetFiles(dir, "players.txt", SearchOption.AllDirectories).FirstOrDefault() is string f && File.ReadAllText(f).Contains(Id(carl, "playerid"))); i++) System.Threading.Thread.Sleep(300);
                    host.Send("click Offline");
                    host.Await("Previously connected players");
                    // While both players are online, the Offline tab lists nobody.
                    Assert.Contains("No offline players recorded yet.", host.Screen());
                }
                host.WaitFor("Player Bob disconnected"); host.WaitFor("Player Carl disconnected");
                Shows(host, "button \"Carl\"");
                // The first field on the screen is the search box; "bo" filters the list down to
                // Bob.
                string field = Regex.Match(host.Screen(), "\\[(\\d+)\\] field").Groups[1].Value;
                host.Send("set " + field + " bo");
                string screen = host.Screen();
                Assert.Contains("button \"Bob\"", screen);
                Assert.DoesNotContain("button \"Carl\"", screen);
                host.Send("click Bob");
                host.Await("Player ID: " + bobId);
                Assert.Contains("Last seen: ", host.Screen());
                host.Send("click Grant mod Admin");
                host.Await("Remove mod Admin");
                host.Send("click Ban this player");
                host.Await("Banned Bob using their last recorded account.");
                // The offline ban uses Bob's last recorded account, and that account appears in
                // bannedlist.txt.
                Assert.Contains(bobAccount, File.ReadAllText(Path.Combine(root, "bannedlist.txt")));
            }
            // A player with saved rights but no history row: no recorded account to ban.
            string perms = Directory.GetFiles(Path.Combine(root, "BepInEx", "config", "AdminManager"), "perms.txt", SearchOption.AllDirectories).Single();
            // The appended row gives saved rights to id 42. With no recorded name it is listed as
            // "Player 42", and with no recorded account it cannot be banned.
            File.AppendAllText(perms, "\nA|42\n");
            // The same port and root bring back the bans, the offline roster and Bob's mod admin
            // right.
            using var restarted = Started(port, root);
            restarted.Send("click Bans");
            restarted.Await("Bob   (" + bobAccount + ")");
            restarted.Send("click Offline");
            Shows(restarted, "button \"Carl\"");
            restarted.Send("click Bob");
            restarted.Await("Remove mod Admin");
            restarted.Send("click Player 42", "click Ban this player");
            restarted.Await("No saved account address is available for this player.");
        }

        [Fact]
        public void ParseRosterDropsBadRowsAlone()
        {
            // BepInEx paths point at a fresh temporary directory before the plug-in is created, so
            // its files go there.
            BepInEx.Paths.SetRoot(Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N")));
            object plugin = Activator.CreateInstance(typeof(Plugin));
            MethodInfo parse = typeof(Plugin).GetMethod("ParseRoster", BindingFlags.NonPublic | BindingFlags.Instance);
            // m_knownPlayers is read directly to see what ParseRoster stored; F reads one field of
            // the stored row for an id.
            var known = (IDictionary)typeof(Plugin).GetField("m_knownPlayers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            Type row = typeof(Plugin).GetNestedType("KnownPlayer", BindingFlags.NonPublic);
            object F(long id, string field) => row.GetField(field).GetValue(known[id]);
            string b64(string s) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s));

            // Rows are id|Base64 name|Base64 account|ticks with an optional online flag. An empty
            // account field is allowed, and ticks must lie from 0 to DateTime.MaxValue.Ticks. Each
            // bad row is dropped on its own, including one with id 0, a non-numeric id, or three
            // or six fields, and the trailing empty line is ignored.
            string max = DateTime.MaxValue.Ticks.ToString();
            parse.Invoke(plugin, new object[] { string.Join("\n",
                "1|" + b64("Bob") + "|" + b64("acct1") + "|5",            // private row, 4 fields
                "2|" + b64("Carl") + "||" + max + "|1",                    // admin row, online, top tick
                "3|" + b64("Dan") + "||0|0",                                // lowest tick, offline
                "4|!!|" + b64("x") + "|5",                                  // bad Base64
                "5|" + b64("E") + "|" + b64("x") + "|-1",                   // ticks below range
                "6|" + b64("E") + "|" + b64("x") + "|" + (DateTime.MaxValue.Ticks + 1),
                "7|" + b64("E") + "|" + b64("x"),                           // 3 fields
                "8|" + b64("E") + "|" + b64("x") + "|5|1|extra",            // 6 fields
                "0|" + b64("E") + "|" + b64("x") + "|5",                    // id 0
                "x|" + b64("E") + "|" + b64("x") + "|5", "") });
            // Only the three valid rows survive.
            Assert.Equal(new long[] { 1, 2, 3 }, known.Keys.Cast<long>().OrderBy(k => k));
            // A four-field row counts as offline.
            Assert.Equal(("Bob", "acct1", 5L, false), ((string)F(1, "Name"), (string)F(1, "Host"), (long)F(1, "LastSeen"), (bool)F(1, "Online")));
            Assert.True((bool)F(2, "Online"));
            Assert.False((bool)F(3, "Online"));

            // A new roster replaces the old one; one with no valid row leaves it empty.
            parse.Invoke(plugin, new object[] { "9|" + b64("Z") + "||5" });
            Assert.Equal(new long[] { 9 }, known.Keys.Cast<long>());
            parse.Invoke(plugin, new object[] { "junk" });
            Assert.Empty(known);
        }
    }
}
