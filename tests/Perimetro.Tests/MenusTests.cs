/*
 * Drives the game through GamePlayer and checks the in-run menus, tutorials, prestige and saves
 * end to end. Each job test points the game at a fresh data folder, often seeds saves with
 * GamePlayer.WithSaves, then replays key presses, clicks and waits and reads back the screens
 * captured by each "screen" command. The later tests call UpgradeTree, Prestige and RunSave
 * directly to pin down the rules the jobs rely on. Prestige and SaveStore.RootOverride are static,
 * so those tests reset them in finally blocks to keep each test from leaking state into the next.
 */
using System;
using System.IO;
using System.Linq;
using Perimetro.Core;
using Perimetro.Gameplay;
using Perimetro.UI;
using Player;
using UnityEngine;
using Xunit;

namespace Perimetro.Tests
{
    /// <summary>In-run menus, tutorials, prestige and saves (issue 9), driven through the player.</summary>
    public class MenusTests
    {
        // ------------------------------------------------------------------ helpers

        private static string NewRoot()
        {
            // Each call gets its own data folder, so saves written by one test cannot be read by
            // another.
            string root = Path.Combine(GamePlayer.NewData(), "saves");
            // Redirects every SaveStore read and write to this folder. The direct-rule tests undo
            // this in finally by setting the override back to null.
            SaveStore.RootOverride = root;
            return root;
        }

        /// <summary>
        /// Builds count slots numbered 0 to count-1, each at level lvl and marked as paid 100. A
        /// negative type alternates per slot as (i % 2) * 3, giving types 0, 3, 0, 3 and so on.
        /// </summary>
        private static RunSave.SlotData[] Modules(int count, int type, int lvl)
            => Enumerable.Range(0, count).Select(i => new RunSave.SlotData
            { slot = i, type = type < 0 ? i % 2 * 3 : type, lvl = lvl, paid = new BigNumber(100) }).ToArray();

        /// <summary>
        /// Hand-written endless save at the given wave: tree closed, three sides and no slots.
        /// Coins are 3 × 10² = 300 and hp is 1 × 10² = 100.
        /// </summary>
        private static string EndlessRun(int wave)
            => "{\"version\":1,\"endless\":true,\"treeOpen\":false,\"estimated\":false,\"wave\":" + wave
             + ",\"treeSeed\":5,\"sides\":3,\"selected\":0,\"coins\":{\"mantissa\":3,\"exponent\":2},"
             + "\"hp\":{\"mantissa\":1,\"exponent\":2},\"owned\":[],\"slots\":[]}";

        /// <summary>
        /// Fails if any output shows a bracketed, dot-separated lowercase token such as [a.b1].
        /// That is the form of a text key left unresolved on screen.
        /// </summary>
        private static void NoKeyMarkers(string output)
            => Assert.DoesNotMatch(@"\[[a-z]+(\.[a-z0-9]+)+\]", output);

        // ------------------------------------------------------------------ jobs through the player

        [Fact]
        public void PauseStopsTimeSavesShowsOptionsAndLeavesWithoutSaving()
        {
            // The data folder is kept in a variable because the run save is read back from it
            // after the game exits.
            string data = GamePlayer.NewData();
            // Screens are numbered from 0, with s[0] being any screen before the first command, so
            // s[1] is the first "screen" here. The sequence is: Escape opens pause; Row1 saves;
            // Row2 opens options and toggles fullscreen; a "no" answer to leaving returns to
            // pause; Escape resumes; and finally Main menu is confirmed after Q builds a second
            // module.
            string output = GamePlayer.Run(data, GamePlayer.Commands("press Enter", "wait 1", "press Backspace", GamePlayer.Speed10,
                "press Escape", "wait 6", "screen",
                "press DownArrow", "press Enter", "screen",
                "press DownArrow", "press Enter", "press RightArrow", "screen",
                "press Escape", "press DownArrow", "press Enter", "press Enter", "screen",
                "press Escape", "screen",
                "press Q", "press Escape", "press DownArrow", "press DownArrow", "press DownArrow", "press Enter",
                "press UpArrow", "press Enter", "wait 0.5", "screen", "quit"));
            string[] s = GamePlayer.Screens(output);
            // With the pause open, selection starts on the first row.
            Assert.Contains("selected: PauseCanvas/Pause/Row0", s[1]);
            Assert.Contains("PauseCanvas/Pause/Row3/Label: Main menu", s[1]);
            Assert.Contains("Row1/Label: Saved", s[2]);
            Assert.Contains("Options/Row0/Label: Music:   90 %", s[3]);
            Assert.Contains("Options/Row3/Label: Fullscreen:   <  On  >", s[3]);
            Assert.Contains("Options/Row4/Label: Screen shake:", s[3]);
            Assert.Contains("selected: PauseCanvas/Pause/Row3", s[4]);          // "no" goes back to the pause
            // At 10x speed, 6 s of "wait" would be 60 game seconds. The wave still reading 1 shows
            // the pause and its submenus held game time still.
            Assert.Contains("HudCanvas/Panel/Wave: Wave 1", s[5]);              // 6 s at 10x, and the wave
            Assert.DoesNotContain("Wave cleared", s[5]);                        // (3 s at 10x) did not end
            // The last screen is the main menu, whose continue entry still points at wave 1.
            Assert.StartsWith(" MainMenu", s[6]);
            Assert.Contains("Continue campaign   wave 1", s[6]);
            // Leaving did not save: the run holds the starter cannon, not the one built after saving.
            string run = File.ReadAllText(Path.Combine(data, "saves", "run.sav"));
            // Exactly one "slot" key in run.sav means only the starter module was saved. The
            // cannon bought with Q after the save never reached the file.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(run, "\"slot\":"));
            NoKeyMarkers(output);
        }

        [Fact]
        public void ShopBuildsUpgradesRemovesAndAddsSidesWhileTimeStands()
        {
            // Tab opens the shop and stops time. The keys then build a cannon, move the side
            // picker, upgrade, remove, and buy a side, before Tab closes the shop.
            string output = GamePlayer.Run(GamePlayer.NewData(), GamePlayer.Commands("press Enter", "wait 1", "press Backspace", GamePlayer.Speed10,
                "press Tab", "wait 6", "screen",
                "press Enter", "screen",
                "press UpArrow", "press RightArrow", "screen",
                "press DownArrow", "press DownArrow", "press DownArrow", "press Enter", "screen",
                "press UpArrow", "press Enter", "screen",
                "press DownArrow", "press DownArrow", "press Enter", "screen",
                "press Tab", "screen", "quit"));
            string[] s = GamePlayer.Screens(output);
            Assert.Contains("> ShopCanvas/Main/Row1/Label: Build:   <  Cannon  100  >", s[1]);
            // Starting coins of 200 are the baseline for the arithmetic in the following asserts.
            Assert.Contains("ShopCanvas/Coins: Coins: 200", s[1]);
            Assert.Contains("ShopCanvas/InfoCard/Label: Empty - Side 2", s[1]);
            Assert.Contains("ShopCanvas/BaseDiagram/Face1: Cannon | Lv 0", s[2]);   // placed and paid
            // 200 minus the cannon's 100 leaves 100.
            Assert.Contains("ShopCanvas/Coins: Coins: 100", s[2]);
            Assert.Contains("Row0/Label: Side:   <  2 / 3  >", s[3]);               // face picked
            Assert.Contains("ShopCanvas/InfoCard/Label: Cannon  Lv 0 | Damage:", s[3]);
            Assert.Contains("ShopCanvas/BaseDiagram/Face1: Cannon | Lv 1", s[4]);   // upgraded for 10
            // 100 minus the 10 upgrade leaves 90.
            Assert.Contains("ShopCanvas/Coins: Coins: 90", s[4]);
            Assert.Contains("ShopCanvas/BaseDiagram/Face1: Empty", s[5]);           // removed: 60 % of 110 back
            // The module cost 100 + 10 = 110 in total, and 60 % of that is 66, so 90 + 66 = 156.
            Assert.Contains("ShopCanvas/Coins: Coins: 156", s[5]);
            Assert.Contains("Row0/Label: Side:   <  2 / 4  >", s[6]);               // a side for 150
            // The fourth side costs 150, so 156 − 150 = 6.
            Assert.Contains("ShopCanvas/Coins: Coins: 6", s[6]);
            // The shop held time still, so the 6 s wait at 10x did not finish wave 1.
            Assert.Contains("HudCanvas/Panel/Wave: Wave 1", s[7]);
            Assert.DoesNotContain("Wave cleared", s[7]);
            NoKeyMarkers(output);
        }

        [Fact]
        public void TreeBuysWhatIsBuyableAndRefusesTheRestWithItsReason()
        {
            // Costs are read from UpgradeTree at wave 52 so the expected prices follow the tree's
            // own formula.
            string data = GamePlayer.NewData();
            // Wave 52 of a campaign whose tree is open; blueprints owned, so repair is ruled out.
            double hull = UpgradeTree.Find("hull").CostAt(52), rapid = UpgradeTree.Find("rapid").CostAt(52);
            // The funds are one coin short of hull plus rapid. That lets hull be bought and leaves
            // rapid unaffordable.
            GamePlayer.WithSaves(data, () => RunSave.LoadGenerated(52, Modules(1, 0, 0), 3, new[] { "blueprints" }, new BigNumber(hull + rapid - 1)));
            // Each click on a node is followed by a screen, so s[2] to s[5] hold the message for
            // repair, radar, hull and rapid in that order.
            string output = GamePlayer.Run(data, "press Enter", "wait 1", "press Enter", "press B", "wait 0.3", "screen",
                "click Node_repair", "screen", "click Node_radar", "screen",
                "click Node_hull", "screen", "click Node_rapid", "screen", "press B", "screen", "quit");
            string[] s = GamePlayer.Screens(output);
            Assert.Contains("selected: ShopCanvas/Tree/TreeView/Content/Nodes/Node_hull", s[1]);
            Assert.Contains("ShopCanvas/Tree/TreeView/Content/Nodes/Branch1: Cannon", s[1]);
            // The Cost field shows "OK" for owned nodes and "X" for ones that cannot be bought.
            Assert.Contains("Nodes/Node_blueprints/Cost: OK", s[1]);
            Assert.Contains("Nodes/Node_repair/Cost: X", s[1]);
            Assert.Contains("ShopCanvas/InfoCard/Label: Hull | Base life +50%.", s[1]);
            Assert.Contains("ShopCanvas/MessageCard/Label: Ruled out by: Blueprints", s[2]);
            // Radar is refused because its parent node is not owned, and the message names that
            // parent.
            Assert.Contains("ShopCanvas/MessageCard/Label: Locked: Salvage", s[3]);
            Assert.Contains("> ShopCanvas/Tree/TreeView/Content/Nodes/Node_hull/Cost: OK", s[4]);
            Assert.Contains("ShopCanvas/MessageCard/Label: Not enough coins", s[5]);
            // The hull's +50 % takes base life from 100 to 150.
            Assert.Contains("HudCanvas/Panel/Base: Base 150 / 150", s[6]);   // hull: GameState.Mods.BaseHpMult
            NoKeyMarkers(output);
        }

        [Fact]
        public void TreeNodesShowTheCostOfTheWaveNowPlayed()
        {
            string data = GamePlayer.NewData();
            // Six level-60 modules and a billion coins are meant to clear wave 52 quickly, so the
            // second screen comes from the next wave.
            GamePlayer.WithSaves(data, () => RunSave.LoadGenerated(52, Modules(6, 0, 60), 6, null, new BigNumber(1e9)));
            // At 10x, 40 s of waiting is 400 game seconds. Enter then continues past the
            // wave-clear screen before the tree is reopened.
            string output = GamePlayer.Run(data, GamePlayer.Commands("press Enter", "wait 1", "press Enter", "press B", "wait 0.3", "screen",
                "press B", GamePlayer.Speed10, "wait 40", "press Enter", "wait 1", "press B", "wait 0.3", "screen", "quit"));
            string[] s = GamePlayer.Screens(output);
            Assert.Contains("Nodes/Node_hull/Cost: " + new BigNumber(UpgradeTree.Find("hull").CostAt(52)), s[1]);
            // After the wave clears, the hull's price is shown at wave 53, not at the save's wave
            // 52.
            Assert.Contains("Nodes/Node_hull/Cost: " + new BigNumber(UpgradeTree.Find("hull").CostAt(53)), s[2]);
            // With no base and no game state only the core branch is drawn.
            Assert.False(UpgradeTreeView.BranchVisible(Branch.Shield, null, null));
        }

        [Fact]
        public void TreeMapPansByKeysWheelAndDragAndEdgeMarksJumpToNodes()
        {
            string data = GamePlayer.NewData();
            GamePlayer.WithSaves(data, () => RunSave.LoadGenerated(52, Modules(1, 0, 0), 3, null, new BigNumber(1e9)));
            GamePlayer.InProcess(data, player =>
            {
                // Running in-process gives the test direct access to the live objects, so the pan
                // offset and selection can be read between commands.
                foreach (string c in new[] { "press Enter", "wait 1", "press Enter", "press B", "wait 1" }) player.Execute(c);
                // The pan is read as the anchored position of the tree content, which moves
                // opposite to the view.
                Vector2 Pan() => ((RectTransform)ConsolePlayer.FindObject("TreeView/Content").transform).anchoredPosition;
                string Selected() => ConsolePlayer.PathOf(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
                Vector2 p0 = Pan();
                string node = Selected();
                // Holding D for 0.5 s must move the content more than 300 units left while leaving
                // y unchanged.
                player.Execute("hold D"); player.Execute("wait 0.5"); player.Execute("release D");
                Vector2 p1 = Pan();
                Assert.True(p1.x < p0.x - 300f && Mathf.Approximately(p1.y, p0.y), "D: " + p0 + " -> " + p1);
                // The selected node is unchanged, so WASD only pans and does not move the UI
                // selection.
                Assert.Equal(node, Selected());                                  // WASD pans, not navigates
                player.Execute("hold W"); player.Execute("wait 0.5"); player.Execute("release W");
                Vector2 p2 = Pan();
                Assert.True(p2.y < p1.y - 300f, "W: " + p1 + " -> " + p2);
                player.Execute("scroll 1");
                Vector2 p3 = Pan();
                // One wheel step moves the content down by more than 100 units.
                Assert.True(p3.y < p2.y - 100f, "wheel: " + p2 + " -> " + p3);
                player.Execute("drag TreeView 100 50");
                Vector2 p4 = Pan();
                // A drag of (100, 50) moves the content by exactly that offset, with no scaling.
                Assert.Equal(new Vector2(p3.x + 100f, p3.y + 50f), p4);
                // Far off to one side, the nodes left behind get their edge arrows; one click brings one to the centre.
                player.Execute("hold A"); player.Execute("wait 3"); player.Execute("release A");
                GameObject mark = ConsolePlayer.FindObject("Edge_hull");
                Assert.NotNull(mark);
                player.Execute("click Edge_hull");
                var hull = (RectTransform)ConsolePlayer.FindObject("Node_hull").transform;
                // Clicking the mark centres the node, so the content offset becomes the negative
                // of the node's own position.
                Assert.Equal(-hull.anchoredPosition, Pan());
                // Once the node is on screen, its edge mark is removed.
                Assert.Null(ConsolePlayer.FindObject("Edge_hull"));
            });
        }

        [Fact]
        public void AscendPaysCoresRestartsAndKeepsPrestigeAndTheEndlessTree()
        {
            string data = GamePlayer.NewData();
            // Endless is unlocked and seeded with a wave-5 run, the lowest wave where ascending is
            // allowed.
            GamePlayer.WithSaves(data, () => { GameModes.EndlessUnlocked = true; SaveStore.Write("endless", EndlessRun(5)); });
            // The second entry on the main menu starts endless and P opens the ascend screen. The
            // first Enter asks for confirmation and the second ascends. The keys that follow buy
            // one seed money level and toggle swift, then the tree is opened.
            string output = GamePlayer.Run(data, "press DownArrow", "press Enter", "wait 1", "press Enter", "wait 0.2",
                "press P", "wait 0.2", "screen", "press Enter", "screen", "press Enter", "screen",
                "press DownArrow", "press Enter", "press DownArrow", "press DownArrow", "press DownArrow", "press DownArrow",
                "press Enter", "screen", "press Escape", "press Backspace", "wait 0.2", "press Backspace", "wait 0.2",
                "press B", "wait 0.2", "press Enter", "screen", "quit");
            string[] s = GamePlayer.Screens(output);
            // At wave 5 with no mutators, ascending pays 3 cores, matching
            // CoresForAscendingAtAWave.
            Assert.Contains("> AscendCanvas/Row/Label: Ascend   +3 Cores", s[1]);
            Assert.Contains("> AscendCanvas/Row/Label: Press again to ascend", s[2]);
            Assert.Contains("AscendCanvas/MessageCard/Label: Ascended!  +3 Cores", s[3]);
            Assert.Contains("AscendCanvas/Cores: Cores: 3", s[3]);
            Assert.Contains("Wave: 1     Best: 6", s[3]);
            // Ascending deletes the endless run save, so the next endless start is a fresh run.
            Assert.False(File.Exists(Path.Combine(data, "saves", "endless.sav")));
            // Seed money level 1 cost one core, leaving 2. The trailing 2 is the price of the next
            // level, which is the level plus one.
            Assert.Contains("> AscendCanvas/Row/Label: Seed money   1 / 10   2", s[4]);
            Assert.Contains("AscendCanvas/Row/Label: [x]  Swift enemies", s[4]);
            Assert.Contains("AscendCanvas/Cores: Cores: 2", s[4]);
            // The endless tree survives the ascension, so hull still shows as owned.
            Assert.Contains("Nodes/Node_hull/Cost: OK", s[5]);

            // A restart: a new endless run starts with seed money and the hull bought before; Ascend is
            // refused before wave 5.
            output = GamePlayer.Run(data, "press DownArrow", "press Enter", "wait 1", "screen",
                "press P", "wait 0.2", "press UpArrow", "press UpArrow", "press UpArrow", "press UpArrow", "press UpArrow",
                "press UpArrow", "press Enter", "screen", "quit");
            s = GamePlayer.Screens(output);
            // Seed money level 1 raises the 200 starting coins to 300.
            Assert.Contains("HudCanvas/Panel/Coins: Coins 300", s[1]);
            // The hull kept from the endless tree gives 150 base life in the new run.
            Assert.Contains("HudCanvas/Panel/Base: Base 150 / 150", s[1]);
            Assert.Contains("AscendCanvas/Row/Label: [x]  Swift enemies", s[2]);
            Assert.Contains("AscendCanvas/Row/Label: Seed money   1 / 10   2", s[2]);
            Assert.Contains("AscendCanvas/Cores: Cores: 2", s[2]);
            // In the new run's wave 1, the ascend row shows the reason instead of the reward.
            Assert.Contains("> AscendCanvas/Row/Label: Ascend   (reach wave 5)", s[2]);
            Assert.Contains("AscendCanvas/MessageCard/Label: reach wave 5", s[2]);

            // Outside endless the key only says so.
            output = GamePlayer.Run(GamePlayer.NewData(), "press Enter", "wait 1", "press Backspace", "press P", "screen", "quit");
            Assert.Contains("HudCanvas/NoteCard/Label: Ascending is only in Endless mode", GamePlayer.LastScreen(output));
            NoKeyMarkers(output);
        }

        [Fact]
        public void TutorialPagesAdvanceByKeysAndByThemselvesAndStayDone()
        {
            string data = GamePlayer.NewData();
            // Right and Left step the tutorial pages and Tab jumps ahead. Some pages then advance
            // by themselves when their action is done, such as the shop page closing after a
            // build.
            string output = GamePlayer.Run(data, "press Enter", "wait 1", "screen", "press RightArrow", "screen",
                "press LeftArrow", "screen", "press RightArrow", "press Tab", "wait 0.2", "screen",
                "press Enter", "screen", "press Tab", "press RightArrow", "screen",
                "press Tab", "press UpArrow", "press RightArrow", "press DownArrow", "press DownArrow", "press DownArrow",
                "press Enter", "screen", "press Tab", "press Backspace", "screen", "quit");
            string[] s = GamePlayer.Screens(output);
            // Expected page counters for screens 1 to 7 in order, including the step back to page
            // 1.
            string[] pages = { "1 / 8", "2 / 8", "1 / 8", "3 / 8", "4 / 8", "5 / 8", "6 / 8" };
            for (int i = 0; i < pages.Length; i++) Assert.Contains("TutorialCanvas/Card/Count: " + pages[i], s[i + 1]);
            Assert.Contains("TutorialCanvas/Card/Title: The shop", s[2]);
            // The last screen has no tutorial at all, because the final Backspace ended it.
            Assert.DoesNotContain("TutorialCanvas", s[8]);
            NoKeyMarkers(output);

            // The same data folder is used again: a finished tutorial is saved and never shown a
            // second time.
            output = GamePlayer.Run(data, "press Enter", "wait 1", "screen", "quit");
            Assert.DoesNotContain("TutorialCanvas/", GamePlayer.LastScreen(output));
            Assert.Contains("HudCanvas/Panel/Wave: Wave 1", GamePlayer.LastScreen(output));
        }

        [Fact]
        public void FlowedHintsHiddenWhenThePadIsTakenUpShowItsButtonsAgain()
        {
            GamePlayer.InProcess(GamePlayer.NewData(), player =>
            {
                // A card's text flow, as the tutorials make it, hidden while the pad takes over.
                var flow = HintFlow.Create(ConsolePlayer.FindObject("Canvas").transform, "Probe", 34, Color.white);
                // The width of 600 is the one used for both layouts, so the only difference
                // between the two Set calls is the input device.
                flow.Set("[A] Go", 600f);
                flow.gameObject.SetActive(false);
                // A pad press while the flow is hidden switches hints to pad style.
                player.Execute("pad dpad/down");
                flow.gameObject.SetActive(true);
                flow.Set("[A] Go", 600f);
                // After the flow is shown again and refreshed, the [A] token is drawn as a pad
                // button and not as a key cap.
                Assert.NotNull(ConsolePlayer.FindObject("Probe/PadButton"));
                Assert.Null(ConsolePlayer.FindObject("Probe/Cap"));
                // Hint style is shared state across tests, so a keyboard press restores it.
                player.Execute("press LeftArrow");   // hints back to the keyboard for the tests that follow
            });
        }

        [Fact]
        public void TreeTutorialShowsOnEndlessStartAndWhenTheCampaignTreeOpens()
        {
            string data = GamePlayer.NewData();
            // Only endless needs unlocking here. The endless start shows the five-page tree tour.
            GamePlayer.WithSaves(data, () => GameModes.EndlessUnlocked = true);
            string output = GamePlayer.Run(data, "press DownArrow", "press Enter", "wait 1", "press Backspace", "wait 0.2", "screen",
                "press RightArrow", "screen", "press Backspace", "wait 0.2", "screen", "quit");
            string[] s = GamePlayer.Screens(output);
            Assert.Contains("TreeTutorialCanvas/Card/Title: The upgrade tree", s[1]);
            Assert.Contains("TreeTutorialCanvas/Card/Count: 1 / 5", s[1]);
            Assert.Contains("TreeTutorialCanvas/Card/Count: 2 / 5", s[2]);
            Assert.DoesNotContain("TreeTutorialCanvas/", s[3]);
            NoKeyMarkers(output);
            // The tour is recorded as done, so a second endless start in the same folder skips it.
            output = GamePlayer.Run(data, "press DownArrow", "press Enter", "wait 1", "screen", "quit");
            Assert.DoesNotContain("TreeTutorialCanvas/", GamePlayer.LastScreen(output));

            // Campaign: beating the wave 50 boss opens the tree and its two-page tour.
            data = GamePlayer.NewData();
            // The game starts at wave 50 with six alternating level-100 modules. Winning therefore
            // means beating the wave 50 boss.
            Action save49 = () => RunSave.LoadGenerated(50, Modules(6, -1, 100), 6, null, new BigNumber(1e6));
            // At 10x, 10 s is enough to finish the boss wave. The first screen shows the victory
            // popup and Enter dismisses it.
            string[] win = GamePlayer.Commands("press Enter", "wait 1", "press Enter", "wait 0.3", "press Enter", GamePlayer.Speed10,
                "wait 10", "screen", "press Enter", "wait 0.2", "screen");
            GamePlayer.WithSaves(data, save49);
            output = GamePlayer.Run(data, GamePlayer.Commands(win, "press RightArrow", "screen",
                "press RightArrow", "wait 0.2", "press B", "wait 0.3", "screen", "quit"));
            s = GamePlayer.Screens(output);
            Assert.Contains("PopupWindow/Window/Title: The circle has fallen", s[1]);
            Assert.Contains("The upgrade tree is now open in the shop.", s[1]);
            // Victory writes treeOpen true into the campaign save.
            Assert.Contains("\"treeOpen\":true", File.ReadAllText(Path.Combine(data, "saves", "run.sav")));
            Assert.Contains("TreeTutorialCanvas/Card/Count: 1 / 2", s[2]);
            Assert.Contains("TreeTutorialCanvas/Card/Title: Nodes", s[3]);
            // After the two pages the tour is gone and the tree is shown.
            Assert.DoesNotContain("TreeTutorialCanvas/", s[4]);
            Assert.Contains("ShopCanvas/Tree/Title: Upgrade tree", s[4]);
            NoKeyMarkers(output);

            // Once done, a later campaign victory opens the tree without the tour.
            GamePlayer.WithSaves(data, save49);
            output = GamePlayer.Run(data, GamePlayer.Commands(win, "press B", "wait 0.3", "screen", "quit"));
            s = GamePlayer.Screens(output);
            Assert.Contains("PopupWindow/Window/Title: The circle has fallen", s[1]);
            Assert.DoesNotContain("TreeTutorialCanvas/", s[2] + s[3]);
            Assert.Contains("ShopCanvas/Tree/Title: Upgrade tree", s[3]);
        }

        [Fact]
        public void RunSavedAtWaveClearIsContinuedAndADamagedSaveFallsBackToItsBackup()
        {
            string data = GamePlayer.NewData();
            // At 10x, a 5 s wait is enough to clear wave 1, and clearing a wave writes the run
            // save.
            GamePlayer.Run(data, GamePlayer.Commands("press Enter", "wait 1", "press Backspace", GamePlayer.Speed10, "wait 5", "quit"));
            string output = GamePlayer.Run(data, "screen", "press Enter", "wait 1", "screen", "quit");
            string[] s = GamePlayer.Screens(output);
            // The main menu offers the next wave, 2, and a popup on entry confirms it.
            Assert.Contains("> Canvas/MainPanel/ContinueCampaign/Label: Continue campaign   wave 2", s[0]);
            Assert.Contains("HudCanvas/Panel/Wave: Wave 2", s[2]);
            Assert.Contains("PopupWindow/Window/Mid/Body: The game goes on from wave 2.", s[2]);

            // Two saves (waves 7 and 9 cleared); the newer one is damaged, so its backup is used.
            data = GamePlayer.NewData();
            GamePlayer.WithSaves(data, () =>
            {
                // Each LoadGenerated call writes a campaign save. The second one is the newer
                // save, and the first survives as the backup.
                RunSave.LoadGenerated(8, Modules(1, 0, 0), 4, null, new BigNumber(300));
                RunSave.LoadGenerated(10, Modules(1, 0, 0), 5, null, new BigNumber(300));
            });
            string file = Path.Combine(data, "saves", "run.sav");
            // Rewriting the wave inside the newer save's text makes it damaged, so loading falls
            // back to the older save.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"wave\":9", "\"wave\":19"));
            output = GamePlayer.Run(data, "press Enter", "wait 1", "screen", "quit");
            s = GamePlayer.Screens(output);
            Assert.Contains("Continue campaign   wave 8", s[0]);
            Assert.Contains("HudCanvas/Panel/Wave: Wave 8", s[1]);
            // The 4 sides come from the first save, which confirms the backup was the one loaded.
            Assert.Contains("HudCanvas/Panel/Sides: Sides 4 / 6", s[1]);
        }

        // ------------------------------------------------------------------ rules the jobs rest on

        [Theory]
        [InlineData("hull", "", 0)]                      // a root is buyable
        [InlineData("repair", "repair,blueprints", 1)]   // owned wins over excluded
        [InlineData("repair", "blueprints", 4)]          // excluded wins over a missing prerequisite
        [InlineData("blueprints", "", 2)]                // its one prerequisite missing
        [InlineData("salvage", "hull", 2)]               // none of its parents held
        [InlineData("salvage", "hull,repair", 0)]        // one parent is enough
        public void TreeStateOfANode(string id, string owned, int expected)
        {
            // Owned node ids form the lookup set. An empty string gives an empty set.
            var has = owned.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // The codes used are 0 for buyable, 1 for owned, 2 for a missing prerequisite and 4
            // for ruled out.
            Assert.Equal(expected, UpgradeTree.State(UpgradeTree.Find(id), has.Contains));
        }

        [Theory]
        [InlineData("rapid", 1, 90)]      // under 100: as is
        [InlineData("deepmine", 1, 600)]
        public void TreeCostAtWaveOne(string id, int wave, double expected)
        {
            // At wave 1 the base cost is returned unchanged.
            Assert.Equal(expected, UpgradeTree.Find(id).CostAt(wave));
        }

        [Fact]
        public void TreeCostIsKeptToTwoSignificantFigures()
        {
            foreach (var n in UpgradeTree.Nodes)
                foreach (int wave in new[] { 20, 52, 99 })
                {
                    double cost = n.CostAt(wave);
                    // Costs under 100 must be whole numbers. Above that, the scale keeps two
                    // leading digits: 4500 has floor(log10) = 3, so the scale is 10² and 4500 /
                    // 100 = 45, a whole number.
                    double scale = cost < 100 ? 1 : Math.Pow(10, Math.Floor(Math.Log10(cost)) - 1);
                    // A small tolerance allows for floating-point error in the division.
                    Assert.True(Math.Abs(cost / scale - Math.Round(cost / scale)) < 1e-9, n.Id + "@" + wave + " = " + cost);
                }
        }

        [Theory]
        [InlineData(4, "", 0)]
        [InlineData(5, "", 3)]
        public void CoresForAscendingAtAWave(int wave, string active, int expected)
        {
            // Prestige saves through SaveStore, so it needs a throwaway root.
            NewRoot();
            try
            {
                Prestige.ResetAll();
                Prestige.Configure(new int[0], active.Split(',', StringSplitOptions.RemoveEmptyEntries));
                // Wave 4 is below the wave-5 threshold and pays 0. Wave 5 with no mutators pays 3.
                Assert.Equal(expected, Prestige.CoresFor(wave));
            }
            finally { Prestige.ResetAll(); SaveStore.RootOverride = null; }
        }

        [Fact]
        public void AscendPaysWithTheOldMutatorsActivatesThePendingOnesAndIsSaved()
        {
            NewRoot();
            try
            {
                Prestige.ResetAll();
                // Swift is toggled twice and ends not pending, so only lean is pending.
                Prestige.TogglePending("lean");
                Prestige.TogglePending("swift");
                Prestige.TogglePending("swift");
                // Lean alone is a 1.25 bonus.
                Assert.Equal(1.25f, Prestige.PendingBonus(), 3);
                // Ascending pays with the mutators active before the call, of which there are
                // none, giving 4 cores at wave 10. Pending mutators then become active and stay
                // pending for the run after.
                Assert.Equal(4, Prestige.Ascend(10));
                Assert.True(Prestige.IsActive("lean") && Prestige.IsPending("lean") && !Prestige.IsActive("swift"));
                // With lean now active, the same wave pays 4 × 1.25 = 5.
                Assert.Equal(5, Prestige.CoresFor(10));   // the next run pays with lean on

                // The fields are cleared by hand so that the values asserted next can only come
                // from the saved record.
                Prestige.Cores = 0; Prestige.Ascensions = 0; Prestige.BestWave = 0;
                Prestige.Load();
                // Ascend saved 4 cores, 1 ascension and best wave 10.
                Assert.Equal((4, 1, 10), (Prestige.Cores, Prestige.Ascensions, Prestige.BestWave));
                Assert.True(Prestige.IsPending("lean"));
            }
            finally { Prestige.ResetAll(); SaveStore.RootOverride = null; }
        }

        [Fact]
        public void HeritageCostsLevelPlusOneAndStopsAtItsMax()
        {
            NewRoot();
            try
            {
                Prestige.ResetAll();
                var seed = Prestige.Heritage[0];
                // Level 0 costs 1 and level 1 costs 2, so three cores buy exactly two levels.
                Prestige.Cores = 3;
                Assert.True(Prestige.Buy(seed));
                Assert.True(Prestige.Buy(seed));
                Assert.False(Prestige.Buy(seed));   // level 2 costs 3, one core left
                Assert.Equal((2, 0), (Prestige.Level("seed"), Prestige.Cores));
                // Configure sets the seed level straight to 10, its maximum.
                Prestige.Configure(new[] { 10 }, new string[0]);
                Prestige.Cores = 100;
                // At the maximum a purchase is refused and no cores are spent.
                Assert.False(Prestige.Buy(seed));
                Assert.Equal(100, Prestige.Cores);
            }
            finally { Prestige.ResetAll(); SaveStore.RootOverride = null; }
        }

        [Fact]
        public void PrestigeLoadClampsLevelsAndIgnoresAShortRecord()
        {
            NewRoot();
            try
            {
                Prestige.ResetAll();
                // The first field is the core count, the fourth holds the heritage levels and the
                // last lists the active mutators. Out-of-range levels 99 and −3 must be clamped.
                SaveStore.Write("prestigio_guardado", "5;2;9;99,-3;swift");
                Prestige.Load();
                // 99 is clamped to the maximum of 10, and −3 to 0.
                Assert.Equal((5, 10, 0), (Prestige.Cores, Prestige.Level("seed"), Prestige.Level("bulwark")));
                Assert.True(Prestige.IsActive("swift"));
                // A record with too few fields is ignored, so the earlier values remain.
                SaveStore.Write("prestigio_guardado", "1;1");
                Prestige.Load();
                Assert.Equal(5, Prestige.Cores);
            }
            finally { Prestige.ResetAll(); SaveStore.RootOverride = null; }
        }

        [Fact]
        public void HeritageAndMutatorsApplyOnlyInEndless()
        {
            NewRoot();
            GameMode before = GameModes.Current;
            try
            {
                Prestige.ResetAll();
                // Heritage levels 1 and 1 and the fragile mutator are set, then checked under each
                // mode.
                Prestige.Configure(new[] { 1, 1 }, new[] { "fragile" });
                GameModes.Current = GameMode.Campaign;
                var m = Mods.Default;
                Prestige.ApplyTo(ref m);
                // In campaign, prestige changes nothing: base life stays at 1× and starting coins
                // at 200.
                Assert.Equal((1f, 200d), (m.BaseHpMult, Prestige.StartCoins));
                GameModes.Current = GameMode.Endless;
                m = Mods.Default;
                Prestige.ApplyTo(ref m);
                // In endless, a heritage factor of 1.12 combines with fragile's 0.5.
                Assert.Equal(1.12f * 0.5f, m.BaseHpMult, 4);
                // Seed money level 1 adds 100 to the 200 start.
                Assert.Equal(300d, Prestige.StartCoins);
            }
            finally { GameModes.Current = before; Prestige.ResetAll(); SaveStore.RootOverride = null; }
        }

        [Fact]
        public void EndlessTreeIsSavedApartFromTheRun()
        {
            NewRoot();
            try
            {
                // The tree is written on its own and must survive deleting the endless run save.
                Prestige.SaveTree(new[] { "hull", "rapid" });
                RunSave.Delete(GameMode.Endless);
                Assert.Equal(new[] { "hull", "rapid" }, Prestige.LoadTree());
                Prestige.ResetAll();
                // ResetAll also clears the saved tree.
                Assert.Empty(Prestige.LoadTree());
            }
            finally { SaveStore.RootOverride = null; }
        }

        [Theory]
        [InlineData("{\"version\":2,\"wave\":3}")]
        [InlineData("{\"version\":1,\"wave\":-1}")]
        [InlineData("{\"version\":1,\"wave\":1000001}")]
        [InlineData("not json")]
        public void RunSaveRefusesBadData(string json)
        {
            // Describe returns null for an unknown version, a wave below 0 or above a million, and
            // text that is not JSON.
            Assert.Null(RunSave.Describe(json));
        }

        [Fact]
        public void RunSaveClampsSidesAndDropsBadSlots()
        {
            // Sides of 9 are clamped to 6. Slot 6 is outside sides 0 to 5, type 99 is unknown and
            // level −1 is negative, so only slot 0 is kept.
            string json = "{\"version\":1,\"wave\":3,\"sides\":9,\"slots\":[{\"slot\":0,\"type\":1,\"lvl\":2},"
                        + "{\"slot\":6,\"type\":1,\"lvl\":2},{\"slot\":1,\"type\":99,\"lvl\":2},{\"slot\":2,\"type\":1,\"lvl\":-1}]}";
            Assert.Equal("real · 1 módulos · 6 caras · árbol cerrado · 0 nodos", RunSave.Describe(json));
        }

        [Fact]
        public void CampaignSaveOfTheOldEndlessFormatOpensTheTreeFromWave50()
        {
            NewRoot();
            try
            {
                // A campaign save in the older endless form with no treeOpen field opens the tree
                // once the wave reaches at least 50.
                SaveStore.Write("run", "{\"version\":1,\"endless\":true,\"wave\":60}");
                Assert.True(RunSave.SavedTreeOpen(GameMode.Campaign));
                // An explicit treeOpen at wave 40 still counts as closed for the campaign.
                SaveStore.Write("run", "{\"version\":1,\"endless\":true,\"wave\":40,\"treeOpen\":true}");
                Assert.False(RunSave.SavedTreeOpen(GameMode.Campaign));
                Assert.Equal(40, RunSave.SavedWave(GameMode.Campaign));
                // The campaign save under "run" does not count as an endless save.
                Assert.False(RunSave.Exists(GameMode.Endless));
                RunSave.Delete(GameMode.Campaign);
                Assert.False(RunSave.Exists(GameMode.Campaign));
            }
            finally { SaveStore.RootOverride = null; }
        }
    }
}
