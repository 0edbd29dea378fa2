// Stand-in for the parts of NinjaTrader 7, a whole host program that no registry serves, that the
// ZallaLia strategy uses. It is no trading platform: there is no data feed, no broker and no fill.
// The host side is a set of public methods on Strategy through which a caller starts a strategy,
// hands it market data, depth and connection changes for one of its instruments, and terminates
// it; SubmitOrder only records and prints the order.
using System;
using System.Collections;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Data;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// Stubs of NinjaTrader 7 types whose Strategy base keeps one Bars per series, with index 0 the
    /// chart series that Start creates. Each Send method first finds the series whose instrument
    /// FullName matches and sets barsInProgress, so that Instrument returns that series'
    /// instrument, before calling the matching virtual handler.
    /// </summary>
    public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnected, Disconnecting }

    public enum MarketPosition { Flat, Long, Short }

    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

    public enum OrderType { Limit, Market, Stop, StopLimit }

    public class Instrument
    {
        public Instrument(string fullName, string exchange)
        {
            FullName = fullName;
            Exchange = exchange;
        }

        public string FullName { get; private set; }
        public string Exchange { get; private set; }

        public override string ToString()
        {
            return FullName + " " + Exchange;
        }
    }

    public class Account
    {
        public Account(string name)
        {
            Name = name;
            Positions = new PositionCollection();
        }

        public string Name { get; private set; }
        public PositionCollection Positions { get; private set; }
    }

    public class Position
    {
        public Position(Account account, Instrument instrument, MarketPosition marketPosition, int quantity, double avgPrice)
        {
            Account = account;
            Instrument = instrument;
            MarketPosition = marketPosition;
            Quantity = quantity;
            AvgPrice = avgPrice;
        }

        public Account Account { get; private set; }
        public Instrument Instrument { get; private set; }
        public MarketPosition MarketPosition { get; private set; }
        public int Quantity { get; private set; }
        public double AvgPrice { get; private set; }
    }

    public class PositionCollection : List<Position>
    {
    }

    public class Order
    {
        public int BarsInProgress;
        public OrderAction OrderAction;
        public OrderType OrderType;
        public int Quantity;
        public double LimitPrice;
        public double StopPrice;
        public string OcoId;
        public string SignalName;

        public override string ToString()
        {
            return "Order " + SignalName + ": " + OrderAction + " " + Quantity + " " + OrderType + " on series " + BarsInProgress;
        }
    }

    /// <summary>The accounts of the connections; Sim101 is always there.</summary>
    public static class Globals
    {
        public static List<Account> Accounts = new List<Account> { new Account("Sim101") };
    }
}

namespace NinjaTrader.Data
{
    public enum MarketDataType { Ask, Bid, Last }

    public enum Operation { Insert, Remove, Update }

    public enum PeriodType { Tick, Minute, Day }

    public class MarketDepthRow
    {
        public double Price;
        public long Volume;
        public string MarketMaker;
    }

    /// <summary>An instrument's current ask and bid ladders.</summary>
    public class MarketDepth
    {
        public List<MarketDepthRow> Ask = new List<MarketDepthRow>();
        public List<MarketDepthRow> Bid = new List<MarketDepthRow>();
    }

    public class MarketDataEventArgs : EventArgs
    {
        public MarketDataType MarketDataType;
        public double Price;
        public long Volume;
    }

    public class MarketDepthEventArgs : EventArgs
    {
        public MarketDepth MarketDepth;
        public MarketDataType MarketDataType;
        public Operation Operation;
        public int Position;
        public double Price;
        public long Volume;
        public string MarketMaker;
    }

    public class BarsData
    {
        public Instrument Instrument;
    }

    public class Bars
    {
        public BarsData BarsData;
        public MarketDepth MarketDepth = new MarketDepth();
    }
}

namespace NinjaTrader.Gui.Chart
{
    [AttributeUsage(AttributeTargets.Property)]
    public class GridCategoryAttribute : Attribute
    {
        public GridCategoryAttribute(string category)
        {
            Category = category;
        }

        public string Category { get; private set; }
    }
}

namespace NinjaTrader.Strategy
{
    public class Strategy
    {
        private readonly List<Bars> bars = new List<Bars>();
        private int barsInProgress;

        public bool CalculateOnBarClose { get; set; }
        public bool Unmanaged { get; set; }
        public bool Enabled { get; set; }
        public bool Running { get; set; }
        public List<Order> Orders = new List<Order>();

        /// <summary>The account the strategy trades; the host starts it on Sim101 unless it names
        /// another.</summary>
        public Account Account { get; set; }

        public Bars[] BarsArray { get { return bars.ToArray(); } }

        /// <summary>The instrument of the bars series whose event is being handled.</summary>
        public Instrument Instrument { get { return bars[barsInProgress].BarsData.Instrument; } }

        protected virtual void Initialize() { }
        protected virtual void OnStartUp() { }
        protected virtual void OnMarketData(MarketDataEventArgs e) { }
        protected virtual void OnMarketDepth(MarketDepthEventArgs e) { }
        protected virtual void OnConnectionStatus(ConnectionStatus orderStatus, ConnectionStatus priceStatus) { }
        protected virtual void OnTermination() { }

        public void Print(string message)
        {
            // Writes to standard output, whereas NinjaTrader's Print writes to its Output window.
            Console.WriteLine(message);
        }

        /// <summary>Adds a bars series; NinjaTrader looks the instrument up, here it shares the
        /// chart instrument's exchange.</summary>
        protected void Add(string instrumentName, PeriodType periodType, int period)
        {
            bars.Add(new Bars { BarsData = new BarsData { Instrument = new Instrument(instrumentName, bars[0].BarsData.Instrument.Exchange) } });
        }

        public Order SubmitOrder(int barsInProgressIndex, OrderAction orderAction, OrderType orderType, int quantity, double limitPrice, double stopPrice, string ocoId, string signalName)
        {
            Order order = new Order { BarsInProgress = barsInProgressIndex, OrderAction = orderAction, OrderType = orderType, Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, OcoId = ocoId, SignalName = signalName };
            Orders.Add(order);
            Print(order.ToString());
            return order;
        }

        // The host's side.

        /// <summary>Starts the strategy on a chart of the given instrument: Initialize, then
        /// OnStartUp.</summary>
        public void Start(string chartInstrument, string exchange)
        {
            bars.Clear();
            bars.Add(new Bars { BarsData = new BarsData { Instrument = new Instrument(chartInstrument, exchange) } });
            barsInProgress = 0;
            if (Account == null)
                Account = Globals.Accounts.Find(a => a.Name == "Sim101");
            Initialize();
            OnStartUp();
        }

        /// <summary>Applies a depth change to the instrument's ladder and hands it to the strategy
        /// under that instrument; an instrument with no bars series is ignored.</summary>
        public void SendMarketDepth(string instrument, MarketDataType side, Operation operation, int position, double price, long volume, string marketMaker)
        {
            if (!Select(instrument))
                return;
            MarketDepth depth = bars[barsInProgress].MarketDepth;
            List<MarketDepthRow> rows = side == MarketDataType.Ask ? depth.Ask : depth.Bid;
            lock (rows)
            {
                if (operation == Operation.Insert && position <= rows.Count)
                    rows.Insert(position, new MarketDepthRow { Price = price, Volume = volume, MarketMaker = marketMaker });
                else if (operation == Operation.Remove && position < rows.Count)
                    rows.RemoveAt(position);
                else if (operation == Operation.Update)
                {
                    while (rows.Count <= position)
                        rows.Add(new MarketDepthRow { MarketMaker = "" });
                    rows[position] = new MarketDepthRow { Price = price, Volume = volume, MarketMaker = marketMaker };
                }
            }
            OnMarketDepth(new MarketDepthEventArgs { MarketDepth = depth, MarketDataType = side, Operation = operation, Position = position, Price = price, Volume = volume, MarketMaker = marketMaker });
        }

        public void SendMarketData(string instrument, MarketDataType type, double price, long volume)
        {
            if (Select(instrument))
                OnMarketData(new MarketDataEventArgs { MarketDataType = type, Price = price, Volume = volume });
        }

        public void SendConnectionStatus(ConnectionStatus orderStatus, ConnectionStatus priceStatus)
        {
            OnConnectionStatus(orderStatus, priceStatus);
        }

        public void Terminate()
        {
            OnTermination();
        }

        private bool Select(string instrument)
        {
            int ix = bars.FindIndex(b => b.BarsData.Instrument.FullName == instrument);
            if (ix < 0)
                return false;
            barsInProgress = ix;
            return true;
        }
    }
}
