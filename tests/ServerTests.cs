/*
 * Checks the Server tab and the window's startup: the tab order, the status rows that follow which
 * ports are in use, the Start button when the API already runs and the other tools are not
 * installed, and the three Stop buttons. The stack's API is already listening on port 2057 when
 * each window opens, so startup notes that first and then the account load.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace RecFlare.Tests
{
    [Collection("window")]
    public sealed class ServerTests
    {
        private readonly Stack _stack;

        public ServerTests(Stack stack)
        {
            _stack = stack;
        }

        [Fact]
        public void OpeningTheWindowShowsTheTabsThenStartsAndLoadsAccounts()
        {
            using (Window w = new Window(_stack))
            {
                // The tab control is found beside the note label, and its page titles are compared
                // in order.
                Assert.Equal(new[] { "Server", "Accounts", "Bans", "Player tools", "Maintenance" },
                    w.Ui(() => w.Get<Label>("_note").Parent.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(t => t.Text).ToArray()));
                Assert.Contains("API already listening on 2057", w.Notes);
                Assert.StartsWith("Loaded ", w.Note);
            }
        }

        [Fact]
        public void StatusRowsFollowWhatListensEachSecond()
        {
            using (Window w = new Window(_stack))
            {
                Assert.Equal("Running — listening on port 2057", w.Text("_apiStatus"));
                Assert.Equal("Off — cloudflared", w.Text("_tunnelStatus"));
                Assert.Equal("Off — Luxon on UDP 5058", w.Text("_photonStatus"));
                // Binding UDP 5058 on loopback turns the _photonStatus row to running after one
                // tick; disposing the client frees the port again.
                using (new UdpClient(new IPEndPoint(IPAddress.Loopback, 5058)))
                {
                    w.Tick();
                    Assert.Equal("Running — Luxon on UDP 5058", w.Text("_photonStatus"));
                }
            }
        }

        [Fact]
        public void StartLeavesTheRunningApiAloneAndNotesWhatIsNotInstalled()
        {
            using (Window w = new Window(_stack))
            {
                // Only the notes added by this press are checked, by cutting off the earlier text
                // by its length.
                int before = w.Notes.Length;
                Assert.False(w.Press("Start anything that is off"));
                string notes = w.Notes.Substring(before);
                Assert.Contains("API already listening on 2057 — left it running.", notes);
                Assert.Contains("cloudflared or its config is missing. Tunnel was not started.", notes);
                Assert.Contains("Luxon is not installed under", notes);
            }
        }

        [Fact]
        public void StopButtonsAskThenReportWhatTheyFound()
        {
            using (Window w = new Window(_stack))
            {
                Assert.True(w.Press("Stop API"));
                // The stand-in runs as "node stubs/api.js", which is no wrangler process.
                Assert.Equal("API process was not found.", w.Note);
                Assert.True(w.Press("Stop tunnel"));
                Assert.Equal("the tunnel was not running.", w.Note);
                Assert.True(w.Press("Stop Photon"));
                Assert.Equal("Photon was not running.", w.Note);
            }
        }
    }
}
