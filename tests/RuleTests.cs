/*
 * Checks the rules that the window's jobs rest on: input checks that stop a press, API failures
 * that become notes, permanent bans, and the cheer and badge choices. It also covers the private
 * static helpers that find the wrangler entry point, pick a log's last problem and tail a log,
 * which are called by name through Window.Static. Two tests stop the stack's API for a time and
 * start it again in a finally block, so later tests in the collection find it running.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RecFlare.Tests
{
    // The rules and error paths that the jobs rest on.
    [Collection("window")]
    public sealed class RuleTests
    {
        private readonly Stack _stack;

        public RuleTests(Stack stack)
        {
            _stack = stack;
        }

        [Fact]
        public void InputChecksStopBeforeTheQuestion()
        {
            using (Window w = new Window(_stack))
            {
                // The space is not a letter, number or underscore, so the username check fails
                // first.
                w.Type("_newUser", "bad name");
                Assert.False(w.Press("Create account"));
                Assert.Equal("Username must be 2–20 letters, numbers, or underscores.", w.Note);
                w.Type("_newUser", "good_name");
                w.Type("_newPassword", "abc");
                Assert.False(w.Press("Create account"));
                Assert.Equal("Password must be at least 4 characters.", w.Note);

                w.Ui(delegate { w.Get<DataGridView>("_accounts").CurrentCell = null; });
                Assert.False(w.Press("Clear password"));
                Assert.Equal("Select an account in the list.", w.Note);

                // No player id has been typed yet, so Set level stops at the id check.
                Assert.False(w.Press("Set level"));
                Assert.Equal("Enter the target player's account ID.", w.Note);
                w.Type("_toolPlayerId", "1");
                Assert.False(w.Press("Record warning"));
                Assert.Equal("Enter a warning reason.", w.Note);

                // A negative id and a non-numeric one both count as no id.
                w.Type("_banId", "-1");
                Assert.False(w.Press("Ban"));
                Assert.Equal("Enter the account id to ban.", w.Note);
                w.Type("_banId", "x");
                Assert.False(w.Press("Unban"));
                Assert.Equal("Enter the account id to unban.", w.Note);
            }
        }

        [Fact]
        public void ApiErrorsBecomeNotes()
        {
            // With no window loaded, calling the static Api helper throws an
            // InvalidOperationException whose message starts with the not-loaded text.
            InvalidOperationException missing = Assert.Throws<InvalidOperationException>(
                () => Window.Static("Api", "GET", "/_recflare/admin/nothing", null));
            Assert.StartsWith("Account tools are not loaded yet.", missing.Message);
            using (Window w = new Window(_stack))
            {
                // The id check passes, so the press goes through, and the API's answer for an
                // unknown id becomes the note.
                w.Type("_toolPlayerId", "999999");
                Assert.True(w.Press("Set level"));
                Assert.Equal("No account 999999.", w.Note);
            }

            // An API that crashes, or another server on the port, answers in plain text or HTML.
            _stack.StopApi();
            // A bare listener takes the API's port 2057 and answers in text: a 500 with a plain
            // message for paths ending in /player/level, and an HTML 404 page for all other paths.
            HttpListener other = new HttpListener();
            other.Prefixes.Add("http://127.0.0.1:2057/");
            other.Start();
            Thread answers = new Thread(delegate ()
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request comes in; once the listener is stopped
                        // it throws, and the catch ends the thread.
                        HttpListenerContext call = other.GetContext();
                        bool level = call.Request.Url.AbsolutePath.EndsWith("/player/level");
                        byte[] text = Encoding.UTF8.GetBytes(level ? "Worker threw: boom" : "<html><body>Not Found</body></html>");
                        call.Response.StatusCode = level ? 500 : 404;
                        call.Response.OutputStream.Write(text, 0, text.Length);
                        call.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
            answers.IsBackground = true;
            answers.Start();
            try
            {
                using (Window w = new Window(_stack))
                {
                    // The window's load on opening gets the HTML 404, which shows up as the
                    // not-loaded note.
                    Assert.StartsWith("Account tools are not loaded yet.", w.Note);
                    w.Type("_toolPlayerId", "1");
                    Assert.True(w.Press("Set level"));
                    // The plain body of the 500 becomes the note word for word.
                    Assert.Equal("Worker threw: boom", w.Note);
                }
            }
            finally
            {
                // Stopping the listener frees port 2057 before the stack's API starts on it again.
                other.Stop();
                _stack.StartApi();
            }
        }

        [Fact]
        public void ButtonsThatSendABodySayTheApiIsNotRunning()
        {
            // With nothing on the port, Create account and Ban still return true from Press and
            // then report that the API is not running.
            _stack.StopApi();
            try
            {
                using (Window w = new Window(_stack))
                {
                    w.Type("_newUser", "offline");
                    w.Type("_newPassword", "secret");
                    Assert.True(w.Press("Create account"));
                    Assert.Equal("API is not running. Use Start on the Server tab.", w.Note);
                    w.Type("_banId", "1");
                    Assert.True(w.Press("Ban"));
                    Assert.Equal("API is not running. Use Start on the Server tab.", w.Note);
                }
            }
            finally
            {
                _stack.StartApi();
            }
        }

        [Fact]
        public void ZeroDaysAndHoursBanPermanently()
        {
            int id = _stack.NewAccount();
            using (Window w = new Window(_stack))
            {
                w.Type("_banId", id.ToString());
                Assert.True(w.Press("Ban"));
                Assert.Contains("Banned account " + id + " permanently.", w.Notes);
                Assert.Contains("|permanent|", w.Row("_bans", id, 1));
            }
        }

        [Fact]
        public void CheerNeedsACategoryAndBadgeTakesNone()
        {
            int id = _stack.NewAccount();
            // Badge 10 is stored first, so the -1 read after Set badge shows that the list's
            // current choice sent no badge.
            _stack.Api("player/badge", new { accountId = id, category = 10 });
            using (Window w = new Window(_stack))
            {
                w.Type("_toolPlayerId", id.ToString());
                w.Ui(delegate { w.Get<ComboBox>("_toolCheer").SelectedIndex = -1; });
                Assert.False(w.Press("Send cheer"));
                Assert.Equal("Choose a cheer category.", w.Note);

                Assert.True(w.Press("Set badge"));
                Assert.Equal(-1, _stack.Account(id)["badge"]);
                // Only an empty badge selection is refused; the choice that stores -1 is accepted.
                w.Ui(delegate { w.Get<ComboBox>("_toolBadge").SelectedIndex = -1; });
                Assert.False(w.Press("Set badge"));
                Assert.Equal("Choose a badge.", w.Note);
            }
        }

        [Fact]
        public void FindWranglerTakesTheHighestVersionByNumber()
        {
            // ServerRoot is a Windows path; on this machine it names one folder below the
            // current directory.
            string top = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string pnpm = Path.Combine(top, "C:\\Users\\drarara\\Downloads\\server-0.0.9", "node_modules", ".pnpm");
            // Text order and number order differ here: as strings 3.9.9 sorts last, but by number
            // 3.100.0 is highest, and its _esbuild suffix does not stop it from being chosen.
            foreach (string version in new[] { "wrangler@3.80.0", "wrangler@3.100.0_esbuild@0.17", "wrangler@3.9.9" })
            {
                Directory.CreateDirectory(Path.Combine(pnpm, version, "node_modules", "wrangler", "bin"));
                File.WriteAllText(Path.Combine(pnpm, version, "node_modules", "wrangler", "bin", "wrangler.js"), "");
            }
            // A folder without the entry point is passed over, however new.
            Directory.CreateDirectory(Path.Combine(pnpm, "wrangler@4.0.0"));
            // The current directory is process-wide, so it is saved and put back in finally before
            // the temp tree is deleted.
            string was = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = top;
                Assert.Equal(Path.Combine(pnpm, "wrangler@3.100.0_esbuild@0.17", "node_modules", "wrangler", "bin", "wrangler.js"),
                    Path.GetFullPath((string)Window.Static("FindWrangler")));
            }
            finally
            {
                Environment.CurrentDirectory = was;
                Directory.Delete(top, true);
            }
        }

        [Fact]
        public void LastProblemPicksTheNewestErrorLine()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The line ends mix CRLF and LF, and of the two error lines the later one is
                // expected, even though a plain line follows it.
                File.WriteAllText(path, "starting\r\nError: port in use\r\nretrying\nfatal ERROR: no config\nshutting down\n");
                Assert.Equal("fatal ERROR: no config", Window.Static("LastProblem", path));
                // With no error line, the last non-blank line comes back trimmed.
                File.WriteAllText(path, "starting\n  stopped  \n\n");
                Assert.Equal("stopped", Window.Static("LastProblem", path));
                File.WriteAllText(path, "\r\n");
                Assert.Equal("The process exited with an empty log.", Window.Static("LastProblem", path));
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Equal("No log was written.", Window.Static("LastProblem", path));
        }

        [Fact]
        public void TailDropsTheCutFirstLine()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "first line\nsecond\nthird\n");
                // The file is 24 characters long, so the last 20 start at index 4, inside the
                // words first line; that partial line is dropped, which leaves second and third.
                Assert.Equal("second\nthird\n", Window.Static("Tail", path, 20));
                Assert.Equal("first line\nsecond\nthird\n", Window.Static("Tail", path, 100));
                // A cut line longer than 400 characters is kept, as no line break is near.
                string longLine = new string('x', 500) + "\nlast\n";
                File.WriteAllText(path, "head\n" + longLine);
                // The read starts at the first x, and that line's break lies 500 characters on, so
                // the long line stays in full.
                Assert.Equal(longLine, Window.Static("Tail", path, longLine.Length));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
