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
    }
}
