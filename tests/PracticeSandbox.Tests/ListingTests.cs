/*
 * Checks the read-only terminal listings and reports. These are the data index with its entity,
 * store and scrap listings, the enemy and item dumps written to the log, and the diagnostic
 * commands, one of which is also reached through chat.
 */
using StandIn;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class ListingTests : GameTest
    {
        [Fact]
        public void DataIndexNamesTheThreeListings()
        {
            string index = StandInGame.TypeInTerminal("data");
            Assert.StartsWith("PRACTICE DATA", index);
            Assert.Contains("datai = store / purchasable item aliases", index);
        }

        [Fact]
        public void EntityListingShowsAliasesAndWhatTheGameLacks()
        {
            string text = StandInGame.TypeInTerminal("data entity");
            Assert.StartsWith("ENTITY ALIASES", text);
            // An alias the game has no enemy for is still listed, marked [NOT FOUND].
            Assert.Contains("Internal: las = lassoman [NOT FOUND]", text);
            // "datae" gives the same text as "data entity".
            Assert.Equal(text, StandInGame.TypeInTerminal("datae"));
        }

        [Fact]
        public void StoreListingFollowsTheTerminalsOrder()
        {
            string text = StandInGame.TypeInTerminal("datai");
            // Store items appear one per line, in the terminal's order, and scrap such as the gold
            // bar is left out.
            Assert.Contains("sho = Shovel\nfla = Flashlight\nwal = Walkie-talkie", text);
            Assert.DoesNotContain("Gold bar", text);
        }

        [Fact]
        public void ScrapListingSeparatesLevelScrapFromSpecialItems()
        {
            string text = StandInGame.TypeInTerminal("datas");
            Assert.Contains("gbar = Gold bar [normal scrap]", text);
            // If either string were missing, IndexOf would give -1, so this also fails when the
            // apparatus line is absent.
            Assert.True(text.IndexOf("app = Apparatus") > text.IndexOf("SPECIAL / SYSTEM SCRAP"));
        }

        [Fact]
        public void DumpsWriteEveryEnemyTypeAndItemToTheLog()
        {
            Assert.Equal("EnemyType dump written to BepInEx log.", StandInGame.TypeInTerminal("dumpenemies"));
            Assert.Contains("enemyName='Jester'", LogText);
            Assert.Equal("Item dump written to BepInEx log.", StandInGame.TypeInTerminal("dumpitems"));
            // Items are dumped together with their aliases, so the gold bar appears as gbar.
            Assert.Contains("alias='gbar' itemName='Gold bar'", LogText);
        }

        [Fact]
        public void DiagnosticsReportTheRuntimeDriverAndState()
        {
            Assert.Contains("runtimeDriver=Plugin.Update", StandInGame.TypeInTerminal("diag"));
            Assert.Contains("practiceActive=True arenaCreated=True localPlayer=ok", StandInGame.TypeInTerminal("cmdtest"));
            Assert.StartsWith("ENEMY AI DIAGNOSTIC", StandInGame.TypeInTerminal("aidiag"));
            StandInGame.TypeInChat("aidig");
            // In chat, the report comes back as a single tip behind the "Practice: " prefix.
            Assert.StartsWith("Practice: ENEMY AI DIAGNOSTIC", Assert.Single(StandInGame.TakeTips()));
            // "diaglog" answers with a line that starts "Diagnostic log:".
            Assert.StartsWith("Diagnostic log:", StandInGame.TypeInTerminal("diaglog"));
        }
    }
}
