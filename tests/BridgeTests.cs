using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Blackwood.Framework;
using Pacmid.Messages;
using Pacmid.Types;
using bwf_com_bridge;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Unsafe because the helpers pin the buffer and hand a raw byte pointer to the bridge's
    /// exported calls.
    /// </summary>
    public unsafe class BridgeTests
    {
        /// <summary>
        /// The marshalled size of one record, which is the stride Records uses to step through the
        /// buffer.
        /// </summary>
        static readonly int RecordSize = Marshal.SizeOf(typeof(bwf_com_bridgeClass.dllrec));
        /// <summary>
        /// Every call gets this one buffer, with room for 250000 bytes plus 9999 records.
        /// </summary>
        readonly byte[] buffer = new byte[250000 + 9999 * RecordSize];
        IBWInterface bridge = new bwf_com_bridgeClass();
        BWSession session;
        /// <summary>
        /// Holds all text read so far in this test, so a later WaitData also sees earlier lines;
        /// ConnectLogsInToBothServers compares it whole and so relies on it starting empty.
        /// </summary>
        string data = "";

        BWSession Session()
        {
            // The field is read after bwinit in every test that uses it, and each time a fresh
            // bwinit or bridge is used.
            return (BWSession)typeof(bwf_com_bridgeClass).GetField("m_Session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
        }

        /// <summary>bwinit, then bwconnect to both servers, as a caller starts.</summary>
        void Connect(uint initcode = 1)
        {
            // The account test passes 1|4|8 and the quiet bridge passes 1, which is what turns
            // news delivery on or off in the last part of that test.
            Assert.Equal(1, bridge.bwinit(initcode));
            session = Session();
            // These are set before bwconnect and come back in every order sent (UserID, AccountID,
            // and GiveUp when none is given) and as 31= in ~ACCUPD.
            session.UserID = 42;
            session.AccountID = 4242;
            session.AccountName = "ACCT1";
            // The market data server's address comes first and the order server's second, as the
            // session's MarketDataServer and OrderServer show; 0 means the call was accepted.
            Assert.Equal(0, bridge.bwconnect("127.0.0.1:5200", "127.0.0.1:5000", "trader", "secret"));
            // The order server's login success is the last of the four connect lines, so once it
            // arrives the connect is done.
            WaitData("~LOGIN,ORDRSRVR,LOGIN_SUCCESS|");
        }

        /// <summary>Reads bwgetdata until the text holds what is expected.</summary>
        string WaitData(string expected)
        {
            var until = DateTime.UtcNow.AddSeconds(3);
            while (!data.Contains(expected))
            {
                Assert.True(DateTime.UtcNow < until, "bwgetdata never gave " + expected + ", only " + data);
                Thread.Sleep(20);
                fixed (byte* p = buffer)
                {
                    // A zero first byte gives bwgetdata an empty string, which makes it a plain
                    // read of pending text; a bracketed command in the buffer is run instead, as
                    // Command does.
                    p[0] = 0;
                    int n = bridge.bwgetdata(p);
                    if (n > 0)
                    {
                        string text = Marshal.PtrToStringAnsi((IntPtr)p);
                        // The returned count includes the terminating zero: "~GOTDATA,MSFT|" has
                        // 14 characters and gives 15.
                        Assert.Equal(text.Length + 1, n);
                        data += text;
                    }
                }
            }
            return data;
        }

        int Command(string command)
        {
            fixed (byte* p = buffer)
            {
                // Writes one byte per char, so only ASCII commands arrive intact.
                for (int i = 0; i < command.Length; i++)
                    p[i] = (byte)command[i];
                p[command.Length] = 0;
                // For a command, the return value is the bridge's code rather than a length: the
                // tests expect -11 for [sub] and -10 for [ord].
                return bridge.bwgetdata(p);
            }
        }

        /// <summary>
        /// Lets Records run a bridge call on the pinned buffer before it reads the records.
        /// </summary>
        delegate int Drain(byte* p);

        /// <summary>
        /// The drain call's own return value is ignored, and the count comes from the bwgetevents
        /// that follows. Inside and book updates show up in that bwgetevents only after their drain
        /// call; Events passes a call that does nothing.
        /// </summary>
        List<bwf_com_bridgeClass.dllrec> Records(Drain call)
        {
            var records = new List<bwf_com_bridgeClass.dllrec>();
            fixed (byte* p = buffer)
            {
                call(p);
                int n = bridge.bwgetevents(p);
                for (int i = 0; i < n; i++)
                    records.Add((bwf_com_bridgeClass.dllrec)Marshal.PtrToStructure((IntPtr)(p + i * RecordSize), typeof(bwf_com_bridgeClass.dllrec)));
            }
            return records;
        }

        List<bwf_com_bridgeClass.dllrec> Events() { return Records(p => 0); }

        /// <summary>
        /// An empty mmid leaves two spaces, as in "I MSFT  10.49/5 10.51/3".
        /// </summary>
        static string Show(bwf_com_bridgeClass.dllrec r)
        {
            return r.etype + " " + r.assetn + " " + r.mmid + " " + r.bid + "/" + r.bidsz + " " + r.ofr + "/" + r.ofrsz;
        }

        /// <summary>
        /// count is 1-based: WaitOrder(2) returns the second order the session received and waits
        /// until there is one.
        /// </summary>
        MsgOrder WaitOrder(int count)
        {
            return WaitItem(session.SentOrders, count, "no order reached the session");
        }

        // The stand-in adds to its lists on the bridge's timer thread, under each list's lock.
        static T WaitItem<T>(List<T> list, int count, string failure)
        {
            var until = DateTime.UtcNow.AddSeconds(3);
            while (true)
            {
                lock (list)
                    if (list.Count >= count)
                        return list[count - 1];
                Assert.True(DateTime.UtcNow < until, failure);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// mm defaults to empty, which is how venue book quotes are played; quotes with a market
        /// maker come out as M records.
        /// </summary>
        static MsgLevel2 Quote(string symbol, FeedId feed, double bid, int bidSize, double ask, int askSize, string mm = "")
        {
            return new MsgLevel2 { Symbol = symbol, FeedID = (int)feed, MarketMaker = mm, Bid = bid, BidSize = bidSize, Ask = ask, AskSize = askSize };
        }

        BWStock Subscribe(string symbol, SECURITY_EXCHANGE exchange = SECURITY_EXCHANGE.NASDAQ)
        {
            Assert.Equal(0, bridge.bwsubscribe(symbol, false));
            BWStock stock = session.GetStock(symbol);
            stock.RaiseLevel2Update(Quote(symbol, FeedId.SELX, 10.49, 500, 10.52, 300, "GSCO"));
            var snapshot = new MsgSymbolData { Symbol = symbol };
            snapshot.Level1 = new MsgLevel1 { Symbol = symbol, Bid = 10.49, BidSize = 5, Ask = 10.51, AskSize = 3, Tick = 1 };
            snapshot.Trades[FeedId.SELX] = new TradeList { new MsgTrade { Symbol = symbol, MarketMaker = "NSDQ", FeedID = (int)FeedId.SELX, Price = 10.5, TradeSize = 200 } };
            snapshot.Trades[FeedId.ARCHIPELAGO] = new TradeList { new MsgTrade { Symbol = symbol, MarketMaker = "ARCA", FeedID = (int)FeedId.ARCHIPELAGO, Price = 10.48, TradeSize = 100 } };
            snapshot.Info.Exchange = exchange;
            stock.RaiseSymbolData(snapshot);
            return stock;
        }

        [Fact]
        public void InitMakesLogsAndMustComeFirst()
        {
            // Before bwinit, bwconnect refuses and returns 1; after bwinit, the same call returns
            // 0.
            Assert.Equal(1, bridge.bwconnect("127.0.0.1:5200", "127.0.0.1:5000", "trader", "secret"));
            Assert.Equal(1, bridge.bwinit(1));
            Assert.True(Directory.Exists("logs"));
            // The expected name is built from the current date in US Eastern time, using the
            // Windows zone id.
            Assert.Equal("logs\\bwf_com_bridge_" + TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time")).ToString("yyyyMMdd") + ".log", Log.Filename);

            // An assembly other than zlib that the runtime can't find is left to it, with no box.
            var ui = new UiThread();
            // The exception is swallowed, so the only thing under test is whether the bridge's
            // assembly handling opens a box.
            ui.Post(() => { try { Assembly.Load("bwf_com_bridge.resources, Version=0.0.0.0, Culture=de-DE, PublicKeyToken=null"); } catch (FileNotFoundException) { } });
            // Null means no message box opened within one second.
            Assert.Null(ui.CloseMessageBox(1000));
        }

        [Fact]
        public void ConnectLogsInToBothServers()
        {
            Connect();
            // The data server connects and logs in fully before the order server starts.
            Assert.Equal("~CONNECTED,DATASRVR|~LOGIN,DATASRVR,LOGIN_SUCCESS|~CONNECTED,ORDRSRVR|~LOGIN,ORDRSRVR,LOGIN_SUCCESS|", data);
            Assert.Equal("127.0.0.1:5200", session.MarketDataServer);
            Assert.Equal("127.0.0.1:5000", session.OrderServer);

            // Although this login failure arrives through the orders client's message event, the
            // test expects it reported against DATASRVR.
            session.RaiseOrdersClientCBWMessage(new MsgLogin(CBW_CLIENT_LOGGED.CBW_CL_INVALID_PWD));
            WaitData("~LOGIN,DATASRVR,LOGIN_USERPWRDFAILED|");

            // An address of "0" skips that server.
            var other = new bwf_com_bridgeClass();
            other.bwinit(1);
            Assert.Equal(0, other.bwconnect("0", "127.0.0.1", "trader", "secret"));
            // Swaps in the second bridge and resets the text, so the helpers below read only from
            // the new instance.
            bridge = other;
            session = Session();
            data = "";
            WaitData("~LOGIN,ORDRSRVR,LOGIN_SUCCESS|");
            Assert.Null(session.MarketDataServer);
            Assert.Equal("127.0.0.1:5000", session.OrderServer);
            Assert.DoesNotContain("DATASRVR", data);
        }

        [Fact]
        public void SubscribeDeliversSnapshotTradesAndMarketMakers()
        {
            Connect();
            BWStock stock = Subscribe("MSFT");
            WaitData("~GOTDATA,MSFT|");
            Assert.Equal(new[] { "I MSFT  10.49/5 10.51/3", "P MSFT NSDQ 10.5/200 0/0", "p MSFT ARCA 10.48/100 0/0", "M MSFT GSCO 10.49/5 10.52/3" },
                Events().Select(Show));
            // Each record is handed out once: a second read right away is empty.
            Assert.Empty(Events());
            var until = DateTime.UtcNow.AddSeconds(3);
            while (!stock.BookSubscribed)
            {
                Assert.True(DateTime.UtcNow < until, "the timer did not subscribe");
                Thread.Sleep(20);
            }

            stock.RaiseTrade(new MsgTrade { Symbol = "MSFT", MarketMaker = "NSDQ", FeedID = (int)FeedId.SELA, Price = 10.51, TradeSize = 300 });
            // A trade of size 0 produces no record: only the 300-share trade appears below.
            stock.RaiseTrade(new MsgTrade { Symbol = "MSFT", MarketMaker = "NSDQ", FeedID = (int)FeedId.SELA, Price = 10.51, TradeSize = 0 });
            // Level 2 sizes are divided by 100 again: 100/200 come out as 1/2.
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.SELX, 10.5, 100, 10.53, 200, "MLCO"));
            Assert.Equal(new[] { "P MSFT NSDQ 10.51/300 0/0", "M MSFT MLCO 10.5/1 10.53/2" }, Events().Select(Show));

            // A level 1 change comes out at the next bwgetallinsideupdates, once.
            stock.RaiseLevel1Update(new MsgLevel1 { Symbol = "MSFT", Bid = 10.5, BidSize = 2, Ask = 10.52, AskSize = 4, Tick = -1 });
            // Level 1 changes don't come through bwgetevents on their own.
            Assert.Empty(Events());
            Assert.Equal(new[] { "I MSFT  10.5/2 10.52/4" }, Records(p => bridge.bwgetallinsideupdates(p)).Select(Show));
            Assert.Empty(Records(p => bridge.bwgetallinsideupdates(p)));

            // A symbol that is already subscribed returns 1.
            Assert.Equal(1, bridge.bwsubscribe("MSFT", false));
            // The "~" prefix subscribes IBM without its book, while the [sub] command subscribes
            // AAPL with it, as the BookSubscribed checks show.
            Assert.Equal(0, bridge.bwsubscribe("~IBM", false));
            Assert.Equal(-11, Command("[sub]AAPL|0"));
            until = DateTime.UtcNow.AddSeconds(3);
            while (!session.GetStock("IBM").Subscribed || !session.GetStock("AAPL").Subscribed)
            {
                Assert.True(DateTime.UtcNow < until, "the timer did not subscribe");
                Thread.Sleep(20);
            }
            Assert.False(session.GetStock("IBM").BookSubscribed);
            Assert.True(session.GetStock("AAPL").BookSubscribed);
        }

        [Fact]
        public void VenueQuotesBuildBooksOfChangedSlots()
        {
            Connect();
            BWStock stock = Subscribe("MSFT");
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.ARCHIPELAGO, 10.5, 300, 0, 0));
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.ARCHIPELAGO, 10.49, 100, 0, 0));
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.ARCHIPELAGO, 0, 0, 10.52, 500));
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.ISLAND, 10.48, 700, 0, 0));
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.NYSE_OPENBOOK, 10.47, 700, 0, 0));
            // Reads and drops the subscribe's records, so the next read holds only book records.
            Events();
            // Bids and asks fill the slots best price first, so arc1 pairs 10.5 with 10.52. ISLAND
            // becomes ild, and the NYSE_OPENBOOK quote produces no book record at all.
            Assert.Equal(new[] { "B MSFT ild1 10.48/700 0/0", "B MSFT arc1 10.5/300 10.52/500", "B MSFT arc2 10.49/100 0/0" },
                Records(p => bridge.bwgetallbookupdates(p)).Select(Show));
            Assert.Empty(Records(p => bridge.bwgetallbookupdates(p)));

            // An update replaces its price level, a size of 0 removes it: only changed slots go out.
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.ARCHIPELAGO, 10.5, 200, 0, 0));
            stock.RaiseLevel2Update(Quote("MSFT", FeedId.ARCHIPELAGO, 0, 0, 10.52, 0));
            // The bid at 10.5 goes from 300 to 200 and the ask at 10.52 is removed, both in arc1.
            // Only arc1 is sent, and arc2 is left out.
            Assert.Equal(new[] { "B MSFT arc1 10.5/200 0/0" }, Records(p => bridge.bwgetallbookupdates(p)).Select(Show));

            // A flush empties that venue's book.
            stock.RaiseLevel2Update(Quote("", FeedId.ARCHIPELAGO, 0, 0, 0, 0));
            Assert.Equal(new[] { "B MSFT arc1 0/0 0/0", "B MSFT arc2 0/0 0/0" }, Records(p => bridge.bwgetallbookupdates(p)).Select(Show));
        }

        [Fact]
        public void OrdersAreParsedQueuedAndSent()
        {
            Assert.Equal(1, bridge.bwinit(1));
            // Before bwconnect, an order is refused with -1.
            Assert.Equal(-1, bridge.bwsndorder("MSFT|BUY|LMT||DAY|10.5|100|ARCA|7|"));
            session = Session();
            session.UserID = 42;
            session.AccountID = 4242;
            session.AccountName = "ACCT1";
            bridge.bwconnect("127.0.0.1:5200", "127.0.0.1:5000", "trader", "secret");
            WaitData("~LOGIN,ORDRSRVR,LOGIN_SUCCESS|");

            // Fields: symbol|side|type||tif|price|size|route|client ref|give-up. An empty give-up
            // falls back to the account name.
            Assert.Equal(0, bridge.bwsndorder("MSFT|BUY|LMT||DAY|10.5|100|ARCA|7|"));
            MsgOrder order = WaitOrder(1);
            Assert.Equal((int)OrderSide.BUY, order.Side);
            Assert.Equal((int)OrderType.LIMIT, order.OrderType);
            Assert.Equal((int)FeedId.ARCHIPELAGO, order.FeedID);
            Assert.Equal(0x20000000, order.Attributes);
            // DAY becomes a timeout of 99999 and IOC becomes 0; the client ref 7 becomes OrderRef
            // "#7".
            Assert.Equal(99999, order.Timeout);
            Assert.Equal("#7", order.OrderRef);
            Assert.Equal(100, order.OrderSize);
            Assert.Equal(10.5, order.Price);
            Assert.Equal(42, order.UserID);
            Assert.Equal(4242, order.AccountID);
            Assert.Equal("ACCT1", order.GiveUp);

            // SS maps to SHORT, MKT to MARKET and INET to ISLAND, and "GIVE" replaces the account
            // name as give-up.
            Assert.Equal(-10, Command("[ord]MSFT|SS|MKT||IOC|0|200|INET|8|GIVE"));
            order = WaitOrder(2);
            Assert.Equal((int)OrderSide.SHORT, order.Side);
            Assert.Equal((int)OrderType.MARKET, order.OrderType);
            Assert.Equal((int)FeedId.ISLAND, order.FeedID);
            Assert.Equal(0, order.Timeout);
            Assert.Equal("GIVE", order.GiveUp);

            // Passive SDOT limit orders get 0x0008 up to 1099 shares only.
            bridge.bwsndorder("IBM|BUY|LMT||DAY|150|500|SDOT+|9|");
            Assert.Equal(0x0008, WaitOrder(3).Attributes);
            bridge.bwsndorder("IBM|BUY|LMT||DAY|150|2000|SDOT+|10|");
            Assert.Equal(0, WaitOrder(4).Attributes);

            Assert.Equal(-1, bridge.bwsndorder("MSFT|BUY|LMT||DAY|ten|100|ARCA|7|"));
            // The field number is 0-based over the split text: MSFT 0, BUY 1, LMT 2, empty 3, DAY
            // 4, "ten" 5. This log file is not the one named by Log.Filename.
            Assert.Contains(File.ReadAllLines("logs/bwf_com_bridge.log"), l => l.EndsWith("OrderParseError [5]:MSFT|BUY|LMT||DAY|ten|100|ARCA|7|"));
        }

        [Fact]
        public void ReportedOrdersCancelAndReport()
        {
            Connect();
            bridge.bwsndorder("MSFT|BUY|LMT||DAY|10.5|100|ARCA|7|");
            WaitOrder(1);
            var reported = new BWOrder { OrderID = 900, ClientOrderID = 7, Symbol = "MSFT", Size = 100, LimitPrice = 10.5, OrderSide2 = OrderSide.BUY, FeedId2 = FeedId.ARCHIPELAGO };
            // A cancel for an order the session has not yet reported returns -2.
            Assert.Equal(-2, bridge.bwcxlorder(900));
            session.RaiseOrderMessage(reported);
            Assert.Equal(0, bridge.bwcxlorder(900));
            // The very object the session reported is what reaches its cancel list.
            Assert.Same(reported, WaitItem(session.CancelledOrders, 1, "the cancel did not reach the session"));

            session.RaiseRawOrderMessage(new MsgOrderStatus { OrderID = 900, Symbol = "MSFT", Status = "OPEN" });
            session.RaiseRejectMessage(new MsgReject { OrderID = 900, Symbol = "MSFT", RejectReason = "TOO LATE" });
            session.RaiseExecutionMessage(new MsgExecution { OrderID = 900, Symbol = "MSFT", ExecSize = 100, Price = 10.5 });
            // The cancel is for another order; its 50= value comes from OrderRef "#8" without the
            // '#'.
            session.RaiseCancelMessage(new MsgCancel { OrderID = 901, OrderRef = "#8", Symbol = "MSFT" });
            string text = WaitData("~CXL");
            // 50= is the client ref, 51= the order id, and 47= a number that changes from run to
            // run. The price has four decimals, and the final $ makes sure nothing else was sent.
            Assert.Matches(@"~ORD,50=7,51=900,47=\d+,1=OPEN\|~REJ,50=7,51=900,47=\d+,1=REJECTED \[TOO LATE\]\|~EXEC,50=7,51=900,47=\d+,MSFT,100,10\.5000\|~CXL,50=8,51=901,47=\d+,MSFT\|$", text);
            // The fill completed the order.
            Assert.Equal(-2, bridge.bwcxlorder(900));
        }

        [Fact]
        public void AccountAndSessionMessagesGiveTheirRecords()
        {
            // Passes more flags than the default, which the news check at the end compares
            // against.
            Connect(1 | 4 | 8);
            session.AddAdminTrader(5, new MsgAdminAccessDataWithEq.AdminItem { Login = "trader", OpeningEq = 25000 });
            var arca = new TraderDestination();
            arca.FeedID.FeedName = "ARCA";
            arca.FeedID.BWFeedID = FeedId.ARCHIPELAGO;
            arca.OrderType.OrderTypeName = "LIMIT";
            arca.TIF.TIFName = "DAY";
            session.AddTraderDestination(arca);
            var account = new MsgAccount { BuyingPower = 100000, OpenEquity = 20000, ClosedProfit = 300, OpenProfit = 200 };
            session.RaiseAccountMessage(account);
            // The second account message produces a second ~ACCUPD but not a second ~ROUTES.
            session.RaiseAccountMessage(account);
            session.RaisePositionMessage(new MsgPosition { Symbol = "MSFT", PosSize = 100, Price = 10.5 });
            session.RaiseAdminMessage(new MsgRisk { UserID = 42, MaxOrderSize = 1000, MaxPositionSize = 5000, MaxGrossLoss = 1500, MaxNetLoss = 1000.5, MaxOpenOrders = 20,
                MaxNumberPositions = 10, CanTrade = 1, ShortRule = true, ShortMultiplier = 1.5, Balance = 25000.75, BalanceMultiplier = 4 });
            session.RaiseInstantMessage("hello");
            session.RaiseHighLow(new MsgHighLow { Symbol = "MSFT", High = 10.75 });
            session.RaiseNewsHeadline(new MsgNewsHeadline { Symbol = "MSFT", Headline = "Earnings" });
            session.RaiseLocateMessage(new BWOrder { OrderID = 902, OrderRef = "#11", Symbol = "MSFT", Size = 100, LimitPrice = 0.5, RejectReason = "LOCATE\r" });
            string text = WaitData("~REJ");
            // Cuts off the connect lines that come before the first ~ACCUPD. The route shows as
            // feed:type:tif followed by :1.
            Assert.StartsWith("~ACCUPD,31=ACCT1,76=82000.00,78=25300,74=41000.00,106=BWF|~ROUTES,ARCA:LIMIT:DAY:1,|~ACCUPD,31=ACCT1,", text.Substring(text.IndexOf("~ACCUPD")));
            // Splitting on the tag gives one piece more than the number of times it occurs.
            Assert.Equal(2, text.Split(new[] { "~ACCUPD" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(1, text.Split(new[] { "~ROUTES" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("~POS,MSFT,100,10.5000|", text);
            // A true ShortRule is written as 1. Losses and multipliers get two decimals, but sizes
            // and counts do not.
            Assert.Contains("~RISK,ID=42,MOS=1000,MPS=5000,MGL=1500.00,MNL=1000.50,MOO=20,MP=10,CT=1,SR=1,SM=1.50,B=25000.75,BM=4.00|", text);
            Assert.Contains("~MSG,30=hello|", text);
            Assert.Contains("~HL,MSFT,+10.75|", text);
            Assert.Contains("~NEWS,MSFT,Earnings|", text);
            // The trailing "\r" in the reject reason is removed. The single locate message
            // produces both the offer line and a reject, and both take their ref 11 from OrderRef
            // "#11".
            Assert.Matches(@"~LOCATE,MSFT,54=100,53=0\.5000,44=#11,30=LocateStock: FOUND 100 MSFT FOR 0\.5000/100 \[#11\] Resubmit at Same Price to Purchase Locate\|~REJ,50=11,51=902,47=\d+,1=REJECTED \[LOCATE/LOCATE\]\|$", text);

            // Resubmitted at the offer's price, the order buys the locate under the offer's reference.
            Assert.Equal(0, bridge.bwsndorder("MSFT|BUY|LMT||DAY|0.5|100|LSTK|12|"));
            MsgOrder purchase = WaitOrder(1);
            Assert.Equal((int)FeedId.LOCATE, purchase.FeedID);
            // The order carries the offer's "#11" rather than its own client ref 12, and the route
            // LSTK maps to the LOCATE feed.
            Assert.Equal("#11", purchase.OrderRef);

            // News reaches the bridge only when bwinit asked for it.
            var quiet = new BridgeTests();
            quiet.Connect(1);
            quiet.session.RaiseNewsHeadline(new MsgNewsHeadline { Symbol = "MSFT", Headline = "Earnings" });
            quiet.session.RaiseInstantMessage("after");
            // The instant message is raised after the headline and serves as a marker: once it has
            // arrived, any news would already be in the text.
            Assert.DoesNotContain("~NEWS", quiet.WaitData("~MSG,30=after|"));
        }

        [Fact]
        public void HeartbeatAndDisconnect()
        {
            Connect();
            // After this pause, any time stamped during connect is at least 50 ms old and so falls
            // outside the 20 ms range below, so the check proves the time message updated it.
            Thread.Sleep(50);
            session.RaiseTimeMessage(new MsgTime());
            uint tick = (uint)Environment.TickCount;
            Assert.InRange(bridge.bwhbtime(), tick - 20, tick);
            Assert.Equal(0, bridge.bwdisconnect());
            // Each server reports its closing in order, data server first.
            WaitData("~DISCONNECTED,DATASRVR,CLOSED|~DISCONNECTED,ORDRSRVR,CLOSED|");
            var until = DateTime.UtcNow.AddSeconds(3);
            while (session.MarketDataConnected || session.OrdersConnected)
            {
                Assert.True(DateTime.UtcNow < until, "the timer did not disconnect the session");
                Thread.Sleep(20);
            }
            // Once disconnected, the bridge refuses orders with -1 again.
            Assert.Equal(-1, bridge.bwsndorder("MSFT|BUY|LMT||DAY|10.5|100|ARCA|7|"));
        }

        [Fact]
        public void LegacyArithmetic()
        {
            Assert.Equal(5, bridge.PerformAddition(2, 3));
            // Returns the first number minus the second: 2 and 3 give -1.
            Assert.Equal(-1, bridge.PerformDeletion(2, 3));
        }
    }
}
