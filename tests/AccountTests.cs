/*
 * Drives the Accounts tab and checks the grid rows and notes that each action leaves, with each
 * test opening its own window over the shared stack. A row reads as pipe-joined cells: the id, two
 * name cells, then developer, moderator, Plus, Studio and influencer as yes or empty, and last the
 * password state as set or none.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace RecFlare.Tests
{
    [Collection("window")]
    public sealed class AccountTests
    {
        private readonly Stack _stack;

        public AccountTests(Stack stack)
        {
            _stack = stack;
        }

        [Fact]
        public void RefreshAndReloadListTheAccounts()
        {
            using (Window w = new Window(_stack))
            {
                int id = _stack.NewAccount();
                _stack.Api("accounts/" + id + "/flags", new { hasPlus = true });
                w.Press("Refresh", tab: "Accounts");
                // Plus is the third role cell, so the single yes sits after two empty cells and
                // before two more.
                Assert.Matches("^" + id + "\\|t\\w+\\|t\\w+\\|\\|\\|yes\\|\\|\\|set$", w.Row("_accounts", id));
                Assert.Equal("Loaded " + w.Rows("_accounts").Count + " accounts.", w.Note);

                // An account added after the refresh must appear once Reload accounts runs; the
                // Row call is itself the check, as its value is dropped.
                int next = _stack.NewAccount();
                w.Press("Reload accounts");
                w.Row("_accounts", next);
            }
        }

        [Fact]
        public void CreateAccountSendsTheFormAndReloads()
        {
            using (Window w = new Window(_stack))
            {
                // Eight hex digits from a new GUID keep the name unique per run, and with the
                // prefix it is twelve characters, inside the 2 to 20 limit.
                string name = "new_" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                w.Type("_newUser", name);
                w.Type("_newPassword", "hunter2");
                w.Ui(delegate { w.Get<CheckBox>("_newDev").Checked = true; });
                Assert.True(w.Press("Create account"));
                // The new id is read from the Created account note and then used to find the row.
                string id = Regex.Match(w.Notes, "Created account (\\d+) \\(" + name + "\\)").Groups[1].Value;
                Assert.Equal(id + "|" + name + "|" + name + "|yes|||||set", w.Row("_accounts", int.Parse(id)));
                Assert.Equal("", w.Text("_newPassword"));
            }
        }

        [Fact]
        public void SetAndClearPasswordOnTheSelectedAccount()
        {
            // Passing an empty string makes an account whose row starts with the password state
            // none.
            int id = _stack.NewAccount("");
            using (Window w = new Window(_stack))
            {
                Assert.EndsWith("|none", w.Row("_accounts", id));
                w.SelectAccount(id);
                w.Type("_newPassword", "longer");
                Assert.True(w.Press("Set password"));
                Assert.EndsWith("|set", w.Row("_accounts", id));
                w.SelectAccount(id);
                Assert.True(w.Press("Clear password"));
                Assert.EndsWith("|none", w.Row("_accounts", id));
            }
        }

        [Fact]
        public void RoleAndEntitlementButtonsSetTheirColumn()
        {
            int id = _stack.NewAccount();
            string[,] pairs = {
                { "Make developer", "Remove developer" }, { "Make moderator", "Remove moderator" }, { "Give Plus", "Remove Plus" },
                { "Give Studio", "Remove Studio" }, { "Make influencer", "Remove influencer" } };
            using (Window w = new Window(_stack))
            {
                // Pair i sets role cell 3 + i, because the pairs follow the column order; for i =
                // 2, Give Plus writes yes to cell 5 and Remove Plus empties it.
                for (int i = 0; i < 5; i++)
                {
                    w.SelectAccount(id);
                    Assert.True(w.Press(pairs[i, 0]));
                    Assert.Equal("yes", w.Row("_accounts", id).Split('|')[3 + i]);
                    w.SelectAccount(id);
                    Assert.True(w.Press(pairs[i, 1]));
                    Assert.Equal("", w.Row("_accounts", id).Split('|')[3 + i]);
                }
            }
        }
    }
}
