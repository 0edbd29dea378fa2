// Stand-in for Blackwood's session and stocks (see Types.cs). No network: connecting reports at
// once through the two ConnectionChange2 events, subscribing, sending and cancelling record what
// they were handed, and each session and stock event has one public Raise method through which a
// test or the example plays the servers.
using System.Collections.Generic;
using System.Linq;
using Pacmid.Messages;
using Pacmid.Types;

namespace Blackwood.Framework
{
    /// <summary>An order as the order server reports it.</summary>
    public class BWOrder
    {
        public long OrderID;
        public int ClientOrderID;
        public long SmartID;
        public string OrderRef = "";
        public string Symbol;
        public int Size;
        public double LimitPrice;
        public OrderSide OrderSide2;
        public FeedId FeedId2;
        public string RejectReason = "";
    }

    public class TraderDestination
    {
        public class Feed { public string FeedName; public FeedId BWFeedID; }
        public class Type { public string OrderTypeName; }
        public class TimeInForce { public string TIFName; }

        public Feed FeedID = new Feed();
        public Type OrderType = new Type();
        public TimeInForce TIF = new TimeInForce();
    }

    public class BWStock
    {
        public delegate void SymbolDataHandler3(object sender, MsgSymbolData symbolData);
        public delegate void Level1UpdateHandler3(object sender, MsgLevel1 level1);
        public delegate void TradeHandler3(object sender, MsgTrade trade);
        public delegate void Level2UpdateHandler3(object sender, MsgLevel2 level2);
        public delegate void InfoUpdateHandler3(object sender, MsgInfo info);

        public event SymbolDataHandler3 OnSymbolDataUpdate3;
        public event Level1UpdateHandler3 OnLevel1Update3;
        public event TradeHandler3 OnTrade3;
        public event Level2UpdateHandler3 OnLevel2Update3;
        public event InfoUpdateHandler3 OnInfo3;

        private readonly List<MsgLevel2> book = new List<MsgLevel2>();

        public BWStock(string symbol) { Symbol = symbol; }

        public string Symbol { get; private set; }
        public bool Subscribed { get; private set; }
        public bool BookSubscribed { get; private set; }

        public void Subscribe(bool withBook)
        {
            Subscribed = true;
            BookSubscribed = withBook;
        }

        /// <summary>
        /// The held level 2 quotes of one side, of the feeds that the mask names; a mask of 0 names
        /// the feeds that no mask names (the market makers).
        /// </summary>
        public MsgLevel2[] GetBookByMask3(bool bid, BWFeedMask mask)
        {
            lock (book)
                return book.Where(q => MaskOf(q.FeedID) == mask && (bid ? q.BidSize != 0 : q.AskSize != 0)).ToArray();
        }

        private static BWFeedMask MaskOf(int feed)
        {
            switch ((FeedId)feed)
            {
                case FeedId.ARCHIPELAGO: return BWFeedMask.ARCHIPELAGO;
                case FeedId.BATSTRADING: return BWFeedMask.BATSTRADING;
                case FeedId.NYSE_OPENBOOK: return BWFeedMask.NYSE_OPENBOOK;
                case FeedId.EDGE: return BWFeedMask.EDGE;
                case FeedId.EDGA: return BWFeedMask.EDGA;
                case FeedId.EDGX: return BWFeedMask.EDGX;
                case FeedId.ISLAND: return BWFeedMask.ISLAND;
                case FeedId.ISLAND_DIRECT: return BWFeedMask.ISLAND_DIRECT;
                default: return 0;
            }
        }

        public void RaiseSymbolData(MsgSymbolData data)
        {
            if (OnSymbolDataUpdate3 != null) OnSymbolDataUpdate3(this, data);
        }

        public void RaiseLevel1Update(MsgLevel1 level1)
        {
            if (OnLevel1Update3 != null) OnLevel1Update3(this, level1);
        }

        public void RaiseTrade(MsgTrade trade)
        {
            if (OnTrade3 != null) OnTrade3(this, trade);
        }

        /// <summary>
        /// Holds the quote in the stock's book, in place of the entry it updates (a venue's side
        /// and price, or a market maker), and without it when its sizes are 0; then raises it. A
        /// quote with no symbol is a venue's flush and empties that venue's entries.
        /// </summary>
        public void RaiseLevel2Update(MsgLevel2 level2)
        {
            lock (book)
            {
                if (level2.Symbol == "")
                    book.RemoveAll(q => q.FeedID == level2.FeedID);
                else
                {
                    bool venue = MaskOf(level2.FeedID) != 0;
                    book.RemoveAll(q => q.FeedID == level2.FeedID && (venue
                        ? q.Bid.Value == level2.Bid.Value && q.Ask.Value == level2.Ask.Value
                        : q.MarketMaker == level2.MarketMaker));
                    if (level2.BidSize != 0 || level2.AskSize != 0)
                        book.Add(level2);
                }
            }
            if (OnLevel2Update3 != null) OnLevel2Update3(this, level2);
        }

        public void RaiseInfo(MsgInfo info)
        {
            if (OnInfo3 != null) OnInfo3(this, info);
        }
    }

    public class BWSession
    {
        public delegate void ClientPortalConnectionChangeHandler2(object sender, bool connected, string message);
        public delegate void TimeMessageHandler3(object sender, MsgTime msg);
        public delegate void InstantMessageHandler(object sender, string msg);
        public delegate void AccountMessageHandler3(object sender, MsgAccount msg);
        public delegate void DefaultMessageHandler(object sender, Message msg);
        public delegate void OrderMessageHandler(object sender, BWOrder order);
        public delegate void RawOrderMessageHandler(object sender, MsgOrderStatus msg);
        public delegate void LocateMessageHandler(object sender, BWOrder order);
        public delegate void PositionMessageHandler3(object sender, MsgPosition msg);
        public delegate void ExecutionMessageHandler3(object sender, MsgExecution msg);
        public delegate void CancelMessageHandler3(object sender, MsgCancel msg);
        public delegate void RejectMessageHandler3(object sender, MsgReject msg);
        public delegate void NewsHeadlineMessageHandler3(object sender, MsgNewsHeadline msg);
        public delegate void HighLowMessageHandler3(object sender, MsgHighLow msg);
        public delegate void ImbalanceMessageHandler3(object sender, Message msg);

        public event ClientPortalConnectionChangeHandler2 OnMarketDataClientPortalConnectionChange2;
        public event ClientPortalConnectionChangeHandler2 OnOrdersClientPortalConnectionChange2;
        /// <summary>The order server's client messages, such as the login result (CBW_LOGIN_DATA).</summary>
        public event DefaultMessageHandler OnOrdersClientCBWMessage;
        public event TimeMessageHandler3 OnTimeMessage3;
        public event InstantMessageHandler OnInstantMessage;
        public event AccountMessageHandler3 OnAccountMessage3;
        public event DefaultMessageHandler OnAdminMessage;
        public event OrderMessageHandler OnOrderMessage;
        public event RawOrderMessageHandler OnRawOrderMessage;
        public event LocateMessageHandler OnLocateMessage;
        public event PositionMessageHandler3 OnPositionMessage3;
        public event ExecutionMessageHandler3 OnExecutionMessage3;
        public event CancelMessageHandler3 OnCancelMessage3;
        public event RejectMessageHandler3 OnRejectMessage3;
        public event NewsHeadlineMessageHandler3 OnNewsHeadlineMessage3;
        public event HighLowMessageHandler3 OnHighLowMessage3;
        public event ImbalanceMessageHandler3 OnImbalanceMessage3;

        private readonly Dictionary<string, BWStock> stocks = new Dictionary<string, BWStock>();
        private readonly Dictionary<int, MsgAdminAccessDataWithEq.AdminItem> adminTraders = new Dictionary<int, MsgAdminAccessDataWithEq.AdminItem>();
        private readonly Dictionary<int, TraderDestination> destinations = new Dictionary<int, TraderDestination>();
        private bool news, highLows, imbalances;

        /// <summary>The logged-in user's name, empty while no one is logged in.</summary>
        public string Login = "";
        /// <summary>What the order server reports for the logged-in user.</summary>
        public uint UserID, AccountID;
        public string AccountName = "";

        public string MarketDataServer, OrderServer;
        public bool MarketDataConnected, OrdersConnected;
        /// <summary>What SendOrder and CancelOrder were handed, added under each list's lock.</summary>
        public readonly List<MsgOrder> SentOrders = new List<MsgOrder>();
        public readonly List<BWOrder> CancelledOrders = new List<BWOrder>();

        public void ConnectToMarketData(string address, uint port, string user, string password, bool news, bool highLows, bool imbalances)
        {
            MarketDataServer = address + ":" + port;
            this.news = news;
            this.highLows = highLows;
            this.imbalances = imbalances;
            Login = user;
            MarketDataConnected = true;
            RaiseMarketDataConnectionChange(true, "connected");
        }

        public void ConnectToOrders(string address, uint port, string user, string password)
        {
            OrderServer = address + ":" + port;
            Login = user;
            OrdersConnected = true;
            RaiseOrdersConnectionChange(true, "connected");
        }

        public void DisconnectFromServers()
        {
            MarketDataConnected = OrdersConnected = false;
            RaiseMarketDataConnectionChange(false, "closed");
            RaiseOrdersConnectionChange(false, "closed");
        }

        public BWStock GetStock(string symbol)
        {
            lock (stocks)
            {
                BWStock stock;
                if (!stocks.TryGetValue(symbol, out stock))
                    stocks[symbol] = stock = new BWStock(symbol);
                return stock;
            }
        }

        public void SendOrder(MsgOrder order) { lock (SentOrders) SentOrders.Add(order); }

        public void CancelOrder(BWOrder order) { lock (CancelledOrders) CancelledOrders.Add(order); }

        public void AddAdminTrader(int id, MsgAdminAccessDataWithEq.AdminItem item) { adminTraders[id] = item; }

        public IEnumerable<int> GetAdminTradersID() { return adminTraders.Keys.ToList(); }

        public MsgAdminAccessDataWithEq.AdminItem GetAdminTraderData3(int id) { return adminTraders[id]; }

        public void AddTraderDestination(TraderDestination destination) { destinations[(int)destination.FeedID.BWFeedID] = destination; }

        public Dictionary<int, TraderDestination> GetTraderDestinations() { return new Dictionary<int, TraderDestination>(destinations); }

        public void RaiseMarketDataConnectionChange(bool connected, string message)
        {
            if (OnMarketDataClientPortalConnectionChange2 != null) OnMarketDataClientPortalConnectionChange2(this, connected, message);
        }

        public void RaiseOrdersConnectionChange(bool connected, string message)
        {
            if (OnOrdersClientPortalConnectionChange2 != null) OnOrdersClientPortalConnectionChange2(this, connected, message);
        }

        public void RaiseOrdersClientCBWMessage(Message msg)
        {
            if (OnOrdersClientCBWMessage != null) OnOrdersClientCBWMessage(this, msg);
        }

        public void RaiseTimeMessage(MsgTime msg) { if (OnTimeMessage3 != null) OnTimeMessage3(this, msg); }

        public void RaiseInstantMessage(string msg) { if (OnInstantMessage != null) OnInstantMessage(this, msg); }

        public void RaiseAccountMessage(MsgAccount msg) { if (OnAccountMessage3 != null) OnAccountMessage3(this, msg); }

        public void RaiseAdminMessage(Message msg) { if (OnAdminMessage != null) OnAdminMessage(this, msg); }

        public void RaiseOrderMessage(BWOrder order) { if (OnOrderMessage != null) OnOrderMessage(this, order); }

        public void RaiseRawOrderMessage(MsgOrderStatus msg) { if (OnRawOrderMessage != null) OnRawOrderMessage(this, msg); }

        public void RaiseLocateMessage(BWOrder order) { if (OnLocateMessage != null) OnLocateMessage(this, order); }

        public void RaisePositionMessage(MsgPosition msg) { if (OnPositionMessage3 != null) OnPositionMessage3(this, msg); }

        public void RaiseExecutionMessage(MsgExecution msg) { if (OnExecutionMessage3 != null) OnExecutionMessage3(this, msg); }

        public void RaiseCancelMessage(MsgCancel msg) { if (OnCancelMessage3 != null) OnCancelMessage3(this, msg); }

        public void RaiseRejectMessage(MsgReject msg) { if (OnRejectMessage3 != null) OnRejectMessage3(this, msg); }

        /// <summary>News, highs and lows and imbalances reach the session only when its market
        /// data connect asked for them.</summary>
        public void RaiseNewsHeadline(MsgNewsHeadline msg) { if (news && OnNewsHeadlineMessage3 != null) OnNewsHeadlineMessage3(this, msg); }

        public void RaiseHighLow(MsgHighLow msg) { if (highLows && OnHighLowMessage3 != null) OnHighLowMessage3(this, msg); }

        public void RaiseImbalance(Message msg) { if (imbalances && OnImbalanceMessage3 != null) OnImbalanceMessage3(this, msg); }
    }
}
