/*
 * Bridges a trading session library to a native host: session and per-stock events arrive on
 * library threads, and two outbound channels turn them into data the host polls. The first is
 * QteData, a queue of fixed-layout dllrec quote, trade and book records guarded by myevtlock and
 * copied out by bwgetevents. The second is myData, a text buffer of "~TAG,...|" records guarded by
 * mydtalock and copied out by bwgetdata. bwinit must run first: it sets the flags, creates the
 * session, hooks every handler and starts timer1, and bwconnect returns 1 until it has run. The
 * host then subscribes symbols and polls bwgetallinsideupdates, bwgetallbookupdates, bwgetevents
 * and bwgetdata, which read the per-symbol assetdata in mySymbolMap. Order, cancel and subscribe
 * requests are only queued in lists under the inTimer lock, and timer1's period is shortened to 10
 * ms.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.IO;

using Blackwood.Framework;
using Pacmid.Messages;
using Pacmid.Types;

using System.Timers;
using System.Globalization;


namespace bwf_com_bridge
{
    [Guid("9543B4F6-3769-47b4-BEAB-6904D64FD33B"),
    ComVisible(true)]
    public partial class bwf_com_bridgeClass : IBWInterface
    {
        /// <summary>
        /// Relative path, so it lands in the "logs" folder that bwinit creates under the current
        /// directory; myLogFile opens and appends to it on each call.
        /// </summary>
        private string logfile = "logs\\bwf_com_bridge.log";
        /// <summary>
        /// Symbol text to assetdata for every subscribed or seen symbol. GetAsset fills it,
        /// bwsubscribe uses it to reject duplicates, and bwdisconnect empties it.
        /// </summary>
        private Hashtable mySymbolMap = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Symbols whose level1 bid or ask changed since the last GetAllInsideUpdates, mapped to
        /// their assetdata; it works as a set, so each symbol is reported once per poll however
        /// often it changed.
        /// </summary>
        private Hashtable NewInsideL1s = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Latest BWOrder per order id, keyed by the boxed uint id; bwcxlorder looks orders up
        /// here, and a locate reply removes its order.
        /// </summary>
        private Hashtable myOpenOrders = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Keys are "+" plus an order id, filled in once per order by m_Session_OnOrderMessage.
        /// </summary>
        private Hashtable myOrderRefs = Hashtable.Synchronized(new Hashtable());

        private string LastRecov = "";

        /// <summary>
        /// Pending dllrec records for the host, oldest first. It is a plain ArrayList, so every
        /// access must hold myevtlock, as AddEvent and bwgetevents do.
        /// </summary>
        private ArrayList QteData = new ArrayList();
        /// <summary>
        /// Last "~ROUTES," text sent, so the route list is appended to myData only when it changes.
        /// </summary>
        private string lastdestS = "";

        /// <summary>
        /// myevtlock guards QteData; mydtalock guards every read and write of myData.
        /// </summary>
        private object myevtlock = new object();
        private object mydtalock = new object();

        /// <summary>
        /// Level2 quotes waiting to be merged into the books; bwgetevents drains this before the
        /// quote queue.
        /// </summary>
        private ArrayList L2Data = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Locate offers from m_Session_OnLocateMessage, newest first because they are inserted at
        /// index 0; GetLocateStockOrder takes and removes a matching one.
        /// </summary>
        private ArrayList LocateStockRefs = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// Used as the format provider wherever prices must use a dot decimal point regardless of
        /// thread culture.
        /// </summary>
        private CultureInfo usaFmt = new CultureInfo("en-US");
        /// <summary>
        /// Log lines, the daily log name and reply time stamps are all stamped in this zone,
        /// converted from UTC.
        /// </summary>
        public TimeZoneInfo estTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

        /// <summary>
        /// Requests queued by bwsndorder, bwcxlorder and bwsubscribe; each is added only while
        /// holding inTimer.
        /// </summary>
        private ArrayList newOrders = ArrayList.Synchronized(new ArrayList());
        private ArrayList newCxls = ArrayList.Synchronized(new ArrayList());
        private ArrayList newSubs = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Two-way route map filled by bwAccountHandler: feed id text to feed name and feed name to
        /// feed id text, so one table serves bwsndorder and ParseOrderRef.
        /// </summary>
        private Hashtable myDestinations = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Written to the log by bwinit.
        /// </summary>
        private const string ver = "20141231";
        private BWSession m_Session = null;
        private string m_strUserID;
        private string m_strPassword;
        public String mrktIP;
        public String ordrIP;
        public string m_strIPAddress;
        /// <summary>
        /// m_nOrderPort and m_nMarketPort are the defaults from bwinit; ordrPort and mrktPort are
        /// what bwconnect actually chose.
        /// </summary>
        public uint m_nOrderPort;
        public uint ordrPort;
        public uint m_nMarketPort;
        public uint mrktPort;
        /// <summary>
        /// The connection-change handlers act only while these are true, and clear them after one
        /// event, so later changes are ignored until they are set again.
        /// </summary>
        private bool m_bExpectMarketLogin = false;
        private bool m_bExpectOrderLogin = false;
        /// <summary>
        /// Set by the connection handlers; bwcxlorder and bwsndorder refuse to work while
        /// OrderServerConnected is false.
        /// </summary>
        private bool MarketDataServerConnected = false;
        private bool OrderServerConnected = false;
        /// <summary>
        /// Copied from the session when the order side logs in; bwsndorder stamps them on every
        /// order, and AccountID is the default give-up.
        /// </summary>
        private uint m_dwAccount = 0;
        private uint m_dwUserId = 0;
        private string AccountID = "";

        /// <summary>
        /// The outbound text buffer: records of the form "~TAG,fields|" appended under mydtalock.
        /// bwinit sets it to an empty string; until then bwgetdata would read a null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2500000)]
        private string myData;

        /// <summary>
        /// Per-symbol state. Book arrays are indexed by the book number bk that GetBookData assigns
        /// (0 to 5), and lastbook is indexed [bk, level] with levels 1 to 9 in use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class assetdata
        {
            public string symbol;
            /// <summary>
            /// True when book bk must be rebuilt and re-sent on the next bwgetallbookupdates.
            /// </summary>
            public bool[] BookUpdate = new bool[10];
            /// <summary>
            /// Last book levels sent to the host per book, compared by GetBookData so only changed
            /// levels produce 'B' records.
            /// </summary>
            public dllrec[,] lastbook = new dllrec [10, 10];
            /// <summary>
            /// Tick count when book bk was first seen crossed; 0 means not crossed.
            /// </summary>
            public long[] BookCrossedTm = new long[10];
            public BWStock m_Stock;
            public MsgLevel1 InsideQuote;
            public MsgSymbolData m_SymbolData;
            /// <summary>
            /// Side of the price tracked by TrackEcnInside for book bk: 1 for a bid, -1 for an ask,
            /// 0 after ClearEcnMaps.
            /// </summary>
            public int[] lastBookBidOfr = new int[10];
            public float[] lastBookPrc = new float[10];
            /// <summary>
            /// Last level1 bid and ask, used by GetBookData to test the book against the inside; 0
            /// means unknown and skips that test.
            /// </summary>
            public float tbid;
            public float tofr;
            public bool NewInside;
            public string CrossedMsg;

            /// <summary>
            /// One entry table per book, keyed by integer price and holding MsgLevel2 entries; each
            /// is locked through the mymaplock object of the same index.
            /// </summary>
            public ListDictionary[] ecnMap = new ListDictionary[6];
            /// <summary>
            /// Market maker quotes waiting to be sent by GetAllMMUpdates.
            /// </summary>
            public ListDictionary NewMMs = new ListDictionary();
            public object[] mymaplock = new object[6];
            public long lastLevel2Tm;
            public long lastLevel1Tm;
            public long lastTradeTm;
            public uint lev2chgs;
            public uint lev1chgs;
            public long lastSymbRefreshTm;
            /// <summary>
            /// Tick counts of the last timed refresh and of the last rebuild of each book;
            /// GetBookData uses both to force periodic rebuilds.
            /// </summary>
            public long[] lastEcnBookRefresh = new long[6];
            public long[] lastEcnBookUpdate = new long[6];
            /// <summary>
            /// False for symbols subscribed with a leading '~': they get no book records, and
            /// level1 sizes are zeroed when they change.
            /// </summary>
            public bool HasL2;
            public string lastErrLogMsg;
            public bool FullResub;
        }

        /// <summary>
        /// Set by bwinit for any nonzero init code; bwconnect does nothing until it is set.
        /// </summary>
        private bool initok = false;
        /// <summary>
        /// Counter and window start used by myLogFile to throttle messages that begin with '*'.
        /// </summary>
        private int logFileCount = 0;
        private long logFileTm = 0;
        private bool gethighlows = false;
        private bool getnews = false;
        private bool getimbals = false;
        private bool doneInitialSubs = false;
        private string UDPInterface = "";
        private int msgcount = 0;
        /// <summary>
        /// Tick count of the last message from either server, returned by bwhbtime so the host can
        /// spot a silent feed.
        /// </summary>
        private uint pingtime = 0;
        private uint lastpingtime;
        private uint lastResubTm = 0;
        public bool doDisconnect = false;

        /// <summary>
        /// Clamps to the end of text instead of throwing: ("ABCDEF", 2, 3) gives "CDE", ("ABCDEF",
        /// 4, 3) gives "EF", and a start at or past the length gives "".
        /// </summary>
        private string SafeSubstring(string text, int start, int length)
        {
            if (text.Length > start)
            {
                if ((text.Length - start) > length)
                    return text.Substring(start, length);
                else
                    return text.Substring(start);
            }
            return "";
        }

        #region Initialization, Login and Logging

        /// <summary>
        /// Windows are 2500 ms long. After 5 writes of any kind in the current window, further
        /// messages starting with '*' are dropped until the window ends, while other messages are
        /// still written. Each line gets an Eastern time stamp and the current symbol count, e.g.
        /// "0105,93007: [12] text". Failures to open or write the file are swallowed.
        /// </summary>
        private void myLogFile(string LogPath, string Message)
        {
            if (Message.StartsWith("*") && logFileCount >= 5 && Environment.TickCount - logFileTm < 2500)
            {
                return;
            }

            // A new window starts on the first call at least 2500 ms after the last one began, and
            // the count goes back to zero.
            if (Environment.TickCount - logFileTm >= 2500)
            {
                logFileCount = 0;
                logFileTm = Environment.TickCount;
            }
            logFileCount++;

            string MsgDateTime = TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, estTimeZoneInfo).ToString("MMdd,Hmmss: ");
            string PrintMsg = string.Format("[{0:d}] ", mySymbolMap.Count);
            Message = MsgDateTime + PrintMsg + Message;

            try
            {
                using (StreamWriter w = File.AppendText(LogPath))
                {
                    w.WriteLine(Message);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gets or creates the assetdata for a symbol. A new entry gets its six book tables and
        /// lock objects here; ClearEcnMaps and GetBookData lock those objects and would fail on an
        /// entry made any other way. New entries also start with book flags false and time stamps
        /// at the current tick.
        /// </summary>
        private assetdata GetAsset(string symb)
        {
            assetdata rtnVal = (assetdata)mySymbolMap[symb];
            if (rtnVal == null)
            {
                rtnVal = new assetdata();
                rtnVal.symbol = symb;
                rtnVal.NewInside = false;
                rtnVal.CrossedMsg = "";
                rtnVal.lastLevel1Tm = Environment.TickCount;
                rtnVal.lastLevel2Tm = Environment.TickCount;
                rtnVal.lastTradeTm = Environment.TickCount;
                rtnVal.lev1chgs = 0;
                rtnVal.lev2chgs = 0;
                for (int i = 0; i <= 5; i++)
                {
                    rtnVal.ecnMap[i] = new ListDictionary();
                    rtnVal.mymaplock[i] = new object();
                }
                for (int i = 0; i <= 9; i++)
                {
                    rtnVal.BookUpdate[i] = false;
                    rtnVal.BookCrossedTm[i] = 0;
                    rtnVal.lastBookPrc[i] = 0;
                }

                mySymbolMap.Add(symb, rtnVal);
            }
            return rtnVal;
        }

        /// <summary>
        /// A negative eno clears all six books and an eno from 0 to 5 clears only that one. Each
        /// cleared book is flagged for rebuild and loses its tracked side, so GetBookData's
        /// stale-price check stays off until TrackEcnInside sets it again.
        /// </summary>
        private void ClearEcnMaps(assetdata aData, int eno)
        {
            int s = 0;
            int e = 5;
            if (eno >= 0)
            {
                s = eno;
                e = eno;
            }
            for (int i = s; i <= e; i++)
            {
                lock (aData.mymaplock[i])
                {
                    aData.BookUpdate[i] = true;
                    aData.lastBookBidOfr[i] = 0;
                    aData.ecnMap[i].Clear();
                }
            }
        }

        /// <summary>
        /// Copies the arguments into a dllrec and queues it for bwgetevents; it always returns 0.
        /// bwgetevents calls it while already holding myevtlock, through GetAllMMUpdates, which
        /// works because a Monitor lock can be re-entered by the thread that holds it.
        /// </summary>
        private int AddEvent(char etype, string assetn, string mmid, float bid, int bidsz, float ofr, int ofrsz, byte ext1, byte ext2)
        {
            dllrec lEvt;

            lock (myevtlock)
            {
                lEvt.etype = etype;
                lEvt.assetn = assetn;
                lEvt.mmid = mmid;
                lEvt.bid = bid;
                lEvt.bidsz = bidsz;
                lEvt.ofr = ofr;
                lEvt.ofrsz = ofrsz;
                lEvt.ext1 = ext1;
                lEvt.ext2 = ext2;
                QteData.Add(lEvt);
            }
            return 0;
        }

        /// <summary>
        /// Record layout read by the host: packed with no padding, with the symbol and market maker
        /// id as fixed 8 and 5 character fields, so longer text cannot fit. etype is 'I' for an
        /// inside quote, 'M' for a market maker, 'P' or 'p' for a trade and 'B' for a book level.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct dllrec
        {
            public char etype;
            public byte ext1;
            public byte ext2;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public String assetn;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
            public String mmid;
            public float bid;
            public int bidsz;
            public float ofr;
            public int ofrsz;
        }

        /// <summary>
        /// Get the bytes of any serializable object
        /// </summary>
        public static byte[] RawSerialize(object anything)
        {
            // Size, copy and buffer all come from the type's marshalled layout, so the bytes match
            // what the host sees for that struct.
            int rawsize = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.StructureToPtr(anything, buffer, false);
            byte[] rawdatas = new byte[rawsize];
            Marshal.Copy(buffer, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(buffer);
            return rawdatas;
        }
        #endregion

        #region Incoming Data Handling Methods

        /// <summary>
        /// Called only from bwgetevents under myevtlock. For each symbol it turns every queued
        /// market maker quote into an 'M' record, skipping empty ids and INET, BATX, EDGX and EDGA,
        /// and then empties the queue. Sizes are sent in round lots: a BidSize of 250 becomes 2. A
        /// quote with a negative bid or ask is sent with zero prices and sizes.
        /// </summary>
        private void GetAllMMUpdates()
        {
            assetdata aData;

            // A copy of the keys, since the event threads may add a symbol meanwhile.
            foreach (object o in new ArrayList(mySymbolMap.Keys))
            {
                aData = (assetdata)mySymbolMap[o.ToString()];

                string MmIds = "";
                foreach (object oid in aData.NewMMs.Keys)
                {
                    MsgLevel2 prc = (MsgLevel2)aData.NewMMs[oid.ToString()];
                    MmIds = (string)prc.MarketMaker;
                    if ( MmIds != "" && MmIds != "INET" && MmIds != "BATX" && MmIds != "EDGX" && MmIds != "EDGA")
                    {
                        if ((double)prc.Bid >= 0 && (double)prc.Ask >= 0)
                            AddEvent('M', (string)prc.Symbol, MmIds, (float)prc.Bid, (int)prc.BidSize / 100, (float)prc.Ask, (int)prc.AskSize / 100, 0, 0);
                        else
                            AddEvent('M', (string)prc.Symbol, MmIds, 0f, 0, 0f, 0, 0, 0);
                    }
                }
                aData.NewMMs.Clear();
            }
        }

        /// <summary>
        /// The caller's buffer must hold 9999 records of Marshal.SizeOf(dllrec) bytes, the most one
        /// call writes. The return value is the number of records written; anything left in QteData
        /// waits for the next call. Errors while merging level2 data or collecting market maker
        /// updates are swallowed so the queued records are still delivered.
        /// </summary>
        public unsafe int bwgetevents(byte* events)
        {
            int numEvents = 0;
            int ptr = 0;
            MsgLevel2 level2Quote;

            lock (myevtlock)
            {
                ptr = 0;

                if (mySymbolMap != null)
                {
                    try
                    {
                        /* process level2 first to avoid counting an inside that is waiting for new mm entry */
                        while (L2Data.Count != 0)
                        {
                            level2Quote = (MsgLevel2)L2Data[0];
                            if (null != level2Quote)
                            {
                                AddEcnData(level2Quote, true);
                            }
                            L2Data.RemoveAt(0);
                        }

                        GetAllMMUpdates();
                    }
                    catch
                    {
                    }
                }

                if (QteData.Count != 0)
                {
                    // One unmanaged scratch buffer is reused for every record and freed once after
                    // the loop.
                    int recordLength = Marshal.SizeOf(typeof(dllrec));
                    IntPtr recordPtr = Marshal.AllocHGlobal(recordLength);
                    byte[] recordBytes = new byte[recordLength];
                
                    // Each record is written at offset recordLength * numEvents. A null entry is
                    // removed without taking a slot, so the written records stay packed with no
                    // gaps.
                    while (QteData.Count != 0 && numEvents < 9999)
                    {
                        if (QteData[0] != null)
                        {
                            Marshal.StructureToPtr(QteData[0], recordPtr, false);
                            Marshal.Copy(recordPtr, recordBytes, 0, recordLength);
                            // With a record length L, the third written record starts at 2L,
                            // whatever null entries came before it.
                            ptr = recordLength * numEvents;
                            for (int i = 0; i <= recordLength - 1; i++)
                            {
                                events[ptr + i] = recordBytes[i];
                            }
                            numEvents++;
                        }
                        QteData.RemoveAt(0);
                    }

                    Marshal.FreeHGlobal(recordPtr);
                }
            }

            return numEvents;
        }

        /// <summary>
        /// Serves two purposes. If the buffer starts with one of two five-byte tags, the text after
        /// the tag is read and handed to bwsndorder (returning -10) or bwsubscribe (returning -11),
        /// and nothing is copied out. Otherwise the buffer receives the pending myData text and the
        /// return value is the byte count. Each char is cast to a byte, so only the low 8 bits of a
        /// character survive.
        /// </summary>
        public unsafe int bwgetdata(byte* data)
        {
            if (data[0] == 0x5b)
            {
                if (data[1] == 0x6f && data[2] == 0x72 && data[3] == 0x64 && data[4] == 0x5d)
                {
                    String myorder;
                    int lptr=5;

                    myorder = "";
                    // Reads from offset 5 up to the first zero byte, stopping at offset 255, so
                    // the request text is limited to 251 bytes.
                    while (lptr < 256 && data[lptr] != Convert.ToChar(0))
                    {
                        myorder = myorder + Convert.ToChar(data[lptr]);
                        lptr++;
                    }
                    bwsndorder(myorder);
                    return -10;
                }
                else if (data[1] == 0x73 && data[2] == 0x75 && data[3] == 0x62 && data[4] == 0x5d)
                {
                    String mystock;
                    int lptr=5;

                    mystock = "";
                    while (lptr < 256 && data[lptr] != Convert.ToChar(0))
                    {
                        mystock = mystock + Convert.ToChar(data[lptr]);
                        lptr++;
                    }
                    // The subscribe text is "symbol|flag", where a flag of "1" means resubscribe.
                    // A text with no '|' is a plain subscribe.
                    string[] symb = mystock.Split('|');
                    bwsubscribe(symb[0], (symb.Length > 1 && symb[1] == "1"));
                    return -11;
                }
            }

            // A short buffer is copied whole with a zero terminator: "~A|" writes 3 bytes plus a 0
            // and returns 4, and myData becomes empty. A buffer longer than 249000 characters is
            // sent in pieces: the copy goes to offset 249000, extends to the next '|' so it ends
            // on a record boundary, and is terminated. The copied part is then removed and the
            // rest waits for the next call. That branch always returns 249000.
            int bytesWritten = 0;
            lock (mydtalock)
            {
                if (myData.Length == 0)
                {
                    return 0;
                }
                if (myData.Length > 249000)
                {
                    for (int i = 0; i <= 249000; i++)
                    {
                        data[i] = ((byte)myData[i]);
                    }
                    int j = 0;
                    while ((249000 + j < myData.Length - 1) && (myData[249000 + j] != '|'))
                    {
                        j++;
                        data[249000 + j] = ((byte)myData[249000 + j]);
                    }
                    data[249000 + j + 1] = 0;
                    myData = myData.Remove(0, 249000 + j);
                    bytesWritten = 249000;
                }
                else
                {
                    for (int i = 0; i <= myData.Length - 1; i++)
                    {
                        data[i] = ((byte)myData[i]);
                    }
                    data[myData.Length] = 0;
                    bytesWritten = myData.Length + 1;
                    myData = "";
                }
            }
            return bytesWritten;
        }
        
        /// <summary>
        /// Tracks one extreme price per book. A zero price is seeded with the ask; a quote with a
        /// bid size raises it when its bid is at or above it and marks the side 1, and a quote
        /// without one lowers it to the ask when the ask is at or below it and marks the side -1.
        /// Example: seed 10.05 from an ask, then a bid of 10.00 leaves it alone, and an ask of
        /// 10.04 sets 10.04 and -1.
        /// </summary>
        private void TrackEcnInside(assetdata pData, MsgLevel2 pLevel2, int eno)
        {
            if (pData.lastBookPrc[eno] == 0)
                pData.lastBookPrc[eno] = (float)pLevel2.Ask;

            if (pLevel2.BidSize != 0)
            {
                if (pLevel2.Bid >= pData.lastBookPrc[eno])
                {
                    pData.lastBookPrc[eno] = (float)pLevel2.Bid;
                    pData.lastBookBidOfr[eno] = 1;
                }
            }
            else
            {
                if (pLevel2.Ask <= pData.lastBookPrc[eno])
                {
                    pData.lastBookPrc[eno] = (float)pLevel2.Ask;
                    pData.lastBookBidOfr[eno] = -1;
                }
            }
        }

        /// <summary>
        /// Reads init code bits: any nonzero code enables bwconnect, 2 turns on the library log, 4
        /// news, 8 high/low, and 16 imbalances. For example 6 gives initok, getnews and library
        /// logging. It sets defaults that bwconnect may override, clears the connection state and
        /// empties myData. It then names the daily log, creates the session, starts timer1 and
        /// attaches every session handler. It always returns 1.
        /// </summary>
        public int bwinit(uint initcode)
        {
            if (initcode > 0)
            {
                initok = true;
            }
            if ((initcode & 4) == 4)
            {
                getnews = true;
            }
            if ((initcode & 8) == 8)
            {
                gethighlows = true;
            }
            if ((initcode & 16) == 16)
            {
                getimbals = true;
            }

            // Defaults used when bwconnect gets an empty host, user or password, or a host without
            // ":port".
            m_strUserID = "DEMO";
            m_strPassword = "DEMO";
            m_strIPAddress = "203.0.113.10";
            m_nOrderPort = 5000;
            m_nMarketPort = 5200;

            m_bExpectMarketLogin = false;
            m_bExpectOrderLogin = false;
            MarketDataServerConnected = false;
            OrderServerConnected = false;

            // Must be set before bwgetdata or any handler reads or appends to myData.
            myData = "";

            // Only the calling thread's culture is set; each session handler sets its own.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            try
            {
                if (!Directory.Exists("logs"))
                {
                    Directory.CreateDirectory("logs");
                }
            }
            catch
            {
            }
            // The daily library log name uses the Eastern date, e.g. ending in "_20150102.log".
            DateTime estTm = TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, estTimeZoneInfo);
            string currDate = string.Format("{0:yyyyMMdd}", estTm);
            Log.Filename = "logs\\bwf_com_bridge_" + currDate + ".log";
            Log.PrintToLog = ((initcode & 2) == 2);

            // Attached before the session object is created, so assemblies it loads can still be
            // found by currentDomain_AssemblyResolve.
            currentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);

            m_Session = new BWSession();
            myLogFile(logfile, "bwinit(), bwf_com_bridge.dll version " + ver);

            // timer1 fires on a pool thread every second from here on.
            timer1.Elapsed += new ElapsedEventHandler(onTimer);
            timer1.Enabled = true;

            // m_Session is the lock object shared with bwsubscribe and bwdisconnect.
            lock (m_Session)
            {
                m_Session.OnMarketDataClientPortalConnectionChange2 += new BWSession.ClientPortalConnectionChangeHandler2(OnMarketDataClientPortalConnectionChange);
                m_Session.OnOrdersClientPortalConnectionChange2 += new BWSession.ClientPortalConnectionChangeHandler2(OnOrderClientPortalConnectionChange);
                m_Session.OnOrdersClientCBWMessage += new BWSession.DefaultMessageHandler(OnOrderClientCBWMessage);
                m_Session.OnTimeMessage3 += new BWSession.TimeMessageHandler3(OnTimeMessage);
                m_Session.OnInstantMessage += new BWSession.InstantMessageHandler(OnInstantMessage);
                m_Session.OnAccountMessage3 += new BWSession.AccountMessageHandler3(bwAccountHandler);
                m_Session.OnAdminMessage += new BWSession.DefaultMessageHandler(m_Session_OnAdminMessage);
                m_Session.OnOrderMessage += new BWSession.OrderMessageHandler(m_Session_OnOrderMessage);
                m_Session.OnRawOrderMessage += new BWSession.RawOrderMessageHandler(m_Session_OnRawOrderMessage);
                m_Session.OnLocateMessage += new BWSession.LocateMessageHandler(m_Session_OnLocateMessage);
                m_Session.OnPositionMessage3 += new BWSession.PositionMessageHandler3(m_Session_OnPositionMessage);
                m_Session.OnExecutionMessage3 += new BWSession.ExecutionMessageHandler3(m_Session_OnExecutionMessage);
                m_Session.OnCancelMessage3 += new BWSession.CancelMessageHandler3(m_Session_OnCancelMessage);
                m_Session.OnRejectMessage3 += new BWSession.RejectMessageHandler3(m_Session_OnRejectMessage);
                m_Session.OnNewsHeadlineMessage3 += new BWSession.NewsHeadlineMessageHandler3(OnNewsStory);
                m_Session.OnHighLowMessage3 += new BWSession.HighLowMessageHandler3(OnHighLow);
                m_Session.OnImbalanceMessage3 += new BWSession.ImbalanceMessageHandler3(OnImbalance);
            }

            return 1;
        }

        #endregion
        #region Login Methods

        /// <summary>
        /// One-second period; bwsndorder, bwcxlorder and bwdisconnect shorten it to 10 ms after
        /// queuing work.
        /// </summary>
        private System.Timers.Timer timer1 = new System.Timers.Timer(1000);
        /// <summary>
        /// Lock object guarding the request queues, the connect requests and doDisconnect.
        /// </summary>
        private object inTimer = new object();
        /// <summary>
        /// "0" means no connection requested; bwconnect stores the host to connect to.
        /// </summary>
        public string doOrderConnect = "0";
        public string doMarketDataConnect = "0";

        /// <summary>
        /// Records where to connect; it does not open connections itself. An empty host uses the
        /// default address, and "host:7000" splits into host "host" and port 7000, while a host
        /// without ":" uses the default port. A port that is not a number makes Convert.ToUInt32
        /// throw out of this method. A host of "0" leaves that side unrequested. Returns 1 before
        /// bwinit and 0 otherwise.
        /// </summary>
        public int bwconnect(string pmrktIP, string pordrIP, string uid, string pwd)
        {
            if (!initok)
                return 1;

            if (pmrktIP == "")
                mrktIP = m_strIPAddress;
            else
                mrktIP = pmrktIP;
            if (pordrIP == "")
                ordrIP = m_strIPAddress;
            else
                ordrIP = pordrIP;
            int idx = mrktIP.IndexOf(":", 0);
            if (idx != -1)
            {
                string mrktPortS = mrktIP.Remove(0, idx + 1);
                mrktIP = mrktIP.Remove(idx);
                mrktPort = Convert.ToUInt32(mrktPortS);
            }
            else
                mrktPort = m_nMarketPort;
            idx = ordrIP.IndexOf(":", 0);
            if (idx != -1)
            {
                string ordrPortS = ordrIP.Remove(0, idx + 1);
                ordrIP = ordrIP.Remove(idx);
                ordrPort = Convert.ToUInt32(ordrPortS);
            }
            else
                ordrPort = m_nOrderPort;

            // Empty user or password text keeps the current value.
            if (uid != "")
                m_strUserID = uid;
            if (pwd != "")
                m_strPassword = pwd;

            if (!mrktIP.Equals("0"))
            {
                // Written under inTimer, the lock that guards these request strings.
                lock (inTimer) { doMarketDataConnect = mrktIP; }
            }

            if (!ordrIP.Equals("0"))
            {
                lock (inTimer) { doOrderConnect = ordrIP; }
            }

            return 0;
        }

        /// <summary>
        /// Reports the market data side only while a login is expected: a connect adds the
        /// connected and login-success records and resets the heartbeat, and a drop adds a
        /// disconnected record. The flag is cleared either way, so a later change is not reported.
        /// </summary>
        private void OnMarketDataClientPortalConnectionChange(object sender, bool Connected, string message)
        {
            if (m_bExpectMarketLogin)
            {
                if (Connected)
                {
                    MarketDataServerConnected = true;
                    pingtime = (uint)Environment.TickCount;
                    lock (mydtalock)
                    {
                        myData = myData + "~CONNECTED,DATASRVR|";
                        myData = myData + "~LOGIN,DATASRVR,LOGIN_SUCCESS|";
                    }
                }
                else
                {
                    MarketDataServerConnected = false;
                    lock (mydtalock)
                    {
                        myData = myData + "~DISCONNECTED,DATASRVR|";
                    }
                }
                m_bExpectMarketLogin = false;
            }
        }

        /// <summary>
        /// A non-empty Login on the session counts as a successful login. On connect the ids are
        /// copied from the session and success is reported only if logged in. On disconnect without
        /// a login, a password failure is reported after the disconnect record.
        /// </summary>
        private void OnOrderClientPortalConnectionChange(object sender, bool Connected, string message)
        {
            if (m_bExpectOrderLogin)
            {
                BWSession session = (BWSession)sender;
                bool isLogin = !session.Login.Equals("");

                if (Connected)
                {
                    OrderServerConnected = true;
                    pingtime = (uint)Environment.TickCount;
                    if (isLogin)
                    {
                        m_dwUserId = session.UserID;
                        m_dwAccount = session.AccountID;
                        AccountID = session.AccountName;
                    }
                    lock (mydtalock)
                    {
                        myData = myData + "~CONNECTED,ORDRSRVR|";
                        if (isLogin)
                        {
                            myData = myData + "~LOGIN,ORDRSRVR,LOGIN_SUCCESS|";
                        }
                    }
                }
                else
                {
                    OrderServerConnected = false;
                    lock (mydtalock)
                    {
                        myData = myData + "~DISCONNECTED,ORDRSRVR|";
                        if (!isLogin)
                        {
                            myData = myData + "~LOGIN,ORDRSRVR,LOGIN_USERPWRDFAILED|";
                        }
                    }
                }
                m_bExpectOrderLogin = false;
            }
        }

        /// <summary>
        /// Maps the login result to text: OK, bad password, bad version and error1 each get their
        /// own word. Any other result leaves the text empty and produces "~LOGIN,DATASRVR,|".
        /// </summary>
        private void OnOrderClientCBWMessage(object sender, Pacmid.Messages.Message msg)
        {
            if (msg.Type == CS_MESSAGE.CBW_LOGIN_DATA)
            {
                MsgLogin bwMsg = (MsgLogin)(object)msg;

                String logRes = "";

                switch ((int)bwMsg.Result.Value)
                {
                    case (int)CBW_CLIENT_LOGGED.CBW_CL_OK:
                        logRes = "LOGIN_SUCCESS";
                        break;
                    case (int)CBW_CLIENT_LOGGED.CBW_CL_INVALID_PWD:
                        logRes = "LOGIN_USERPWRDFAILED";
                        break;
                    case (int)CBW_CLIENT_LOGGED.CBW_CL_INVALID_VER:
                        logRes = "LOGIN_VERSION";
                        break;
                    case (int)CBW_CLIENT_LOGGED.CBW_CL_ERROR1:
                        logRes = "LOGIN_ERROR";
                        break;
                }

                lock (mydtalock)
                {
                    myData = myData + "~LOGIN,DATASRVR,"+logRes+"|";
                }
            }
        }

        /// <summary>
        /// Time messages only refresh the heartbeat returned by bwhbtime.
        /// </summary>
        private void OnTimeMessage(object sender, MsgTime timeMsg)
        {
            pingtime = (uint)Environment.TickCount;
        }

        #endregion

        #region BWF Handlers

        /// <summary>
        /// A leading '~' subscribes without book data: "~ABC" is stored as "ABC" with HasL2 false.
        /// The prefix is removed before the duplicate test, so "~ABC" after "ABC" returns 1. A new
        /// symbol gets its stock object and five stock handlers under the session lock, then is
        /// queued in newSubs, returning 0. Any exception removes the symbol again and returns -1.
        /// </summary>
        public int bwsubscribe(string asset, bool resubscribe)
        {
            string symb = asset;
            try
            {
                bool addBook = true;
                if (symb.StartsWith("~"))
                {
                    symb = symb.Remove(0, 1);
                    addBook = false;
                }
                if (mySymbolMap.ContainsKey(symb))
                    return 1;
                assetdata lData = GetAsset(symb);
                lData.HasL2 = addBook;
                lData.lastSymbRefreshTm = (uint)Environment.TickCount;
                lock (m_Session)
                {
                    lData.m_Stock = m_Session.GetStock(symb);
                    lData.m_Stock.OnSymbolDataUpdate3 += new BWStock.SymbolDataHandler3(stock_OnSymbolData);
                    lData.m_Stock.OnLevel1Update3 += new BWStock.Level1UpdateHandler3(stock_OnLevel1Update);
                    lData.m_Stock.OnTrade3 += new BWStock.TradeHandler3(stock_OnPrint);
                    lData.m_Stock.OnLevel2Update3 += new BWStock.Level2UpdateHandler3(stock_OnLevel2Update);
                    lData.m_Stock.OnInfo3 += new BWStock.InfoUpdateHandler3(stock_OnInfoUpdate);
                }

                lock (inTimer)
                {
                    newSubs.Add(lData);
                }
            }
            catch(Exception)
            {
                // A symbol that could not be subscribed is not kept, so it can be asked for again.
                if (symb != null)
                    mySymbolMap.Remove(symb);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Handles a full snapshot for a symbol. It resets the cross state, pending inside and
        /// market maker data, and the cached book levels, and flags all books for rebuild. It then
        /// sends "~GOTDATA,symbol|" and an 'I' record for the snapshot inside, with a negative tick
        /// clamped to 0. After that come up to six recent trades and the market maker entries of
        /// each feed mask.
        /// </summary>
        private void stock_OnSymbolData(object sender, MsgSymbolData symbolData)
        {
            pingtime = (uint)Environment.TickCount;

            assetdata lData = GetAsset(symbolData.Symbol);

            lData.NewMMs.Clear();
            lData.CrossedMsg = "";

            NewInsideL1s.Remove(symbolData.Symbol);
            lData.tbid = 0;
            lData.tofr = 0;
            for (int i = 0; i <= 9; i++)
            {
                lData.BookUpdate[i] = true;
                lData.BookCrossedTm[i] = 0;
                for (int j = 0; j <= 9; j++)
                {
                    lData.lastbook[i, j].bid = 0;
                    lData.lastbook[i, j].ofr = 0;
                }
            }
            lData.lastLevel1Tm = Environment.TickCount;

            ClearEcnMaps(lData, -1);

            lock (mydtalock)
            {
                myData = myData + "~GOTDATA," + (string)symbolData.Symbol + "|";
            }
            lData.InsideQuote = symbolData.Level1;
            int TickVal = (int)symbolData.Level1.Tick.Value;
            if (TickVal < 0)
                TickVal = 0;
            AddEvent('I', symbolData.Symbol, "", (float)symbolData.Level1.Bid.Value, (int)symbolData.Level1.BidSize, (float)symbolData.Level1.Ask.Value, (int)symbolData.Level1.AskSize, (byte)TickVal, 0);

            lData.m_SymbolData = symbolData;

            foreach (FeedId fid in lData.m_SymbolData.Trades.Keys)
            {
                TradeList pTmpList = (TradeList)lData.m_SymbolData.Trades[fid];
                // Walks each trade list from its end to its start but sends only indexes 5 down to
                // 0, so at most six trades per feed. Trades from SELX or SELA are 'P', all others
                // 'p'.
                for (int i = pTmpList.Count - 1; i >= 0; i--)
                {
                    MsgTrade trade = (MsgTrade)pTmpList[i];
                    if (i <= 5)
                    {
                        if (trade.FeedID == (int)FeedId.SELX || trade.FeedID == (int)FeedId.SELA)
                        {
                            AddEvent('P', (string)trade.Symbol, (string)trade.MarketMaker, (float)trade.Price.Value, (int)trade.TradeSize.Value, 0f, 0, 0, 0);
                        }
                        else
                            AddEvent('p', (string)trade.Symbol, (string)trade.MarketMaker, (float)trade.Price.Value, (int)trade.TradeSize.Value, 0f, 0, 0, 0);
                    }
                }
            }

            // Each mask is fetched for both sides; the final 0 entry asks for the book with an
            // empty mask.
            ArrayList msks = new ArrayList {
                BWFeedMask.ARCHIPELAGO,
                BWFeedMask.BATSTRADING,
                BWFeedMask.NYSE_OPENBOOK,
                BWFeedMask.EDGE,
                BWFeedMask.EDGA,
                BWFeedMask.EDGX,
                BWFeedMask.ISLAND,
                BWFeedMask.ISLAND_DIRECT,
                0
            };

            foreach (BWFeedMask m in msks)
            {
                MsgLevel2[] BidMMArr = lData.m_Stock.GetBookByMask3(true, m);
                MsgLevel2[] AskMMArr = lData.m_Stock.GetBookByMask3(false, m);
                // Holds bid entries already sent as 'M' for this mask. The ask pass skips them, so
                // an entry present on both sides is sent once. The ask pass sends entries of any
                // feed id, while the bid pass sends only SELX and SELA ones.
                Hashtable crossdup = new Hashtable();

                for (int i = 0; i < BidMMArr.Length; i++)
                {
                    MsgLevel2 mm = BidMMArr[i];
                    // Every entry is also merged into the book tables through AddEcnData.
                    AddEcnData(mm, false);
                    if (mm.FeedID == (int)FeedId.SELX || mm.FeedID == (int)FeedId.SELA)
                    {
                        if ((string)mm.MarketMaker != "INET" && (string)mm.MarketMaker != "BATX" && (string)mm.MarketMaker != "EDGX" && (string)mm.MarketMaker != "EDGA")
                        {
                            AddEvent('M', (string)mm.Symbol, (string)mm.MarketMaker, (float)mm.Bid, (int)mm.BidSize / 100, (float)mm.Ask, (int)mm.AskSize / 100, 0, 0);
                            if (!crossdup.ContainsKey(mm))
                                crossdup.Add(mm, null);
                        }
                    }
                }

                for (int i = 0; i < AskMMArr.Length; i++)
                {
                    MsgLevel2 mm = AskMMArr[i];
                    AddEcnData(mm, false);

                    if (!crossdup.ContainsKey(mm))
                    {
                        if ((string)mm.MarketMaker != "INET" && (string)mm.MarketMaker != "BATX" && (string)mm.MarketMaker != "EDGX" && (string)mm.MarketMaker != "EDGA")
                        {
                            AddEvent('M', (string)mm.Symbol, (string)mm.MarketMaker, (float)mm.Bid, (int)mm.BidSize / 100, (float)mm.Ask, (int)mm.AskSize / 100, 0, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For symbols without books, a changed bid or ask size zeroes the stored size. A change in
        /// bid or ask replaces the stored inside and stores tbid and tofr for the book cross test.
        /// It also queues the symbol in NewInsideL1s if it is not already there, which is where
        /// GetAllInsideUpdates finds it. A size-only change queues nothing.
        /// </summary>
        private void stock_OnLevel1Update(object sender, MsgLevel1 msgLevel1)
        {
            pingtime = (uint)Environment.TickCount;
            assetdata lData = GetAsset(msgLevel1.Symbol);
            if (!lData.HasL2)
            {
                if ((int)lData.InsideQuote.BidSize != (int)msgLevel1.BidSize)
                {
                    lData.InsideQuote.BidSize = 0;
                }
                if ((int)lData.InsideQuote.AskSize != (int)msgLevel1.AskSize)
                {
                    lData.InsideQuote.AskSize = 0;
                }
            }

            if ((double)lData.InsideQuote.Bid != (double)msgLevel1.Bid || (double)lData.InsideQuote.Ask != (double)msgLevel1.Ask)
            {
                lData.InsideQuote = msgLevel1;
                lData.tbid = (float)msgLevel1.Bid;
                lData.tofr = (float)msgLevel1.Ask;
                lData.NewInside = true;

                assetdata assetsCheck = (assetdata)NewInsideL1s[msgLevel1.Symbol];
                if (assetsCheck == null)
                {
                    NewInsideL1s.Add(msgLevel1.Symbol, lData);
                }
            }
            lData.lastLevel1Tm = Environment.TickCount;
        }

        /// <summary>
        /// Prices at or below 0 are dropped. Otherwise a trade is sent when its size is at least 1
        /// or its price is above 1000: size 0 at 12.00 is dropped, while size 0 at 1500 is sent.
        /// SELX and SELA trades are 'P' and others 'p'.
        /// </summary>
        private void stock_OnPrint(object sender, MsgTrade msgTrade)
        {
            pingtime = (uint)Environment.TickCount;

            if ((double)msgTrade.Price <= 0)
                return;
            if (msgTrade.TradeSize.Value >= 1 || (double)msgTrade.Price > 1000)
            {
                if (msgTrade.FeedID == (int)FeedId.SELX || msgTrade.FeedID == (int)FeedId.SELA)
                {
                    AddEvent('P', (string)msgTrade.Symbol, (string)msgTrade.MarketMaker, (float)msgTrade.Price.Value, (int)msgTrade.TradeSize.Value, 0f, 0, 0, 0);
                }
                else
                    AddEvent('p', (string)msgTrade.Symbol, (string)msgTrade.MarketMaker, (float)msgTrade.Price.Value, (int)msgTrade.TradeSize.Value, 0f, 0, 0, 0);
            }
        }

        private void stock_OnLevel2Update(object sender, MsgLevel2 level2Quote)
        {
            pingtime = (uint)Environment.TickCount;
            // An update with an empty symbol goes to OnFlushMessage and is then still passed on to
            // AddEcnData.
            if ((string)level2Quote.Symbol == "")
            {
                OnFlushMessage(sender, level2Quote);
            }

            AddEcnData(level2Quote, true);
        }

        private void stock_OnInfoUpdate(object sender, MsgInfo msgInfo)
        {
            pingtime = (uint)Environment.TickCount;
        }

        /// <summary>
        /// Sends one 'I' record per symbol in NewInsideL1s, built from the inside stored at poll
        /// time, so several changes between polls yield only the latest. Ticks below 0 become 0
        /// before the byte cast. The set is emptied afterwards.
        /// </summary>
        private void GetAllInsideUpdates()
        {
            assetdata lData;

            foreach (object o in NewInsideL1s.Keys)
            {
                lData = (assetdata)mySymbolMap[o.ToString()];
                lData.NewInside = false;
                MsgLevel1 inside = lData.InsideQuote;
                int TickVal = (int)inside.Tick.Value;
                if (TickVal < 0)
                    TickVal = 0;
                AddEvent('I', lData.symbol, "", (float)inside.Bid.Value, (int)inside.BidSize, (float)inside.Ask.Value, (int)inside.AskSize, (byte)TickVal, 0);
            }
            NewInsideL1s.Clear();
        }

        /// <summary>
        /// The buffer argument is not written; the records go to QteData for bwgetevents. Returns
        /// -1 when there is no symbol map and 0 otherwise, even if the update threw.
        /// </summary>
        public unsafe int bwgetallinsideupdates(byte* data)
        {
            if (mySymbolMap == null)
                return -1;

            try
            {
                GetAllInsideUpdates();
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Rebuilds one feed's book for a symbol and sends changed levels as 'B' records whose id
        /// is a three-letter prefix plus the level, e.g. "arc2". Each feed has a fixed slot bk from
        /// 0 to 5, and any other feed id keeps bk 0 with an empty prefix. Book 2 uses a 30000 ms
        /// refresh window and nine levels; the others use 5000 ms and five.
        /// </summary>
        private void GetBookData(string assetn, FeedId nFeedID)
        {
            assetdata lData = (assetdata)mySymbolMap[assetn];
            if (null == lData)
                return;
            dllrec[] llastbook = new dllrec[10];
            string idxS;
            int idx;
            string mmid = "";
            int bk = 0;
            long tmout = 5000;
            switch (nFeedID)
            {
                case FeedId.ARCHIPELAGO:
                    mmid = "arc";
                    bk = 0;
                    break;
                case FeedId.BATSTRADING:
                    mmid = "bat";
                    bk = 1;
                    break;
                case FeedId.NYSE_OPENBOOK:
                    mmid = "nys";
                    bk = 2;
                    break;
                case FeedId.ISLAND:
                    mmid = "ild";
                    bk = 3;
                    break;
                case FeedId.EDGA:
                    mmid = "edg";
                    bk = 4;
                    break;
                case FeedId.EDGX:
                    mmid = "edx";
                    bk = 5;
                    break;
            }

            if (bk == 2)
                tmout = 30000;

            // True once the refresh window has passed since the last timed refresh; stale entries
            // are only removed on such passes.
            bool timeout = ((Environment.TickCount - lData.lastEcnBookRefresh[bk]) >= tmout);
            // A book with no pending change is still rebuilt once the window has passed, a level1
            // update came after its last rebuild, and that rebuild is at least one window old.
            // Example with a 5000 ms window: rebuilt at 100000, level1 at 104000, now 106000:
            // 104000 > 100000 and 6000 >= 5000, so it rebuilds.
            if (!lData.BookUpdate[bk])
            {
                if (timeout)
                {
                    // We want to refresh the book every 5 secs. New due to handling nyse ecn empty books.
                    if (lData.lastLevel1Tm > lData.lastEcnBookUpdate[bk])
                    {
                        if ((Environment.TickCount - lData.lastEcnBookUpdate[bk]) >= tmout)
                        {
                            lData.BookUpdate[bk] = true;
                        }
                    }
                }
            }

            if (!lData.BookUpdate[bk])
                return;
            // Cleared before the build, so a build that fails below waits for a new flag or
            // timeout.
            lData.BookUpdate[bk] = false;


            ArrayList bids = new ArrayList();
            ArrayList offers = new ArrayList();
            string bookMsg = "";
            bool inserted;

            lock (lData.mymaplock[bk])
            {
                try
                {
                    // Keys are copied because entries are removed inside the loop, all while
                    // holding that book's lock.
                    foreach (int prc in new ArrayList(lData.ecnMap[bk].Keys))
                    {
                        MsgLevel2 mm = (MsgLevel2)lData.ecnMap[bk][prc];

                        if ( mm != null)
                        {
                            if (timeout)
                            {
                                // On a timed pass, when the tracked price is an ask, a bid above
                                // that price is removed from the table and not counted. Only the
                                // first such entry per rebuild is logged.
                                if (mm.Bid != 0 && lData.lastBookBidOfr[bk] == -1 && (float)mm.Bid > lData.lastBookPrc[bk])
                                {
                                    if (bookMsg == "")
                                    {
                                        bookMsg = string.Format("Book{0:d}, bid:{1:f} last:{2:f}", bk, mm.Bid, lData.lastBookPrc[bk], usaFmt);
                                        bookMsg = mrktIP + ": " + assetn + " Tossed " + bookMsg;
                                    }
                                    lData.ecnMap[bk].Remove(prc);
                                    mm = null;
                                }
                            }
                        }

                        if (mm != null && mm.Bid != 0)
                        {
                            inserted = false;
                            // Bids are kept in descending price order, with sizes summed at equal
                            // prices into new MsgLevel2 objects, so the table entries are never
                            // changed. Example: 10.01x100, 10.02x200, 10.01x300 become [10.02x200,
                            // 10.01x400].
                            for (int lidx = 0; lidx < bids.Count && !inserted; lidx++)
                            {
                                MsgLevel2 level2Q = (MsgLevel2)bids[lidx];
                                if ((double)mm.Bid == (double)level2Q.Bid)
                                {
                                    level2Q.BidSize += mm.BidSize;
                                    inserted = true;
                                }
                                else if (level2Q.Bid < mm.Bid)
                                {
                                    MsgLevel2 pData = new MsgLevel2();
                                    pData.Bid = mm.Bid;
                                    pData.BidSize = mm.BidSize;
                                    bids.Insert(lidx, pData);
                                    inserted = true;
                                }
                            }

                            if (!inserted)
                            {
                                MsgLevel2 pData = new MsgLevel2();
                                pData.Bid = mm.Bid;
                                pData.BidSize = mm.BidSize;
                                bids.Add(pData);
                                inserted = true;
                            }
                        }

                        if (mm != null)
                        {
                            if (timeout)
                            {
                                // The mirror test for asks: when the tracked price is a bid, an
                                // ask below that price is removed on a timed pass.
                                if (mm.Ask != 0 && lData.lastBookBidOfr[bk] == 1 && (float)mm.Ask < lData.lastBookPrc[bk])
                                {
                                    if (bookMsg == "")
                                    {
                                        bookMsg = string.Format("Book{0:d}, ask:{1:f} last:{2:f}", bk, mm.Ask, lData.lastBookPrc[bk], usaFmt);
                                        bookMsg = mrktIP + ": " + assetn + " Tossed " + bookMsg;
                                    }
                                    lData.ecnMap[bk].Remove(prc);
                                    mm = null;
                                }
                            }
                        }


                        if (mm != null && mm.Ask != 0)
                        {
                            inserted = false;
                            // Offers are kept in ascending price order with equal prices merged,
                            // in the same way as bids.
                            for (int lidx = 0; lidx < offers.Count && !inserted; lidx++)
                            {
                                MsgLevel2 level2Q = (MsgLevel2)offers[lidx];
                                if ((double)mm.Ask == (double)level2Q.Ask)
                                {
                                    level2Q.AskSize += mm.AskSize;
                                    inserted = true;
                                }
                                else if (level2Q.Ask > mm.Ask)
                                {
                                    MsgLevel2 pData = new MsgLevel2();
                                    pData.Ask = mm.Ask;
                                    pData.AskSize = mm.AskSize;
                                    offers.Insert(lidx, pData);
                                    inserted = true;
                                }
                            }

                            if (!inserted)
                            {
                                MsgLevel2 pData = new MsgLevel2();
                                pData.Ask = mm.Ask;
                                pData.AskSize = mm.AskSize;
                                offers.Add(pData);
                                inserted = true;
                            }
                        }
                    }
                }
                catch
                {
                    // Any error while reading the table abandons the rebuild without sending
                    // anything.
                    return;
                }

                // The refresh time only moves on timed passes; the rebuild time moves on every
                // completed rebuild.
                if (timeout)
                    lData.lastEcnBookRefresh[bk] = Environment.TickCount;

                if (bookMsg != "")
                {
                    myLogFile(logfile, bookMsg);
                }
                lData.lastEcnBookUpdate[bk] = Environment.TickCount;
            }

            int levels;
            if (bk == 2)
                levels = 9;
            else
                levels = 5;

            // The first aggregated price on each side is the book's best bid or offer; 0 means
            // that side is empty.
            float tbestbid = 0;
            float tbestofr = 0;
            int nidx = 1;

            for (int i = 0; i <= bids.Count - 1; i++)
            {
                MsgLevel2 level2Quote;
                level2Quote = (MsgLevel2)bids[i];

                // Only the first levels price levels are used. nidx keeps counting per side, so the
                // bids and offers fill their own slots 1..levels independently.
                if (nidx <= levels)
                {
                    if (tbestbid == 0)
                        tbestbid = (float)level2Quote.Bid;
                    llastbook[nidx].bid = (float)level2Quote.Bid;
                    llastbook[nidx].bidsz = (int)level2Quote.BidSize;
                    nidx++;
                }
            }
            nidx = 1;
            for (int i = 0; i <= offers.Count - 1; i++)
            {
                MsgLevel2 level2Quote;
                level2Quote = (MsgLevel2)offers[i];

                if (nidx <= levels)
                {
                    if (tbestofr == 0)
                        tbestofr = (float)level2Quote.Ask;
                    llastbook[nidx].ofr = (float)level2Quote.Ask;
                    llastbook[nidx].ofrsz = (int)level2Quote.AskSize;
                    nidx++;
                }
            }

            // Except for book 2, when the level1 inside and both book sides are known, an inside
            // bid above the book's best offer, or an inside ask below its best bid, counts as
            // crossed. Example: tbid 10.05 and best offer 10.04 is crossed. The first crossing
            // time and a text describing it are stored.
            bool l1Crossed = false;
            if (bk != 2)
            {
                if (lData.tbid != 0 && lData.tofr != 0 && tbestbid != 0 && tbestofr != 0)
                {
                    if (lData.tbid > tbestofr || lData.tofr < tbestbid)
                    {
                        l1Crossed = true;
                        if (lData.BookCrossedTm[bk] == 0)
                        {
                            lData.BookCrossedTm[bk] = Environment.TickCount;
                            String bkNo = string.Format("{0:d}", bk);
                            bookMsg = string.Format(" l1[{0:f} {1:f}] b[{2:f} {3:f}]", lData.tbid, lData.tofr, tbestbid, tbestofr, usaFmt);
                            lData.CrossedMsg = "L1 crossed Book" + bkNo + bookMsg + " ";
                        }
                    }
                }
            }

            // Otherwise a book whose own best bid is at or above its best offer is marked crossed.
            // The crossing time is cleared only when neither test holds.
            if (!l1Crossed)
            {
                if (tbestbid != 0 && tbestofr != 0 && tbestbid >= tbestofr)
                {
                    if (lData.BookCrossedTm[bk] == 0)
                    {
                        lData.BookCrossedTm[bk] = Environment.TickCount;
                        String bkNo = string.Format("{0:d}", bk);
                        bookMsg = string.Format(" l1[{0:f} {1:f}] b[{2:f} {3:f}]", lData.tbid, lData.tofr, tbestbid, tbestofr, usaFmt);
                        lData.CrossedMsg = "Book" + bkNo + " Crossed ";
                    }
                }
                else
                {
                    lData.BookCrossedTm[bk] = 0;
                }
            }

            // Levels beyond the aggregated list stay zero, so a book that shrinks sends zero
            // records that clear those levels on the host. Book 2 sizes are divided by 100 before
            // comparing, e.g. 1500 becomes 15. A level is sent only when its price or size differs
            // from what was last sent.
            for (idx = 1; idx <= levels; idx++)
            {
                idxS = string.Format("{0:d}", idx);
                if (nFeedID == FeedId.NYSE_OPENBOOK)
                {
                    llastbook[idx].bidsz = llastbook[idx].bidsz / 100;
                    llastbook[idx].ofrsz = llastbook[idx].ofrsz / 100;
                }
                if (llastbook[idx].bid != lData.lastbook[bk, idx].bid || llastbook[idx].ofr != lData.lastbook[bk, idx].ofr
                    || llastbook[idx].bidsz != lData.lastbook[bk, idx].bidsz || llastbook[idx].ofrsz != lData.lastbook[bk, idx].ofrsz)
                {
                    lData.lastbook[bk, idx] = llastbook[idx];
                    AddEvent('B', assetn, mmid + idxS, llastbook[idx].bid, llastbook[idx].bidsz, llastbook[idx].ofr, llastbook[idx].ofrsz, 0, 0);
                }
            }
        }

        /// <summary>
        /// Rebuilds books only for symbols that have a snapshot and book data: the five books for
        /// every such symbol, plus the book-2 feed when the symbol's listed exchange is NYSE. An
        /// exception stops the rest of the symbols for this poll and is swallowed. The buffer
        /// argument is not written.
        /// </summary>
        public unsafe int bwgetallbookupdates(byte* data)
        {
            if (mySymbolMap == null)
                return -1;

            try
            {
                foreach (object o in new ArrayList(mySymbolMap.Keys))
                {
                    assetdata aData = (assetdata)mySymbolMap[o.ToString()];
                    if (null != aData.m_SymbolData)
                    {
                        if (aData.HasL2)
                        {
                            GetBookData(o.ToString(), FeedId.ISLAND);
                            GetBookData(o.ToString(), FeedId.ARCHIPELAGO);
                            GetBookData(o.ToString(), FeedId.BATSTRADING);
                            GetBookData(o.ToString(), FeedId.EDGA);
                            GetBookData(o.ToString(), FeedId.EDGX);
                            if ((SECURITY_EXCHANGE)aData.m_SymbolData.Info.Exchange == SECURITY_EXCHANGE.NYSE)
                            {
                                GetBookData(o.ToString(), FeedId.NYSE_OPENBOOK);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Sets doDisconnect under inTimer and shortens timer1's period, then empties the symbol
        /// map. It appends a closed record for each side that was connected and marks both sides
        /// disconnected. It always returns 0.
        /// </summary>
        public int bwdisconnect()
        {
            if (m_Session != null)
            {
                lock (m_Session)
                {
                    lock (inTimer) { doDisconnect = true; }
                    timer1.Interval = 10;
                }
            }

            if (null != mySymbolMap)
            {
                mySymbolMap.Clear();
            }

            lock (mydtalock)
            {
                if (MarketDataServerConnected)
                {
                    myData = myData + "~DISCONNECTED,DATASRVR,CLOSED|";
                }
                if (OrderServerConnected)
                {
                    myData = myData + "~DISCONNECTED,ORDRSRVR,CLOSED|";
                }
                MarketDataServerConnected = false;
                OrderServerConnected = false;
            }

            return 0;
        }

        /// <summary>
        /// The value is Environment.TickCount cast to uint, so the host must compare it with the
        /// same wrapping tick clock.
        /// </summary>
        public uint bwhbtime()
        {
            return pingtime;
        }

        /// <summary>
        /// Returns -1 without an order connection and -2 for an id not in myOpenOrders; otherwise
        /// queues the BWOrder for cancelling, shortens timer1's period and returns 0.
        /// </summary>
        public int bwcxlorder(uint dwOrdID)
        {
            if (OrderServerConnected == false)
                return -1;
            
            BWOrder order = (BWOrder)myOpenOrders[dwOrdID];
            if (order == null)
                return -2;

            lock (inTimer)
            {
                newCxls.Add(order);
            }

            timer1.Interval = 10;

            return 0;
        }

        /// <summary>
        /// Parses ten '|' fields: symbol, side, type, special, time in force, price, size,
        /// destination, counter and give-up. "ABC|B|LMT||DAY|10.5|100|ARCX|42|" becomes a limit buy
        /// of 100 at 10.5, with ARCX mapped to ARCA and the ARCHIPELAGO feed. That order gets
        /// timeout 99999, the account name as give-up and reference "#42". A missing or unparsable
        /// field is logged with the index it failed at and returns -1. A parsed order is queued and
        /// returns 0.
        /// </summary>
        public int bwsndorder(string myorder)
        {
            if (OrderServerConnected == false)
                return -1;

            string symbolS, bfxS, ordtypeS, tifS, dstS, pnftS, cntrS;
            string destok = "";
            float prcF = 0;
            int szI = 0;
            uint cntr = 0;
            
            int brkpt = -1;

            try
            {
                string[] mysplit = myorder.Split('|');
                brkpt = 0;
                symbolS = mysplit[0];        brkpt = 1;
                bfxS = mysplit[1];           brkpt = 2;
                ordtypeS = mysplit[2];       brkpt = 3;
                pnftS = mysplit[3];          brkpt = 4;
                tifS = mysplit[4];           brkpt = 5;
                prcF = float.Parse(mysplit[5]); brkpt = 6;
                szI = int.Parse(mysplit[6]);    brkpt = 7;
                dstS = mysplit[7];              brkpt = 8;
                cntr = uint.Parse(mysplit[8]);  brkpt = 9;
                cntrS = mysplit[9];
            }
            catch
            {
                myLogFile(logfile, "OrderParseError [" + brkpt.ToString() + "]:" + myorder);
                return -1;
            }

            MsgOrder order = new MsgOrder();
            bool passive = false;

            // AUTO clears the feed and asks for the MIDPLUS destination; the later tests do not
            // match AUTO, so nothing else changes it.
            if (dstS == "AUTO")
            {
                order.FeedID = 0;
                destok = "MIDPLUS";
            }

            /* Check for dot pass-thrus first */
            if (dstS == "SDOT+")
            {
                dstS = "SDOT";
                passive = true;
            }
            else if (dstS == "DOT")
            {
                dstS = "SDOT";
            }       
            else if (dstS == "NYSE")
            {
                dstS = "SDOT";
            }
            else if (dstS == "AMEX" || dstS == "ASE")
            {
                dstS = "SDOT";
            }
            else if (dstS == "CHI" || dstS == "CSE")
            {
                dstS = "SDOT";
                order.OrderRef = "CHI";
            }
            else if (dstS == "BOS" || dstS == "BSE" || dstS == "PHL" || dstS == "PHS")
            {
                // Kept as is; routed below
            }

			/* Then NSDQ is ISLAND... CSA,AGG,DB9,CSP unchanged */
            else if (dstS == "ISLD")
            {
                dstS = "INET";
            }
            else if (dstS == "ARCX")
            {
                dstS = "ARCA";
            }
            else if (dstS == "SOES")
            {
                dstS = "SUMO";
                order.FeedID = (int)FeedId.EDGX;
            }

			/* Handle special case feed routes and legacy names */
            if (dstS == "SDOT")
                order.FeedID = (int)FeedId.NYSE;
            else if (dstS == "INET")
                order.FeedID = (int)FeedId.ISLAND;
            else if (dstS == "ARCA")
                order.FeedID = (int)FeedId.ARCHIPELAGO;
            else if (dstS == "BATS")
                order.FeedID = (int)FeedId.BATSTRADING;
            else if (dstS == "EDGA")
                order.FeedID = (int)FeedId.EDGA;
            else if (dstS == "EDGX")
                order.FeedID = (int)FeedId.EDGX;
            else if (dstS == "NITE")
                order.FeedID = (int)FeedId.XETRA;
            else if (dstS == "FLOW")
                order.FeedID = (int)FeedId.ARCHIPELAGO;
            else if (dstS == "LSTK")
            {
                order.FeedID = (int)FeedId.LOCATE;
                string scid = GetLocateStockOrder(symbolS, szI, prcF);
                if (scid != "")
                {
                    order.OrderRef = scid;
                }
            }

            // Names in this chain pick a named destination that is looked up in myDestinations
            // below, and any named destination sets the feed to 0.
            if (dstS == "CSA" || dstS == "AGG" || dstS == "CSP" || dstS == "DB9" || dstS == "CSN" || dstS == "HALF" || dstS == "PASS" || dstS == "MLNM")
            {
                destok = dstS;
            }
            else if (dstS == "BOS" || dstS == "BSE")
            {
                destok = "NSDQBX";
            }
            else if (dstS == "PHL" || dstS == "PHS")
            {
                destok = "NSDQPX";
            }
            else if (dstS == "MIDP")
            {
                destok = "MIDPLUS";
            }
            else if (dstS == "SMID")
            {
                destok = "SMRTMID";
            }
            else if (dstS == "NIXD")
            {
                destok = "NIXDARK";
            }
            else if (dstS == "BATY")
            {
                destok = "BATY";
            }
            else if (dstS == "NSX")
            {
                destok = "BATSCINX";
            }
            else if (dstS == "AMPL")
            {
                destok = "ARCAMPL";
            }
            else if (dstS == "AMPA")
            {
                destok = "ARCAMPLA";
            }
            else if (dstS == "AXFD")
            {
                destok = "AXFINDER";
            }
            else if (dstS == "XFND")
            {
                destok = "XFINDER";
            }
            if (destok != "")
                order.FeedID = 0;

            order.Symbol = symbolS;

            // An unknown side or type text leaves that field unset on the order.
            if (bfxS == "BUY" || bfxS == "B")
            {
                order.Side = (int)OrderSide.BUY;
            }
            else if (bfxS == "SEL" || bfxS == "S")
            {
                order.Side = (int)OrderSide.SELL;
            }
            else if (bfxS == "SHT" || bfxS=="SS")
            {
                order.Side = (int)OrderSide.SHORT;
            }

            if (ordtypeS == "LMT")
            {
                order.OrderType = (int)OrderType.LIMIT;
            }
            else if (ordtypeS == "MKT")
            {
                order.OrderType = (int)OrderType.MARKET;
            }

            // The special field can override the order type for the close, or mark the order
            // hidden.
            if (pnftS == "MOC")
            {
                order.OrderType = (int)OrderType.PEG_CLOSE;
            }
            else if (pnftS == "LOC")
            {
                order.OrderType = (int)OrderType.MARKET_CLOSE;
            }
            else if (pnftS == "H" || pnftS=="HIDN")
            {
                order.Hidden = true;
            }

            /* default */
            order.Timeout = 99999;

            // The timeout is decided in steps: 99999 by default, 99994 for the EDGX, EDGA and BATS
            // feeds, then 0 for IOC and 99997 for FOK, which override both.
            if (order.FeedID == (int)FeedId.EDGX || order.FeedID == (int)FeedId.EDGA || order.FeedID == (int)FeedId.BATSTRADING)
            {
                order.Timeout = 99994;
            }

            // Each direct destination ORs in its own attribute bits; destinations not listed add
            // none.
            if (dstS == "INET")
            {
                order.Attributes |= 0x30000000;
            }
            else if (dstS == "BATS")
            {
                order.Attributes |= 0x50000000;
            }
            else if (dstS == "ARCA" || dstS == "AMPL" || dstS == "AMPA")
            {
                order.Attributes |= 0x20000000;
            }
            else if (dstS == "EDGA")
            {
                order.Attributes |= 0x00020000;
            }
            else if (dstS == "EDGX")
            {
                order.Attributes |= 0x00040000;
            }

            if (tifS == "IOC")
            {
                order.Timeout = 0;
            }

            if (tifS == "FOK")
            {
                order.Timeout = 99997;
            }

            // The canonical destination name is sent as the order's market maker.
            order.MarketMaker = dstS;

            if (passive == true)
            {
                // The 0x0008 attribute is added only for a passive SDOT limit order with the
                // default timeout and a size of at most 1099.
                if (dstS == "SDOT" && (OrderType)order.OrderType == OrderType.LIMIT && (int)order.Timeout == 99999 && szI <= 1099)
                {
                    order.Attributes |= 0x0008;
                }
            }

            order.Price = prcF;
            order.OrderSize = szI;
            order.UserID = (int)m_dwUserId;
            order.AccountID = (int)m_dwAccount;

            // An empty last field uses the account name from login as give-up.
            if (cntrS != "")
            {
                order.GiveUp = cntrS;
            }
            else
            {
                order.GiveUp = AccountID;
            }

            order.ClientOrderID = (int)cntr;
            // destok is replaced here by the feed id stored for that destination name. The
            // reference becomes "#counter|id" when a mapping exists and "#counter" when it does
            // not; an LSTK order that buys a locate offer keeps the offer's reference.
            destok = myDestinations.ContainsKey(destok) ? (string)myDestinations[destok] : "";
            if (destok != "")
            {
                order.OrderRef = "#" + cntr.ToString() + "|" + destok;
            }
            else if (dstS != "LSTK" || string.IsNullOrEmpty(order.OrderRef))
            {
                order.OrderRef = "#" + cntr.ToString();
            }

            // The order is only queued here under inTimer; the period change below lets timer1
            // fire after 10 ms instead of a full second.
            lock (inTimer)
            {
                newOrders.Add(order);
            }

            timer1.Interval = 10;

            return 0;
        }

        #endregion
        #region BW Event Handlers

        /// <summary>
        /// Builds the account record. Opening equity comes from the admin trader whose login
        /// matches the user id and has positive equity, with the last match winning. Without one it
        /// is (BuyingPower - OpenEquity) / 4, e.g. (100000 - 20000) / 4 = 20000. Buying power is
        /// BuyingPower - OpenEquity plus four times the day's profit: closed 500 and open -100 give
        /// 81600, and half of it, 40800, is the second figure. The routes are rebuilt each time.
        /// </summary>
        private void bwAccountHandler(object sender, MsgAccount accountMsg)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            double tempEq = 0;

            foreach (int id in m_Session.GetAdminTradersID())
            {
                MsgAdminAccessDataWithEq.AdminItem traderItem = m_Session.GetAdminTraderData3(id);

                if ((traderItem.Login.Length > 0) && (traderItem.Login.Equals(m_strUserID)) && (traderItem.OpeningEq > 0))
                {
                    tempEq = traderItem.OpeningEq;
                }
            }

            if (tempEq == 0)
            {
                tempEq = (accountMsg.BuyingPower - accountMsg.OpenEquity) / 4;
            }

            double newbp = (accountMsg.BuyingPower - accountMsg.OpenEquity) + ((accountMsg.ClosedProfit + accountMsg.OpenProfit)*4);
            string bp = newbp.ToString("F", usaFmt);

            // Opening equity plus closed profit, e.g. 20000 + 500 = "20500", formatted in this
            // thread's culture set above.
            string oq = (tempEq + accountMsg.ClosedProfit).ToString();
            String routes = "~ROUTES,";

            // Each destination adds an entry per direction, so bwsndorder can turn a name into a
            // feed id and ParseOrderRef can turn an id back into a name. Repeated feed names are
            // skipped, and the routes text lists each as "name:type:tif:id,".
            myDestinations.Clear();
            foreach (TraderDestination d in m_Session.GetTraderDestinations().Values)
            {
                if (myDestinations.ContainsKey(d.FeedID.FeedName) == false)
                {
                    string cbwfidS = ((int)d.FeedID.BWFeedID).ToString();
                    routes = routes + d.FeedID.FeedName + ":" + d.OrderType.OrderTypeName + ":" + d.TIF.TIFName + ":" + cbwfidS + ",";
                    myDestinations.Add(cbwfidS, d.FeedID.FeedName);
                    myDestinations.Add(d.FeedID.FeedName, cbwfidS);
                }
            }

            double newbpE = ((accountMsg.BuyingPower - accountMsg.OpenEquity) + ((accountMsg.ClosedProfit + accountMsg.OpenProfit) * 4))/2;
            string bpE = newbpE.ToString("F", usaFmt);

            string sip = "BWF";

            lock (mydtalock)
            {
                myData = myData + "~ACCUPD,31=" + AccountID + ",76=" + bp + ",78=" + oq + ",74=" + bpE + ",106=" + sip + "|";
                if (routes != lastdestS)
                {
                    lastdestS = routes;
                    myData = myData + routes + "|";
                }
            }
        }

        /// <summary>
        /// Only risk messages produce output: a "~RISK," record of short key=value pairs, with the
        /// short rule as 1 or 0 and money values to two decimals. Errors are swallowed.
        /// </summary>
        private void m_Session_OnAdminMessage(object sender, Pacmid.Messages.Message msg)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            try
            {
                CS_MESSAGE cs_msg_Type = msg.Type;

                switch (cs_msg_Type)
                {
                    case CS_MESSAGE.CBW_RISK:
                        MsgRisk riskMsg = (object)msg as MsgRisk;
                        if (riskMsg != null)
                        {
                            String risk = string.Format("ID={0:d},MOS={1:d},MPS={2:d},MGL={3:f2},MNL={4:f2},MOO={5:d},MP={6:d},CT={7:d},SR={8:d},SM={9:f2},B={10:f2},BM={11:f2}",
                                riskMsg.UserID, riskMsg.MaxOrderSize, riskMsg.MaxPositionSize, riskMsg.MaxGrossLoss, riskMsg.MaxNetLoss,
                                riskMsg.MaxOpenOrders, riskMsg.MaxNumberPositions, riskMsg.CanTrade, (riskMsg.ShortRule.Value ? 1 : 0), riskMsg.ShortMultiplier,
                                riskMsg.Balance, riskMsg.BalanceMultiplier);
                            lock (mydtalock)
                            {
                                myData = myData + "~RISK," + risk + "|";
                            }
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends "~POS,symbol,size,price|" with the price to four decimals, e.g.
        /// "~POS,ABC,-200,10.2500|".
        /// </summary>
        private void m_Session_OnPositionMessage(object sender, MsgPosition p)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            string prc = p.Price.Value.ToString("F4", usaFmt);
            string sz = p.PosSize.ToString();
            string symb = (string)p.Symbol;
            lock (mydtalock)
            {
                myData = myData + "~POS," + symb + "," + sz + "," + prc + "|";
            }
        }

        /// <summary>
        /// Takes the first offer, newest first, whose symbol, size and price exactly equal the
        /// order's, removes it so it is used once, and returns its reference; it returns "" when
        /// none matches.
        /// </summary>
        private string GetLocateStockOrder(string symb, int qty, float prc)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            string rtnVal = "";
            for (int i = 0; i < LocateStockRefs.Count; i++)
            {
                BWOrder ls = (BWOrder)LocateStockRefs[i];
                if ((string)ls.Symbol == symb && ls.Size == qty && (float)ls.LimitPrice == prc)
                {
                    rtnVal = (string)ls.OrderRef;
                    LocateStockRefs.RemoveAt(i);
                    break;
                }
            }
            return rtnVal;
        }

        /// <summary>
        /// Handles a locate reply. The client counter comes from a "#counter|..." reference and
        /// stays "0" otherwise, and the order id is used as the server id. Control characters are
        /// removed from the reject text, and the time is stamped "47=Hmmss" in Eastern time, e.g.
        /// 9:35:07 gives "47=93507". A zero price yields only a no-locate reject. Otherwise an
        /// offer record and a reject are sent, and the offer is kept for a later LSTK order at the
        /// same symbol, size and price.
        /// </summary>
        private void m_Session_OnLocateMessage(object sender, BWOrder locateMsg)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            string sid, cid;
            string algoRoute = "";

            sid = locateMsg.SmartID.ToString();
            cid = "0";

            string orderRef = locateMsg.OrderRef != null ? locateMsg.OrderRef.ToString() : "";
            ParseOrderRef(orderRef, ref cid, ref algoRoute);

            string priceS = locateMsg.LimitPrice.ToString("F4", usaFmt);
            string szS = locateMsg.Size.ToString();
            string refS = locateMsg.OrderRef;
            string symb = locateMsg.Symbol;

            sid = locateMsg.OrderID.ToString();

            string rmsg = locateMsg.RejectReason;

            // Walks backwards so removing a character does not shift the ones still to be checked.
            for (int i = rmsg.Length - 1; i >= 0; i--)
            {
                if (Char.IsControl(rmsg[i]))
                {
                    rmsg = rmsg.Remove(i, 1);
                }
            }

            DateTime estTm = TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, estTimeZoneInfo);
            string mstm = string.Format("47={0:Hmmss}", estTm);

            // 2014/03/29 - Tests revealed locate reject can come in twice when no locates... remove order from open orders now
            myOpenOrders.Remove((uint)locateMsg.OrderID);

            lock (mydtalock)
            {
                if (locateMsg.LimitPrice == 0)
                {
                    myData = myData + "~REJ,50=" + cid + ",51=" + sid + "," + mstm + ",1=REJECTED [" + rmsg + "/NOLOCATE]|";
                }
                else
                {
                    myData = myData + "~LOCATE," + symb + ",54=" + szS + ",53=" + priceS + ",44=" + refS + ",30=LocateStock: FOUND " + szS + " " + symb + " FOR " + priceS + "/100 [" + refS + "] Resubmit at Same Price to Purchase Locate|";
                    myData = myData + "~REJ,50=" + cid + ",51=" + sid + "," + mstm + ",1=REJECTED [" + rmsg + "/LOCATE]|";
                    LocateStockRefs.Insert(0, locateMsg);
                }
            }
        }

        /// <summary>
        /// "#42|7" sets scid "42" and algoRoute to the name stored for id "7", or "" if there is
        /// none, and returns 2. "#42" sets only scid and returns 1. An empty reference, or one not
        /// starting with '#', returns -1 and leaves both arguments unchanged.
        /// </summary>
        private int ParseOrderRef(string OrderRef, ref string scid, ref string algoRoute)
        {
            if (OrderRef != "" && (OrderRef.Substring(0, 1) == "#"))
            {
                String[] args = OrderRef.Split('|');

                scid = args[0].Remove(0, 1);

                if (args.Length > 1)
                {
                    algoRoute = args[1];
                    algoRoute = myDestinations.ContainsKey(algoRoute) ? (string)myDestinations[algoRoute] : "";
                    
                }
                return args.Length;
            }
            return -1;
        }

        /// <summary>
        /// Orders with no side, or on the IsellBD feed, are ignored. The first message for an order
        /// id copies the reference stored under "-" plus its client order id, or "" if there is
        /// none. Every message replaces the stored BWOrder, so bwcxlorder always cancels the latest
        /// copy.
        /// </summary>
        private void m_Session_OnOrderMessage(object sender, BWOrder o)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            if (o.OrderSide2 == OrderSide.NA || o.FeedId2 == FeedId.IsellBD)
                return;

            string key = "+" + o.OrderID;
            if (!myOrderRefs.Contains(key))
            {
                myOrderRefs[key] = myOrderRefs.Contains("-" + o.ClientOrderID) ? myOrderRefs["-" + o.ClientOrderID] : "";
            }

            if (myOpenOrders.Contains((uint)o.OrderID) == true)
                myOpenOrders[(uint)o.OrderID] = o;
            else
                myOpenOrders.Add((uint)o.OrderID, o);
            
        }

        /// <summary>
        /// A high of at least 0.05 is sent as "+12.34"; otherwise a low of at least 0.05 is sent as
        /// "-8.50". When both are below 0.05 nothing is appended.
        /// </summary>
        private void OnHighLow(object sender, MsgHighLow pHL)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            string highlow = "";
            if (pHL.High >= .05)
                highlow = string.Format("+{0:f}", pHL.High, usaFmt);
            else if (pHL.Low >= .05)
                highlow = string.Format("-{0:f}", pHL.Low, usaFmt);

            if (highlow != "")
            {
                lock (mydtalock)
                {
                    myData = myData + "~HL," + (string)pHL.Symbol + "," + highlow + "|";
                }
            }
        }

        private void OnImbalance(object sender, Pacmid.Messages.Message pImbal)
        {
            MsgImbalance Imbal = (MsgImbalance)(object)pImbal;
        }

        /// <summary>
        /// The message text is appended unchanged between "~MSG,30=" and the record end.
        /// </summary>
        private void OnInstantMessage(object sender, string instMsg)
        {
            lock (mydtalock)
            {
                myData = myData + "~MSG,30=" + instMsg + "|";
            }
        }

        #endregion

        #region Legacy DLL functions

        /// <summary>
        /// Under the default unchecked context, overflow wraps, e.g. int.MaxValue + 1 gives
        /// int.MinValue. Only a checked build would reach the catch and return 0.
        /// </summary>
        public int PerformAddition(int a, int b)
        {
            try
            {
                return a + b;
            }
            catch
            {
                return 0;
            }
        }

        public int PerformDeletion(int a, int b)
        {
            try
            {
                return a - b;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary> 
        /// Handles our custom domain's AssemblyResolve event. Returns 
        /// references to our assemblies so that the CLR can find them. 
        /// </summary> 
        private System.Reflection.Assembly currentDomain_AssemblyResolve(
            object sender, ResolveEventArgs args)
        {
            // Only names containing "zlib" get a path, a fixed file under the root of the current
            // drive; a failed load is swallowed.
            System.Reflection.Assembly asm = null;
            String path = "";
            if (args.Name.Contains("zlib"))
                path = "\\tymdata\\zlib-bw.net.dll";

            if (!path.Equals(""))
            {
                try
                {
                    asm = System.Reflection.Assembly.LoadFrom(path);
                }
                catch { }
            }

            // Only a zlib that can't be found shows the error; any other assembly is left to the
            // runtime.
            if (asm == null && args.Name.Contains("zlib"))
            {
                // The path is quoted in the message only when one was tried.
                if (!path.Equals(""))
                    path = " \"" + path + "\"";
                MessageBox.Show("tiMngr: Cannot Find Required .NET Assembly" + path + "!\n\n[" + args.Name + "]");
                return null;
            }
            else
                return asm;
        }

        /// <summary>
        /// The domain whose AssemblyResolve event bwinit attaches to.
        /// </summary>
        private AppDomain currentDomain = AppDomain.CurrentDomain;

        #endregion
    }
}
