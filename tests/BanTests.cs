/*
 * Checks the Bans tab: banning the selected account for a set length, lifting every ban in force
 * on an account, and listing bans on refresh. A ban row holds the ban number, account id,
 * username, end time and reason, so rows are found by the account id in cell 1.
 */
using System;
using Xunit;

namespace RecFlare.Tests
{
    /// <summary>
    /// The window collection keeps these tests from running in parallel with the other window tests
    /// and supplies the shared Stack to the constructor.
    /// </summary>
    [Collection("window")]
    public sealed class BanTests
    {
        private readonly Stack _stack;

        public BanTests(Stack stack)
        {
            _stack = stack;
        }

        [Fact]
        public void BanTakesTheSelectedAccountAndItsLength()
        {
            int id = _stack.NewAccount();
            using (Window w = new Window(_stack))
            {
                w.SelectAccount(id);
                w.Set("_banDays", 2);
                w.Set("_banHours", 3);
                w.Type("_banReason", "griefing");
                Assert.True(w.Press("Ban"));
                // The expected end is formatted only to the hour, and the row pattern then takes
                // any two minute digits, as for a ban of 2 days and 3 hours.
                string until = DateTime.UtcNow.AddDays(2).AddHours(3).ToString("yyyy-MM-dd HH:");
                Assert.Contains("Banned account " + id + " until " + until, w.Notes);
                Assert.Matches("^\\d+\\|" + id + "\\|t\\w+\\|" + until + "\\d\\d UTC\\|griefing$", w.Row("_bans", id, 1));
            }
        }

        [Fact]
        public void UnbanLiftsTheBansInForce()
        {
            int id = _stack.NewAccount();
            // One timed ban and one permanent ban are made, so the lift count reads 2.
            _stack.Api("bans", new { accountId = id, staffId = 2, days = 1, hours = 0, permanent = false, reason = "a" });
            _stack.Api("bans", new { accountId = id, staffId = 2, days = 0, hours = 0, permanent = true, reason = "b" });
            using (Window w = new Window(_stack))
            {
                w.Type("_banId", id.ToString());
                Assert.True(w.Press("Unban"));
                Assert.Contains("Lifted 2 ban(s) on account " + id + ".", w.Notes);
                Assert.DoesNotContain(w.Rows("_bans"), r => r.Split('|')[1] == id.ToString());
                Assert.True(w.Press("Unban"));
                Assert.Contains("Account " + id + " had no ban in force.", w.Notes);
            }
        }

        [Fact]
        public void RefreshListsTheBansInForce()
        {
            int id = _stack.NewAccount();
            _stack.Api("bans", new { accountId = id, staffId = 2, days = 0, hours = 0, permanent = true, reason = "cheating" });
            using (Window w = new Window(_stack))
            {
                Assert.False(w.Press("Refresh", tab: "Bans"));
                Assert.EndsWith("|" + id + "|" + _stack.Account(id)["username"] + "|permanent|cheating", w.Row("_bans", id, 1));
                Assert.Equal(w.Rows("_bans").Count + " ban(s) in force.", w.Note);
            }
        }
    }
}
