/*
 * Checks character invisibility in two ways. An end-to-end test runs host Alice and clients Bob
 * and Carol, toggles invisibility through the `aminvisible` console command and the Commands card,
 * and polls each instance's world report through Until and Line until the hidden or shown state
 * appears. A unit test builds invisible-character packets by hand and passes them to the private
 * ReadInvisibleCharacters through reflection. It accepts well-formed snapshots and expects an
 * ArgumentException for each malformed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using AdminManager;
using Xunit;

namespace AdminManager.Tests
{
    public class InvisibilityTests
    {
        // Polls `world` until it satisfies ok: other instances learn of a change on the next broadcast.
        internal static string Until(GameProcess p, Func<string, bool> ok) => GameProcess.Until(p.World, ok);

        /// <summary>
        /// Returns "" rather than null when no line matches, so callers can chain Contains on the
        /// result directly.
        /// </summary>
        internal static string Line(string world, string prefix) => world.Split('\n').FirstOrDefault(l => l.StartsWith(prefix)) ?? "";

        /// <summary>
        /// Hidden and Shown are substrings of a world report "player" line. The trailing space
        /// makes each match end at a field boundary.
        /// </summary>
        const string Hidden = "hover=\"\" hovertext=\"\" hud=0 renderers=Body:hidden,Hair:hidden,Torch:hidden light=off sound=0 ";
        const string Shown = "renderers=Body:shown,Hair:shown,Torch:shown light=on sound=0.8 ";

        [Fact]
        public void AdminTogglesInvisibilityFromConsoleAndCard()
        {
            int port = GameProcess.FreePort();
            using var a = GameProcess.Host("Alice", port);
            a.WaitFor("Admin Manager RPC registered.");
            using var b = GameProcess.Join("Bob", port);
            using var c = GameProcess.Join("Carol", port);
            b.WaitFor("Spawned Bob"); c.WaitFor("Spawned Carol");
            a.WaitFor("Player Bob connected"); a.WaitFor("Player Carol connected");

            // The host grants Bob mod admin; mod admins count as admins for invisibility.
            a.Send("key F4", "click Players", "click Bob", "click Grant Admin");
            b.Send("key F4");
            b.Await("|  Admin  |  client");

            // Both other instances must first show Bob on the public map, so his later absence
            // proves the toggle removed him.
            foreach (var p in new[] { a, c }) Until(p, x => Line(x, "map public players:").Contains("Bob("));
            b.Send("console aminvisible");
            b.Await("Invisible to players: body, equipment, nameplate and map marker hidden.");
            foreach (var p in new[] { a, c })
            {
                string w = Until(p, x => Line(x, "player Bob ").Contains(Hidden));
                Assert.DoesNotContain("Bob(", Line(w, "map public players:"));
            }
            // The host's player list then shows Bob as private at 0,0,0.
            Until(a, x => Line(x, "player list:").Contains("Bob private(0,0,0)"));
            Assert.Equal("public position: off", Line(Until(b, x => x.Contains("public position: off")), "public position:"));

            b.Send("console aminvisible");
            b.Await("Visible to players again.");
            foreach (var p in new[] { a, c })
            {
                // Visibility counts as restored only when the hover name and the map marker have
                // both returned.
                string w = Until(p, x => Line(x, "player Bob ").Contains("hover=\"Bob\"") && Line(x, "map public players:").Contains("Bob("));
                Assert.Contains(Shown, Line(w, "player Bob "));
            }
            Until(b, x => x.Contains("public position: on"));

            // The Commands tab card toggles the host's own character.
            a.Send("click Commands", "click Invisible");
            a.Await("Invisible to players");
            Until(c, x => Line(x, "player Alice ").Contains(Hidden));

            // The mark limits the search to output after this command. The extra argument "x" gets
            // the usage text.
            int mark = c.Mark;
            c.Send("console aminvisible x");
            c.WaitFor("Usage: aminvisible", mark);
            c.Send("console aminvisible", "key F4");
            // Carol is not an admin, so she is refused, and Alice's view of Carol keeps the Shown
            // state.
            c.Await("Invisibility is admin-only.");
            Assert.Contains(Shown, Line(a.World(), "player Carol "));
        }

        /// <summary>
        /// The out parameter comes back through the args array, so revision is read from args[1]
        /// after Invoke. The inner exception is rethrown so that Assert.Throws sees the
        /// ArgumentException itself.
        /// </summary>
        static HashSet<ZDOID> Read(ZPackage packet, out int revision)
        {
            var method = typeof(Plugin).GetMethod("ReadInvisibleCharacters", BindingFlags.NonPublic | BindingFlags.Static);
            var args = new object[] { packet, 0 };
            try { var set = (HashSet<ZDOID>)method.Invoke(null, args); revision = (int)args[1]; return set; }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Writes revision and count, then the ids. The count may disagree with the number of ids,
        /// which lets tests build inconsistent packets. Rewrapping the bytes gives a packet that
        /// reads from the start.
        /// </summary>
        static ZPackage Packet(int revision, int count, params ZDOID[] ids)
        {
            var p = new ZPackage();
            p.Write(revision); p.Write(count);
            foreach (var id in ids) p.Write(id);
            return new ZPackage(p.GetArray());
        }

        [Fact]
        public void InvisibleSnapshotIsReadWholeOrRejected()
        {
            ZDOID one = new ZDOID(5, 1), two = new ZDOID(5, 2);
            var set = Read(Packet(7, 2, one, two), out int revision);
            Assert.Equal(7, revision);
            // The result is a HashSet with no defined order, so it is sorted by ID before being
            // compared.
            Assert.Equal(new[] { one, two }, set.OrderBy(i => i.ID));
            Assert.Empty(Read(Packet(0, 0), out _));
            // 128 ids are accepted while 129 are refused, so 128 is the largest snapshot.
            var most = Enumerable.Range(1, 128).Select(i => new ZDOID(9, (uint)i)).ToArray();
            Assert.Equal(128, Read(Packet(1, 128, most), out _).Count);

            Assert.Throws<ArgumentException>(() => Read(Packet(1, 129, most.Append(new ZDOID(9, 999)).ToArray()), out _));
            // A negative count, a negative revision, a repeated id and ZDOID.None are each
            // refused.
            Assert.Throws<ArgumentException>(() => Read(Packet(1, -1), out _));
            Assert.Throws<ArgumentException>(() => Read(Packet(-1, 0), out _));
            Assert.Throws<ArgumentException>(() => Read(Packet(1, 2, one, one), out _));
            Assert.Throws<ArgumentException>(() => Read(Packet(1, 1, ZDOID.None), out _));
            // Valid content followed by an extra bool is refused, so the whole packet must be
            // consumed.
            var trailing = new ZPackage(); trailing.Write(1); trailing.Write(1); trailing.Write(one); trailing.Write(true);
            Assert.Throws<ArgumentException>(() => Read(new ZPackage(trailing.GetArray()), out _));
            // A 4097-byte buffer is refused, and so is a null packet.
            Assert.Throws<ArgumentException>(() => Read(new ZPackage(new byte[4097]), out _));
            Assert.Throws<ArgumentException>(() => Read(null, out _));
        }
    }
}
