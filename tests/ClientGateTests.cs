/*
 * Tests how the host admits joining clients by their build of the plug-in. The integration tests
 * start a host, wait until its RPC is registered, then join a client running the same build, a
 * copy whose bytes differ, or no plug-in at all, and read both processes' output and screens. One
 * test writes a config that makes the match optional. The remaining tests call the pure rules
 * behind the gate through GameProcess.Rule.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace AdminManager.Tests
{
    public class ClientGateTests
    {
        // The host's world lists the player once its character's data has arrived.
        internal static bool SeesPlayer(GameProcess host, string name)
        {
            // Polls the world dump every 300 ms for up to 30 s; the space after the name keeps
            // "Bob" from matching a longer name such as "Bobby".
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 30000; System.Threading.Thread.Sleep(300))
                if (host.World().Contains("player " + name + " ")) return true;
            return false;
        }

        // A copy of the built plug-in with bytes appended: same version, another SHA-256.
        static string DifferingBuild()
        {
            // A fresh GUID in N form (32 hex digits) gives each call its own file in the temp
            // folder.
            string path = Path.Combine(Path.GetTempPath(), "am-differing-" + Guid.NewGuid().ToString("N") + ".dll");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "AdminManager.dll"), path);
            File.AppendAllText(path, "differs");
            return path;
        }

        [Fact]
        public void SameBuildIsAdmittedAndPlays()
        {
            int port = GameProcess.FreePort();
            using var host = GameProcess.Host("Alice", port);
            // Joining only after this line means the host's gate is in place when the client
            // connects.
            host.WaitFor("Admin Manager RPC registered.");
            using var client = GameProcess.Join("Bob", port);
            client.WaitFor("Spawned Bob");
            host.WaitFor("Player Bob connected");
            // SeesPlayer waits for Bob's character data on the host, which comes after the connect
            // message.
            Assert.True(SeesPlayer(host, "Bob"));
            Assert.DoesNotContain("connection rejected", host.Output);
            Assert.DoesNotContain("build differs", host.Output);
        }

        [Fact]
        public void DifferingBuildIsRejectedWithANotice()
        {
            int port = GameProcess.FreePort();
            using var host = GameProcess.Host("Alice", port);
            host.WaitFor("Admin Manager RPC registered.");
            // The path is quoted so a temp folder with spaces stays one argument.
            using var client = GameProcess.Join("Carl", port, extra: "--plugin \"" + DifferingBuild() + "\"");
            host.WaitFor("Admin Manager connection rejected");
            // The rejection reaches the client as the game's version error, and the notice window
            // then opens.
            client.WaitFor("Disconnected from server: ErrorVersion");
            client.Await("Admin Manager — connection requirement");
            Assert.Contains("Incompatible Admin Manager build. Install Admin Manager 1.0.2", client.Screen());
            // Carl must never have spawned, and Dismiss must close the notice without an exception
            // in the output.
            Assert.False(client.Saw("Spawned Carl"));
            client.Send("click Dismiss");
            Assert.DoesNotContain("connection requirement", client.Screen());
            Assert.DoesNotContain("Exception", client.Output);
        }

        [Fact]
        public void VanillaClientIsHeldThenRejectedAfterTenSeconds()
        {
            int port = GameProcess.FreePort();
            using var host = GameProcess.Host("Alice", port);
            host.WaitFor("Admin Manager RPC registered.");
            using var client = GameProcess.Join("Dan", port, extra: "--vanilla");
            // The clock starts once the connection is up, so the measured time covers only the
            // hold.
            client.WaitFor("Connected to 127.0.0.1");
            var clock = Stopwatch.StartNew();
            // Waits up to 60000 ms; the test only requires more than 8 s, leaving slack under the
            // ten-second hold.
            client.WaitFor("Disconnected from server: ErrorVersion", 0, 60000);
            Assert.True(clock.Elapsed.TotalSeconds > 8, "rejected after " + clock.Elapsed.TotalSeconds + " s");
            host.WaitFor("Admin Manager 1.0.2 is required");
            Assert.False(host.Saw("Player Dan connected"));
            Assert.False(client.Saw("Spawned Dan"));
        }

        [Fact]
        public void OptionalModeAdmitsADifferingBuild()
        {
            string root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            // A fresh root with RequireMatchingClient = false under [Server] makes the host admit
            // a differing build and only log it.
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "adminmanager.cfg"), "[Server]\nRequireMatchingClient = false\n");
            int port = GameProcess.FreePort();
            using var host = GameProcess.Host("Alice", port, root);
            host.WaitFor("Admin Manager RPC registered.");
            using var client = GameProcess.Join("Carl", port, extra: "--plugin \"" + DifferingBuild() + "\"");
            client.WaitFor("Spawned Carl");
            host.WaitFor("Optional Admin Manager client build differs");
            Assert.True(SeesPlayer(host, "Carl"));
            Assert.False(host.Saw("connection rejected"));
        }

        [Fact]
        public void BuildRules()
        {
            // a is lower-case hex, upper the same digit upper-case and b a different value, each
            // of the required length of 64.
            string a = new string('a', 64), upper = new string('A', 64), b = new string('b', 64);
            Assert.True((bool)GameProcess.Rule("ValidBuildFingerprint", a));
            // Mixed-case hex digits pass; null, empty, 63 or 65 characters, the non-hex g and
            // spaces fail.
            Assert.True((bool)GameProcess.Rule("ValidBuildFingerprint", "0123456789abcdefABCDEF" + new string('0', 42)));
            foreach (string bad in new[] { null, "", new string('a', 63), new string('a', 65), new string('g', 64), new string(' ', 64) })
                Assert.False((bool)GameProcess.Rule("ValidBuildFingerprint", bad));

            // Fingerprints match ignoring case, a against upper, but versions must be exactly
            // equal, so a trailing space fails; empty or null versions and null or too short
            // fingerprints fail even when both sides agree.
            Assert.True((bool)GameProcess.Rule("MatchingClientBuild", "1.0.2", a, "1.0.2", upper));
            Assert.False((bool)GameProcess.Rule("MatchingClientBuild", "1.0.2", a, "1.0.2", b));
            Assert.False((bool)GameProcess.Rule("MatchingClientBuild", "1.0.2", a, "1.0.3", a));
            Assert.False((bool)GameProcess.Rule("MatchingClientBuild", "1.0.2", a, "1.0.2 ", a));
            Assert.False((bool)GameProcess.Rule("MatchingClientBuild", "", a, "", a));
            Assert.False((bool)GameProcess.Rule("MatchingClientBuild", null, a, null, a));
            Assert.False((bool)GameProcess.Rule("MatchingClientBuild", "1.0.2", null, "1.0.2", null));
            Assert.False((bool)GameProcess.Rule("MatchingClientBuild", "1.0.2", "abc", "1.0.2", "abc"));
        }

        [Fact]
        public void HandshakeNonceAndAdmissionRules()
        {
            // Nonces take the 32-hex-digit GUID N form in either case; the dashed D form, 31 or 33
            // digits and a non-hex z fail.
            string nonce = Guid.NewGuid().ToString("N");
            Assert.True((bool)GameProcess.Rule("ValidHandshakeNonce", nonce));
            Assert.True((bool)GameProcess.Rule("ValidHandshakeNonce", nonce.ToUpperInvariant()));
            foreach (string bad in new[] { null, "", Guid.NewGuid().ToString("D"), nonce.Substring(1), nonce + "0", "z" + nonce.Substring(1) })
                Assert.False((bool)GameProcess.Rule("ValidHandshakeNonce", bad));
            Assert.True((bool)GameProcess.Rule("MatchesHandshakeNonce", nonce, nonce));
            // Matching is case-sensitive and both nonces must be valid: the upper-case copy,
            // another GUID, "x" twice and two nulls all fail.
            Assert.False((bool)GameProcess.Rule("MatchesHandshakeNonce", nonce, nonce.ToUpperInvariant()));
            Assert.False((bool)GameProcess.Rule("MatchesHandshakeNonce", nonce, Guid.NewGuid().ToString("N")));
            Assert.False((bool)GameProcess.Rule("MatchesHandshakeNonce", "x", "x"));
            Assert.False((bool)GameProcess.Rule("MatchesHandshakeNonce", null, null));

            // (required, verified, rejected): a rejection always wins; not required admits unverified.
            Assert.True((bool)GameProcess.Rule("ClientAdmissionAllowed", true, true, false));
            Assert.True((bool)GameProcess.Rule("ClientAdmissionAllowed", false, false, false));
            Assert.False((bool)GameProcess.Rule("ClientAdmissionAllowed", true, false, false));
            Assert.False((bool)GameProcess.Rule("ClientAdmissionAllowed", true, true, true));
            Assert.False((bool)GameProcess.Rule("ClientAdmissionAllowed", false, false, true));
        }
    }
}
