// Example: does NinjaTrader's part for the ZallaLia strategy and no more. It starts the strategy on
// a chart contract, runs the message loop of its status window, hands it the market events read
// from standard input, one a line, and terminates it when input ends. The lines:
//   depth,<instrument>,<Bid|Ask>,<Insert|Update|Remove>,<position>,<price>,<volume>
//   last,<instrument>,<price>,<volume>
//   status,<order status>,<price status>      (Connected, ConnectionLost, Disconnected, ...)
//   position,<account>,<instrument>,<Long|Short|Flat>,<quantity>,<average price>
// where <instrument> is NinjaTrader's name, e.g. "ES 09-16". A position takes the place of the one
// the account held in that instrument; Flat removes it.
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Strategy;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: ZallaLiaHost.exe <chart contract> <exchange> <TcpPort> <AssetList>   e.g. \"ES 09-16\" Globex 7110 ESU6,YMU6");
            return 2;
        }
        ZallaLia strategy = new ZallaLia();
        strategy.TcpPort = int.Parse(args[2]);
        strategy.AssetList = args[3];
        strategy.Start(args[0], args[1]);
        // The data connection is up when a strategy starts.
        strategy.SendConnectionStatus(ConnectionStatus.Connected, ConnectionStatus.Connected);

        SynchronizationContext ui = SynchronizationContext.Current;
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string l = line;
                ui.Post(_ => Hand(strategy, l), null);
            }
            ui.Post(_ => { strategy.Terminate(); Application.ExitThread(); }, null);
        });
        reader.IsBackground = true;
        reader.Start();
        Application.Run();
        return 0;
    }

    static void Hand(ZallaLia strategy, string line)
    {
        string[] f = line.Split(',');
        try
        {
            switch (f[0].Trim().ToLowerInvariant())
            {
                case "depth":
                    strategy.SendMarketDepth(f[1], Parse<MarketDataType>(f[2]), Parse<Operation>(f[3]), int.Parse(f[4]),
                        double.Parse(f[5], CultureInfo.InvariantCulture), long.Parse(f[6]), "");
                    break;
                case "last":
                    strategy.SendMarketData(f[1], MarketDataType.Last, double.Parse(f[2], CultureInfo.InvariantCulture), long.Parse(f[3]));
                    break;
                case "status":
                    strategy.SendConnectionStatus(Parse<ConnectionStatus>(f[1]), Parse<ConnectionStatus>(f[2]));
                    break;
                case "position":
                    Account account = Globals.Accounts.Find(a => a.Name == f[1]);
                    MarketPosition side = Parse<MarketPosition>(f[3]);
                    int quantity = int.Parse(f[4]);
                    double price = double.Parse(f[5], CultureInfo.InvariantCulture);
                    if (account == null)
                        throw new ArgumentException("no account " + f[1]);
                    account.Positions.RemoveAll(p => p.Instrument.FullName == f[2]);
                    if (side != MarketPosition.Flat)
                        account.Positions.Add(new Position(account, new Instrument(f[2], strategy.BarsArray[0].BarsData.Instrument.Exchange), side, quantity, price));
                    break;
                default:
                    Console.Error.WriteLine("unknown event: " + line);
                    break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
        {
            Console.Error.WriteLine("bad event line: " + line);
        }
    }

    static T Parse<T>(string s)
    {
        return (T)Enum.Parse(typeof(T), s.Trim(), true);
    }
}
