/*
 * Runs the game through the GamePlayer console driver and checks the development-only tools: the
 * F3 stats overlay, the K coin key, the F2 stress swarm and the numbered test saves written at
 * campaign waves. Each test builds a command list, where the StartCampaign steps start a campaign
 * from the menu and skip the tutorial. It runs that list against a fresh data folder, then reads
 * the printed screens, the log lines and the save files. The true passed to Run turns development
 * on; one test leaves it out and checks that no tool answers.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Perimetro.Tests
{
    /// <summary>
    /// Development build tools (issue 10): the F3 overlay and K, stress mode on F2, the numbered test
    /// saves per campaign wave, and none of them without --development.
    /// </summary>
    public class DevToolsTests
    {
        /// <summary>Campaign from the menu, tutorial skipped.</summary>
        static readonly string[] StartCampaign = { "press Enter", "wait 2", "press Backspace", "wait 1" };

        /// <summary>
        /// Keeps only the "gui: " lines of a screen, which is where the overlay text appears.
        /// </summary>
        static string[] GuiLines(string screen) => screen.Split('\n').Where(l => l.StartsWith("gui: ")).ToArray();

        [Fact]
        public void F3ShowsTheOverlayAndKAddsAThousandCoins()
        {
            string output = GamePlayer.Run(GamePlayer.NewData(), true, GamePlayer.Commands(StartCampaign,
                new[] { "screen", "press F3", "press K", "wait 0.5", "screen", "press F3", "wait 0.5", "screen", "quit" }));
            string[] screens = GamePlayer.Screens(output);
            // The last three screens are taken before F3, after F3 and K, and after the second F3.
            string shown = screens[screens.Length - 2];

            Assert.Empty(GuiLines(screens[screens.Length - 3]));
            // 200 starting coins plus the 1000 from K make 1200, shown as 1.2K.
            Assert.Contains("gui: Oleada 1    Monedas 1.2K (+0/s)    Base 100/100    Lados 3", shown);
            Assert.Contains("HudCanvas/Panel/Coins: Monedas 1.2K", shown);
            Assert.Contains(GuiLines(shown), l => l.Contains(" fps   enemigos ") && l.Contains("núcleos 0"));
            Assert.Contains("gui: +1000 coins (debug)", shown);
            // The second F3 hides the overlay again.
            Assert.Empty(GuiLines(screens[screens.Length - 1]));
        }

        [Fact]
        public void F2RunsTheStressSwarmUntilF2Again()
        {
            string output = GamePlayer.Run(GamePlayer.NewData(), true, GamePlayer.Commands(StartCampaign, GamePlayer.Speed10,
                new[] { "press F3", "press F2", "wait 6", "screen", "press F2", "wait 0.5", "screen", "quit" }));
            string[] screens = GamePlayer.Screens(output);
            string during = screens[screens.Length - 2], after = screens[screens.Length - 1];

            // This stress log line is checked in the whole output, not in one screen.
            Assert.Contains("log: [Stress] fps=60.0 enemigos=500 ", output);
            string stats = GuiLines(during).Single(l => l.Contains(" fps "));
            Assert.Contains("enemigos 500", stats);
            Assert.Contains("STRESS", stats);
            // The shot counter must have moved off zero during the swarm.
            Assert.DoesNotContain("disparos 0 ", stats);
            // 60 s of game time: the swarm reaches the base, which takes no damage.
            Assert.Contains("Base 100/100", during);
            // No popup window may open while the swarm runs.
            Assert.DoesNotContain("PopupWindow", during);
            // After the second F2 the stress tag and its 500 enemies are gone, and the normal wave
            // 1 is back.
            Assert.DoesNotContain("STRESS", after);
            Assert.DoesNotContain("enemigos 500", after);
            Assert.Contains("HudCanvas/Panel/Wave: Oleada 1", after);
        }

        [Fact]
        public void EachCampaignWaveStartAndClearWritesItsNumberedTestSave()
        {
            string data = GamePlayer.NewData();
            // At Speed10 the 10 s wait covers enough game time for the first wave to start and
            // clear.
            GamePlayer.Run(data, true, GamePlayer.Commands(StartCampaign, GamePlayer.Speed10, new[] { "wait 10", "quit" }));
            string tests = Path.Combine(data, "saves", "tests");

            Assert.Equal(new[] { "campana-001.sav", "campana-002.sav" },
                Directory.GetFiles(tests).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            // The file number is one above the saved wave field: 001 holds wave 0 and 002 holds
            // wave 1.
            Assert.Contains("\"wave\":0,", File.ReadAllText(Path.Combine(tests, "campana-001.sav")));
            Assert.Contains("\"wave\":1,", File.ReadAllText(Path.Combine(tests, "campana-002.sav")));
        }

        [Fact]
        public void WithoutDevelopmentThereIsNoOverlayStressCoinKeyOrTestSave()
        {
            string data = GamePlayer.NewData();
            // Without the development flag the same keys are pressed, including K.
            string output = GamePlayer.Run(data, GamePlayer.Commands(StartCampaign,
                new[] { "press F3", "press F2", "press K", "wait 1", "screen" }, GamePlayer.Speed10, new[] { "wait 10", "quit" }));
            string screen = GamePlayer.Screens(output)[^1];

            Assert.Empty(GuiLines(output));
            Assert.DoesNotContain("[Stress]", output);
            // The release build shows English labels, and the coins stay at 200, so K added
            // nothing.
            Assert.Contains("HudCanvas/Panel/Wave: Wave 1", screen);
            Assert.Contains("HudCanvas/Panel/Coins: Coins 200 ", screen);
            // The normal run save is still written, but no tests folder is made.
            Assert.True(File.Exists(Path.Combine(data, "saves", "run.sav")));
            Assert.False(Directory.Exists(Path.Combine(data, "saves", "tests")));
        }

        [Fact]
        public void AnEndlessRunWritesNoTestSave()
        {
            string data = GamePlayer.NewData();
            // These prefs unlock endless and mark the tutorial done, so DownArrow then Enter
            // starts an endless run.
            GamePlayer.WritePrefs(data, "i\tperimetro.endless.unlocked\t1", "i\tperimetro.tutorial.done\t1");
            GamePlayer.Run(data, true, GamePlayer.Commands(new[] { "press DownArrow", "press Enter", "wait 2", "press Backspace", "wait 1" },
                GamePlayer.Speed10, new[] { "wait 10", "quit" }));

            Assert.True(File.Exists(Path.Combine(data, "saves", "endless.sav")));
            Assert.False(Directory.Exists(Path.Combine(data, "saves", "tests")));
        }
    }
}
