/*
 * Reads a list of alert lines, each an optional sign, a name, a comma and a request, and opens one
 * streaming alert subscription per usable line through the shared ConnectionMaster. Each incoming
 * row is formatted into one text line, which is shown newest-first in the list box and, depending
 * on settings, appended to a daily log and forwarded to another local window. Forwarding uses
 * registered window messages: the timer sends this form's handle to the receiving window, WndProc
 * takes its status reply, and 15 seconds without a send or reply marks the link broken. The name
 * maps built at login are read back by the data handler to attach a direction and a display name.
 * Settings are read once, on first activation, and written on login and on close only after
 * something changed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TradeIdeas.TIProData;
using TradeIdeas.ServerConnection;
using System.Reflection;
using System.Diagnostics;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.IO;
using System.Globalization;
using System.Drawing;
using System.Security.Cryptography;

namespace tiMngr
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Stays true until the first Activated event reads the settings file; clearing it there
        /// stops later activations from reloading and overwriting the user's edits.
        /// </summary>
        private bool getSettings = true;
        /// <summary>
        /// Static so other code can reach it through the Connection property; created once in the
        /// constructor and reused for every login.
        /// </summary>
        private static ConnectionMaster _connectionMaster;
        public static ConnectionMaster Connection { get { return _connectionMaster; } }

        /// <summary>
        /// Holds one subscription per request line started at login; every entry is stopped and the
        /// list cleared on each new login and on STOP.
        /// </summary>
        private List<StreamingAlerts> _streamingAlerts = new List<StreamingAlerts>();
        /// <summary>
        /// Last message text built by the Preview handler; the timer copies it into previewTextBox
        /// every 200 ms, so the box can lag by one tick.
        /// </summary>
        private string messagePreview;
        CultureInfo usaFmt = new CultureInfo("en-US");
        /// <summary>
        /// Every timestamp that is shown, logged or forwarded is converted from UTC into this zone;
        /// FindSystemTimeZoneById throws if the id is not known on the machine, which fails
        /// construction of the form.
        /// </summary>
        public TimeZoneInfo estTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

        /// <summary>
        /// Key is the lower-cased stream window name; value is +1, -1 or 0 from the sign at the
        /// start of the line. The data handler looks up the lower-cased WindowName of the source
        /// stream here.
        /// </summary>
        private Dictionary<string, int> streamNames = new Dictionary<string, int>();
        /// <summary>
        /// Same keys as streamNames; the value is the name typed before the comma, without its
        /// sign, as it was entered. The data handler shows it in place of the window name.
        /// </summary>
        private Dictionary<string, string> altStreamNames = new Dictionary<string, string>();
        /// <summary>
        /// Set by edits to the credentials or alert list, by the log checkbox and by moves while
        /// visible; cleared after settings load. SaveSettings writes nothing while it is false.
        /// </summary>
        private bool userInfoChanged;

        /// <summary>
        /// Both ids are registered by name in the constructor; the sender and WndProc compare
        /// against these values.
        /// </summary>
        private uint WM_TYMTRDRREQ;
        private uint WM_TYMTRDRSTATUS;
        /// <summary>
        /// The fixed value 7 is sent as wParam along with the handle, and its text "7" starts every
        /// forwarded string.
        /// </summary>
        private IntPtr tymAPIslot = new IntPtr(7);
        /// <summary>
        /// Stopwatch milliseconds of the last handle send or status reply. Zero means neither has
        /// happened yet, which makes the first timer tick send the handle.
        /// </summary>
        private long TYMOkayTm;
        /// <summary>
        /// True from the first status reply until the timer sees 15 s pass with no send or reply;
        /// alerts are forwarded only while it is true.
        /// </summary>
        private bool TYMOkay;
        /// <summary>
        /// Started at construction and used only for elapsed times, so changes to the wall clock do
        /// not affect the 15 s link timeout.
        /// </summary>
        private Stopwatch myStopWatch = Stopwatch.StartNew();
        private bool TymFirstInit;
        private AppDomain currentDomain = AppDomain.CurrentDomain;

        /// <summary>
        /// InitializeComponent runs first so the controls exist before anything touches them. The
        /// single-copy check comes before any connection is made.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            
            //check for more than one copy running...
            Process[] sameName = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
            // GetProcessesByName includes this process, so a count above one means another copy
            // with the same file name is running. The message blocks for up to 2.5 s, and Kill
            // then ends the process at once; FormClosed does not run, so no settings are saved.
            if (sameName.Length > 1)
            {
                Form1.AutoClosingMessageBox.Show("ixtaroPRO Trade-Ideas Alert Manager Already Active!", "tiMngr", 2500);
                Process.GetCurrentProcess().Kill();
            }

            // Hooked before the connection library is first used, so any assembly the runtime
            // cannot find goes through currentDomain_AssemblyResolve.
            currentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
 
            _connectionMaster = new ConnectionMaster(null);
            // The handlers are attached once here. Login only swaps credentials, factory and
            // streams, so they stay wired across repeated logins.
            _connectionMaster.PingManager.PingUpdate += new PingUpdate(_pingManager_PingUpdate);

            _connectionMaster.LoginManager.AccountStatusUpdate += new AccountStatusUpdate(_LoginManager_AccountStatus);
            _connectionMaster.ConnectionBase.Preview += new Preview(_ConnectionBase_Preview);
            _connectionMaster.ConnectionBase.ConnectionStatusUpdate += new ConnectionStatusUpdate(_ConnectionBase_ConnectionStatusUpdate);

            this.Text = "ixtaroPRO Trade-Ideas Alert Manager (v20140830)";
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            ToolTip toolTip1 = new ToolTip();
            toolTip1.SetToolTip(this.usernameTextBox, "case-sensitive Trade-Ideas username");
            toolTip1.SetToolTip(this.passwordTextBox, "case-sensitive Trade-Ideas password");

            // The ids are stored for WndProc and for the two senders; the window cannot match any
            // status message before this point.
            WM_TYMTRDRREQ = Win32Api.RegisterWindowMessage("WM_TYMTRDRREQ");
            WM_TYMTRDRSTATUS = Win32Api.RegisterWindowMessage("WM_TYMTRDRSTATUS");
        }

        /// <summary>
        /// Inclusive comparison: 1.000 and 1.004 with precision 0.005 gives a difference of 0.004,
        /// so it returns true.
        /// </summary>
        public bool AlmostEquals(double double1, double double2, double precision)
        {
            return (Math.Abs(double1 - double2) <= precision);
        }

        /// <summary>
        /// Finds the receiving window by class name and sends this form's handle in lParam, with
        /// the slot value in wParam. It then stamps TYMOkayTm, so a missing reply triggers the next
        /// attempt only after another 15 s.
        /// </summary>
        private void SendTYMHandle(IntPtr WinHndl)
        {
          IntPtr TYMhwnd = Win32Api.FindWindow("TymTrdrMain", null);

          Win32Api.SendMessage(TYMhwnd, WM_TYMTRDRREQ, tymAPIslot, WinHndl);
          TYMOkayTm = myStopWatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// A window message carries only two integers, so the text goes through global atoms: each
        /// piece is added, its atom number is sent, and the atom is deleted once the synchronous
        /// SendMessage returns. An empty string sends nothing.
        /// </summary>
        private void SendTYMRequest(string MsgS)
        {
            if (MsgS.Equals(""))
            {
                return;
            }

            IntPtr TYMhwnd = Win32Api.FindWindow("TymTrdrMain", null);
            ushort AtomNum;

            // An atom string holds at most 255 characters, so the text goes in pieces of 250.
            // Every piece starts with "7", and every piece except the last ends with the character
            // of code 1. For example, 600 characters are sent as 250, 250 and 100.
            while (MsgS.Length > 250)
            {
                AtomNum = Win32Api.GlobalAddAtom(tymAPIslot.ToString() + MsgS.Substring(0, 250) + Convert.ToChar(1));
                MsgS = MsgS.Substring(250);
                // MsgS has already been cut before this check, so a failed add returns with the
                // current piece and everything after it unsent.
                if (AtomNum == 0)
                {
                    return;
                }
                Win32Api.SendMessage(TYMhwnd, WM_TYMTRDRREQ, new IntPtr(0), new IntPtr(AtomNum));
                Win32Api.GlobalDeleteAtom(AtomNum);
            }

            AtomNum = Win32Api.GlobalAddAtom(tymAPIslot.ToString() + MsgS);
            if (AtomNum == 0)
            {
                return;
            }

            Win32Api.SendMessage(TYMhwnd, WM_TYMTRDRREQ, new IntPtr(0), new IntPtr(AtomNum));
            Win32Api.GlobalDeleteAtom(AtomNum);
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // This is the receiving window's reply to the handle. Only the first reply after a
            // break is logged; every reply refreshes the timestamp. The message is handled here
            // and not passed to the base class.
            if (m.Msg == WM_TYMTRDRSTATUS)
            {
                if (!TYMOkay)
                {
                    DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estTimeZoneInfo);
                    string timeS = String.Format("{0:M/dd, H:mm:ss}", timeNow);
                    resultsTextBox.Items.Insert(0, timeS + ": ixtaroPRO Link Established!");
                }
                TYMOkay = true;
                TYMOkayTm = myStopWatch.ElapsedMilliseconds;
                return;
            }
            base.WndProc(ref m);
        }

        private void SaveSettings()
        {
            // The file is written only after the user has changed a field, so a plain open and
            // close leaves it as it is. The window position and the list of lines are saved
            // together. The password is saved encrypted for this user of this machine.
            if (!userInfoChanged)
            { return; }

            // The password is stored as Base64 of the CurrentUser DataProtection output;
            // Form1_Activated reverses this, or falls back to the raw text if decoding fails.
            string settings = 
                "userid=" + usernameTextBox.Text + Environment.NewLine +
                "pwrd=" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(passwordTextBox.Text), null, DataProtectionScope.CurrentUser)) + Environment.NewLine;

            string logOnOff;
            if (logAlertsBox.Checked )
            { logOnOff = "1"; }
            else
            { logOnOff = "0"; }

            // A minimized or maximized window saves the bounds it goes back to.
            Rectangle winBounds = (this.WindowState == FormWindowState.Normal) ? this.Bounds : this.RestoreBounds;
            // Only top, left and width are written; height is not, and Form1_Activated restores
            // just these three.
            settings = 
                settings + "wintop=" + winBounds.Top.ToString() + Environment.NewLine+
                "winleft=" + winBounds.Left.ToString() + Environment.NewLine +
                "winwidth=" + winBounds.Width.ToString() + Environment.NewLine;
            settings +=
                "logalerts=" + logOnOff + Environment.NewLine;
            string line;
            // Each non-empty line is saved as an "alert=" entry after dropping carriage returns,
            // outer spaces and square brackets. Lines starting with ";" are kept here even though
            // login skips them, so commented-out lines survive a restart.
            foreach (string xLine in textBox1.Text.Split('\n'))
            {
                line = xLine;
                line = line.Replace("\r", String.Empty).Trim();
                line = line.Replace("[", String.Empty);
                line = line.Replace("]", String.Empty);
                if (!line.Equals(""))
                {
                    settings =
                        settings + "alert=" + line + Environment.NewLine;
                }
            }

            // The whole file is rewritten each time. ASCII encoding turns any non-ASCII character
            // into '?', and a missing folder makes WriteAllText throw out of the login click or
            // the close handler.
            System.IO.File.WriteAllText(@"\tymdata\tiMngr.cfg", settings, Encoding.ASCII);
        }

        /// <summary>
        /// Appends a Price column unless the request already asks for one. The backward scan finds
        /// the rightmost '=' that has a digit before it and gathers the digits in front of it as
        /// the column number. For "...&amp;show1=Sym", showNum is "1" and "&amp;show2=Price" is
        /// appended. With no such '=', the request is returned unchanged. A number above 32767
        /// makes Convert.ToInt16 throw.
        /// </summary>
        private string AddPriceFieldToReq(string request)
        {
                if (request.Contains("=Price"))
                { return(request); }
                int i = request.Length - 1;
                string showNum = "";
                for (; i > 1; i--)
                {
                    if (!showNum.Equals(""))
                    {
                        if (!Char.IsNumber(request[i - 1]))
                            break;
                        showNum = request[i - 1] + showNum;
                    }
                    if ((request[i]).Equals('=') && Char.IsNumber(request[i - 1]))
                    {
                        showNum = request[i - 1].ToString();
                    }
                }
                if (!showNum.Equals(""))
                    request = request + "&show" + (Convert.ToInt16(showNum) + 1).ToString() + "=Price";

            return (request);
        }

        private void loginButton_Click(object sender, EventArgs e)
        {
            // Settings are saved first, so the lines and credentials used for this login are on
            // disk even if parsing below stops early.
            SaveSettings();

            // Credentials and the connection factory are set only before the first login or after
            // the server reports the account as taken by another user; otherwise the current
            // session is kept and only the streams are replaced.
            if ( (_connectionMaster.LoginManager.Username == null) || 
                (_connectionMaster.LoginManager.AccountStatus.ToString().Equals("AnotherUser")) )
            {
                _connectionMaster.LoginManager.LogOut();
                _connectionMaster.LoginManager.Username = usernameTextBox.Text;
                _connectionMaster.LoginManager.Password = passwordTextBox.Text;

                _connectionMaster.ConnectionBase.ConnectionFactory = new TradeIdeas.ServerConnection.TcpIpConnectionFactory("server.trade-ideas.com", 443);
            }

            // All old subscriptions and name maps are dropped before parsing, so duplicate-name
            // checks apply only within this login.
            if (_streamingAlerts != null)
            {
                foreach (StreamingAlerts sa in _streamingAlerts)
                {
                    sa.Stop();
                }
            }
            _streamingAlerts.Clear();
            streamNames.Clear();
            altStreamNames.Clear();

            string request = "";
            int rowNumber = 0;
            int commaIdx = 0;
            int direction = 0;
            string alertName = "";

            foreach (string xLine in textBox1.Text.Split('\n'))
              {
                    // The count includes skipped and blank lines, so row numbers in messages and
                    // in WN values match line positions in the editor.
                    rowNumber++;
                    request = xLine;
                    // The ";" test runs before trimming, so a line with spaces before its ";" is
                    // not skipped.
                    if (!request.StartsWith(";"))
                    {
                        // Removes carriage returns, brackets, quotes and the view-page prefix, so
                        // a pasted link is cut down to its query string.
                        request = request.Replace("\r", String.Empty).Trim();
                        request = request.Replace("[", String.Empty);
                        request = request.Replace("]", String.Empty);
                        request = request.Replace("\"", String.Empty);
                        request = request.Replace("http://www.trade-ideas.com/View.php?", String.Empty);

                        if (!request.Equals(""))
                        {
                            commaIdx = request.IndexOf(',');
                            // A line with no comma stops the whole login after a 25 s message;
                            // streams already started from earlier lines keep running.
                            if (commaIdx == -1)
                            {
                                Form1.AutoClosingMessageBox.Show("rowNumber " + rowNumber.ToString() + ": \"" + request +
                                    "\"\n\nInvalid Request Format! Should be: \"+/-name,URL\" or \"name,URL\", where \"name\" is the ixtaroPRO Alert Name (+/-), and \"URL\" is the Trade-Ideas Alert URL to use!",
                                    "tiMngr", 25000);
                                return;
                            }
                            alertName = request.Substring(0, commaIdx);

                            // A leading "+" gives +1 and "-" gives -1, and the sign is removed;
                            // the data handler turns these into "+"/"(PL)" and "-"/"(PS)".
                            direction = 0;
                            if (alertName.StartsWith("+"))
                            {
                                direction = 1;
                                alertName = alertName.Substring(1);
                            }
                            else if (alertName.StartsWith("-"))
                            {
                                direction = -1;
                                alertName = alertName.Substring(1);
                            }
                            string listedName = alertName;

                            // A line with an empty name adds no map entry, but its request is
                            // still started below.
                            if (!alertName.Equals(""))
                            {
                                // The row number is inserted into the WN value, and the key is
                                // rebuilt from that value, read up to the next '&', with '+'
                                // turned into a space and the text URL-decoded. On row 3,
                                // "WN=Big+Gap&..." becomes "WN=3: Big+Gap&...", and the key is "3:
                                // big gap". Without WN=, the key is the typed name.
                                int wnIdx = request.IndexOf("WN=");
                                if (wnIdx > 0)
                                {
                                    request = request.Insert(wnIdx + 3, rowNumber.ToString() + ": ");
                                    alertName = "";
                                    wnIdx = wnIdx + 3;
                                    for (; (wnIdx < request.Length) && (request.Substring(wnIdx, 1) != "&"); wnIdx++)
                                    {
                                        alertName = alertName + request.Substring(wnIdx, 1).Replace("+", " ");
                                    }
                                    alertName = Uri.UnescapeDataString(alertName);
                                }
                                try
                                {
                                    // Dictionary.Add throws on a duplicate key. The first entry is
                                    // kept, the message is shown, and the stream is still started;
                                    // if the first Add throws, the second never runs.
                                    streamNames.Add(alertName.ToLower(), direction);
                                    altStreamNames.Add(alertName.ToLower(), listedName);
                                }
                                catch (Exception ex)
                                {
                                    Form1.AutoClosingMessageBox.Show("rowNumber " + rowNumber.ToString() + 
                                        ": \"WN=" + alertName + "\"\n\nEach Trade-Ideas Alert Must Have a Unique \"WN\" WindowID!\n\n" +
                                        ex.ToString(), "tiMngr", 25000);
                                }
                            }
                            // Drops the "name," prefix so only the request itself goes to the
                            // server.
                            request = request.Substring(commaIdx + 1);
                        }

                        if (!request.Equals(""))
                        {
                            // Each stream gets both handlers before Start, so its first data
                            // reaches _streamingAlerts_StreamingAlertsData; Count - 1 is the
                            // stream just added.
                            request = AddPriceFieldToReq(request);
                            _streamingAlerts.Add(Connection.StreamingAlertsManager.GetAlerts(request));
                            _streamingAlerts[_streamingAlerts.Count - 1].StreamingAlertsData += new StreamingAlertsData(_streamingAlerts_StreamingAlertsData);
                            _streamingAlerts[_streamingAlerts.Count - 1].StreamingAlertsConfig += new StreamingAlertsConfig(_streamingAlerts_StreamingAlertsConfig);
                            _streamingAlerts[_streamingAlerts.Count - 1].Start();
                        }
                    }
              }
            DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estTimeZoneInfo);
            string timeS = String.Format("{0:M/dd, H:mm:ss}", timeNow);
            resultsTextBox.Items.Insert(0, timeS + ": Connecting to Trade-Ideas with " + _streamingAlerts.Count.ToString() + " stream requests!");
        }
        
        private void alertWindowButton_Click(object sender, EventArgs e)
        {
            // A new form is opened on each click and is not kept in a field.
            AlertsForm alertform = new AlertsForm();
            alertform.Show();
        }

        private void _pingManager_PingUpdate(TimeSpan ping)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => _pingManager_PingUpdate(ping))); 
                return;
            }
            // Convert.ToInt32 rounds to the nearest whole number, so 42.6 ms shows as "Ping:
            // 43ms".
            pingLabel.Text = "Ping: " + Convert.ToInt32(ping.TotalMilliseconds).ToString() + "ms";
        }

        private void _LoginManager_AccountStatus(LoginManager source, AccountStatusArgs args)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => _LoginManager_AccountStatus(source, args) ));
                return;
            }
        }

        private void _ConnectionBase_Preview(ConnectionBase source, PreviewArgs args)
        {
            if (this.InvokeRequired) 
            {
                BeginInvoke(new MethodInvoker(() => _ConnectionBase_Preview(source, args)));
                return;
            }
            // The body is decoded as ASCII only when the message is good; otherwise the preview
            // holds just the status line.
            this.messagePreview = 
            "GoodMessage: " + args.goodMessage.ToString()+Environment.NewLine;
            if (args.goodMessage)
            {
                this.messagePreview =
                    messagePreview + Encoding.ASCII.GetString(args.messageBody);
            }
            // The message box is modal and runs on the UI thread, so the handler waits there for
            // up to 25 s.
            if (this.messagePreview.Contains("another user"))
            {
                Form1.AutoClosingMessageBox.Show("Trade-Ideas Disconnected!  [AnotherUser]", "tiMngr", 25000);
            }
        }

        private void _ConnectionBase_ConnectionStatusUpdate(ConnectionBase source, ConnectionStatusCallbackArgs args)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => _ConnectionBase_ConnectionStatusUpdate(source, args)));
                return;
            }
            this.statusLabel.Text = "Status: " + args.message;
        }

        private void previewTimer_Tick(object sender, EventArgs e)
        {
            // Copied before the null check, so the preview updates even before any connection
            // exists.
            previewTextBox.Text = this.messagePreview; 
            if (_connectionMaster == null)
                return;

            // Runs when no handle has been sent yet, or when 15 s have passed since the last send
            // or reply. Because SendTYMHandle restamps the time, an unanswered link is retried
            // every 15 s.
            if ((TYMOkayTm == 0) || ((myStopWatch.ElapsedMilliseconds - TYMOkayTm) >= 15000))
            {
                TYMOkay = false;

                // The very first send, with the stamp still at zero, is not logged as a broken
                // link.
                if (TYMOkayTm != 0)
                {
                    DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estTimeZoneInfo);
                    string timeS = String.Format("{0:M/dd, H:mm:ss}", timeNow);
                    resultsTextBox.Items.Insert(0, timeS + ": ixtaroPRO Link Broken, attempting to reconnect!");
                }

                SendTYMHandle(this.Handle);
            }

            if (!TYMOkay)
                { resultsTextBox.BackColor = Color.Yellow; }
            else
                { resultsTextBox.BackColor = Color.LightGreen; }

            // Yellow until the account status reads "Good" and a username has been set.
            if (!_connectionMaster.LoginManager.AccountStatus.ToString().Equals("Good") ||
                (_connectionMaster.LoginManager.Username == null))
            {
                previewTextBox.BackColor = Color.Yellow;
            }
            else
            {
                previewTextBox.BackColor = Color.LightGreen;
            }

            // truncate recordSet box...
            while (resultsTextBox.Items.Count > 500)
            {
                resultsTextBox.Items.RemoveAt(resultsTextBox.Items.Count - 1);
            }
        }

        private void _streamingAlerts_StreamingAlertsConfig(StreamingAlerts source)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => _streamingAlerts_StreamingAlertsConfig(source)));
            }
        }

        /// <summary>
        /// Uppercases the first character and each character after whitespace, and lowercases all
        /// others: "NEW HIGH  today" becomes "New High  Today". Null throws; an empty string comes
        /// back as it is.
        /// </summary>
        public static string CapitalizeWords(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            if (value.Length == 0)
                return value;

            StringBuilder result = new StringBuilder(value);
            result[0] = char.ToUpper(result[0]);
            for (int i = 1; i < result.Length; ++i)
            {
                if (char.IsWhiteSpace(result[i - 1]))
                    result[i] = char.ToUpper(result[i]);
                else
                    result[i] = char.ToLower(result[i]);
            }
            return result.ToString();
        }

        /// <summary>
        /// Counts rows shown as complete alerts; rows with warnings are not counted.
        /// </summary>
        private int alertCount;
        /// <summary>
        /// Counts data callbacks, not rows; one batch of several rows adds one.
        /// </summary>
        private int messageCount;

        private void _streamingAlerts_StreamingAlertsData(List<RowData> data, StreamingAlerts source)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => _streamingAlerts_StreamingAlertsData(data, source)));
                return;
            }

            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");
            string wName = source.WindowName.ToLower();
            string dirSuffix = "";
            string dirSign = "";
            int direction = 0;
            string altName;

            if (this.streamNames.TryGetValue(wName, out direction))
            {
                if (direction > 0)
                {
                    dirSuffix = "  (PL)";
                    dirSign = "+";
                }
                else if (direction < 0)
                {
                    dirSuffix = "  (PS)";
                    dirSign = "-";
                }
            }

            // Replaces the window-name key with the name typed in the alert line, as it was
            // entered, when one was registered at login.
            if (this.altStreamNames.TryGetValue(wName, out altName))
            {
                wName = altName;
            }

            // A name with spaces is capitalized word by word and joined, so "big gap" becomes
            // "BigGap". The sign is appended to every name, which is what DrawItem's "+," and "-,"
            // checks find.
            if (wName.Contains(" "))
            {
                wName = (CapitalizeWords(wName)).Replace(" ", "") + dirSign;
            }
            else
            {
                wName = wName + dirSign;
            }

            this.messageCount++;
            messageCountLabel.Text = "Messages: " + this.messageCount;

            bool showRow;
            string fieldKey, fieldValue;
            string alertText;
            string extraFields = "";
            string symbol = "";
            string description = "";
            string price = "";
            bool histFlag = false;
            double number;

            foreach (RowData UpdatedRow in data)
            {
                // All per-row values reset here so a field missing from one row does not carry
                // over from the row before.
                showRow = true;

                extraFields = "";
                symbol = "";
                description = "";
                price = "";
                histFlag = false;

                foreach (KeyValuePair<object, object> kvp in ((Dictionary<object, object>)UpdatedRow.Data))
                {
                    fieldKey = kvp.Key.ToString();
                    fieldValue = kvp.Value.ToString();
                    switch (fieldKey)
                    {
                        case "ALT_DESCRIPTION":
                            break;
                        case "HISTORICAL":
                            // A historical row is hidden unless showHistorical is checked; when
                            // shown, its text gets a "HISTORICAL; " prefix.
                            if (fieldValue.Equals("1"))
                            {
                                histFlag = true;
                                if (!historicalBox.Checked)
                                {
                                    showRow = false;
                                }
                            }
                            break;
                        case "EXCHANGE":
                        case "ID":
                        case "TIME":
                        case "TYPE":
                            break;
                        case "SYMBOL":
                            symbol = fieldValue;
                            break;
                        case "c_D_Symbol":
                        case "four_digits":
                            break;
                        case "c_Price":
                            price = fieldValue;
                            break;
                        case "DESCRIPTION":
                            // An empty description, or one containing any of these markers, hides
                            // the row.
                            if (fieldValue.Equals("") || fieldValue.Contains(".com") || fieldValue.Contains("DEMO") ||
                                fieldValue.Contains("Trade-Ideas") || fieldValue.Contains("delayed"))
                            {
                                showRow = false;
                            }
                            if (showRow)
                            {
                                // Capitalizes, trims spaces and dots at both ends, collapses
                                // double spaces, tightens ": " to ":", turns ". " into ", " and
                                // removes apostrophes. "NEW HIGH. VOLUME: 2X." becomes "New High,
                                // Volume:2x".
                                description = CapitalizeWords(fieldValue);
                                description = description.Trim(new char[] { ' ', '.' }).Replace("  ", " ");
                                description = description.Replace(": ", ":").Replace(". ", ", ").Replace("'", "");
                            }
                            break;

                        default:
                            // Any other field is written as "key:value". The key is lower-cased
                            // with "c_" removed, and "tf", "vl" and "rs" get a "ti" prefix.
                            fieldKey = fieldKey.ToLower().Replace("c_", "");
                            if (fieldKey.Equals("tf") || fieldKey.Equals("vl") || fieldKey.Equals("rs"))
                            {
                                fieldKey = "ti"+fieldKey;
                            }

                            try
                            {
                                // A value that does not parse counts as 0, so it keeps its
                                // original text.
                                number = Convert.ToDouble(fieldValue);
                            }
                            catch (Exception)
                            {
                                number = 0;
                            }

                            // Large numbers are shortened: 2,500,000 becomes "2.50M" and 15,000
                            // becomes "15.00T". A value of 10,000 or less stays as it is.
                            if (number > 1000000000)
                            {
                                double scaled = number / 1000000000;
                                fieldValue = scaled.ToString("0.00")+"B";
                            }
                            else if (number > 1000000)
                            {
                                double scaled = number / 1000000;
                                fieldValue = scaled.ToString("0.00") + "M";
                            }
                            else if (number > 10000)
                            {
                                double scaled = number / 1000;
                                fieldValue = scaled.ToString("0.00") + "T";
                            }

                            extraFields = extraFields + ", " + fieldKey + ":" + fieldValue;
                            break;

                    }
                }

                // A full alert needs a symbol, a price and a description. The list line gets "
                // [WindowName]" added; the double-click view and DrawItem's navy colour rely on
                // that suffix. The forwarded and logged text leaves it out.
                if (showRow && !symbol.Equals("") &&
                    !price.Equals("") && !description.Equals(""))
                {
                    if (histFlag)
                    {
                        description = "HISTORICAL; " + description;
                    }
                    DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estTimeZoneInfo);
                    string timeS = String.Format("{0:M/dd, H:mm:ss}", timeNow);
                    alertText = symbol + " (" + timeS + ", " + price + "): " + "API; " + wName + ", " + description + extraFields + dirSuffix;
                    resultsTextBox.Items.Insert(0, alertText + "  [" + source.WindowName.ToString() + "]");
                    // Alerts are forwarded only while the link is up; nothing is queued for a
                    // later link.
                    if (TYMOkay)
                    {
                        SendTYMRequest("ALRT," + alertText);
                    }
                    if (logAlertsBox.Checked)
                    {
                        // The log file name uses the Eastern date, so one file covers one Eastern
                        // day.
                        string dateS = String.Format("{0:yyyyMMdd}", timeNow);
                        System.IO.File.AppendAllText(@"\tymdata\logfiles\api" + dateS + ".log", alertText + Environment.NewLine, Encoding.ASCII);
                    }
                    alertCount++;
                    alertCountLabel.Text = "Alerts: " + alertCount;
                }
                else if (showRow)
                {
                    DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estTimeZoneInfo);
                    string timeS = String.Format("{0:M/dd, H:mm:ss}", timeNow);
                    string warning = "";

                    if (symbol.Equals("")) 
                    {
                        warning = "WARNING, NO SYMBOL: ";
                        symbol = "???";
                    }
                    else if (price.Equals("")) 
                    { 
                        warning = "WARNING, NO PRICE: ";
                        price = "???.??";
                    }
                    else if (description.Equals(""))
                    { 
                        warning = "WARNING, NO DESCRIPTION: ";
                        description = "???";
                    }

                    alertText = warning + symbol + " (" + timeS + ", " + price + "): " + "API; " + wName + ", " + description + extraFields + dirSuffix;
                    alertText = alertText + "  [" + source.WindowName.ToString() + "]";
                    resultsTextBox.Items.Insert(0, alertText);
                }
            }
        }

        private void usernameTextBox_TextChanged(object sender, EventArgs e)
        {
            userInfoChanged = true;
        }

        private void passwordTextBox_TextChanged(object sender, EventArgs e)
        {
            userInfoChanged = true;
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            userInfoChanged = true;
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            SaveSettings();
        }

        private void Form1_Move(object sender, EventArgs e)
        {
            // The check keeps moves made before the form is shown from marking the settings as
            // changed.
            if ( this.Visible )
                userInfoChanged = true;
        }

        private void Form1_Activated(object sender, EventArgs e)
        {
            // Runs only on the first activation.
            if (!getSettings)
            { return; }
            getSettings = false;

            bool alertsRead = false;
            
            if (System.IO.File.Exists(@"\tymdata\tiMngr.cfg"))
            {
                string[] cfgLines = System.IO.File.ReadAllLines(@"\tymdata\tiMngr.cfg", Encoding.ASCII);

                foreach (string cfgLine in cfgLines)
                {
                    string lowerLine = cfgLine.ToLower();
                    // Keys are matched case-insensitively, and the value is everything after the
                    // first '='.
                    int equalidx = lowerLine.IndexOf('=');

                    if (lowerLine.StartsWith("userid="))
                    {
                        usernameTextBox.Text = cfgLine.Substring(equalidx + 1);
                    }
                    
                    if (lowerLine.StartsWith("pwrd="))
                    {
                        // A password saved before encryption is read as it stands.
                        try
                        { passwordTextBox.Text = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(cfgLine.Substring(equalidx + 1)), null, DataProtectionScope.CurrentUser)); }
                        catch (Exception)
                        { passwordTextBox.Text = cfgLine.Substring(equalidx + 1); }
                    }

                    if (lowerLine.StartsWith("wintop="))
                    {
                        // Convert.ToInt32 throws on a value that is not a number, which ends the
                        // loop; any lines after it are not read.
                        this.Top = Convert.ToInt32(cfgLine.Substring(equalidx + 1));
                    }

                    if (lowerLine.StartsWith("winleft="))
                    {
                        this.Left = Convert.ToInt32(cfgLine.Substring(equalidx + 1));
                    }

                    if (lowerLine.StartsWith("winwidth="))
                    {
                        this.Width = Convert.ToInt32(cfgLine.Substring(equalidx + 1));
                    }

                    if (lowerLine.StartsWith("logalerts="))
                    {
                        if (cfgLine.Substring(equalidx + 1).Equals("1"))
                            logAlertsBox.Checked = true;
                        else
                            logAlertsBox.Checked = false;
                    }
                    else
                    if (lowerLine.StartsWith("alert="))
                    {
                        // The first alert line clears the designer's default text, and later lines
                        // are appended in file order. With no alert lines in the file, the default
                        // list stays.
                        if (!alertsRead)
                        {
                            textBox1.Text = "";
                        }
                        alertsRead = true;
                        textBox1.Text = textBox1.Text + cfgLine.Substring(equalidx + 1) + Environment.NewLine;
                    }
                }
                // Setting the fields and the window position above raised change events; clearing
                // the flag afterwards means an unchanged session does not rewrite the file.
                userInfoChanged = false;
            }
        }

        private void stopBtn_Click(object sender, EventArgs e)
        {
            // Does nothing unless the account status reads "Good". The name maps are left in place
            // for the next login to clear.
            if (_connectionMaster.LoginManager.AccountStatus.ToString().Equals("Good"))
            {
                DateTime timeNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estTimeZoneInfo);
                string timeS = String.Format("{0:M/dd, H:mm:ss}", timeNow);
                resultsTextBox.Items.Insert(0, timeS + ": Closing Connection to Trade-Ideas");
                this.statusLabel.Text = "Status: STOPPED";

                if (_streamingAlerts != null)
                {
                    foreach (StreamingAlerts sa in _streamingAlerts)
                    {
                        sa.Stop();
                    }
                }
                _streamingAlerts.Clear();

                _connectionMaster.LoginManager.LogOut();
            }
        }

        private void resultsTextBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Moves the "  [WindowName]" suffix onto its own labelled line in the message box.
            if( resultsTextBox.SelectedItem != null)
                MessageBox.Show(resultsTextBox.SelectedItem.ToString().Replace("  [","\n\nstreamWindowName = [") );
        }

        private void resultsTextBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Index -1 is passed when the list is empty.
            if (e.Index == -1)
                return;
            // Define text colors and drawing brushes
            Brush myBrush = Brushes.Black;
            Font drawFont;
            // Paints with the list's own BackColor so the timer's yellow or green link colour
            // shows behind every item.
            using (SolidBrush backBrush = new SolidBrush(resultsTextBox.BackColor))
            { e.Graphics.FillRectangle(backBrush, e.Bounds); }

            // Draw Item       
            if (resultsTextBox.Items[e.Index].ToString().Contains("+,"))
            {
                myBrush = Brushes.Green;
                drawFont = new Font(e.Font, FontStyle.Bold);
            }
            else if (resultsTextBox.Items[e.Index].ToString().Contains("-,"))
            {
                myBrush = Brushes.Red;
                drawFont = new Font(e.Font, FontStyle.Bold);
            }
            else if (resultsTextBox.Items[e.Index].ToString().Contains(" ["))
            {
                myBrush = Brushes.Navy;
                drawFont = e.Font;
            }
            else
            {
                myBrush = Brushes.Black;
                drawFont = e.Font;
            }
            e.Graphics.DrawString(resultsTextBox.Items[e.Index].ToString(), drawFont, myBrush, e.Bounds, StringFormat.GenericDefault);
            // Only the bold font created above is disposed; e.Font belongs to the event.
            if (drawFont != e.Font)
            { drawFont.Dispose(); }

            // If the ListBox has focus, draw a focus rectangle around the selected item.
            if ((e.State & DrawItemState.Selected) != 0)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds);
            }
        }

        private void logAlertsBox_CheckedChanged(object sender, EventArgs e)
        {
            userInfoChanged = true;
        }

        /**
         * MessageBox that close automatically after a number of milliseconds.
         **/
        public class AutoClosingMessageBox
        {
            const int WM_CLOSE = 0x10;
            System.Threading.Timer _timeoutTimer;
            string _caption;
            [DllImport("user32.dll", SetLastError = true)]
            static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

            /// <summary>
            /// The one-shot timer must start before MessageBox.Show, because Show blocks until the
            /// box closes.
            /// </summary>
            AutoClosingMessageBox(string text, string caption, int timeout)
            {
                _caption = caption;
                _timeoutTimer = new System.Threading.Timer(OnTimerElapsed,
                    null, timeout, System.Threading.Timeout.Infinite);
                MessageBox.Show(text, caption);
            }

            public static void Show(string text, string caption, int timeout)
            {
                // The caller is blocked until the box closes, whether by the user or by the timer.
                new AutoClosingMessageBox(text, caption, timeout);
            }

            void OnTimerElapsed(object state)
            {
                // Runs on a thread-pool thread and looks up a top-level window by its caption
                // alone; WM_CLOSE then closes that window, and Show returns.
                IntPtr mbWnd = FindWindow(null, _caption);
                if (mbWnd != IntPtr.Zero)
                    SendMessage(mbWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                _timeoutTimer.Dispose();
            }
        }

        private Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            // Keeps the last path tried so the error message can name it.
            string asm_path = "";

            // Only zlib is looked up, first under \tymdata, then in the working folder. A zlib that
            // is found in neither shows an error and exits the application; any other assembly is
            // left to the runtime.
            if (assembly == null && args.Name.Contains("zlib"))
            {
                asm_path = @"\tymdata\zlib-ti.net.dll";
                try
                {
                    assembly = Assembly.LoadFrom(asm_path);
                }
                catch {; }
            }

            if (assembly == null && args.Name.Contains("zlib"))
            {
                asm_path = @".\zlib-ti.net.dll";
                try
                {
                    assembly = Assembly.LoadFrom(asm_path);
                }
                catch {; }
            }

            if (assembly == null && args.Name.Contains("zlib"))
            {
                // At this point the path is the working-folder one, quoted in the message.
                // Returning null after the error lets the runtime report its usual load failure.
                if (!asm_path.Equals(""))
                { asm_path = " \"" + asm_path + "\""; }

                MessageBox.Show("tiMngr: Cannot Find Required .NET Assembly"+asm_path+"!\n\n[" + args.Name + "]");
                Application.Exit();
                return null;
            }
            // Null for any assembly other than zlib, so the runtime handles those as usual.
            return assembly;
        }
    }
}
