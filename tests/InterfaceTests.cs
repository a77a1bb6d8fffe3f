/*
 * The interface (U1-U5), dialogs, quests and content packs (D1-D4), and the test commands that
 * find controls and characters on screen (C2), in one game run from the main menu into a game:
 * the test mod (tests/ProbeMod/InterfaceProbe.cs) presses the mouse and keys through FNA's state,
 * the game does the rest, and the probe says what it saw.
 */
using System.IO;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Runs the game once for every test in InterfaceTests: xUnit builds a class fixture a single
    /// time and hands that same instance to each test, so all the commands below share one game and
    /// one output.
    /// </summary>
    public sealed class InterfaceRun
    {
        /// <summary>
        /// Holds everything the run printed. The tests only search it for the text that the probe
        /// and the test commands wrote.
        /// </summary>
        public readonly string Output;

        public InterfaceRun()
        {
            // Output is copied inside the using block, before f is disposed at its end.
            using (var f = new Folders(true))
            {
                // The mod's manifest names InterfaceProbe.Start as its entry, and the probe's
                // built assembly is copied next to it.
                f.Mod("iface", "{\"id\": \"iface\", \"works\": \"0.0.1\", \"entry\": \"InterfaceProbe.Start\"}");
                File.Copy(f.ProbeMod, Path.Combine(f.Mods, "iface", "ProbeMod.dll"));
                // A content folder with probe.json gives the mod one text entry, ui/pack_greeting,
                // which D4 expects to be read back as "pack text: Hello from a pack.".
                Directory.CreateDirectory(Path.Combine(f.Mods, "iface", "content"));
                File.WriteAllText(Path.Combine(f.Mods, "iface", "content", "probe.json"), "{\"text\": {\"ui/pack_greeting\": \"Hello from a pack.\"}}");
                // The environment value is set before Launch, so the game it starts sees
                // UNDERRAILWORKS_TEST=1.
                f.Environment["UNDERRAILWORKS_TEST"] = "1";
                // A click takes two frames (a line each): the lines after one give them.
                f.Launch("", "iface.list", "iface.pack", "iface.seen", "iface.listcheck",
                    "iface.click Load Game", "iface.seen", "iface.seen", "iface.listcheck", "iface.click Back", "iface.seen", "iface.seen", "iface.click Credits", "iface.seen", "iface.seen",
                    "iface.ask", "iface.click OK", "iface.seen", "iface.seen", "iface.asknumber", "iface.click OK", "iface.seen", "iface.seen",
                    "iface.click Options", "iface.seen", "iface.seen",
                    "works.newgame", "works.accept Hero", "works.screenof Hero", "works.screenof Hero", "iface.camera", "iface.quest",
                    "iface.hold", "iface.held", "iface.held", "iface.type", "iface.seen", "iface.typing", "iface.follow", "iface.seen", "iface.followed",
                    "iface.monitor", "iface.monitorclose", "iface.seen",
                    "works.give weapons\\Knife", "iface.widgets", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen",
                    "iface.typeinto", "iface.seen", "iface.seen", "iface.slotclick", "iface.seen", "iface.seen", "iface.seen", "iface.widgetcheck",
                    "iface.window", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.seen", "iface.windowat", "iface.key Escape", "iface.seen", "iface.seen", "iface.reopen",
                    "iface.confirm", "iface.click Aye", "iface.seen", "iface.seen", "iface.choose", "iface.click Green", "iface.seen", "iface.seen",
                    "iface.key Escape", "works.findtext Probe", "iface.click Probe Row", "iface.seen", "iface.seen",
                    "iface.key Escape", "iface.click Probe Action", "iface.seen", "iface.seen",
                    "iface.key Escape", "iface.click Save", "iface.seen", "iface.seen", "iface.click New save", "iface.seen", "iface.seen",
                    "iface.click Save", "iface.seen", "iface.seen", "iface.key Escape", "iface.click Load", "iface.seen", "iface.seen",
                    "iface.click Save 1", "iface.seen", "iface.seen", "iface.click Load", "iface.seen", "iface.seen",
                    "iface.windows", "iface.openwindows", "works.findtext Hero",
                    "iface.talk", "iface.talkstate", "iface.close", "iface.talkstate", "iface.closeas", "iface.dialog", "iface.seen",
                    "iface.close", "iface.patched", "iface.option Show the probe.", "iface.override", "iface.quests", "iface.notify", "iface.script", "iface.seen");
                Output = f.Output;
            }
        }
    }

    /// <summary>
    /// Every test reads the one output of InterfaceRun. If the run itself throws, xUnit fails each
    /// of these tests without reaching their asserts.
    /// </summary>
    public class InterfaceTests : IClassFixture<InterfaceRun>
    {
        readonly string output;

        /// <summary>
        /// No test starts the game again; each one only searches this shared text.
        /// </summary>
        public InterfaceTests(InterfaceRun run) { output = run.Output; }

        [Fact]
        public void U1_TheMouseReachesTheControlUnderIt()
        {
            Assert.Contains("hot=True list=1", output);
            Assert.Contains("hot=False list=1", output);
            Assert.Contains("options screen", output);
        }

        [Fact]
        public void U2_AskAndAskNumberAreAnsweredWithTheirOkButton()
        {
            Assert.Contains("asked Bob", output);
            Assert.Contains("number 4", output);
        }

        [Fact]
        public void U1_TheMouseWorksButtonsTicksTextSlidersChoicesCellsAndDragging()
        {
            Assert.Contains("widgets, slot put True", output);
            // The knife put in the mod's slot shows in its cell; a Control-click sends it back to the bag.
            Assert.Contains("slot held Knife", output);
            // The probe's final state and its event log are matched as exact substrings, so the
            // values and the order of events, from the button click to "typed a", must come out
            // exactly like this.
            Assert.Contains("ticked True, box a, slider 10, choice 1, square at 400,100, slot empty, knives in the bag 1", output);
            Assert.Contains("; button clicked; slid 6; slid 10; chose 1; dragged; typed a", output);
        }

        [Fact]
        public void U2_AWindowDraggedByItsTitleShutsWithEscapeAndReopensWhereItWasAndPopupsAreClicked()
        {
            // The regex wants a positive x written without a leading zero and a y of exactly 60
            // after the title is dragged.
            Assert.Matches("window moved [1-9][0-9]*,60", output);
            // The coordinates where the window closed are captured, and \1 then requires a later
            // "window at" line with the same pair, ended by a newline. (.|\n)* lets the match
            // cross lines, since a dot alone stops at a newline.
            Assert.Matches(@"window closed at (\d+,\d+)(.|\n)*window at \1\n", output);
            Assert.Contains("yes; chose button 1", output);
        }

        [Fact]
        public void U3_MenusOpenTheirScreensWhichSaveAndLoadAndGameWindowsAreSeen()
        {
            Assert.Contains("load screen (in game False); credits screen", output);
            Assert.Contains("save screen; saved; load screen (in game True); loaded", output);
            Assert.Contains("windows: Inventory,Notes", output);
            Assert.Contains("opened Inventory; opened Notes", output);
            // The \n ties two probe lines together: the "closed" report must be followed directly
            // by the open, shown and hud state.
            Assert.Contains("closed True\nopen=False shown=False hud=True", output);
        }

        [Fact]
        public void U4_EscapeOpensTheMenuWithTheModsRows()
        {
            Assert.Contains("/ci3/cef/zt \"Probe Row\" at", output);
            Assert.Contains("escape row clicked; escape action clicked", output);
        }

        [Fact]
        public void U5_TheCameraStandsWhereItIsPut()
        {
            Assert.Contains("camera 3,4 then 6,4 guard 6,4, tile 64x32, mark 64x32", output);
        }

        [Fact]
        public void U5_KeysMouseWheelHighlightTypingFollowingAndMonitorsReachMods()
        {
            Assert.Contains("outlined before False, zoom 1, mouse to 960,540", output);
            // These are two consecutive lines. The first reports K both down and pressed, and the
            // next reports it still down but no longer pressed.
            Assert.Contains("K down True pressed True, mouse 960,540, zoom 1.1, outlined True, highlight True\nK down True pressed False,", output);
            Assert.Contains("typing before False", output);
            Assert.Contains("typing True", output);
            Assert.Contains("camera at 5,6, guard at 5,6", output);
            Assert.Contains("monitor shown 1", output);
            Assert.Contains("monitor opened for Hero; monitor closed for Hero", output);
        }

        [Fact]
        public void C2_TestCommandsFindCharactersAndTextOnScreen()
        {
            // Both screen coordinates must start with a nonzero digit, so a character reported at
            // 0 on either axis fails the match.
            Assert.Matches("screen Hero [1-9][0-9]* [1-9][0-9]*", output);
            Assert.Contains("1: /ci3/a9t \"Hero\" at", output);
        }

        [Fact]
        public void D1_AModsConversationShowsItsLine()
        {
            Assert.Contains("dialog started iface/chat", output);
            Assert.Contains("line Hello from the probe. [Bye.]", output);
        }

        [Fact]
        public void D1_TheGuardsPatchedTalkOffersTheAddedOptionAndAnOverrideStandsIn()
        {
            // The guard's talk lists three options in brackets, and the last is "Show the probe.",
            // the one chosen later by the iface.option command.
            Assert.Contains("starting characters\\guard with Guard; line Halt, probe. [Who are you?/Nothing. Farewell./Show the probe.]", output);
            Assert.Contains("chose True", output);
            Assert.Contains("probe outcome; line So you found the probe. []", output);
            Assert.Contains("override True, line Hello from the probe.", output);
        }

        [Fact]
        public void D2_ClosingAScriptedTalkEndsIt()
        {
            // Three probe lines must follow in this order: the talk open and shown with the HUD
            // hidden, then closed, then no longer open.
            Assert.Contains("open=True shown=True hud=False\nclosed True\nopen=False", output);
            Assert.Contains("dialog ended characters\\guard; talk ended", output);
            Assert.Contains("talk True, closed open=False", output);
            Assert.DoesNotContain("closed talk ended", output);
        }

        [Fact]
        public void D3_QuestsAndTextChange()
        {
            Assert.Contains("quest Active then Completed, text Probe word", output);
        }

        [Fact]
        public void D3_QuestChangesFeedLinesWordsOverThePlayerAndScriptsReachMods()
        {
            Assert.Contains("failed True Failed, advanced Completed Active", output);
            // Each quest change is reported as id, old state, arrow and new state, and the three
            // must appear in this order: fail, complete, then start.
            Assert.Contains("quest iface.probe_fail Active->Failed; quest iface.probe_one Active->Completed; quest iface.probe_two NotStarted->Active", output);
            Assert.Contains("feed added True, chat 1 combat 2, over the player 1", output);
            Assert.Contains("feed Combat: Probe combat.", output);
            Assert.Contains("script True True, none False", output);
            // The script line names the script, who ran it, on whom, and n=2; here that is the
            // player on the guard.
            Assert.Contains("script probe_script by Hero on Guard n=2", output);
        }

        [Fact]
        public void D4_AContentPacksTextIsRead()
        {
            Assert.Contains("pack text: Hello from a pack.", output);
        }
    }
}
