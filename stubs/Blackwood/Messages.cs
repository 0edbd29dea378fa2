// Stand-in for Blackwood's messages (see Types.cs): plain records that a test or the example fills
// in as the servers would.
using System.Collections.Generic;
using Pacmid.Types;

namespace Pacmid.Messages
{
    public class Message
    {
        public CS_MESSAGE Type;
    }

    public class MsgLogin : Message
    {
        public struct LoginResult { public CBW_CLIENT_LOGGED Value; }

        public LoginResult Result;

        public MsgLogin(CBW_CLIENT_LOGGED result)
        {
            Type = CS_MESSAGE.CBW_LOGIN_DATA;
            Result.Value = result;
        }
    }

    public class MsgRisk : Message
    {
        public MsgRisk() { Type = CS_MESSAGE.CBW_RISK; }

        public int UserID, MaxOrderSize, MaxPositionSize, MaxOpenOrders, MaxNumberPositions, CanTrade;
        public double MaxGrossLoss, MaxNetLoss, ShortMultiplier, Balance, BalanceMultiplier;
        public Flag ShortRule;
    }

    public class MsgImbalance : Message
    {
        public MsgImbalance() { Type = CS_MESSAGE.CBW_IMBALANCE; }
    }

    public class MsgTime { }

    public class MsgAccount
    {
        public double BuyingPower, OpenEquity, ClosedProfit, OpenProfit;
    }

    public class MsgAdminAccessDataWithEq
    {
        public class AdminItem
        {
            public string Login = "";
            public double OpeningEq;
        }
    }

    public class MsgPosition
    {
        public string Symbol;
        public Size PosSize;
        public Price Price;
    }

    public class MsgHighLow
    {
        public string Symbol;
        public double High, Low;
    }

    public class MsgNewsHeadline
    {
        public string Symbol;
        public string Headline;
    }

    public class MsgLevel1
    {
        public string Symbol;
        public Price Bid, Ask;
        public Size BidSize, AskSize, Tick;
    }

    /// <summary>One book entry: a venue's price level (one side) or a market maker's quote.</summary>
    public class MsgLevel2
    {
        public string Symbol = "";
        public string MarketMaker = "";
        public int FeedID;
        public Price Bid, Ask;
        public Size BidSize, AskSize;
    }

    public class MsgTrade
    {
        public string Symbol;
        public string MarketMaker = "";
        public int FeedID;
        public Price Price;
        public Size TradeSize;
    }

    public class TradeList : List<MsgTrade> { }

    public class MsgInfo
    {
        public SECURITY_EXCHANGE Exchange;
    }

    /// <summary>A symbol's snapshot: its inside, its recent trades by feed and its listing.</summary>
    public class MsgSymbolData
    {
        public string Symbol;
        public MsgLevel1 Level1 = new MsgLevel1();
        public Dictionary<FeedId, TradeList> Trades = new Dictionary<FeedId, TradeList>();
        public MsgInfo Info = new MsgInfo();
    }

    /// <summary>An order as the bridge sends it.</summary>
    public class MsgOrder
    {
        public string Symbol;
        public int Side, OrderType, FeedID, Timeout, Attributes, OrderSize, UserID, AccountID, ClientOrderID;
        public double Price;
        public bool Hidden;
        public string MarketMaker, GiveUp, OrderRef;
    }

    /// <summary>An order message from the order server: an order's state, with its status.</summary>
    public class MsgOrderStatus
    {
        public long OrderID;
        public string OrderRef = "";
        public string Symbol;
        public string Status;
    }

    public class MsgExecution
    {
        public long OrderID;
        public string OrderRef = "";
        public string Symbol;
        public int ExecSize;
        public double Price;
        /// <summary>What of the order is still open after this fill.</summary>
        public int Remaining;
    }

    public class MsgCancel
    {
        public long OrderID;
        public string OrderRef = "";
        public string Symbol;
    }

    public class MsgReject
    {
        public long OrderID;
        public string OrderRef = "";
        public string Symbol;
        public string RejectReason = "";
    }
}
