using System.Linq;
using ModuleShared;
using Xunit;

namespace FactorioModule.Tests
{
    /// <summary>The rules that the output handlers rest on, fed line by line with no server running.</summary>
    public class OutputHandlerTests
    {
        [Fact]
        public void TimestampedLinesLoseTheTimestampAndOtherLinesStayWhole()
        {
            using var host = new TestHost(installServer: false);

            host.App.ProcessOutput("  12.345 Info World.cpp:7: mapTick(9) changing state from(CreatingGame) to(InGame)");
            host.App.ProcessOutput("| a table | row |");

            // The state handler runs first and lets the timestamp handler add the entry after it.
            Assert.Equal(ApplicationState.Ready, host.App.State);
            Assert.Equal(new[] { "Info World.cpp:7: mapTick(9) changing state from(CreatingGame) to(InGame)", "| a table | row |" },
                host.Entries.Select(e => e.Contents));
        }

        [Fact]
        public void LinesOfUnknownPlayersChangeNoUsers()
        {
            using var host = new TestHost(installServer: false);
            var events = 0;
            host.App.UserLeaves += (s, e) => events++;

            host.App.ProcessOutput("2026-12-11 10:00:00 [CHAT] <server>: hi");
            host.App.ProcessOutput("2026-12-11 10:00:01 [LEAVE] Bob left the game");
            host.App.ProcessOutput("2026-12-11 10:00:02 [JOIN] Carol joined the game");

            Assert.Equal(0, events);
            Assert.True(host.HasEntry("Console", "2026-12-11 10:00:00 [CHAT] <server>: hi"));
            var carol = Assert.Single(host.App.Users);
            Assert.Null(carol.RemoteEndpoint);
        }
    }
}
