/*
 * Runs the alert manager form inside a FormHost and checks its behaviour end to end. Work is done
 * on the form's thread through Do and Post, and private controls and fields are read by name. The
 * tests cover the title and default request list, the single-instance check across real processes,
 * loading and saving the settings file, and turning request lines into streams on LOGIN. They also
 * cover alert formatting and logging, status display, STOP, and the window-message link to a
 * companion. Server activity is produced by raising the events of the StreamingAlerts and
 * connection objects directly. The constructor and Dispose both delete the settings file, so no
 * test sees another's saved values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TradeIdeas.TIProData;
using Xunit;

namespace Tests
{
    public class TiMngrTests : IDisposable
    {
        /// <summary>
        /// The form reads and writes this same path, which is why it is deleted around every test.
        /// </summary>
        const string Cfg = "/tymdata/tiMngr.cfg";
        /// <summary>
        /// Set by Open. It stays null in a test that never opens the form, which Dispose checks
        /// for.
        /// </summary>
        FormHost<tiMngr.Form1> host;

        public TiMngrTests()
        {
            Directory.CreateDirectory("/tymdata/logfiles");
            File.Delete(Cfg);
        }

        public void Dispose()
        {
            if (host != null)
                host.Dispose();
            File.Delete(Cfg);
        }

        /// <summary>
        /// Every helper below goes through host, so Open must run first.
        /// </summary>
        FormHost<tiMngr.Form1> Open()
        {
            host = new FormHost<tiMngr.Form1>(() => new tiMngr.Form1());
            return host;
        }

        /// <summary>
        /// Looks up a private control field of the form by its field name, not by the control's
        /// Name property.
        /// </summary>
        T Control<T>(string name) where T : Control
        {
            return host.Field<T>(name);
        }

        /// <summary>
        /// Takes a snapshot on the UI thread. The asserts expect the most recent entry at index 0:
        /// in a batch of IBM then NOP, NOP comes first.
        /// </summary>
        string[] List()
        {
            return host.Do(() => Control<ListBox>("resultsTextBox").Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        /// <summary>
        /// Returns the form's own list object, not a copy. A test that must keep the old streams
        /// across a second LOGIN therefore takes a ToList snapshot first.
        /// </summary>
        List<StreamingAlerts> Streams()
        {
            return host.Field<List<StreamingAlerts>>("_streamingAlerts");
        }

        void SetText(string control, string text)
        {
            host.Do(() => Control<TextBox>(control).Text = text);
        }

        void Login()
        {
            host.Do(() => Control<Button>("loginButton").PerformClick());
        }

        /// <summary>
        /// Takes alternating keys and values and needs an even count. For example, Row("SYMBOL",
        /// "MSFT", "c_Price", "1") sets two entries. It writes into Data cast to a Dictionary, so
        /// it relies on RowData's Data being that type.
        /// </summary>
        static RowData Row(params string[] kv)
        {
            var row = new RowData();
            var data = (Dictionary<object, object>)row.Data;
            for (int i = 0; i < kv.Length; i += 2)
                data[kv[i]] = kv[i + 1];
            return row;
        }

        [Fact]
        public void StartShowsTitleAndDefaultList()
        {
            Open();
            Assert.Equal("ixtaroPRO Trade-Ideas Alert Manager (v20140830)", host.Do(() => host.Form.Text));
            // The default request list is help text: its first line is a ';' comment, and it
            // describes the +/-name,URL form.
            Assert.StartsWith(";", host.Do(() => Control<TextBox>("textBox1").Text));
            Assert.Contains("+/-name,URL", host.Do(() => Control<TextBox>("textBox1").Text));

            // An assembly other than zlib that the runtime can't find is left to it: no box, no exit.
            host.Post(() => { try { System.Reflection.Assembly.Load("tiMngr.resources, Version=0.0.0.0, Culture=de-DE, PublicKeyToken=null"); } catch (FileNotFoundException) { } });
            // With a timeout, CloseMessageBox gives null when no box appeared in that time. Null
            // here therefore means no box was shown.
            Assert.Null(host.CloseMessageBox(1000));
            Assert.True(host.Do(() => host.Form.Visible));
        }

        /// <summary>
        /// timeout ends xdotool after 30 seconds if no window ever matches, instead of hanging the
        /// test. Any nonzero exit, including timeout's, fails the test.
        /// </summary>
        static void Xdotool(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void SecondCopyShowsAlreadyActiveAndEnds()
        {
            // Launches the app through the launch script four directories up from the working
            // directory, as a separate process rather than in the FormHost.
            var start = new ProcessStartInfo("bash", Path.GetFullPath("../../../../start-tiMngr.sh")) { UseShellExecute = false };
            Process first = Process.Start(start);
            try
            {
                // --sync blocks until the first copy's main window is visible, so the second copy
                // starts only once the first is up.
                Xdotool("search --sync --onlyvisible --name \"Alert Manager \\(v20140830\\)\"");
                using (Process second = Process.Start(start))
                {
                    // Its notice box, captioned tiMngr, is closed as a user would close it.
                    Xdotool("search --sync --onlyvisible --name ^tiMngr$ windowactivate --sync %1 key Return");
                    // A second copy that did not end is killed so it does not outlive the test.
                    // ended is asserted afterwards, so the failure is still reported.
                    bool ended = second.WaitForExit(20000);
                    if (!ended)
                        second.Kill();
                    Assert.True(ended);
                }
                // The second copy's exit must not take the first one down.
                Assert.False(first.HasExited);
            }
            finally
            {
                // The first copy is killed whether the test passed or not.
                first.Kill();
            }
        }

        [Fact]
        public void SettingsLoadOnActivationAndSaveOnLoginAndClose()
        {
            // Settings are key=value lines joined by CRLF. Each alert= line becomes one line of
            // the request box, keeping a leading + as written.
            File.WriteAllText(Cfg, "userid=Trader1\r\npwrd=Secret\r\nwintop=40\r\nwinleft=30\r\nwinwidth=500\r\nlogalerts=1\r\nalert=+Gap,WN=Gap+Up&show0=Symbol\r\nalert=Low,WN=Lows&show0=Symbol\r\n");
            Open();
            // Values are filled in after Open returns, so the test polls for the user name instead
            // of reading it at once.
            host.WaitFor(() => Control<TextBox>("usernameTextBox").Text == "Trader1");
            Assert.Equal("Secret", host.Do(() => Control<TextBox>("passwordTextBox").Text));
            // The X server may report the form's first size after the width is set; it settles on the set one.
            host.WaitFor(() => host.Form.Width == 500);
            Assert.True(host.Do(() => Control<CheckBox>("logAlertsBox").Checked));
            // The text box's line breaks are normalized to CRLF so the comparison holds whatever
            // Environment.NewLine is.
            Assert.Equal("+Gap,WN=Gap+Up&show0=Symbol\r\nLow,WN=Lows&show0=Symbol\r\n", host.Do(() => Control<TextBox>("textBox1").Text).Replace(Environment.NewLine, "\r\n"));

            // Loading alone writes nothing back; a change is written on LOGIN.
            File.Delete(Cfg);
            // Nothing has changed yet, so this LOGIN must not recreate the deleted file.
            Login();
            Assert.False(File.Exists(Cfg));
            SetText("usernameTextBox", "Trader2");
            Login();
            // After one field changed, the whole set is written, including unchanged values such
            // as the width and the alert lines.
            string[] saved = File.ReadAllLines(Cfg);
            Assert.Contains("userid=Trader2", saved);
            Assert.Contains("logalerts=1", saved);
            Assert.Contains("winwidth=500", saved);
            Assert.Contains("alert=Low,WN=Lows&show0=Symbol", saved);

            // Closed while minimized, the window saves where it stood; the password is saved encrypted.
            SetText("passwordTextBox", "Other");
            // Bounds are read while the window is still normal. The saved top and left must match
            // these, not the minimized window's position.
            Rectangle shown = host.Do(() => host.Form.Bounds);
            host.Do(() => host.Form.WindowState = FormWindowState.Minimized);
            // Disposing the host closes the form, and that is when the settings are written. Open
            // below replaces host, so the test's Dispose closes the new form.
            host.Dispose();
            saved = File.ReadAllLines(Cfg);
            Assert.Contains("wintop=" + shown.Top, saved);
            Assert.Contains("winleft=" + shown.Left, saved);
            Assert.Contains(saved, l => l.StartsWith("pwrd="));
            Assert.DoesNotContain(saved, l => l.Contains("Other"));
            Open();
            // No saved line contains the plain password, yet the reopened form shows it. So the
            // saved pwrd value must decode back to it.
            host.WaitFor(() => Control<TextBox>("passwordTextBox").Text == "Other");
        }

        [Fact]
        public void LoginStartsOneStreamPerLine()
        {
            Open();
            SetText("textBox1", "; comment\r\n+Gap Up,http://www.trade-ideas.com/View.php?O=1&show0=Symbol&show1=D_Name&WN=Gap+Up\r\nLows,WN=New%20Lows&show2=Vol&show3=Price\r\n");
            Login();
            List<StreamingAlerts> streams = Streams().ToList();
            Assert.Equal(2, streams.Count);
            // This request asked for no Price, so show2=Price is appended, after its show0 and
            // show1. The WindowName shows Gap+Up with the + read as a space.
            Assert.Equal("O=1&show0=Symbol&show1=D_Name&WN=2: Gap+Up&show2=Price", streams[0].Request);
            Assert.Equal("2: Gap Up", streams[0].WindowName);
            // A request that already asks for Price is left as it is.
            Assert.Equal("WN=3: New%20Lows&show2=Vol&show3=Price", streams[1].Request);
            Assert.True(streams.All(st => st.Running));
            // The newest list entry carries a time prefix, so only its end is compared.
            Assert.EndsWith(": Connecting to Trade-Ideas with 2 stream requests!", List()[0]);
            Assert.Equal("Status: Connected to server.trade-ideas.com:443", host.Do(() => Control<Label>("statusLabel").Text));

            // A second LOGIN stops the old streams and starts them again.
            Login();
            // streams still holds the old objects from the snapshot. Streams() now returns the
            // newly started ones.
            Assert.False(streams[0].Running);
            Assert.Equal(2, Streams().Count);
        }

        [Fact]
        public void LoginRejectsLineWithoutCommaAndWarnsOnRepeatedName()
        {
            Open();
            // A request without WN takes it from the name before the comma, so both Gap lines ask
            // for WN=Gap and row 2 draws the warning. Row 3 has no comma at all.
            SetText("textBox1", "Gap,show0=Symbol\r\nGap,show0=Symbol\r\nno comma here\r\nLast,show0=Symbol\r\n");
            // LOGIN is posted rather than run with Do because it shows modal boxes. These block
            // the UI thread until CloseMessageBox closes them in the order they appear.
            host.Post(Login);
            string warning = host.CloseMessageBox();
            Assert.StartsWith("rowNumber 2: \"WN=Gap\"", warning);
            Assert.Contains("Must Have a Unique \"WN\" WindowID!", warning);
            string format = host.CloseMessageBox();
            Assert.StartsWith("rowNumber 3: \"no comma here\"", format);
            Assert.Contains("Invalid Request Format!", format);
            // The login stops at the bad line: the two streams before it run, no more start.
            host.WaitFor(() => Streams().Count == 2 && !host.Form.Controls.OfType<Form>().Any());
            // No "Connecting" entry is expected once a line was rejected.
            Assert.DoesNotContain(List(), l => l.Contains("Connecting"));
        }

        [Fact]
        public void AlertsBecomeListRowsAndAreLogged()
        {
            Open();
            // Logging is switched on before LOGIN so the first alert is written to the log file.
            host.Do(() => Control<CheckBox>("logAlertsBox").Checked = true);
            SetText("textBox1", "+Gap Up,WN=Gap+Up&show0=Symbol\r\n-Fade,WN=Fade&show0=Symbol\r\n");
            Login();
            List<StreamingAlerts> streams = Streams();

            // Expected results for this row: vol 2500000000 shows as 2.50B, float 3400000 as
            // 3.40M, and avg 25000 as 25.00T. The description "gap UP by 2%. big" becomes "Gap Up
            // By 2%, Big". The "+Gap Up" name becomes "GapUp+" with (PL).
            streams[0].RaiseStreamingAlertsData(new List<RowData> {
                Row("SYMBOL", "MSFT", "c_Price", "10.5", "DESCRIPTION", "gap UP by 2%. big", "TIME", "x", "c_Vol", "2500000000", "c_tf", "12", "c_Float", "3400000", "c_Avg", "25000") });
            host.WaitFor(() => Control<Label>("alertCountLabel").Text == "Alerts: 1");
            string row = List()[0];
            Assert.Matches(@"^MSFT \(\d+/\d\d, \d+:\d\d:\d\d, 10\.5\): API; GapUp\+, Gap Up By 2%, Big, vol:2\.50B, titf:12, float:3\.40M, avg:25\.00T  \(PL\)  \[1: Gap Up\]$", row);
            Assert.Equal("Messages: 1", host.Do(() => Control<Label>("messageCountLabel").Text));
            DateTime est = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"));
            // The log file is named by the current date in US Eastern time, so the test converts
            // UTC the same way to find it. Its last line is the newest entry.
            string log = File.ReadAllLines("/tymdata/logfiles/api" + est.ToString("yyyyMMdd") + ".log").Last();
            // The logged text is the list row without its trailing "[n: name]" window tag.
            Assert.Equal(row.Substring(0, row.IndexOf("  [")), log);

            // A short stream gets "-" and (PS).
            streams[1].RaiseStreamingAlertsData(new List<RowData> {
                Row("SYMBOL", "IBM", "c_Price", "99", "DESCRIPTION", "fading"),
                Row("SYMBOL", "OLD", "c_Price", "1", "DESCRIPTION", "old one", "HISTORICAL", "1"),
                Row("SYMBOL", "SPAM", "c_Price", "1", "DESCRIPTION", "see Trade-Ideas"),
                Row("SYMBOL", "NOP", "DESCRIPTION", "no price") });
            // Messages counts batches, not rows: four rows arrive here and the count only goes
            // from 1 to 2.
            host.WaitFor(() => Control<Label>("messageCountLabel").Text == "Messages: 2");
            string[] list = List();
            // A row without c_Price is still listed, with a warning prefix and ???.?? in place of
            // the price.
            Assert.Matches(@"^WARNING, NO PRICE: NOP \(.*, \?\?\?\.\?\?\): API; Fade-, No Price  \(PS\)  \[2: Fade\]$", list[0]);
            Assert.Matches(@"^IBM \(.*, 99\): API; Fade-, Fading  \(PS\)  \[2: Fade\]$", list[1]);
            // The historical row and the row whose description names the alert service are
            // dropped.
            Assert.DoesNotContain(list, l => l.Contains("OLD") || l.Contains("SPAM"));
            // Only IBM adds to the count: it goes from 1 to 2 though NOP was also listed.
            Assert.Equal("Alerts: 2", host.Do(() => Control<Label>("alertCountLabel").Text));

            // Historical rows show only with showHistorical checked.
            host.Do(() => Control<CheckBox>("historicalBox").Checked = true);
            streams[1].RaiseStreamingAlertsData(new List<RowData> { Row("SYMBOL", "OLD", "c_Price", "1", "DESCRIPTION", "old one", "HISTORICAL", "1") });
            host.WaitFor(() => Control<Label>("alertCountLabel").Text == "Alerts: 3");
            // With historical rows shown, the description is prefixed with "HISTORICAL; ".
            Assert.Contains("API; Fade-, HISTORICAL; Old One  (PS)", List()[0]);
        }

        [Fact]
        public void StatusPingAndPreviewAreShown()
        {
            Open();
            // Connection is static on the form class, so events raised on it reach the open form.
            ConnectionMaster connection = tiMngr.Form1.Connection;
            connection.PingManager.RaisePingUpdate(TimeSpan.FromMilliseconds(42));
            connection.ConnectionBase.RaiseConnectionStatusUpdate("Connecting");
            connection.ConnectionBase.RaisePreview(true, System.Text.Encoding.ASCII.GetBytes("hello"));
            host.WaitFor(() => Control<Label>("pingLabel").Text == "Ping: 42ms");
            host.WaitFor(() => Control<Label>("statusLabel").Text == "Status: Connecting");
            // The preview shows the GoodMessage flag and, on the next line, the message bytes as
            // text.
            host.WaitFor(() => Control<TextBox>("previewTextBox").Text == "GoodMessage: True" + Environment.NewLine + "hello");

            connection.ConnectionBase.RaisePreview(true, System.Text.Encoding.ASCII.GetBytes("logged in as another user"));
            // A preview whose text says it was logged in as another user makes the form show this
            // box. CloseMessageBox returns its text.
            Assert.Equal("Trade-Ideas Disconnected!  [AnotherUser]", host.CloseMessageBox());
        }

        [Fact]
        public void StopEndsTheStreams()
        {
            Open();
            // STOP does nothing before the account is Good.
            host.Do(() => Control<Button>("stopBtn").PerformClick());
            // STOP before login adds nothing to the list.
            Assert.Empty(List());

            SetText("textBox1", "Gap,show0=Symbol\r\n");
            Login();
            StreamingAlerts stream = Streams()[0];
            // The preview box turning light green is taken here as the account having become Good,
            // so STOP is clicked only after it.
            host.WaitFor(() => Control<TextBox>("previewTextBox").BackColor == Color.LightGreen);
            host.Do(() => Control<Button>("stopBtn").PerformClick());
            Assert.EndsWith(": Closing Connection to Trade-Ideas", List()[0]);
            Assert.Equal("Status: STOPPED", host.Do(() => Control<Label>("statusLabel").Text));
            Assert.False(stream.Running);
            stream.RaiseStreamingAlertsData(new List<RowData> { Row("SYMBOL", "MSFT", "c_Price", "1", "DESCRIPTION", "x") });
            // Data raised on the stopped stream is no longer counted.
            Assert.Equal("Messages: 0", host.Do(() => Control<Label>("messageCountLabel").Text));
            // STOP also ends the login, so the account status returns to None.
            Assert.Equal("None", tiMngr.Form1.Connection.LoginManager.AccountStatus.ToString());
        }

        [DllImport("user32.dll")]
        static extern uint RegisterWindowMessage(string lpString);

        [Fact]
        public void CompanionLinkTurnsTheListGreenAndForwardsAlerts()
        {
            Open();
            ListBox list = Control<ListBox>("resultsTextBox");
            // No companion window answers the handshake, so the link stays down.
            host.WaitFor(() => host.Field<long>("TYMOkayTm") != 0);
            Assert.Equal(Color.Yellow, host.Do(() => list.BackColor));

            uint status = RegisterWindowMessage("WM_TYMTRDRSTATUS");
            // Calls the protected WndProc directly with the registered status message, as if the
            // companion had answered. The handle is read on the form's thread.
            host.Call("WndProc", Message.Create(host.Do(() => host.Form.Handle), (int)status, IntPtr.Zero, IntPtr.Zero));
            Assert.EndsWith(": ixtaroPRO Link Established!", List()[0]);
            host.WaitFor(() => list.BackColor == Color.LightGreen);

            SetText("textBox1", "Gap,show0=Symbol\r\n");
            Login();
            // A 600-character description must still yield a counted alert while the link is up.
            Streams()[0].RaiseStreamingAlertsData(new List<RowData> { Row("SYMBOL", "MSFT", "c_Price", "1", "DESCRIPTION", new string('x', 600)) });
            host.WaitFor(() => Control<Label>("alertCountLabel").Text == "Alerts: 1");
        }
    }
}
