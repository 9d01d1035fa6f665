/*
 * Checks how quests are read from the game's quest answer: the count, priority entries, expiry and
 * solves, and that a refresh rebuilds the list. It also checks QuestManager's name and time
 * formatting on its own, without a Game.
 */
using System.Linq;
using Xunit;

namespace MosswartMassacre.Tests
{
    public class QuestTests
    {
        [Fact]
        public void QuestsAreReadFromTheGamesAnswerAndRefreshed()
        {
            using (var game = new Game())
            {
                game.Type("/mm queststatus");
                Assert.Contains("[Mosswart Massacre] Quest Count: 4", game.Chat);
                Assert.Contains("[Mosswart Massacre] Priority Quests Found: 3", game.Chat);
                Assert.Contains("[Mosswart Massacre]   - Insatiable Eater Jaw (insatiableeaterjaw)", game.Chat);

                var quest = PluginCore.questManager.QuestList.Single(q => q.Id == "insatiableeaterjaw");
                // Expiry is the timestamp plus the quest's repeat time, 72000 s here.
                Assert.Equal(quest.Timestamp + 72000, quest.ExpireTime);
                Assert.Equal(3, quest.Solves);

                game.Core.GameChat("newquest - 2 solves (1700000000)\"A new one\" 5 3600", 0);
                game.Core.GameChat("Quest timers are listed below - 1 solves", 0);
                Assert.Equal(5, PluginCore.questManager.QuestList.Count);
                game.Type("/mm refreshquests");
                // After the extra quest line the list holds 5. The refresh rebuilds it from the
                // game's answer, which drops the injected quest.
                Assert.Equal(4, PluginCore.questManager.QuestList.Count);
            }
        }

        [Fact]
        public void QuestNamesAndTimesAreFormatted()
        {
            using (var manager = new QuestManager())
            {
                Assert.Equal("Overpower Stipend", manager.GetFriendlyQuestName("stipendtimer_0812"));
                Assert.Equal("someotherquest", manager.GetFriendlyQuestName("someotherquest"));
                // 93900 s = 86400 + 7200 + 300, which gives 1d 2h 5m.
                Assert.Equal("1d 2h 5m", manager.FormatSeconds(93900));
                Assert.Equal("45s", manager.FormatSeconds(45));
                Assert.Equal("Never", manager.FormatTimeStamp(0));
            }
        }
    }
}
