/*
 * Tests the plug-in's admin inventory tools in two ways. Two tests run a host and a joined client
 * Bob, using the helpers imported from PlayersTabTests, and drive the host's screen. They check
 * the inventory preview, the refresh cool-down, taking and deleting items, and the refusal of a
 * stack that changed after the preview. The other tests call private static plug-in rules through
 * GameProcess.Rule. These cover the snapshot parser, the amount bound and the item-token checks,
 * so they need no running game.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static AdminManager.Tests.PlayersTabTests;

namespace AdminManager.Tests
{
    public class InventoryTests
    {

        [Fact]
        public void PreviewIsRelayedFromTheOwningClient()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            bob.Send("give Wood 10", "give HelmetLeather 1");
            bob.WaitFor("Gave 1 HelmetLeather");
            Open(host, "Bob");
            host.Await("Admin preview | 0 seconds ago");
            string screen = host.Screen();
            // Each slot is drawn as a label followed by its button. Wood shows its stack count
            // "10" and the helmet shows the label "E", and the `[\d+]` part accepts any widget id.
            Assert.Matches("label \"10\"\n\\[\\d+\\] button tip=\"Wood\"", screen);
            Assert.Matches("label \"E\"\n\\[\\d+\\] button tip=\"Leather helmet\"", screen);
            // The pause lets the cool-down from the first preview run out. Then two Refresh clicks
            // go out in one batch: the first is accepted and the second lands inside the new
            // cool-down, which produces the refusal message.
            Thread.Sleep(3000);
            host.Send("click Refresh", "click Refresh");
            host.Await("Wait a few seconds before refreshing inventory.");
        }

        [Fact]
        public void TakeMovesItemsToTheAdminAndDeleteRemovesThem()
        {
            int port = GameProcess.FreePort();
            using var host = HostOnPlayers(port);
            using var bob = Join("Bob", port);
            bob.Send("give Wood 10", "give Stone 5", "give HelmetLeather 1");
            bob.WaitFor("Gave 1 HelmetLeather");
            Open(host, "Bob");
            host.Await("Admin preview |");
            host.Send("click Wood");
            host.Await("Wood (stack 10)");
            // The screen lists inputs as `[id] field value="…"`. The amount field starts at 1, and
            // its id is captured so `set` can address it.
            string field = Regex.Match(host.Screen(), "\\[(\\d+)\\] field value=\"1\"").Groups[1].Value;
            // Stack 10 bounds the amount to 1..10. "0" and "-1" fall below it, "abc" is not a
            // number and "11" exceeds it, and all four give the same message.
            foreach (string bad in new[] { "0", "-1", "abc", "11" })
            {
                host.Send("set " + field + " " + bad, "click Take");
                host.Await("Enter a count from 1 to 10.");
            }
            host.Send("set " + field + " 3", "click Take");
            host.Await("Move to a pickup at your feet: 3 x Wood?");
            host.Send("click Confirm take");
            host.Await("Moved 3 item(s)");
            string alice = host.PlayerLine("Alice");
            // Alice's position from the host's world report is the reference for where the new
            // pickup must appear.
            float[] at = Pos(alice);
            string world = bob.World();
            // Of Bob's Wood, 10 − 3 = 7 stays in cell 0,0.
            Assert.Contains("Wood x7 @0,0;", world);
            string drop = world.Split('\n').Single(l => l.StartsWith("drop Wood x3 "));
            // The moved stack must lie at the admin's position raised by 0.5 on the second
            // coordinate, with the other two coordinates unchanged.
            Assert.Equal(new[] { at[0], at[1] + 0.5f, at[2] }, Pos(drop));

            // The pause clears the refresh cool-down again, and the refresh yields a fresh preview
            // that reflects the take.
            Thread.Sleep(3000);
            host.Send("click Refresh");
            host.Await("Admin preview | 0 seconds ago");
            host.Send("click Leather helmet", "click Delete", "click Confirm delete");
            host.Await("Deleted 1 item(s)");
            Assert.DoesNotContain("HelmetLeather", bob.World());

            // A stack that changed after the preview is refused.
            Thread.Sleep(3000);
            host.Send("click Refresh");
            host.Await("Admin preview | 0 seconds ago");
            // Stone is selected from the current preview before Bob's stack changes to 5 + 2 = 7.
            host.Send("click Stone");
            bob.Send("give Stone 2");
            bob.WaitFor("Gave 2 Stone");
            host.Send("click Take", "click Confirm take");
            host.Await("The item changed since the preview. Refresh before acting.");
            // The refused take leaves all 7 Stone in cell 1,0.
            Assert.Contains("Stone x7 @1,0;", bob.World());
        }

        /// <summary>
        /// Gives 32 lowercase hex digits with leading zeros, e.g. Token(1) is 31 zeros followed by
        /// "1", and Token(5) differs only in its last digit.
        /// </summary>
        static string Token(int i) => i.ToString("x32");
        /// <summary>
        /// Builds a row of six fields, or seven with a token: the prefab Base64-encoded twice, then
        /// stack, x, y and a trailing 0. Example: Row("Wood", 10, 7, 3) gives
        /// "V29vZA==|V29vZA==|10|7|3|0".
        /// </summary>
        static string Row(string prefab, int stack, int x, int y, string token = null) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(prefab)) + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(prefab)) + "|" + stack + "|" + x + "|" + y + "|0" + (token != null ? "|" + token : "");

        [Fact]
        public void ParseInventoryRefusesMalformedSnapshots()
        {
            // The first line is the grid size as width|height; each further line is one Row.
            object Parse(params string[] lines) => GameProcess.Rule("ParseInventory", string.Join("\n", lines));
            // This snapshot is accepted: Wood at 7,3 sits in the last cell of an 8×4 grid, and a
            // row may carry a token or omit it.
            Assert.NotNull(Parse("8|4", Row("Wood", 10, 7, 3, Token(1)), Row("Stone", 5, 0, 0)));
            // Grid bounds.
            Assert.Null(Parse("8|4", Row("Wood", 1, 8, 0)));
            Assert.Null(Parse("8|4", Row("Wood", 1, 0, 4)));
            Assert.Null(Parse("8|4", Row("Wood", 1, -1, 0)));
            // A width of 0, a width of 33 and a height of 17 are refused. The 32|16 grid used by
            // Many below is accepted.
            Assert.Null(Parse("0|4"));
            Assert.Null(Parse("33|1"));
            Assert.Null(Parse("32|17"));
            // Duplicate cells and tokens.
            Assert.Null(Parse("8|4", Row("Wood", 1, 2, 1), Row("Stone", 1, 2, 1)));
            Assert.Null(Parse("8|4", Row("Wood", 1, 0, 0, Token(5)), Row("Stone", 1, 1, 0, Token(5))));
            // The token field must look like Token's output, so arbitrary text is refused.
            Assert.Null(Parse("8|4", Row("Wood", 1, 0, 0, "not-a-token")));
            // Field counts.
            Assert.Null(Parse("8|4|1"));
            // Eight fields, five fields (the trailing 0 is missing) and a stack of 0 are each
            // refused.
            Assert.Null(Parse("8|4", Row("Wood", 1, 0, 0) + "|x|y"));
            Assert.Null(Parse("8|4", "V29vZA==|V29vZA==|1|0|0"));
            Assert.Null(Parse("8|4", Row("Wood", 0, 0, 0)));
            // Size cap: 64 KiB of text (90 rows of long names fit, 100 do not), names of 256 characters.
            string Long(int i) => new string((char)('a' + i % 26), 255);
            string[] Many(int n) => new[] { "32|16" }.Concat(Enumerable.Range(0, n).Select(i => Row(Long(i), 1, i % 32, i / 32))).ToArray();
            Assert.NotNull(Parse(Many(90)));
            Assert.Null(Parse(Many(100)));
            // A 257-character name exceeds the 256-character limit.
            Assert.Null(Parse("8|4", Row(new string('a', 257), 1, 0, 0)));
        }

        [Fact]
        public void ValidItemAmountIsOneToTheStack()
        {
            // The arguments are (amount, stack), and the range is inclusive at both ends: 1 and 10
            // pass for a stack of 10, while 0, −1 and 11 fail.
            Assert.True((bool)GameProcess.Rule("ValidItemAmount", 1, 10));
            Assert.True((bool)GameProcess.Rule("ValidItemAmount", 10, 10));
            Assert.False((bool)GameProcess.Rule("ValidItemAmount", 0, 10));
            Assert.False((bool)GameProcess.Rule("ValidItemAmount", -1, 10));
            Assert.False((bool)GameProcess.Rule("ValidItemAmount", 11, 10));
        }

        [Fact]
        public void StaleTokensAreRefused()
        {
            // ItemToken is a private nested type, so it is created and its fields are filled
            // through reflection.
            Type tokenType = typeof(Plugin).GetNestedType("ItemToken", BindingFlags.NonPublic);
            var character = new ZDOID(7L, 1u);
            object token = Activator.CreateInstance(tokenType);
            tokenType.GetField("Character").SetValue(token, character);
            tokenType.GetField("Expires").SetValue(token, 60f);
            // A token expiring at 60 still passes at time 60 but not at 60.5. It also fails for
            // another character, and a null token fails too.
            Assert.True((bool)GameProcess.Rule("ValidTokenContext", token, character, 60f));
            Assert.False((bool)GameProcess.Rule("ValidTokenContext", token, character, 60.5f));
            Assert.False((bool)GameProcess.Rule("ValidTokenContext", token, new ZDOID(8L, 1u), 1f));
            Assert.False((bool)GameProcess.Rule("ValidTokenContext", null, character, 1f));

            // The fingerprint taken at preview time no longer matches once the stack changes.
            var inventory = new Inventory(8, 4);
            // The item is built in memory and put straight into the inventory's item list, so the
            // test needs no game process.
            var item = new ItemDrop.ItemData { m_stack = 10, m_shared = new ItemDrop.ItemData.SharedData { m_name = "Wood", m_maxStackSize = 50 } };
            inventory.GetAllItems().Add(item);
            string fingerprint = (string)GameProcess.Rule("ItemFingerprint", item);
            tokenType.GetField("Inventory").SetValue(token, inventory);
            tokenType.GetField("Item").SetValue(token, item);
            tokenType.GetField("Fingerprint").SetValue(token, fingerprint);
            // The fingerprint recomputed from the item matches the one stored in the token.
            // Raising the stack to 12 breaks the match.
            Assert.True((bool)GameProcess.Rule("TokenStillMatches", token, inventory, item, (string)GameProcess.Rule("ItemFingerprint", item)));
            item.m_stack = 12;
            Assert.False((bool)GameProcess.Rule("TokenStillMatches", token, inventory, item, (string)GameProcess.Rule("ItemFingerprint", item)));
            item.m_stack = 10;
            // Restoring the stack does not help when the inventory passed in is a different
            // instance from the token's inventory.
            Assert.False((bool)GameProcess.Rule("TokenStillMatches", token, new Inventory(8, 4), item, fingerprint));
        }
    }
}
