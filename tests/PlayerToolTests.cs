/*
 * Checks the Player tools tab, where each action works on the account id typed into one box and
 * shows a single note. What each action sent is read back from the account record the stack
 * returns: level and xp, cheers, badge, warnings and mute. Target opens a window with that box
 * filled in, and the caller's using block disposes it.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace RecFlare.Tests
{
    // The window shows only a note for these, so what they sent is read back from the API.
    [Collection("window")]
    public sealed class PlayerToolTests
    {
        private readonly Stack _stack;

        public PlayerToolTests(Stack stack)
        {
            _stack = stack;
        }

        private Window Target(int id)
        {
            Window w = new Window(_stack);
            w.Type("_toolPlayerId", id.ToString());
            return w;
        }

        [Fact]
        public void SetLevelResetsXp()
        {
            int id = _stack.NewAccount();
            // Level 3 is set first, so the later level of 42 is a change.
            _stack.Api("player/level", new { accountId = id, level = 3 });
            using (Window w = Target(id))
            {
                w.Set("_toolLevel", 42);
                Assert.True(w.Press("Set level"));
                Assert.Equal("Set account " + id + " to level 42.", w.Note);
                Assert.Equal(42, _stack.Account(id)["level"]);
                // Setting a level also brings xp to zero.
                Assert.Equal(0, _stack.Account(id)["xp"]);
            }
        }

        [Fact]
        public void SendCheerRecordsTheChosenCategory()
        {
            int id = _stack.NewAccount();
            using (Window w = Target(id))
            {
                w.Type("_toolStaffId", "7");
                // Cheer list index 3 is expected to send category 30, together with the typed
                // staff id 7.
                w.Ui(delegate { w.Get<ComboBox>("_toolCheer").SelectedIndex = 3; });
                Assert.True(w.Press("Send cheer"));
                Assert.Equal("Sent the cheer to account " + id + ".", w.Note);
                // The cheers value comes back as an object array of dictionaries; the account is
                // new, so entry 0 is the cheer just sent.
                Dictionary<string, object> cheer = (Dictionary<string, object>)((object[])_stack.Account(id)["cheers"])[0];
                Assert.Equal(30, cheer["category"]);
                Assert.Equal(7, cheer["staffId"]);
            }
        }

        [Fact]
        public void SetBadgeStoresTheChosenBadge()
        {
            int id = _stack.NewAccount();
            using (Window w = Target(id))
            {
                // Badge list index 6 is expected to store 9000.
                w.Ui(delegate { w.Get<ComboBox>("_toolBadge").SelectedIndex = 6; });
                Assert.True(w.Press("Set badge"));
                Assert.Equal("Updated the profile badge for account " + id + ".", w.Note);
                Assert.Equal(9000, _stack.Account(id)["badge"]);
            }
        }

        [Fact]
        public void RecordWarningAddsToModerationHistory()
        {
            int id = _stack.NewAccount();
            using (Window w = Target(id))
            {
                // The padded reason shows that the reason is sent trimmed, as spam.
                w.Type("_toolReason", " spam ");
                w.Type("_toolNote", "third time");
                Assert.True(w.Press("Record warning"));
                // StartsWith allows more text after the note's first sentence.
                Assert.StartsWith("Recorded a warning for account " + id + ".", w.Note);
                Dictionary<string, object> warning = (Dictionary<string, object>)((object[])_stack.Account(id)["warnings"])[0];
                Assert.Equal("spam", warning["reason"]);
                Assert.Equal("third time", warning["note"]);
            }
        }

        [Fact]
        public void MuteSendsMinutesAndReasonAndUnmuteLiftsIt()
        {
            int id = _stack.NewAccount();
            using (Window w = Target(id))
            {
                // The minutes and the reason typed here come back in the account's mute record.
                w.Set("_toolMuteMinutes", 30);
                w.Type("_toolReason", "shouting");
                Assert.True(w.Press("Mute globally"));
                Assert.Equal("Globally muted account " + id + " for 30 minutes.", w.Note);
                Dictionary<string, object> mute = (Dictionary<string, object>)_stack.Account(id)["mute"];
                Assert.Equal(30, mute["minutes"]);
                Assert.Equal("shouting", mute["reason"]);
                Assert.True(w.Press("Global unmute"));
                Assert.Equal("Globally unmuted account " + id + ".", w.Note);
                // Unmute leaves the account's mute field null.
                Assert.Null(_stack.Account(id)["mute"]);
            }
        }
    }
}
