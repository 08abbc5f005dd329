/*
 * Checks the Maintenance tab: the shutdown notice and its countdown label, cancelling the notice,
 * the health report and the log it is written to, and the log viewer that follows the picked file.
 * Tick is called before reading text that changes over time.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RecFlare.Tests
{
    [Collection("window")]
    public sealed class MaintenanceTests
    {
        private readonly Stack _stack;

        public MaintenanceTests(Stack stack)
        {
            _stack = stack;
        }

        [Fact]
        public void MaintenanceNoticeStartsTheCountdown()
        {
            using (Window w = new Window(_stack))
            {
                w.Set("_maintMinutes", 5);
                Assert.True(w.Press("Shutting down for maintenance"));
                Assert.Equal("Maintenance notice sent (in 5 minutes). Reached 0 connected player(s).", w.Note);
                // A second may already have passed, so 5:00 passes, and so does any time from 4:50
                // to 4:59.
                Assert.Matches("^Shutdown in (5:00|4:5\\d)$", w.Text("_maintLeft"));
                // A notice for zero minutes shows the shutdown as now, with no countdown.
                w.Set("_maintMinutes", 0);
                Assert.True(w.Press("Shutting down for maintenance"));
                Assert.Equal("Shutdown is now.", w.Text("_maintLeft"));
            }
        }

        [Fact]
        public void CancelMaintenanceStopsTheCountdown()
        {
            using (Window w = new Window(_stack))
            {
                Assert.True(w.Press("Shutting down for maintenance"));
                Assert.True(w.Press("Cancel maintenance"));
                Assert.Equal("Maintenance cancelled. Reached 0 connected player(s).", w.Note);
                w.Tick();
                Assert.Equal("Maintenance cancelled.", w.Text("_maintLeft"));
            }
        }

        [Fact]
        public void HealthCheckReportsAndLogsIt()
        {
            using (Window w = new Window(_stack))
            {
                Assert.False(w.Press("Check health"));
                string report = w.Text("_health");
                Assert.Contains("API local   200 OK", report);
                Assert.Contains("Photon UDP 5058 closed", report);
                // The whole report must appear in maintenance.log under the log folder, and the
                // picker switches to that file.
                Assert.Contains(report, File.ReadAllText(Path.Combine(Window.LogDir, "maintenance.log")));
                Assert.StartsWith("maintenance.log| ", w.Ui(() => w.Get<ComboBox>("_logPick").Text));
                Assert.Equal("Health check finished. Nothing was restarted.", w.Note);
            }
        }

        [Fact]
        public void LogViewFollowsThePickedLog()
        {
            using (Window w = new Window(_stack))
            {
                // FindString selects the launcher.log entry by its prefix, and the viewer then
                // ends with the newest note and a line break.
                w.Ui(delegate { ComboBox pick = w.Get<ComboBox>("_logPick"); pick.SelectedIndex = pick.FindString("launcher.log|"); });
                Assert.EndsWith(w.Note + "\n", w.Text("_log"));
                w.Press("Refresh", tab: "Accounts");
                // The tick lets the viewer show the line that the Accounts refresh just added.
                w.Tick();
                Assert.EndsWith("Loaded " + w.Rows("_accounts").Count + " accounts.\n", w.Text("_log"));
            }
        }
    }
}
