/*
 * Checks how typed input reaches the practice commands. Terminal words work with or without a
 * prefix, and unknown unprefixed words are passed on to the game. Chat gets its replies as tips
 * and is not sent. Outside a session, which F6 toggles, everything is left to the game.
 */
using StandIn;
using UnityEngine;
using Xunit;

namespace PracticeSandbox.Tests
{
    public class CommandEntryTests : GameTest
    {
        [Fact]
        public void TerminalAnswersPracticeCommandsWithOrWithoutPrefix()
        {
            // A bare "p" counts as a request for help, just as "help" and "ps help" do.
            foreach (string typed in new[] { "help", "p", "ps help" })
                Assert.StartsWith("PRACTICE SANDBOX COMMANDS", StandInGame.TypeInTerminal(typed));
            // With the prefix, an unknown word gets the practice error. Without it, the game's own
            // terminal reply comes back instead.
            Assert.StartsWith("Unknown Practice command: hello", StandInGame.TypeInTerminal("p hello"));
            Assert.Contains("no terminal command called \"hello\"", StandInGame.TypeInTerminal("hello"));
        }

        [Fact]
        public void ChatAnswersWithATipAndIsNotSent()
        {
            StandInGame.TypeInChat("help");
            Assert.StartsWith("Practice: PRACTICE SANDBOX COMMANDS", Assert.Single(StandInGame.TakeTips()));
            Assert.False(StandInGame.LocalPlayer.isTypingChat);
            StandInGame.TypeInChat("hello");
            StandInGame.TypeInChat("  ");
            // An unknown word and a whitespace-only line produce no tip. Only "hello" is sent to
            // chat, so the blank line is dropped as well.
            Assert.Empty(StandInGame.TakeTips());
            Assert.Equal(new[] { "hello" }, HUDManager.Instance.sentChat);
        }

        [Fact]
        public void OutsideASessionTheGameHandlesTheInput()
        {
            // The first F6 leaves the session and the last one enters it again, so the state after
            // this case matches the state before it.
            PressF6();
            Assert.Contains("no terminal command called \"help\"", StandInGame.TypeInTerminal("help"));
            StandInGame.TypeInChat("heal");
            Assert.Equal(new[] { "heal" }, HUDManager.Instance.sentChat);
            Assert.Empty(StandInGame.TakeTips());
            PressF6();
        }

        [Fact]
        public void FlipAndRegenRebuildTheArenaOnce()
        {
            Assert.StartsWith("Practice arena direction flipped", StandInGame.TypeInTerminal("flip"));
            // The platform is checked along the elevator's right axis, to two decimal places,
            // after the flip. A second flip at the end restores the direction.
            Assert.Equal(-55f, Vector3.Dot(Objects("Practice Wide Blue Platform")[0].transform.position, StartOfRound.Instance.elevatorTransform.right), 2);
            StandInGame.TypeInTerminal("regen");
            // Regen replaces the arena instead of adding a second platform.
            Assert.Single(Objects("Practice Wide Blue Platform"));
            StandInGame.TypeInTerminal("flip");
        }

        [Fact]
        public void AHiddenShipTerminalIsTurnedBackOn()
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            terminal.GetComponent<Collider>().enabled = false;
            terminal.terminalTrigger.interactable = false;
            Wait(1.5f);
            // Within 1.5 seconds, both the collider and the trigger are back on, which gives the
            // logged count of 2.
            Assert.True(terminal.GetComponent<Collider>().enabled && terminal.terminalTrigger.interactable);
            Assert.Contains("[TerminalRestore] Re-enabled ship terminal parts: 2", LogText);
        }
    }
}
