using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RecFlare.Tests
{
    // What every test shares: the stand-in API from stubs/ and one UI thread with a message loop,
    // on which each test opens its own MainForm.
    public sealed class Stack : IDisposable
    {
        /// <summary>
        /// Holds the node process that StartApi launched; it stays null when the port was already
        /// taken, and it is null again after StopApi, so Dispose stops only a process this fixture
        /// owns.
        /// </summary>
        private Process _api;
        /// <summary>
        /// Its handle belongs to the UI thread, so Invoke on it runs work there and blocks the
        /// caller until the work finishes.
        /// </summary>
        private readonly Control _ui;

        public Stack()
        {
            StartApi();
            // The constructor must not read the control until its handle exists, because Invoke
            // throws on a control that has no handle.
            ManualResetEvent ready = new ManualResetEvent(false);
            Control ui = null;
            Thread thread = new Thread(delegate ()
            {
                ui = new Control();
                // Forces the handle to be created on this thread, which ties later Invoke calls to
                // this thread's loop.
                ui.CreateControl();
                ready.Set();
                // With no form passed in, the loop runs until Application.ExitThread, which
                // Dispose sends.
                Application.Run();
            });
            thread.IsBackground = true;
            // WinForms controls and dialogs need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            _ui = ui;
        }

        public T Ui<T>(Func<T> work)
        {
            // The result comes back boxed as object; an exception thrown by work is rethrown on
            // the calling thread.
            return (T)_ui.Invoke(work);
        }

        public void Ui(Action work)
        {
            _ui.Invoke(work);
        }

        public void StartApi()
        {
            if (Listening()) return;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "api.js"))) dir = Path.GetDirectoryName(dir);
            // The path is quoted so that spaces in it stay one argument; shell execution is off
            // because output redirection needs that.
            ProcessStartInfo info = new ProcessStartInfo("node", "\"" + Path.Combine(dir, "stubs", "api.js") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            _api = Process.Start(info);
            // The stand-in prints one line once it listens.
            _api.StandardOutput.ReadLine();
        }

        public void StopApi()
        {
            // _api is null here only when the port was already held before StartApi ran.
            Assert.True(_api != null, "port 2057 is held by an API that these tests did not start");
            _api.Kill();
            _api.WaitForExit();
            _api = null;
            while (Listening()) Thread.Sleep(50);
        }

        private static bool Listening()
        {
            try
            {
                // A completed connect means something is listening, and a refused one throws
                // SocketException.
                new TcpClient("127.0.0.1", 2057).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // Calls the stand-in directly, to set up a test or to read back what the window sent.
        public Dictionary<string, object> Api(string path, object body)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string url = "http://127.0.0.1:2057/_recflare/admin/" + path;
                // A null body sends a GET; otherwise the body goes as a JSON POST, which is
                // UploadString's default method.
                string reply = body == null ? client.DownloadString(url) : client.UploadString(url, new JavaScriptSerializer().Serialize(body));
                // JavaScriptSerializer maps JSON objects to Dictionary, arrays to object[] and
                // small integers to int, so callers can cast the fields this way.
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(reply);
            }
        }

        public int NewAccount(string password = "secret")
        {
            // Gives a fresh name on each call, for example "t" followed by the first 12 hex digits
            // of the GUID.
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            return (int)Api("accounts", new { username = name, password = password, isDeveloper = false })["accountId"];
        }

        public Dictionary<string, object> Account(int id)
        {
            // Fetches the full account list with a GET and scans it; the method returns null when
            // no row has that id.
            foreach (Dictionary<string, object> row in (object[])Api("accounts", null)["accounts"])
                if ((int)row["accountId"] == id) return row;
            return null;
        }

        public void Dispose()
        {
            // Ends the UI thread's message loop, which the constructor started with
            // Application.Run.
            _ui.Invoke(new Action(Application.ExitThread));
            if (_api != null) StopApi();
        }
    }

    [CollectionDefinition("window")]
    public sealed class WindowCollection : ICollectionFixture<Stack>
    {
    }

    // One MainForm, opened as Program.Main opens it, and used through its controls. Its private
    // controls are reached by their field names.
    public sealed class Window : IDisposable
    {
        private static readonly Type MainForm = Assembly.Load("RecFlare").GetType("RecFlare.MainForm");
        public static readonly string LogDir = (string)Static("LogDir");
        public readonly Stack Stack;
        private readonly Form _form;
        /// <summary>
        /// launcher.log's length in characters when the window opened; Notes cuts the log text at
        /// this point.
        /// </summary>
        private readonly long _logStart;

        public Window(Stack stack)
        {
            Stack = stack;
            _logStart = LauncherLog().Length;
            ManualResetEvent shown = new ManualResetEvent(false);
            _form = stack.Ui(delegate ()
            {
                // The true argument lets Activator call a non-public constructor.
                Form form = (Form)Activator.CreateInstance(MainForm, true);
                // Added after MainForm's own Shown handler, so it runs once Start and the account
                // load are done.
                form.Shown += delegate { shown.Set(); };
                form.Show();
                return form;
            });
            // Waits on the test thread, not the UI thread, so MainForm's startup work can run; the
            // test fails after 30 s.
            Assert.True(shown.WaitOne(30000), "the window was not shown");
        }

        public static object Static(string name, params object[] args)
        {
            // Takes the first private static member with that name; a field is read, and any other
            // member is treated as a method and invoked with args.
            MemberInfo member = MainForm.GetMember(name, BindingFlags.NonPublic | BindingFlags.Static)[0];
            FieldInfo field = member as FieldInfo;
            if (field != null) return field.GetValue(null);
            try
            {
                return ((MethodInfo)member).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                // Unwraps the reflection wrapper so tests see the method's own exception type.
                throw e.InnerException;
            }
        }

        public T Get<T>(string field)
        {
            return (T)MainForm.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        public T Ui<T>(Func<T> work)
        {
            return Stack.Ui(work);
        }

        public void Ui(Action work)
        {
            Stack.Ui(work);
        }

        public void Type(string field, string text)
        {
            // Setting Text raises TextChanged as an edit would, but sends no keystrokes.
            Ui(delegate { Get<Control>(field).Text = text; });
        }

        public void Set(string field, decimal value)
        {
            // NumericUpDown throws ArgumentOutOfRangeException when the value lies outside its
            // Minimum and Maximum.
            Ui(delegate { Get<NumericUpDown>(field).Value = value; });
        }

        public string Text(string field)
        {
            return Ui(() => Get<Control>(field).Text);
        }

        public string Note
        {
            get { return Text("_note"); }
        }

        // The grid's rows, each as its cells joined by "|".
        public List<string> Rows(string grid)
        {
            // Convert.ToString turns a null cell into "", so cells 5, "bob" and null give
            // "5|bob|".
            return Ui(() => Get<DataGridView>(grid).Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))).ToList());
        }

        // The one row whose cell in that column holds the id: the Id column of the accounts, the
        // Account column of the bans.
        public string Row(string grid, int id, int column = 0)
        {
            // Single throws when no row, or more than one row, has the id in that column.
            return Rows(grid).Single(r => r.Split('|')[column] == id.ToString());
        }

        public void SelectAccount(int id)
        {
            Ui(delegate
            {
                DataGridView grid = Get<DataGridView>("_accounts");
                ShowTab(grid);
                // Setting CurrentCell moves the selection to that account's row, and Single throws
                // when the id is not listed.
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells[0].Value) == id.ToString()).Cells[0];
            });
        }

        // Every note since this window opened, as launcher.log holds them.
        public string Notes
        {
            get { return LauncherLog().Substring((int)_logStart); }
        }

        private static string LauncherLog()
        {
            string path = Path.Combine(LogDir, "launcher.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        // Clicks the button as a user does, on its own tab (named where two tabs share the text),
        // and answers the question it asks. Returns whether it asked one.
        public bool Press(string text, bool yes = true, string tab = null)
        {
            return Ui(delegate ()
            {
                // The tab filter compares the text of the button's parent's parent, so it expects
                // the button to sit one container below its TabPage.
                Button button = Buttons(_form).Single(b => b.Text == text && (tab == null || b.Parent.Parent.Text == tab));
                ShowTab(button);
                bool asked = false;
                // A Forms timer ticks on the UI thread. The modal dialog that PerformClick opens
                // runs its own message loop, which still delivers these ticks, so the timer can
                // answer while PerformClick is blocked.
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer();
                answer.Interval = 50;
                answer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != _form).ToList())
                    {
                        // Ampersands are stripped so mnemonic captions such as "&Yes" still match.
                        Button reply = Buttons(open).FirstOrDefault(b => b.Text.Replace("&", "") == (yes ? "Yes" : "No"));
                        if (reply == null) continue;
                        asked = true;
                        reply.PerformClick();
                    }
                };
                answer.Start();
                button.PerformClick();
                // PerformClick has returned by now; if no dialog opened, asked is still false.
                answer.Dispose();
                return asked;
            });
        }

        // A control on a hidden tab takes no click or selection, so its tab is brought up first.
        private static void ShowTab(Control control)
        {
            for (Control c = control; c != null; c = c.Parent)
            {
                // Selects every TabPage on the way up, so tabs nested inside other tabs are
                // brought up as well.
                if (c is TabPage) ((TabControl)c.Parent).SelectedTab = (TabPage)c;
            }
        }

        private static IEnumerable<Button> Buttons(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                if (c is Button) yield return (Button)c;
                // Searches depth-first through every nested container.
                foreach (Button b in Buttons(c)) yield return b;
            }
        }

        // Lets the window's one-second timer run.
        public void Tick()
        {
            // 1.3 s covers at least one tick of a one-second timer with some margin, while the UI
            // thread keeps running.
            Thread.Sleep(1300);
        }

        public void Dispose()
        {
            Ui(delegate
            {
                // The timer is stopped before Close so that no tick runs against a form that is
                // closing.
                Get<System.Windows.Forms.Timer>("_timer").Stop();
                _form.Close();
            });
        }
    }
}
