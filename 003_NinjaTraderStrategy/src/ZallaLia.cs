/*
 * Runs a loopback TCP quote server inside a NinjaTrader strategy, turning the platform's depth and
 * trade events into comma-separated text lines for connected clients. A listener thread accepts
 * connections and starts one reader thread per client; readers only queue request strings into
 * clientReqs, and a 50 ms timer running on the status form's thread drains that queue, registers
 * subscriptions in HTreqs and sends snapshots. OnMarketDepth keeps a ten-row bid and ask ladder
 * per asset and marks which rows changed; on each tick the timer broadcasts those changes with
 * UpdateDOM, sends top-of-book lines with UpdateTopBooks and writes a heartbeat. Trades are pushed
 * straight from OnMarketData to depth subscribers. A small always-on-top form shows the latest
 * line and has a button that flattens the selected contract's position.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using System.Windows.Forms;
using System.Drawing;

using System.Net.Sockets;
using System.Threading;
using System.Collections;

using System.Timers;
#endregion

namespace NinjaTrader.Strategy
{
  [Description("ixtaroPRO NinjaTrader7 Quote/Exec Handler")]
  public class ZallaLia : Strategy
  {
    /// <summary>
    /// Sizes the two InstBidAskLast arrays below as 100 rows of three columns each.
    /// </summary>
    private const long maxAssets = 100;
    TcpListener  tcpListener;
    Thread       listenThread;

    /// <summary>
    /// Shared lookup filled by getSymbol and getNJTSymbol: a platform name such as "ES 09-16" maps
    /// to "ESU6", "ESU6" maps back to "ES 09-16", and a "bip:" key maps a contract name to its
    /// BarsArray index.
    /// </summary>
    Hashtable    HTsymb;
    /// <summary>
    /// Keyed by socket handle text: "&lt;handle&gt;," holds the TcpClient itself,
    /// "&lt;handle&gt;,b&lt;asset&gt;" marks a top-book subscription and
    /// "&lt;handle&gt;,m&lt;asset&gt;" a depth and trade subscription. Every sender finds the
    /// socket for a subscription by cutting the key at the comma and looking up "&lt;handle&gt;,".
    /// </summary>
    Hashtable    HTreqs;
    /// <summary>
    /// Short symbol to assetData; an entry exists only once OnMarketDepth has seen that instrument.
    /// </summary>
    Hashtable    HTadata;
    /// <summary>
    /// Assets whose ladders changed since the last timer tick; each is broadcast once per tick and
    /// the table is then emptied.
    /// </summary>
    Hashtable    HTupdates;

    /// <summary>
    /// Scratch line shared by UpdateTopBooks and OnMarketData; each overwrites it before use.
    /// </summary>
    public string message;
    private string version = "20160803";

    private double[,] InstBidAskLastPrc = new double[maxAssets, 3];
    private Int64[,] InstBidAskLastVol = new Int64[maxAssets, 3];

    private int   tcpPort      = 7110;
    private string assetList   = "";
    private string assetListAdj = "";
    private string exchList     = "";
    
    private System.Timers.Timer   myTimer = new System.Timers.Timer();

    /// <summary>
    /// Work queue from the socket threads to the timer, with entries
    /// "&lt;handle&gt;,&lt;request&gt;". The lowercase "exch" and "close" entries are added
    /// internally; client text is uppercased before it is queued, so a client cannot produce
    /// either. Always accessed under lock (clientReqs).
    /// </summary>
    private LinkedList<string>           clientReqs = new LinkedList<string>();
    /// <summary>
    /// Accepted clients waiting for their "exch" entry to be handled; the timer takes them from the
    /// front in the order they were queued.
    /// </summary>
    private LinkedList<TcpClient>        clientList = new LinkedList<TcpClient>();
  
    /// <summary>
    /// Used to stamp every outgoing line with Eastern time.
    /// </summary>
    TimeZoneInfo estTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    /// <summary>
    /// Date and time field of outgoing lines as "Mdd,Hmmss", refreshed at the start of each timer
    /// tick so all lines sent in one tick carry the same stamp; "0,0" is sent until the first tick.
    /// </summary>
    private string    loc_dtStr = "0,0";

    public long       lastConnectTm = 0;
    /// <summary>
    /// TickCount of the last lost-connection alert, limiting the message box to once a minute.
    /// </summary>
    public long       lastErrorTm   = 0;
    /// <summary>
    /// TickCount of the last "?" heartbeat.
    /// </summary>
    public long       lastLiveChkTm = 0;
    /// <summary>
    /// Throttles status label writes to one per 250 ms, shared by OnMarketData and UpdateDOM.
    /// </summary>
    public long       lastStatusTm  = 0;
    
    /// <summary>
    /// Set in OnTermination; the listener and reader loops test it to end.
    /// </summary>
    private  bool     stopAll = false;
    /// <summary>
    /// True while the modal lost-connection box is open, so a second status event does not open
    /// another.
    /// </summary>
    private  bool     showingErrorBox = false;
    
    /// <summary>
    /// Latest price and order feed states from OnConnectionStatus; top-book sends wait for the
    /// price feed to be connected.
    /// </summary>
    private ConnectionStatus   ntStatusP = ConnectionStatus.Disconnected;
    private ConnectionStatus   ntStatusO = ConnectionStatus.Disconnected;

    // Status panel objects
    private Form       frmTymHandler = null;
    private ComboBox   acctBox;
    private ComboBox   assetBox;
    private Button     button_FLAT;
    private Label      dynamicLabel;
    private CheckBox   onTopCheckBox;

    /// <summary>
    /// Turns a platform contract name into a short symbol and caches the pair in HTsymb. It expects
    /// the root in the first two characters, the month number at positions 3-4 and the year's last
    /// digit at position 7: "ES 09-16" gives "ES", "09" becomes the month letter "U", year "6", so
    /// "ESU6". The cache is checked first, so each name is parsed and added only once.
    /// </summary>
    private static string getSymbol(ref Hashtable HTsymb, string assetn)
    {
      if (HTsymb.ContainsKey(assetn))
      { return HTsymb[assetn] as string; }

      string contr = assetn.Substring(0, 2);
      string mon   = assetn.Substring(3, 2);
      string yr    = assetn.Substring(7, 1);
      if (mon == "01") mon = "F";         
      else if (mon == "02") mon = "G";  
      else if (mon == "03") mon = "H";  
      else if (mon == "04") mon = "J";  
      else if (mon == "05") mon = "K";  
      else if (mon == "06") mon = "M";
      else if (mon == "07") mon = "N";  
      else if (mon == "08") mon = "Q";
      else if (mon == "09") mon = "U";  
      else if (mon == "10") mon = "V";  
      else if (mon == "11") mon = "X";  
      else if (mon == "12") mon = "Z";
      
      contr = contr+mon+yr;
      HTsymb.Add(assetn, contr);
      return contr;
    }
    
    /// <summary>
    /// Inverse of getSymbol, cached in the same HTsymb: the last character is the year digit, the
    /// one before it the month letter and the rest the root. For "ESU6", digit 6 is not below 4 so
    /// the year becomes 16 and "U" becomes "09", giving "ES 09-16"; "ESH3" gives "ES 03-23", since
    /// digits 0-3 map to 20-23 and 4-9 to 14-19.
    /// </summary>
    private static string getNJTSymbol(ref Hashtable HTsymb, string assetn)
    {
      if (HTsymb.ContainsKey(assetn))
      { return HTsymb[assetn] as string; }

      int yr = int.Parse(assetn.Substring(assetn.Length-1, 1));
      if (yr < 4) yr = 20+yr;
      else        yr = 10+yr;
            
      string mon = assetn.Substring(assetn.Length-2, 1);
      if (mon == "F") mon = "01";         
      else if (mon == "G") mon = "02";  
      else if (mon == "H") mon = "03";  
      else if (mon == "J") mon = "04";  
      else if (mon == "K") mon = "05";  
      else if (mon == "M") mon = "06";
      else if (mon == "N") mon = "07";  
      else if (mon == "Q") mon = "08";
      else if (mon == "U") mon = "09";  
      else if (mon == "V") mon = "10";  
      else if (mon == "X") mon = "11";  
      else if (mon == "Z") mon = "12";
      
      string contr = assetn.Substring(0, assetn.Length-2);
      contr = contr+" "+mon+"-"+yr;
      HTsymb.Add(assetn, contr);
      return contr;
    }
    
    /// <summary>
    /// Adds an exchange code, with its trailing space, to exchList, which is sent to each client in
    /// the *EXCH reply. Names not in the table are appended unchanged. The Contains check keeps a
    /// code from repeating when several series share an exchange.
    /// </summary>
    protected void addExchPerms(string exch)
    {
      if (exch == "Globex")
      { exch = "eCME "; }
      else if (exch == "Nymex")
      { exch = "eNYM "; }
      else if (exch == "ECbot")
      { exch = "eCBT "; }
      else if (exch == "Cboe")
      { exch = "eCBO "; }
      else if (exch == "Nybot")
      { exch = "NYB "; }
      else if (exch == "Liffe")
      { exch = "NYL "; }
      else if (exch == "Eurex")
      { exch = "EUX "; }
      
      if (!exchList.Contains(exch))
      {  exchList += exch; }
    }
    
    /// <summary>
    /// Prints every position of every account to the output window.
    /// </summary>
    protected void GetAccountPositions()
    {
      foreach (Account acct in Globals.Accounts)
      {
        if (acct.Positions != null)
        {
          PositionCollection positions = acct.Positions;
          foreach (Position p in positions)
          {
            Print(
              p.Account.Name      + " " +
              p.Instrument        + " " +
              p.MarketPosition    + " " +
              p.Quantity          + " " +
              p.AvgPrice);
          }
        }
      }
    }
    
    /// <summary>
    /// Reader thread for one client. Each read is decoded as ASCII, uppercased and cut at CR and
    /// LF; every non-empty piece is queued as "&lt;handle&gt;,&lt;piece&gt;", so "+m,ESU6\r\n"
    /// becomes "1234,+M,ESU6" for handle 1234. Nothing is parsed or answered here; the timer does
    /// that.
    /// </summary>
    private  void HandleClientComm(object client)
    {
      TcpClient tcpClient = (TcpClient)client;
      
      // Turns off Nagle batching so the short quote lines written to this client go out without
      // delay.
      tcpClient.NoDelay = true;
      NetworkStream clientStream = tcpClient.GetStream();
      byte[] readBuffer = new byte[4096]; 
      while (!stopAll)
      {
        int bytesRead = 0; 
        try
        {
          bytesRead = clientStream.Read(readBuffer, 0, readBuffer.Length);
        }
        catch 
        {
          break;
        }
 
        // Zero bytes means the peer closed its side.
        if (bytesRead == 0) break;
        
        ASCIIEncoding encoder = new ASCIIEncoding(); 
        string rcvdStr        = encoder.GetString(readBuffer, 0, bytesRead).ToUpper();
        
        string[] reqStrs = rcvdStr.Split('\n', '\r');
        
        foreach (string reqItem in reqStrs)
        {
          if (reqItem.Length >= 1)
          {
            lock (clientReqs) { clientReqs.AddLast(tcpClient.Client.Handle+ "," + reqItem); }    
          }
        }
      }
            
      // Queued after all of this client's requests, so the timer removes its HTreqs entries only
      // after handling them.
      lock (clientReqs) { clientReqs.AddLast(tcpClient.Client.Handle + ",close"); }              
      Print("Connection " + tcpClient.Client.Handle+ " Closed");
      tcpClient.Close();      
    }
    

    /// <summary>
    /// Writes ASCII-encoded text to one client; a failed write on a dropped client is ignored, and
    /// that client is cleaned up later when its reader queues close.
    /// </summary>
    private  void sendClientData(NetworkStream stream, string message)
    {
      byte[] buffer = System.Text.Encoding.ASCII.GetBytes(message); 
      try
      {
        stream.Write(buffer, 0, buffer.Length);
      }
      catch {}
    }
    
    /// <summary>
    /// Listener thread body: accepts clients until stopAll is set.
    /// </summary>
    private  void ListenForClients()
    {        
      // The port is bound here; when it is already taken, the warning is shown and no client is served.
      try { tcpListener.Start(); }
      catch (SocketException) { MessageBox.Show("BIND already exists on port "+tcpPort+"!"); return; }
      
      while (!stopAll)
      {
        try
        {
          // Blocks until a client connects. When OnTermination closes the listener socket this
          // throws SocketException, the catch below swallows it, and the loop then sees stopAll.
          TcpClient client = tcpListener.AcceptTcpClient();

          Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
          // The client and its exch request are queued under the same lock so the timer always
          // sees them in matching order, and before its reader starts, so its own requests and
          // close come after them.
          lock (clientReqs)
          { 
            lock (clientList) { clientList.AddLast(client); }
            clientReqs.AddLast(client.Client.Handle.ToString()+ ",exch");
          }
          clientThread.Start(client);
        }
        catch (SocketException)
        {
        }
      }
    }
    
    /// <summary>
    /// Runs every 50 ms on the status form's thread and does all queued client work and DOM
    /// broadcasting, in this order: refresh the stamp, broadcast changed ladders, send top books,
    /// handle queued requests, send the heartbeat, then refresh the FLAT button. Stamping first
    /// means every line sent in this tick carries the new time.
    /// </summary>
    public  void DoTimerEvent(Object source, ElapsedEventArgs e)
    {
      DateTime dtmp = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estTimeZoneInfo);
      // For 5 March 09:04:03 Eastern this gives "305,90403": month and hour have no leading zeros.
      loc_dtStr = dtmp.ToString("Mdd,Hmmss");
      
      // Process any pending dom ladder updates
      foreach (string assetn in HTupdates.Keys)
      { UpdateDOM(assetn, HTupdates[assetn], null); }
      
      // Emptied after the loop rather than inside it, since a Hashtable cannot change while its
      // keys are enumerated.
      HTupdates.Clear();
      
      // UpdateTopBooks broadcasts updates to assets who request TopBook (+U) messages
      if (ntStatusP == ConnectionStatus.Connected)
      { UpdateTopBooks(); }
      
      // Holding the lock for the whole pass keeps reader threads from adding entries while the
      // list is enumerated and then cleared.
      lock (clientReqs)
      {
        foreach (string reqItem in clientReqs)
        {
          // parts[0] is the handle, parts[1] the request type and parts[2] the symbol when one is
          // given.
          string[] parts = reqItem.Split(',');

          // Any failure, such as a missing symbol field or a duplicate subscription key, drops
          // only this entry.
          try
          {
            long   skt     = long.Parse(parts[0]);
            string reqType = parts[1];
            
            // TOP BOOK (U) , DOM (T, T1-T10), and DOM+TIMEnSALES (M, M1-T10) reqs here
            if (reqType == "+M" || reqType == "+T" || reqType == "+U")
            {
              string assetn = parts[2];
              if (!HTsymb.ContainsKey(assetn) )
              { Print("WARNING: "+assetn+" not a member of the initial AssetList!"); }
              else
              {
                if (reqType == "+U")
                {
                  // Adding a key that already exists throws, so a repeated +U from the same client
                  // falls through to the catch.
                  HTreqs.Add(skt+",b"+assetn, 1);
                  
                  // to get initial TB on new TB request:
                  assetData asset1 = (assetData)HTadata[assetn];
                  if (asset1 != null)
                  {
                    // Once set, the asset takes part in UpdateTopBooks from then on; nothing here
                    // clears the flag, even after the subscriber leaves.
                    asset1.tbProcessEvt = true;
                  }
                }
                else
                {
                  // Same duplicate rule as +U: a second +M or +T for the asset from this client
                  // throws and is dropped.
                  HTreqs.Add(skt+",m"+assetn, 1);
                  Print("Streaming " + assetn + " to client " + skt);
                  
                  // Fetch/update FIRST BOOK
                  TcpClient tc = (TcpClient)HTreqs[parts[0]+","];
                  // The client's "<handle>," entry was registered by its exch request, which was
                  // queued ahead of all of its own requests. The asset is null until a depth event
                  // has arrived for it, and then no snapshot is sent.
                  assetData asset = (assetData)HTadata[assetn];
                  if (tc != null && asset != null)
                  {
                    // Passing the socket sends all ten rows to this client only, without touching
                    // the broadcast change state.
                    UpdateDOM(assetn, asset, tc);

                    // The cached inside and last-trade lines give the new subscriber the current
                    // state without waiting for the next change.
                    if (asset.insideStr != "")
                    { sendClientData(tc.GetStream(), asset.insideStr); }

                    if (asset.lastStr != "")
                    { sendClientData(tc.GetStream(), asset.lastStr); }
                  }
                }
              }
            }

            if (reqType == "-M" || reqType == "-T")
            {
              string assetn = parts[2];
              if (HTsymb.ContainsKey(assetn))
              {
                // Only the depth subscription is removed; Remove on a missing key does nothing.
                HTreqs.Remove(skt+",m"+assetn);
                Print("CxldStream " + assetn + " to client " + skt);
              }
            }
            
            if (reqType == "close")
            {
              // Keys are copied first because removing from HTreqs while enumerating it would
              // throw.
              object[] arr = new object[HTreqs.Count];
              HTreqs.Keys.CopyTo(arr, 0);
            
              for (int i = HTreqs.Count-1; i >= 0; i--)
              {
                // Matches every key of this client's handle, both subscriptions and its "<handle>,"
                // client entry.
                if (arr[i].ToString().StartsWith(parts[0] + ","))
                {
                  HTreqs.Remove(arr[i].ToString());
                }
              }
            }
            
            // EXCH request can create way for client to be promoted to a symbol send req (identified as "")
            if (reqType == "exch")
            {
              // Takes the oldest accepted client; it belongs to this entry because the listener
              // queues both under one lock.
              TcpClient cc = null;
              lock (clientList)
              {
                 cc = clientList.First.Value;
                 clientList.RemoveFirst();
              }
              
              // Registers "<handle>," so later requests and sends for this handle can find the
              // socket; a duplicate handle is ignored.
              try { HTreqs.Add(cc.Client.Handle + ",", cc); } catch {}


              // The exchange list reply is the first line each client receives.
              sendClientData(cc.GetStream(), "*EXCH,NT7| FUT " + exchList + "\r\n" ); 
              try { cc.GetStream().Flush(); } catch {}
            }
          }
          catch {}
        }
        
        // Every entry is consumed in one pass, including ones that failed.
        clientReqs.Clear();
      }
         
      // Broadcast "?" on all input handle connections every 15 sec. so api user knows server is up if quotes aren't moving
      if (Math.Abs(Environment.TickCount - lastLiveChkTm) > 15000)
      { 
        lastLiveChkTm = Environment.TickCount;
        
        byte[] buffer = System.Text.Encoding.ASCII.GetBytes("?\r\n"); 
                
        // Only "<handle>," keys have an empty second part, so each connected client gets one "?"
        // line, not one per subscription.
        foreach (string reqKeys in HTreqs.Keys)
        {
          string[] parts = reqKeys.Split(',');
          TcpClient tc = (TcpClient)HTreqs[parts[0]+","];
          if (tc != null && parts[1] == "")
          {
            try 
            {
              tc.GetStream().Write(buffer, 0, buffer.Length);
              tc.GetStream().Flush();
            }
            catch{}
          }
        }
      }
      
      // Done last so the button shows positions as they stand at the end of each tick.
      UpdateFlatButton();
    }
    
    /// <summary>
    /// Registers the contracts to be served. The chart's own contract is converted to its short
    /// symbol and put first in the asset list if missing; every other listed asset gets a
    /// one-minute series, which gives it a BarsArray index for orders and routes its market events
    /// to this strategy. Both symbol directions are cached in HTsymb here.
    /// </summary>
    protected override void Initialize()
    {
      Array.Clear(InstBidAskLastPrc, 0, (int)maxAssets);
      Array.Clear(InstBidAskLastVol, 0, (int)maxAssets);
      
      CalculateOnBarClose = true;
      // Unmanaged mode lets the FLAT button call SubmitOrder directly.
      Unmanaged = true;
      
      HTsymb       = new Hashtable();
      HTadata      = new Hashtable();   // Marketdepth asset dom structures
      
      // Build list of NT registered instruments
      string mseed = getSymbol(ref HTsymb, Instrument.FullName.ToString());
      getNJTSymbol(ref HTsymb, mseed);
      
      // Add any assets specified in AssetList
      assetListAdj = assetList.ToUpper();
      // The test looks for the symbol followed by a comma, so AssetList "ESU6" on an ESU6 chart
      // becomes "ESU6,ESU6"; both copies then match Instrument.FullName below and add no series.
      if (!assetListAdj.Contains(mseed+",")) 
      { assetListAdj = mseed+","+assetListAdj; }
      
      if (assetListAdj.Length >= 1)
      {
        string[] parts = assetListAdj.ToUpper().Split(',');
        
        foreach (string assetn in parts)
        {
          if (assetn != "")
          {
            string njtSym = getNJTSymbol(ref HTsymb, assetn);
            // Don't add dom/vol data for serieslead symbol - it already comes through on top basket data (see below)
            if (njtSym != Instrument.FullName)
            {
              // A second series for the chart contract is not needed, since the primary series
              // already delivers its data.
              base.Add(njtSym, PeriodType.Minute, 1);
            }
            Print("Linked asset to strategy: " + assetn + " [" + njtSym + "]");
          }
        }
      }
      
      
    }
    /// <summary>
    /// Builds the runtime tables, records each series' index and exchange, opens the loopback
    /// listener and the status form, and starts the timer. The timer is tied to the form, so the
    /// form must exist before the timer starts.
    /// </summary>
    protected override void OnStartUp()
    {
      // Hashtables to assist in routing DOM updates
      HTreqs       = new Hashtable();
      HTupdates    = new Hashtable();
      clientReqs.Clear();
      
      clientList.Clear();
          
      for (int ix = 0; ix < BarsArray.Length; ix++)
      {  // bip appears to be the same regardess of instrument, so using space spec
        // The first two space-separated pieces form the contract name that getNJTSymbol produces,
        // as used by the FLAT button's "bip:" lookup, and the third is taken as the exchange.
        string[] parts = BarsArray[ix].BarsData.Instrument.ToString().Split(' ');

        // If a contract appears in two series, Add throws and the first index is kept.
        try { HTsymb.Add("bip:"+parts[0]+" "+parts[1], ix); }
        catch {}

        try { addExchPerms(parts[2]); }
        catch {}
      }
      
      try
      {
        // Bound to the loopback address, so only programs on the same machine can connect; the
        // port is not taken until Start runs in the listener thread.
        tcpListener = new TcpListener(System.Net.IPAddress.Loopback, tcpPort);
        Print("ixtaroPRO NT7 Handler listening on port "+tcpPort);
      }
      catch {MessageBox.Show("BIND already exists on port "+tcpPort+"!");}


      // Create listening thread
      listenThread = new Thread(new ThreadStart(ListenForClients));  
      listenThread.Start();
      
      lastConnectTm = 0;

      BuildStatusForm();

      // Eliminates embedded control marshal errors
      myTimer.SynchronizingObject = frmTymHandler;
      // With SynchronizingObject set above, Elapsed runs on the form's thread, so DoTimerEvent can
      // write the label and button directly.
      myTimer.Elapsed             += new ElapsedEventHandler(DoTimerEvent);
      myTimer.Interval            = 50;
      myTimer.Start(); 
    }

    /// <summary>
    /// One price level of a live ladder as last reported by the platform.
    /// </summary>
    class LadderRow
    {
      public string MarketMaker;
      public double Price;
      public long   Volume;

      public LadderRow(double myPrice, long myVolume, string myMarketMaker)
      {
        this.MarketMaker = myMarketMaker;
        this.Price       = myPrice;
        this.Volume      = myVolume;
      }
    }

    /// <summary>
    /// One level as last broadcast, compared against the live ladder to find the rows to resend.
    /// </summary>
    class DepthRow
    {
      public double bid;
      public double ofr;
      public long   bidSz;
      public long   ofrSz;
      
      public DepthRow() {}
    }

    /// <summary>
    /// Per-asset state shared by OnMarketDepth, OnMarketData, UpdateDOM and UpdateTopBooks.
    /// </summary>
    class assetData
    {
      public double bid;
      public double ofr;
      public double last;
      public long  bidSz;
      public long  ofrSz;
      public long  lastSz;
      /// <summary>
      /// TickCount of the last top-book send, whether data or heartbeat.
      /// </summary>
      public long  tbChgTm;
      /// <summary>
      /// Sum of best bid, best ask and last at the last top-book send; a different sum counts as
      /// new data.
      /// </summary>
      public double tbUpdatePrc;
      /// <summary>
      /// Set by a +U request; until then UpdateTopBooks skips this asset.
      /// </summary>
      public bool  tbProcessEvt;
      
      /// <summary>
      /// Both ladders hold exactly ten rows once their first event has arrived; UpdateDOM and
      /// UpdateTopBooks wait for that.
      /// </summary>
      public List<LadderRow>      askRows      = new List<LadderRow>();
      public List<LadderRow>      bidRows      = new List<LadderRow>();
      /// <summary>
      /// Its ten DepthRow objects are created when OnMarketDepth first sees the asset.
      /// </summary>
      public DepthRow[]           lastDepthsRows = new DepthRow[10];
      /// <summary>
      /// 1 if the best bid rose at the last inside change, 0 otherwise, -1 before any inside
      /// change.
      /// </summary>
      public int                  upBid        = -1;
      
      /// <summary>
      /// Last trade and inside lines kept for sending to a new subscriber.
      /// </summary>
      public string               lastStr      = "";
      public string               insideStr    = "";
      
      /// <summary>
      /// Cleared by the first event of each side, which seeds that side's ten rows.
      /// </summary>
      public bool                 firstBidEvent   = true;
      public bool                 firstAskEvent   = true;

      /// <summary>
      /// Lowest row index changed on each side since the last broadcast; 10 means no change.
      /// </summary>
      public int                  lowestBidChgRow = 10;
      public int                  lowestAskChgRow = 10;
    }

    /// <summary>
    /// Sends one top-book line per asset to its +U subscribers, either when the best bid, best ask
    /// or last changed or, failing that, as an HB heartbeat once 7.5 s have passed since the last
    /// send. An asset is skipped until +U enabled it and both ladders hold ten rows with non-zero
    /// best prices. Bid 100, ask 101 and last 100.5 sum to 301.5; a trade at 101 makes it 302,
    /// which counts as new data.
    /// </summary>
    public void UpdateTopBooks()
    {
      string assetn = "";
      assetData asset = null;
      
      foreach (DictionaryEntry ad in HTadata)
      {
        assetn = (string)ad.Key;
        asset  = (assetData)ad.Value;

        // Need prices to build consistent updates (initial state with both sides empty result in a flurry of meaningless updates as they fill in)
        if (asset.tbProcessEvt && asset.bidRows.Count == 10 && asset.askRows.Count == 10 && asset.bidRows[0].Price != 0 && asset.askRows[0].Price != 0)
        {
          bool bTimeout = Math.Abs(Environment.TickCount - asset.tbChgTm) > 7500;
          
          double checkUpdt  = asset.bidRows[0].Price + asset.askRows[0].Price + asset.last;   // covers all events
          
          bool bNewData   = checkUpdt != asset.tbUpdatePrc;

          if (bTimeout || bNewData)
          {
            asset.tbUpdatePrc = asset.bidRows[0].Price + asset.askRows[0].Price + asset.last;
            
            // The heartbeat line is reached only through the timeout and carries no prices. The
            // data line's fields after the stamp are bid, empty, ask, empty, bid size, ask size,
            // upBid and last, ending with a comma.
            if (!bNewData)
            { message = "b"+assetn +","+ loc_dtStr + ",HB\r\n"; }
            else
            { message = "b"+assetn +","+ loc_dtStr + ","+ asset.bidRows[0].Price.ToString() +",,"+ asset.askRows[0].Price.ToString()+ ",," + asset.bidRows[0].Volume.ToString()+","+ asset.askRows[0].Volume.ToString()+","+asset.upBid.ToString()+","+asset.last+",\r\n"; }

            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(message); 
            foreach (string skt_sym in HTreqs.Keys)
            {
              string[] parts = skt_sym.Split(',');

              if (parts[1] == "b"+assetn)
              {
                TcpClient tc = (TcpClient)HTreqs[parts[0]+","];
                if (tc != null)
                {
                  try {tc.GetStream().Write(buffer, 0, buffer.Length);}
                  catch {}
                }
              }
            }
            
            // Reset after each send, so a heartbeat comes 7.5 s after the last line of either
            // kind.
            asset.tbChgTm = Environment.TickCount;
          }
        }
      }
    }
  
    /// <summary>
    /// Streams trades to the asset's depth and trade subscribers as
    /// "&lt;asset&gt;,&lt;stamp&gt;,T,&lt;price&gt;,&lt;size&gt;". Instrument.FullName is converted
    /// to its short symbol to pick the asset. Nothing is sent until OnMarketDepth has created the
    /// asset's entry, and only Last events are handled.
    /// </summary>
    protected override void OnMarketData(MarketDataEventArgs e)
    {
      
      
      string assetn = getSymbol(ref HTsymb, Instrument.FullName);
      if (assetn == "") return;
      
      // Fetch matching asset object
      assetData asset = null;
      if (HTadata.ContainsKey(assetn))
      { asset = HTadata[assetn] as assetData; }
      else
      { return; }  
      
      // LAST can update Top Book or B levels
      if (e.MarketDataType == MarketDataType.Last)
      {
        asset.last   = e.Price;
        asset.lastSz = e.Volume;

        message = assetn +","+ loc_dtStr + ",T,"+ e.Price.ToString()+ "," +  e.Volume.ToString() + "\r\n";
        asset.lastStr = message;  // save for next start subscribe
        
        byte[] buffer = System.Text.Encoding.ASCII.GetBytes(message); 
        foreach (string skt_sym in HTreqs.Keys)
        {
          string[] parts = skt_sym.Split(',');
          if (parts[1] == "m"+assetn)
          {
            TcpClient tc = (TcpClient)HTreqs[parts[0]+","];
            if (tc != null)
            {
              try {tc.GetStream().Write(buffer, 0, buffer.Length);}
              catch {}
            }
          }
        }                    
        
        // The label is written at most every 250 ms and shows up to the first 40 characters.
        if (Math.Abs(Environment.TickCount - lastStatusTm) > 250) 
        {
          lastStatusTm = Environment.TickCount;

          int len = 40;
          if (message.Length < len)
          { len = message.Length; }
      
          dynamicLabel.Text = message.Substring(0, len);
        }
      }
    }
    
    /// <summary>
    /// Builds depth lines for one asset and either broadcasts them to its m subscribers
    /// (singleSocket null) or sends a full snapshot to one client. A broadcast starts at the lower
    /// of the two lowest changed rows, resets both to 10, sends only rows whose price (beyond
    /// 0.00001) or size differs from lastDepthsRows and saves the sent values there; if bid row 3
    /// and ask row 1 changed, rows 1 to 9 are compared. A snapshot leaves the saved rows, upBid and
    /// change marks alone, so later broadcasts still diff against what subscribers already have.
    /// </summary>
    public void UpdateDOM(string symb, object symbdata, TcpClient singleSocket)
    {
      assetData asset = (assetData)symbdata;

      // Does nothing until both sides have been seeded with ten rows.
      if (asset.bidRows.Count != 10 || asset.askRows.Count != 10)
      { return; }

      string dBuffer  = "";
      int sendStIx    = 0;

      if (singleSocket == null) // broadcast - start at the lowest changed level
      {
        sendStIx = asset.lowestBidChgRow;
        if (sendStIx > asset.lowestAskChgRow)
        { sendStIx = asset.lowestAskChgRow; 
        }

        // Clear for next round
        asset.lowestBidChgRow = 10;
        asset.lowestAskChgRow = 10;
      }


      TcpClient tc = null;
      dBuffer = "";
      bool bInsideChg = false;
      
      // All ten rows are compared and sent; on a broadcast, rows below sendStIx are skipped as
      // unchanged.
      for (int ix = sendStIx; ix < 10; ix++)
      {
        bool bidPrcChgd = Math.Abs(asset.lastDepthsRows[ix].bid - asset.bidRows[ix].Price) > 0.00001;
        bool ofrPrcChgd = Math.Abs(asset.lastDepthsRows[ix].ofr - asset.askRows[ix].Price) > 0.00001;
        
        if (singleSocket != null ||
            bidPrcChgd ||
            ofrPrcChgd ||
            asset.lastDepthsRows[ix].bidSz != asset.bidRows[ix].Volume ||
            asset.lastDepthsRows[ix].ofrSz != asset.askRows[ix].Volume )
        { 
          // Update our saved table
          if (singleSocket == null)
          {
            // The inside counts as changed only when row 0 was scanned, that is when sendStIx is
            // 0.
            if (ix == 0)
            {
              if (bidPrcChgd || ofrPrcChgd)
              { 
                bInsideChg = true;
                
                // Compared before the saved row is overwritten below; an equal or lower bid sets
                // 0.
                if (asset.lastDepthsRows[ix].bid < asset.bidRows[ix].Price)
                { asset.upBid = 1; }
                else
                { asset.upBid = 0; }
              }
            }
          
            asset.lastDepthsRows[ix].bid   = asset.bidRows[ix].Price;
            asset.lastDepthsRows[ix].ofr   = asset.askRows[ix].Price;
            asset.lastDepthsRows[ix].bidSz = asset.bidRows[ix].Volume;
            asset.lastDepthsRows[ix].ofrSz = asset.askRows[ix].Volume;
          }

          // Row line: "<sym>,<stamp>,M,T<n>,<bid>,<bidSize>,<ask>,<askSize>" with n from 1 to 10.
          dBuffer = dBuffer 
            + symb +"," 
            + loc_dtStr+ ",M,T"
            + System.Convert.ToString(ix+1)+","  
            + asset.bidRows[ix].Price.ToString()+","  
            + asset.bidRows[ix].Volume.ToString()+","  
            + asset.askRows[ix].Price.ToString()+","
            + asset.askRows[ix].Volume.ToString()+"\r\n";
        }
      }
      
      // Handler-side inside spread consolidation
      if (bInsideChg)
      {
        // Kept on the asset so that +M or +T subscribers joining later receive it too.
        asset.insideStr =
          symb +"," 
          + loc_dtStr +",I,"  
          + asset.bidRows[0].Price.ToString()+","  
          + asset.askRows[0].Price.ToString()+","
          + asset.upBid.ToString()+"\r\n";

        dBuffer = dBuffer + asset.insideStr;
      }
      
      if (dBuffer != "")
      {
        // In this case just output to the first socket recvd on...
        if (singleSocket != null)
        { sendClientData(singleSocket.GetStream(), dBuffer); return; }


        byte[] buffer = System.Text.Encoding.ASCII.GetBytes(dBuffer); 
        foreach (string skt_sym in HTreqs.Keys)
        {
          string[] parts = skt_sym.Split(',');

          if (parts[1] == "m"+symb)
          {
            tc = (TcpClient)HTreqs[parts[0]+","];
            if (tc != null)
            {
              try {tc.GetStream().Write(buffer, 0, buffer.Length);}
              catch {}
            }
          }
        }

        // Same 250 ms, 40-character label throttle as OnMarketData, sharing lastStatusTm.
        if (Math.Abs(Environment.TickCount - lastStatusTm) > 250) 
        {
          lastStatusTm = Environment.TickCount;

          int len = 40;
          if (dBuffer.Length < len)
          { len = dBuffer.Length; }
      
          dynamicLabel.Text = dBuffer.Substring(0, len);
        }
      }
        
    }
    
    /// <summary>
    /// Keeps the asset's ten-row bid and ask ladders in step with the platform's depth events and
    /// only records what changed: each insert, remove or update lowers that side's lowest changed
    /// row and queues the asset once in HTupdates for the next timer tick to broadcast. Positions
    /// at or beyond the row count are ignored. The asset entry and its ten saved rows are created
    /// on the first depth event for the symbol.
    /// </summary>
    protected override void OnMarketDepth(MarketDepthEventArgs e)
    {    
      string assetn = getSymbol(ref HTsymb, Instrument.FullName);
      if (assetn == "") return;

      // Fetch matching asset object
      assetData asset = null;
      if (HTadata.ContainsKey(assetn))
      { asset = HTadata[assetn] as assetData; }
      else
      {
        asset = new assetData();
        
        for (int ix = 0; ix < 10; ix++)
        { asset.lastDepthsRows[ix] = new DepthRow(); }
        
        HTadata.Add(assetn, asset); 
      }
      
      // Fetch relevant dom rows
      List<LadderRow> depthRows = null;
      if (e.MarketDataType == MarketDataType.Ask)
      {
        depthRows = asset.askRows;

        // The first ask event seeds ten rows: from the platform's whole ask book when it is an
        // update, padded with empty rows past its end, otherwise ten empty rows. In the update
        // case row 0 is marked changed so the whole side is broadcast on the next tick.
        if (asset.firstAskEvent)
        {
          if (e.Operation == Operation.Update)
          {
            // Locked while the book is read row by row.
            lock (e.MarketDepth.Ask)
            {
              for (int ix = 0; ix < 10; ix++)
              {
                if (ix < e.MarketDepth.Ask.Count)
                { depthRows.Add(   new LadderRow(e.MarketDepth.Ask[ix].Price, e.MarketDepth.Ask[ix].Volume, e.MarketDepth.Ask[ix].MarketMaker) );}
                else
                { depthRows.Add(   new LadderRow(   0.0,     0,     "") );}
              }
            }

            asset.lowestAskChgRow = 0;
            
            if (!HTupdates.ContainsKey(assetn))
            { HTupdates.Add(assetn, asset); }
          }
          else  // output clean/empty rows for new output
          {
            for (int ix = 0; ix < 10; ix++)
            { depthRows.Add( new LadderRow(   0.0,     0,     "") ); }
          }
          
          asset.firstAskEvent = false;
        }
      }
      else if (e.MarketDataType == MarketDataType.Bid)
      {
        depthRows   = asset.bidRows;
        
        if (asset.firstBidEvent)
        {
          if (e.Operation == Operation.Update)
          {
            lock (e.MarketDepth.Bid)
            {
              for (int ix = 0; ix < 10; ix++)
              {
                if (ix < e.MarketDepth.Bid.Count)
                { depthRows.Add(   new LadderRow(e.MarketDepth.Bid[ix].Price, e.MarketDepth.Bid[ix].Volume, e.MarketDepth.Bid[ix].MarketMaker) );}
                else
                { depthRows.Add(   new LadderRow(   0.0,     0,     "") );}
              }
            }
            
            asset.lowestBidChgRow = 0;
            
            if (!HTupdates.ContainsKey(assetn))
            { HTupdates.Add(assetn, asset); }
          }
          else  // output clean/empty rows for new output
          {
            for (int ix = 0; ix < 10; ix++)
            { depthRows.Add( new LadderRow(   0.0,     0,     "") ); }
          }

          asset.firstBidEvent = false;
        }
      }
      
      // "Market depth insert event"
      if (e.Operation == Operation.Insert && e.Position < depthRows.Count)
      {
        // Insert then RemoveAt(10) keeps exactly ten rows: an insert at 2 moves old rows 2-8 down
        // one and drops old row 9.
        depthRows.Insert(e.Position, new LadderRow(e.Price, e.Volume, e.MarketMaker));
        depthRows.RemoveAt(10);
        
        if (e.MarketDataType == MarketDataType.Bid && e.Position < asset.lowestBidChgRow)
        { asset.lowestBidChgRow = e.Position; }
        else if (e.MarketDataType == MarketDataType.Ask && e.Position < asset.lowestAskChgRow)
        { asset.lowestAskChgRow = e.Position; }
        
        if (!HTupdates.ContainsKey(assetn))
        { HTupdates.Add(assetn, asset); }
      }
      // "Market depth remove event"
      else if (e.Operation == Operation.Remove && e.Position < depthRows.Count)
      {
        // Removing and then appending an empty row keeps ten rows; every row from Position down
        // shifts up, which marking Position as the lowest change covers.
        depthRows.RemoveAt(e.Position);
        depthRows.Add(new LadderRow(0.0, 0, ""));
        
        if (e.MarketDataType == MarketDataType.Bid && e.Position < asset.lowestBidChgRow)
        { asset.lowestBidChgRow = e.Position; }
        else if (e.MarketDataType == MarketDataType.Ask && e.Position < asset.lowestAskChgRow)
        { asset.lowestAskChgRow = e.Position; }
        
        if (!HTupdates.ContainsKey(assetn))
        { HTupdates.Add(assetn, asset); }
      }
      // "Market depth change event"
      else if (e.Operation == Operation.Update && e.Position < depthRows.Count)
      {
        // Updates the row in place; its market maker is cleared.
        depthRows[e.Position].MarketMaker = "";

        depthRows[e.Position].Price     = e.Price;
        depthRows[e.Position].Volume    = (int)e.Volume;

        if (e.MarketDataType == MarketDataType.Bid && e.Position < asset.lowestBidChgRow)
        { asset.lowestBidChgRow = e.Position; }
        else if (e.MarketDataType == MarketDataType.Ask && e.Position < asset.lowestAskChgRow)
        { asset.lowestAskChgRow = e.Position; }

        if (!HTupdates.ContainsKey(assetn))
        { HTupdates.Add(assetn, asset); }
      }
    }
    
    /// <summary>
    /// Stores both feed states; while prices are down, shows the alert at most once per 60 s.
    /// MessageBox.Show blocks until dismissed, and showingErrorBox stays true meanwhile so no
    /// second box opens.
    /// </summary>
    protected override void OnConnectionStatus(ConnectionStatus orderStatus, ConnectionStatus priceStatus)
    {
      ntStatusP = priceStatus;
      ntStatusO = orderStatus;
      
      if (priceStatus != ConnectionStatus.Connected &&
         !showingErrorBox &&
         Math.Abs(Environment.TickCount - lastErrorTm) > 60000)
      {
        lastErrorTm = Environment.TickCount;

        dynamicLabel.Text = "DISCONNECTED!";
        showingErrorBox = true;
        
        MessageBox.Show("NinjaTrader LOST PRICE CONNECTION!  Check status and restart ZallaLia strategy!");          

        showingErrorBox = false;
        
      }
    }
    
    /// <summary>
    /// Stops the server: stopAll ends the loops, closing each client socket makes its reader's Read
    /// fail so that thread queues close and exits, and closing the listener socket unblocks
    /// AcceptTcpClient. The timer is stopped before the tables are cleared and the form is closed.
    /// </summary>
    protected override void OnTermination()
    {
      Enabled    = true;
      Running    = true;
      
      stopAll = true;

      // Every key, subscription keys included, leads to its client's "<handle>," entry, so a
      // client may be closed more than once; the errors are ignored.
      foreach (string skt_sym in HTreqs.Keys)
      {
        string[] parts = skt_sym.Split(',');
        TcpClient tc = (TcpClient)HTreqs[parts[0]+","];
        if (tc != null)
        { try {tc.Close();} catch {} }
      }

      tcpListener.Server.Close();
      tcpListener.Stop();
      
      myTimer.Stop();
      
      HTsymb.Clear();
      HTreqs.Clear();
      HTadata.Clear();
      HTupdates.Clear();
      
      Print("ixtaroPRO NT7 Handler ShutDown!");
      if (frmTymHandler != null)
      { frmTymHandler.Close(); }
    }
    
    
    /// <summary>
    /// Creates the status window: a label for the latest line, account and asset drop-downs that
    /// choose the position the FLAT button shows and closes, the FLAT button and a stay-on-top
    /// checkbox. Sim101 is listed first and preselected; the asset entries come from assetListAdj,
    /// with its first entry selected.
    /// </summary>
    private void BuildStatusForm()
    {           
      // Control elements
      acctBox       = new ComboBox();
      assetBox      = new ComboBox();
      button_FLAT   = new Button();
      onTopCheckBox = new CheckBox();
      dynamicLabel  = new Label();


      // Initial values
      dynamicLabel.Location = new Point(1, 1);
      dynamicLabel.Size = new Size(210, 15);
      dynamicLabel.Font = new System.Drawing.Font(dynamicLabel.Font, FontStyle.Bold);
      dynamicLabel.AutoSize = false;
      dynamicLabel.Text = "Listening on port "+tcpPort;

      acctBox.Location  = new Point(20, 17);
      acctBox.Name      = "AccountDropDown";
      acctBox.Size      = new System.Drawing.Size(89, 37);
      acctBox.TabIndex  = 0;
      acctBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      acctBox.Font = new System.Drawing.Font(dynamicLabel.Font, FontStyle.Bold);

      acctBox.Items.Add("Sim101");
      acctBox.Text      = "Sim101";

      foreach (Account acct in Globals.Accounts)
      {
        if (acct.Name != "Sim101")
        { acctBox.Items.Add(acct.Name); }      
      }
      
      assetBox.Location  = new Point(20, 37);
      assetBox.Name      = "AssetDropDown";
      assetBox.Size      = new System.Drawing.Size(89, 37);
      assetBox.TabIndex  = 0;
      assetBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      assetBox.Font = new System.Drawing.Font(dynamicLabel.Font, FontStyle.Bold);

      if (assetListAdj.Length >= 1)
      {
        string[] parts = assetListAdj.ToUpper().Split(',');
        
        foreach (string assetn in parts)
        {
          assetBox.Items.Add(assetn);
          
          if (assetBox.Text == "")
          { assetBox.Text = assetn; }
        }
        
      }

      button_FLAT.BackColor = System.Drawing.Color.Yellow;
      button_FLAT.Location  = new Point(125, 20);
      button_FLAT.Name      = "button_FLAT";
      button_FLAT.Size      = new System.Drawing.Size(69, 37);
      button_FLAT.Font      = new System.Drawing.Font(button_FLAT.Font, FontStyle.Bold);
      button_FLAT.Text      = "FLAT";
      button_FLAT.UseVisualStyleBackColor = false;
      button_FLAT.Click     += new EventHandler(button_FLAT_Click);

      onTopCheckBox.Name      = "OnTopBox";
      onTopCheckBox.Text      = "";
      onTopCheckBox.Location  = new Point(3, 39);
      onTopCheckBox.Checked   = true;
      onTopCheckBox.CheckedChanged += new EventHandler(onTopCheckBox_CheckChanged);
      
      // Add your own tooltips to the checkbox
      ToolTip ToolTip1 = new ToolTip();
      ToolTip1.IsBalloon  = false;
      ToolTip1.ShowAlways = true;
      ToolTip1.SetToolTip(this.onTopCheckBox, "Stay On Top");
      
      
      frmTymHandler = new Form();     
      frmTymHandler.FormBorderStyle = FormBorderStyle.FixedSingle;
      frmTymHandler.Name = "ixtaroPRO NT7 Handler "+tcpPort+" (Ver"+version+")";
      frmTymHandler.Text = frmTymHandler.Name;
      frmTymHandler.Controls.Add(dynamicLabel);
      frmTymHandler.Controls.Add(acctBox);
      frmTymHandler.Controls.Add(assetBox);
      frmTymHandler.Controls.Add(button_FLAT);      
      frmTymHandler.Controls.Add(onTopCheckBox);
      frmTymHandler.TopMost = true;
      // Leaves 73 pixels of client area beneath the title bar.
      frmTymHandler.Size    = new Size(220, 73+SystemInformation.CaptionHeight);
      
      frmTymHandler.Show();
    }

    /// <summary>
    /// Keeps the form's TopMost in step with the checkbox.
    /// </summary>
    private void onTopCheckBox_CheckChanged(object sender, EventArgs e)
    {
      if (onTopCheckBox.Checked == true)
      {
        frmTymHandler.TopMost = true;
      } else {
        frmTymHandler.TopMost = false;
      }
    }
    
    /// <summary>
    /// Sends a market order for the full quantity on the chosen account and contract to close it;
    /// does nothing when no such position exists or the account is not the strategy's.
    /// </summary>
    private void button_FLAT_Click(object sender, EventArgs e)
    {
      foreach (Account acct in Globals.Accounts)
      {
        if (acct.Positions != null)
        {
          string instr = getNJTSymbol(ref HTsymb, assetBox.Text);
          PositionCollection positions = acct.Positions;
          foreach (Position p in positions)
          {
            if (p.Account.Name == acctBox.Text && p.Instrument.FullName == instr)
            {
              // SubmitOrder trades the strategy's own account, so another account's position is
              // not closed from here.
              if (p.Account.Name != Account.Name)
              {
                Print("NOT FLATTENED: " + p.Account.Name + " is not the strategy's account " + Account.Name);
                continue;
              }

              Print(
                "FLATTENING: "      + 
                p.Account.Name      + " " +
                p.Instrument.FullName        + " " +
                p.MarketPosition    + " " +
                p.Quantity          + " " +
                p.AvgPrice);
    
              // The series index recorded in OnStartUp under "bip:" sends the order on that
              // contract's series.
              int ix = (int)HTsymb["bip:"+instr];
              
              // A long is sold and a short bought back, both at market for the position's full
              // quantity.
              if (p.MarketPosition == MarketPosition.Long)
              { SubmitOrder(ix, NinjaTrader.Cbi.OrderAction.Sell, NinjaTrader.Cbi.OrderType.Market, p.Quantity, 0, 0, "", "flatten"); }
              
              if (p.MarketPosition == MarketPosition.Short)
              { SubmitOrder(ix, NinjaTrader.Cbi.OrderAction.BuyToCover,  NinjaTrader.Cbi.OrderType.Market, p.Quantity, 0, 0, "", "flatten"); }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Shows the position of the selected account and asset on the FLAT button: lime with +quantity
    /// for long, pink with -quantity for short. The first matching position ends the search; when
    /// none matches, the button goes back to yellow FLAT.
    /// </summary>
    private void UpdateFlatButton()
    {
      foreach (Account acct in Globals.Accounts)
      {
        if (acct.Positions != null)
        {
          string instr = getNJTSymbol(ref HTsymb, assetBox.Text);
          PositionCollection positions = acct.Positions;
          foreach (Position p in positions)
          {
            if (p.Account.Name == acctBox.Text && p.Instrument.FullName == instr)
            {
              if (p.MarketPosition == MarketPosition.Long)
              {
                button_FLAT.Text = "FLAT +"+p.Quantity;
                button_FLAT.BackColor = System.Drawing.Color.Lime;
              }
              else if (p.MarketPosition == MarketPosition.Short)
              {
                button_FLAT.Text = "FLAT -"+p.Quantity;
                button_FLAT.BackColor = System.Drawing.Color.Pink;
              }
              return;
            }
          }
        }
      }

      button_FLAT.BackColor = System.Drawing.Color.Yellow;
      button_FLAT.Text = "FLAT";
    }
    
    #region Properties

      [Description("TCP Port")]
      [GridCategory("Parameters")]
      public int TcpPort
      {
        get { return tcpPort; }
        // Values below 7100 are raised to 7100; setting 80 gives 7100.
        set { tcpPort = Math.Max(7100, value); }
      }
      
      [Description("AssetList (ie. ESU6,YMU6,ZBU6)")]
      [GridCategory("Parameters")]
      public string AssetList
      {
        // Comma-separated short symbols; Initialize uppercases them and adds the chart contract.
        get { return assetList; }
        set { assetList = value; }
      }

     
      #endregion
  }
}
