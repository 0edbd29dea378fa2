// Stand-in for Blackwood's client library (Blackwood.Framework, Pacmid.Messages, Pacmid.Types),
// which no registry serves, and for its trading servers, which can't be reached. This file holds
// the value types and enums that the bridge reads; Messages.cs the messages; Session.cs the
// session and stocks that play the servers. Only what the bridge uses is here.
using System;
using System.Globalization;

namespace Pacmid.Types
{
    /// <summary>A price field; reads as a double.</summary>
    public struct Price : IFormattable
    {
        public double Value;

        public static implicit operator double(Price p) { return p.Value; }
        public static implicit operator Price(double v) { return new Price { Value = v }; }

        public string ToString(string format, IFormatProvider provider) { return Value.ToString(format, provider); }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>A size or count field; reads as an int.</summary>
    public struct Size : IFormattable
    {
        public int Value;

        public static implicit operator int(Size s) { return s.Value; }
        public static implicit operator Size(int v) { return new Size { Value = v }; }

        public string ToString(string format, IFormatProvider provider) { return Value.ToString(format, provider); }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public struct Flag
    {
        public bool Value;

        public static implicit operator Flag(bool v) { return new Flag { Value = v }; }
    }

    public enum FeedId
    {
        NONE = 0, ARCHIPELAGO, BATSTRADING, NYSE_OPENBOOK, ISLAND, ISLAND_DIRECT, EDGE, EDGA, EDGX,
        SELX, SELA, NYSE, XETRA, LOCATE, IsellBD
    }

    public enum OrderSide { NA = 0, BUY, SELL, SHORT }

    public enum OrderType { LIMIT = 1, MARKET, PEG_CLOSE, MARKET_CLOSE }

    public enum SECURITY_EXCHANGE { UNKNOWN = 0, NYSE, NASDAQ, AMEX, ARCA }

    public enum CS_MESSAGE { CBW_LOGIN_DATA = 1, CBW_RISK, CBW_IMBALANCE }

    public enum CBW_CLIENT_LOGGED { CBW_CL_OK = 0, CBW_CL_INVALID_PWD, CBW_CL_INVALID_VER, CBW_CL_ERROR1 }
}

namespace Blackwood.Framework
{
    [Flags]
    public enum BWFeedMask
    {
        ARCHIPELAGO = 0x01, BATSTRADING = 0x02, NYSE_OPENBOOK = 0x04, EDGE = 0x08, EDGA = 0x10,
        EDGX = 0x20, ISLAND = 0x40, ISLAND_DIRECT = 0x80
    }

    /// <summary>The library's own log.</summary>
    public static class Log
    {
        public static string Filename;
        public static bool PrintToLog;
    }
}
