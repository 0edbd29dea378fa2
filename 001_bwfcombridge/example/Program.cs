// Example: does the calling program's part for the bridge, as it would through COM: bwinit,
// bwconnect to 127.0.0.1, bwsubscribe, bwsndorder, bwgetdata and bwgetevents, bwdisconnect,
// printing what comes back. There is no Blackwood server here, so it also plays the server's part
// through the stand-in session: a snapshot and a trade for the symbol, and the order's report.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Blackwood.Framework;
using Pacmid.Messages;
using Pacmid.Types;
using bwf_com_bridge;

/// <summary>
/// Unsafe because PrintData and PrintEvents pin Buffer and pass its address to the bridge as a byte
/// pointer.
/// </summary>
static unsafe class Program
{
    /// <summary>
    /// Marshalled size of one dllrec; PrintEvents steps through the buffer in strides of this size.
    /// </summary>
    static readonly int RecordSize = Marshal.SizeOf(typeof(bwf_com_bridgeClass.dllrec));
    /// <summary>
    /// Shared by PrintData and PrintEvents: 250000 bytes plus room for 9999 records. The bridge
    /// calls get only the pointer, not this length.
    /// </summary>
    static readonly byte[] Buffer = new byte[250000 + 9999 * RecordSize];

    static int Main(string[] args)
    {
        string symbol = args.Length > 0 ? args[0] : "MSFT";
        IBWInterface bridge = new bwf_com_bridgeClass();
        Console.WriteLine("bwinit(1) = " + bridge.bwinit(1));
        // The bridge's timer performs the queued connect, so the sleep gives it time to run before
        // the connection report is read.
        Console.WriteLine("bwconnect = " + bridge.bwconnect("127.0.0.1:5200", "127.0.0.1:5000", "DEMO", "DEMO"));
        Thread.Sleep(1500);
        PrintData(bridge);

        Console.WriteLine("bwsubscribe(" + symbol + ") = " + bridge.bwsubscribe(symbol, false));
        Thread.Sleep(100);
        PlayServer(bridge, symbol);
        PrintData(bridge);
        PrintEvents(bridge);

        Console.WriteLine("bwsndorder = " + bridge.bwsndorder(symbol + "|BUY|LMT||DAY|10.5|100|ARCA|7|"));
        // Gives the timer time to send the order before SentOrders is read.
        Thread.Sleep(500);
        BWSession session = Session(bridge);
        // Taken because the stub session adds to SentOrders under this same lock from the timer
        // thread.
        lock (session.SentOrders)
            foreach (MsgOrder o in session.SentOrders)
                Console.WriteLine("server got order " + o.OrderRef + ": " + (OrderSide)o.Side + " " + o.OrderSize + " " + o.Symbol + " " + (OrderType)o.OrderType + " " + o.Price + " on " + o.MarketMaker);
        // Remaining defaults to 0, so the bridge treats this fill as completing order 1001 and
        // appends an EXEC record to its data.
        session.RaiseExecutionMessage(new MsgExecution { OrderID = 1001, OrderRef = "#7", Symbol = symbol, ExecSize = 100, Price = 10.5 });
        PrintData(bridge);

        Console.WriteLine("bwdisconnect = " + bridge.bwdisconnect());
        PrintData(bridge);
        return 0;
    }

    static BWSession Session(IBWInterface bridge)
    {
        // Reads the bridge's private m_Session; if that field is renamed, GetField returns null
        // and this throws.
        return (BWSession)typeof(bwf_com_bridgeClass).GetField("m_Session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
    }

    static void PlayServer(IBWInterface bridge, string symbol)
    {
        BWStock stock = Session(bridge).GetStock(symbol);
        // SELX is none of the six venue books, so the bridge takes this as a market maker's quote.
        stock.RaiseLevel2Update(new MsgLevel2 { Symbol = symbol, MarketMaker = "GSCO", FeedID = (int)FeedId.SELX, Bid = 10.49, BidSize = 500, Ask = 10.52, AskSize = 300 });
        var data = new MsgSymbolData { Symbol = symbol };
        data.Level1 = new MsgLevel1 { Symbol = symbol, Bid = 10.49, BidSize = 5, Ask = 10.51, AskSize = 3 };
        data.Trades[FeedId.SELX] = new TradeList { new MsgTrade { Symbol = symbol, MarketMaker = "NSDQ", FeedID = (int)FeedId.SELX, Price = 10.5, TradeSize = 200 } };
        stock.RaiseSymbolData(data);
        stock.RaiseTrade(new MsgTrade { Symbol = symbol, MarketMaker = "ARCA", FeedID = (int)FeedId.ARCHIPELAGO, Price = 10.51, TradeSize = 100 });
    }

    static void PrintData(IBWInterface bridge)
    {
        fixed (byte* p = Buffer)
        {
            // Starts the buffer as an empty string, so old bytes are not read as data.
            p[0] = 0;
            int n = bridge.bwgetdata(p);
            if (n > 0)
                Console.WriteLine("bwgetdata: " + Marshal.PtrToStringAnsi((IntPtr)p));
        }
    }

    static void PrintEvents(IBWInterface bridge)
    {
        fixed (byte* p = Buffer)
        {
            int n = bridge.bwgetevents(p);
            for (int i = 0; i < n; i++)
            {
                // Record i sits at byte offset i * RecordSize.
                var r = (bwf_com_bridgeClass.dllrec)Marshal.PtrToStructure((IntPtr)(p + i * RecordSize), typeof(bwf_com_bridgeClass.dllrec));
                Console.WriteLine("event " + r.etype + " " + r.assetn + " " + r.mmid + " bid " + r.bid + "x" + r.bidsz + " ofr " + r.ofr + "x" + r.ofrsz + " ext " + r.ext1 + "," + r.ext2);
            }
        }
    }
}
