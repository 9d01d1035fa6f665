using System.Linq;
using Xunit;

namespace MosswartMassacre.Tests
{
    public class CommandTests
    {
        [Fact]
        public void HelpListsCommandsAndUnknownCommandsAreNamed()
        {
            using (var game = new Game())
            {
                game.Type("/mm help");
                Assert.Contains(game.Chat, l => l.Contains("/mm report") && l.Contains("Show kill/death/rare stats"));
                Assert.DoesNotContain(game.Chat, l => l.Contains("/mm vtanktest"));
                game.Type("/mm");
                Assert.Contains("Usage: /mm <command>. Try /mm help", game.Chat.Last());
                game.Type("/mm frobnicate");
                Assert.Contains("Unknown /mm command: frobnicate", game.Chat.Last());
            }
        }

        [Fact]
        public void KillLineCountsAndReportShowsIt()
        {
            using (var game = new Game())
            {
                game.Core.GameChat("You killed Drudge Skulker!", 0);
                game.Core.GameChat("Drudge Skulker killed you!", 0);
                game.Type("/mm report");
                Assert.Contains("Total Kills: 1,", game.Chat.Last());
                Assert.Equal("Total Kills: 1", game.Control<VirindiViewService.Controls.HudStaticText>("lblTotalKills").Text);
                game.Type("/mm reset");
                game.Type("/mm report");
                Assert.Contains("Total Kills: 0,", game.Chat.Last());
            }
        }
    }
}
