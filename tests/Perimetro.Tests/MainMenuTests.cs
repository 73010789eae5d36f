/*
 * Drives the main menu through the GamePlayer console player and checks each of its rows: new and
 * continued campaign, endless, options, credits and quit, plus the note card and navigation by
 * keys, pad and clicks. Tests seed a fresh data folder with save chunks written by SaveStore or
 * with settings lines, run a list of commands, then inspect the printed screens, PlayerPrefs.txt
 * and the .sav files left. Index 0 of the screens is printed before any command, and each later
 * index follows one "screen" command, so the first screen a test checks is s[1].
 */
using System.IO;
using System.Linq;
using Perimetro.Core;
using Xunit;

namespace Perimetro.Tests
{
    /// <summary>The main menu's jobs (issue 7), driven through the console player.</summary>
    public class MainMenuTests
    {
        // A campaign run saved after wave 9: 1234 coins, four sides, a level 2 cannon on side 1, a
        // laser on side 4, and the "hull" upgrade (base life x1.5).
        private const string CampaignAt9 = "{\"version\":1,\"endless\":false,\"treeOpen\":false,\"wave\":9,\"treeSeed\":77,"
            + "\"sides\":4,\"selected\":0,\"coins\":{\"mantissa\":1.234,\"exponent\":3},\"hp\":{\"mantissa\":1,\"exponent\":2},"
            + "\"owned\":[\"hull\"],\"slots\":[{\"slot\":0,\"type\":0,\"lvl\":2,\"paid\":{\"mantissa\":3,\"exponent\":2}},"
            + "{\"slot\":3,\"type\":3,\"lvl\":1,\"paid\":{\"mantissa\":1,\"exponent\":2}}]}";

        /// <summary>
        /// An endless run saved after wave 20, with five sides, 5000 coins (mantissa 5, exponent 3)
        /// and a type 2 tower at level 1 in slot 0. The tests expect it to continue at wave 21 with
        /// a Collector on side 1.
        /// </summary>
        private const string EndlessAt20 = "{\"version\":1,\"endless\":true,\"wave\":20,\"treeSeed\":5,\"sides\":5,\"selected\":0,"
            + "\"coins\":{\"mantissa\":5,\"exponent\":3},\"hp\":{\"mantissa\":1,\"exponent\":2},\"owned\":[],"
            + "\"slots\":[{\"slot\":0,\"type\":2,\"lvl\":1,\"paid\":{\"mantissa\":3,\"exponent\":2}}]}";

        /// <summary>
        /// Only the wave field changes, so CampaignAt(4) continues at wave 5 and CampaignAt(6) at
        /// wave 7.
        /// </summary>
        private static string CampaignAt(int wave) => CampaignAt9.Replace("\"wave\":9", "\"wave\":" + wave);

        /// <summary>Writes a save chunk as the game does (SaveStore), into data/saves.</summary>
        private static void WriteSave(string data, string name, string payload)
            => GamePlayer.WithSaves(data, () => Assert.True(SaveStore.Write(name, payload)));

        /// <summary>
        /// Checks only the primary name.sav under data/saves.
        /// </summary>
        private static bool SaveExists(string data, string name) => File.Exists(Path.Combine(data, "saves", name + ".sav"));

        private static string Prefs(string data) => File.ReadAllText(Path.Combine(data, "PlayerPrefs.txt"));

        private static string[] Screens(string output)
        {
            // The test fails if the player printed "error" anywhere, before the output is split
            // into screens.
            Assert.DoesNotContain("error", output);
            return GamePlayer.Screens(output);
        }

        // --- 1. New campaign ---

        [Fact]
        public void NewCampaignOverASaveArmsThenDeletesTheSave()
        {
            // With a save, the cursor starts on Continue campaign, so one DownArrow reaches New
            // campaign. The first Enter only arms the row, the second starts the run, and
            // Backspace skips the tutorial.
            string data = GamePlayer.NewData();
            WriteSave(data, "run", CampaignAt9);
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "press DownArrow", "press Enter", "screen",
                "press Enter", "wait 1", "press Backspace", "wait 0.5", "screen", "quit"));
            Assert.Contains("> Canvas/MainPanel/Campaign/Label: Press again: the save will be lost", s[1]);
            Assert.Contains("MainMenu,", s[1]);
            Assert.Contains("Main,", s[2]);
            Assert.Contains("HudCanvas/Panel/Wave: Wave 1", s[2]);
            Assert.Contains("Coins 200", s[2]);
            // Mode 0 is stored for a campaign; the endless tests expect 1.
            Assert.Contains("i\tperimetro.mode\t0", Prefs(data));
            Assert.False(SaveExists(data, "run"));
        }

        [Fact]
        public void ArmedNewCampaignLapsesAfterFourSeconds()
        {
            string data = GamePlayer.NewData();
            WriteSave(data, "run", CampaignAt9);
            // The row is armed at the press. 3.8 s later it is still armed; by 4.1 s it has lapsed
            // and shows its normal label.
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "press DownArrow", "press Enter", "wait 3.8", "screen",
                "wait 0.3", "screen", "press Enter", "wait 0.5", "screen", "quit"));
            Assert.Contains("Campaign/Label: Press again", s[1]);
            Assert.Contains("Campaign/Label: New campaign", s[2]);
            // The press after the lapse only arms the row again.
            Assert.Contains("MainMenu,", s[3]);
            Assert.Contains("Campaign/Label: Press again", s[3]);
            // Neither press started a run, so the save is still there.
            Assert.True(SaveExists(data, "run"));
        }

        // --- 2. Continue campaign ---

        [Fact]
        public void ContinueCampaignResumesTheSavedRun()
        {
            string data = GamePlayer.NewData();
            WriteSave(data, "run", CampaignAt9);
            string[] s = Screens(GamePlayer.Run(data, "screen", "press Enter", "wait 1", "screen", "quit"));
            Assert.Contains("> Canvas/MainPanel/ContinueCampaign/Label: Continue campaign   wave 10", s[1]);
            string game = s[2];
            Assert.Contains("HudCanvas/Panel/Wave: Wave 10", game);
            // The save's 1234 coins show with three significant digits as 1.23K.
            Assert.Contains("Coins 1.23K", game);
            // The saved base life of 100 times the hull's 1.5 gives 150.
            Assert.Contains("Base 150 / 150", game);
            Assert.Contains("Sides 4 / 6", game);
            Assert.Contains("Face/Text: Side 1: Cannon Lv 2", game);
            // Slot 3 holds the level 1 tower from the save, so its sector label reads 1.
            Assert.Contains("GameBootstrap/Body/SectorLevel3: 1", game);
            Assert.Contains("PopupWindow/Window/Title: Game loaded", game);
            Assert.Contains("The game goes on from wave 10.", game);
        }

        [Fact]
        public void AnOldSettingsKeyRunIsMovedToTheSaveFolder()
        {
            string data = GamePlayer.NewData();
            // The settings file holds the run under the old perimetro.run key, and the menu must
            // still offer it as wave 7.
            GamePlayer.WritePrefs(data, "s\tperimetro.run\t" + CampaignAt(6));
            string[] s = Screens(GamePlayer.Run(data, "screen", "quit"));
            Assert.Contains("ContinueCampaign/Label: Continue campaign   wave 7", s[1]);
            Assert.True(SaveExists(data, "run"));
            // After the move the old key is gone from the settings file.
            Assert.DoesNotContain("perimetro.run", Prefs(data));
        }

        // --- 3. Endless ---

        [Fact]
        public void LockedEndlessRefusesAndEscapeOnTheMainPanelDoesNothing()
        {
            string data = GamePlayer.NewData();
            // Without a save, one DownArrow lands on the locked Endless row. Enter plays the back
            // sound instead of starting, and Escape on the main panel leaves the menu as it is.
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "press DownArrow", "press Enter", "screen",
                "press Escape", "wait 0.5", "screen", "quit"));
            Assert.Contains("> Canvas/MainPanel/Endless/Label: Endless (locked)", s[1]);
            Assert.Contains("clip=Sfx.MenuBack", s[1]);
            Assert.Contains("MainMenu,", s[2]);
            Assert.Contains("selected: Canvas/MainPanel/Endless", s[2]);
            Assert.Contains("Canvas/MainPanel/Quit/Label: Quit", s[2]);
            // Passes when the saves folder is absent or empty.
            Assert.False(Directory.Exists(Path.Combine(data, "saves")) && Directory.GetFiles(Path.Combine(data, "saves")).Length > 0);
        }

        [Fact]
        public void UnlockedEndlessContinuesItsOwnSave()
        {
            string data = GamePlayer.NewData();
            // A profile payload of "1" unlocks endless, as the note card test also relies on.
            WriteSave(data, "profile", "1");
            WriteSave(data, "endless", EndlessAt20);
            WriteSave(data, "run", CampaignAt(4));
            // The rows run Continue campaign, New campaign, then Continue endless, so two
            // DownArrows reach the endless save.
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "press DownArrow", "press DownArrow", "screen",
                "press Enter", "wait 1", "screen", "quit"));
            Assert.Contains("Canvas/MainPanel/ContinueCampaign/Label: Continue campaign   wave 5", s[1]);
            Assert.Contains("> Canvas/MainPanel/ContinueEndless/Label: Continue endless   wave 21", s[1]);
            Assert.Contains("Canvas/MainPanel/Endless/Label: New endless run", s[1]);
            Assert.Contains("HudCanvas/Panel/Wave: Wave 21", s[2]);
            // The saved tower type 2 shows as a Collector.
            Assert.Contains("Face/Text: Side 1: Collector Lv 1", s[2]);
            Assert.Contains("i\tperimetro.mode\t1", Prefs(data));
        }

        [Fact]
        public void NewEndlessDeletesOnlyTheEndlessSave()
        {
            string data = GamePlayer.NewData();
            WriteSave(data, "profile", "1");
            WriteSave(data, "endless", EndlessAt20);
            WriteSave(data, "run", CampaignAt(4));
            // Three DownArrows reach New endless run, which arms like New campaign and starts on
            // the second Enter.
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "press DownArrow", "press DownArrow", "press DownArrow",
                "press Enter", "screen", "press Enter", "wait 1", "press Backspace", "wait 0.5", "press Backspace", "wait 0.5",
                "screen", "quit"));
            Assert.Contains("> Canvas/MainPanel/Endless/Label: Press again: the save will be lost", s[1]);
            Assert.Contains("HudCanvas/Panel/Wave: Wave 1", s[2]);
            Assert.Contains("i\tperimetro.mode\t1", Prefs(data));
            // Only the endless save is deleted; the campaign save stays.
            Assert.False(SaveExists(data, "endless"));
            Assert.True(SaveExists(data, "run"));
        }

        [Fact]
        public void AnOldSettingsUnlockMarkIsMovedToTheProfile()
        {
            string data = GamePlayer.NewData();
            // Only the old unlock mark is written, and the menu must still show Endless unlocked.
            GamePlayer.WritePrefs(data, "i\tperimetro.endless.unlocked\t1");
            string[] s = Screens(GamePlayer.Run(data, "screen", "quit"));
            Assert.Contains("Canvas/MainPanel/Endless/Label: Endless", s[1]);
            Assert.DoesNotContain("(locked)", s[1]);
            // The mark now lives in the profile save and is gone from the settings file.
            Assert.True(SaveExists(data, "profile"));
            Assert.DoesNotContain("perimetro.endless.unlocked", Prefs(data));
        }

        // --- 4. Options ---

        [Fact]
        public void OptionsChangeAtOnceAndAreKeptAfterARestart()
        {
            string data = GamePlayer.NewData();
            // RightArrow on Language switches to Spanish. Nine LeftArrows take Music down by
            // tenths to 0 %. Three RightArrows take Sounds to 100 %. Glow and Fullscreen are
            // switched to No with RightArrow, and Shake with LeftArrow.
            string[] s = Screens(GamePlayer.Run(data, "wait 1.5", "click Options", "press RightArrow",
                "press DownArrow", "press LeftArrow", "press LeftArrow", "press LeftArrow", "press LeftArrow",
                "press LeftArrow", "press LeftArrow", "press LeftArrow", "press LeftArrow", "press LeftArrow", "screen",
                "press DownArrow", "press RightArrow", "press RightArrow", "press RightArrow",
                "press DownArrow", "press RightArrow", "press DownArrow", "press RightArrow",
                "press DownArrow", "press LeftArrow", "screen", "press Escape", "screen", "quit"));
            Assert.Contains("> Canvas/OptionsPanel/Music/Label: Música:   0 %", s[1]);
            Assert.Contains("clip=Music.Menu volume=0.00", s[1]);
            string after = s[2];
            Assert.Contains("Canvas/OptionsPanel/Title: Opciones", after);
            Assert.Contains("Sounds/Label: Sonidos:   100 %", after);
            Assert.Contains("Glow/Label: Resplandor:   <  No  >", after);
            Assert.Contains("Fullscreen/Label: Pantalla completa:   <  No  >", after);
            Assert.Contains("> Canvas/OptionsPanel/Shake/Label: Temblor de pantalla:   <  No  >", after);
            // Turning off glow and fullscreen changes the display at once: windowed, with bloom 0.
            Assert.Contains("display: Windowed, bloom 0.00", after);
            // Escape returns to the main panel with the Options row still selected.
            Assert.Contains("> Canvas/MainPanel/Options/Label: Opciones", s[3]);

            // A second run on the same data folder must load every choice back.
            string[] again = Screens(GamePlayer.Run(data, "wait 1.5", "click Options", "screen", "quit"));
            // Screen 0 is printed before any command, so the language is already Spanish at
            // startup.
            Assert.Contains("Canvas/MainPanel/Campaign/Label: Campaña", again[0]);
            Assert.Contains("display: Windowed, bloom 0.00", again[0]);
            Assert.Contains("clip=Music.Menu volume=0.00", again[1]);
            Assert.Contains("Language/Label: Idioma:   <  Español  >", again[1]);
            Assert.Contains("Music/Label: Música:   0 %", again[1]);
            Assert.Contains("Sounds/Label: Sonidos:   100 %", again[1]);
            Assert.Contains("Shake/Label: Temblor de pantalla:   <  No  >", again[1]);
        }

        [Fact]
        public void VolumeStepsAreTenthsAndHearAtOnce()
        {
            string data = GamePlayer.NewData();
            // One LeftArrow gives 70 %, so the default is 80 %. Four RightArrows from 70 % stop at
            // 100 % instead of 110 %.
            string[] s = Screens(GamePlayer.Run(data, "wait 1.5", "click Options", "press DownArrow",
                "press LeftArrow", "screen", "press RightArrow", "press RightArrow", "press RightArrow", "press RightArrow", "screen", "quit"));
            // The menu track plays at 0.7 of the music volume.
            Assert.Contains("Music/Label: Music:   70 %", s[1]);
            // 0.7 × 0.70 = 0.49.
            Assert.Contains("clip=Music.Menu volume=0.49", s[1]);
            Assert.Contains("Music/Label: Music:   100 %", s[2]);
            Assert.Contains("clip=Music.Menu volume=0.70", s[2]);
        }

        [Theory]
        [InlineData("", false, "Campaign")]          // no choice, release build: the system language (English)
        [InlineData("", true, "Campaña")]            // no choice, development build: Spanish
        [InlineData("fr", true, "Campaña")]          // a saved language with no file is passed over
        [InlineData("en", true, "Campaign")]         // the saved choice wins
        public void TheLanguageIsTheSavedOneElseTheBuildsDefault(string saved, bool development, string campaign)
        {
            string data = GamePlayer.NewData();
            // An empty value writes no language line at all.
            if (saved.Length > 0) GamePlayer.WritePrefs(data, "s\tlang\t" + saved);
            string[] s = Screens(GamePlayer.Run(data, development, "screen", "quit"));
            Assert.Contains("Canvas/MainPanel/Campaign/Label: " + campaign, s[1]);
        }

        [Theory]
        [InlineData("en")]
        [InlineData("es")]
        public void NoScreenOfTheMenuShowsAMissingText(string lang)
        {
            string data = GamePlayer.NewData();
            GamePlayer.WritePrefs(data, "s\tlang\t" + lang);
            WriteSave(data, "profile", "1");
            WriteSave(data, "endless", EndlessAt20);
            WriteSave(data, "run", CampaignAt(4));
            // Armed campaign row, endless rows, credits, options; the pad's hints too.
            string output = GamePlayer.Run(data, "wait 0.2", "press DownArrow", "press Enter", "screen",
                "pad dpad/down", "pad dpad/down", "screen", "pad dpad/down", "pad dpad/down", "pad buttonSouth", "screen",
                "press Escape", "press UpArrow", "press Enter", "screen", "quit");
            // The test treats any "[" in the output as a missing text.
            Assert.DoesNotContain("[", output);
            // Four "screen" commands plus the startup screen make five.
            Assert.Equal(5, Screens(output).Length);
        }

        // --- 5. Credits ---

        [Fact]
        public void CreditsShowTheTextAndScroll()
        {
            string data = GamePlayer.NewData();
            // The screens in order are: top, after End, after PageDown at the end, after Home,
            // after PageDown, after the wheel up 5, after holding S, after holding UpArrow, then
            // after Escape.
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "click Credits", "screen", "press End", "screen",
                "press PageDown", "screen", "press Home", "screen", "press PageDown", "screen", "scroll 5", "screen",
                "hold S", "wait 0.4", "release S", "screen", "hold UpArrow", "wait 0.4", "release UpArrow", "screen",
                "press Escape", "screen", "quit"));
            string Credits(int i) => s[i].Split('\n').Single(l => l.StartsWith("Canvas/CreditsPanel/Viewport/Text: "));
            string top = Credits(1), end = Credits(2);
            // The top screen begins with the title and does not yet show the closing line.
            Assert.StartsWith("Canvas/CreditsPanel/Viewport/Text: PERIMETRO", top);
            Assert.DoesNotContain("Gracias por jugar.", top);
            // The credits replace the main panel.
            Assert.DoesNotContain("Canvas/MainPanel", s[1]);
            Assert.Contains("Thank you for playing. | Gracias por jugar.", end);
            Assert.DoesNotContain("PERIMETRO", end);
            Assert.Equal(end, Credits(3));            // the end is as far as it goes
            Assert.Equal(top, Credits(4));
            string page = Credits(5);
            Assert.NotEqual(top, page);
            Assert.Equal(top, Credits(6));            // the wheel up goes back up
            Assert.NotEqual(top, Credits(7));
            Assert.Equal(top, Credits(8));
            // Escape leaves the credits with the Credits row selected again.
            Assert.Contains("> Canvas/MainPanel/Credits/Label: Credits", s[9]);
            Assert.DoesNotContain("CreditsPanel", s[9]);
        }

        // --- 6. Quit ---

        [Fact]
        public void QuitPlaysItsSoundAndEndsTheProgram()
        {
            string data = GamePlayer.NewData();
            // The first "screen" after the click still prints, then the program ends before the
            // later ones.
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "click Quit", "screen", "wait 1", "screen", "screen"));
            Assert.Equal(2, s.Length);
            Assert.Contains("clip=Sfx.GameQuit", s[1]);
        }

        // --- 7. The note card ---

        [Theory]
        [InlineData(false, 0, "100 waves. Beat the wave 50 boss to open the upgrade tree.")]
        [InlineData(false, 1, "Clear the 100 campaign waves to unlock Endless.")]
        [InlineData(true, 1, "No last wave. Ascend for cores and buy permanent heritage.")]
        public void TheNoteCardExplainsTheFocusedModeRow(bool unlocked, int downs, string note)
        {
            string data = GamePlayer.NewData();
            if (unlocked) WriteSave(data, "profile", "1");
            // The command list waits, steps down the given number of rows, prints the focused
            // row's screen, steps once more and prints again.
            var commands = new[] { "wait 0.2" }.Concat(Enumerable.Repeat("press DownArrow", downs))
                .Concat(new[] { "screen", "press DownArrow", "screen", "quit" }).ToArray();
            string[] s = Screens(GamePlayer.Run(data, commands));
            // Locked with no save, row 0 is the campaign and row 1 the Endless row; unlocked, the
            // Endless row carries its own note.
            Assert.Contains("Canvas/NoteCardRight/Label: " + note, s[1]);
            // Off the mode rows the card is gone.
            if (downs == 1) Assert.DoesNotContain("NoteCardRight", s[2]);
        }

        // --- 8. Navigation ---

        [Fact]
        public void MenuAnswersKeyboardPadAndClicks()
        {
            string data = GamePlayer.NewData();
            // DownArrow and UpArrow step between rows. Two pad downs reach Options and buttonSouth
            // opens it. dpad/right on Language switches to Spanish, and buttonEast goes back with
            // the back sound. A click then opens Credits, with its title now in Spanish.
            string[] s = Screens(GamePlayer.Run(data, "wait 0.2", "press DownArrow", "screen", "press UpArrow", "screen",
                "pad dpad/down", "pad dpad/down", "screen", "pad buttonSouth", "screen", "pad dpad/right", "screen",
                "pad buttonEast", "screen", "click Credits", "screen", "quit"));
            Assert.Contains("selected: Canvas/MainPanel/Endless", s[1]);
            Assert.Contains("clip=Sfx.MenuMove", s[1]);
            Assert.Contains("selected: Canvas/MainPanel/Campaign", s[2]);
            Assert.Contains("selected: Canvas/MainPanel/Options", s[3]);
            Assert.Contains("selected: Canvas/OptionsPanel/Language", s[4]);
            Assert.Contains("Canvas/OptionsPanel/Title: Opciones", s[5]);
            Assert.Contains("selected: Canvas/MainPanel/Options", s[6]);
            Assert.Contains("clip=Sfx.MenuBack", s[6]);
            Assert.Contains("Canvas/CreditsPanel/Title: Créditos", s[7]);
        }
    }
}
