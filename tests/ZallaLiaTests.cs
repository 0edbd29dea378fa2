/*
 * Runs the ZallaLia strategy in the test process on one shared UI thread. Tests feed it market
 * depth, last trades and connection status, then check what it sends to TCP clients on loopback,
 * the status window it opens, and the orders its FLAT button places. The constructor resets the
 * global account list to Acct2 then Sim101, which tests reach as Accounts[0] and Accounts[1].
 * Start must run before any helper that uses strategy. Dispose terminates the strategy unless a
 * test has already done so.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Strategy;
using Xunit;

namespace Tests
{
    public class ZallaLiaTests : IDisposable
    {
        const string ES = "ES 09-16";
        /// <summary>
        /// Shared static, so every test's strategy and window calls run on the same thread.
        /// </summary>
        static readonly UiThread ui = new UiThread();
        ZallaLia strategy;
        /// <summary>
        /// Set by a test that terminates the strategy itself, so Dispose does not terminate it
        /// again.
        /// </summary>
        bool terminated;

        public ZallaLiaTests()
        {
            Globals.Accounts.Clear();
            Globals.Accounts.Add(new Account("Acct2"));
            Globals.Accounts.Add(new Account("Sim101"));
        }

        public void Dispose()
        {
            if (strategy != null && !terminated)
                ui.Do(() => strategy.Terminate());
        }

        /// <summary>
        /// Starts the strategy on the ES chart instrument. Unless connected is false, it then
        /// reports a connected status for both connections.
        /// </summary>
        void Start(int port, string assets = "ESU6,YMU6", bool connected = true)
        {
            strategy = new ZallaLia { TcpPort = port, AssetList = assets };
            ui.Do(() => strategy.Start(ES, "Globex"));
            if (connected)
                ui.Do(() => strategy.SendConnectionStatus(ConnectionStatus.Connected, ConnectionStatus.Connected));
        }

        void Depth(string instrument, MarketDataType side, Operation op, int position, double price, long volume)
        {
            ui.Do(() => strategy.SendMarketDepth(instrument, side, op, position, price, volume, ""));
        }

        /// <summary>
        /// Sets only the top row of each side, with bid size 10 and ask size 12. These are the
        /// sizes the expected lines contain.
        /// </summary>
        void Book(string instrument, double bid, double ask)
        {
            Depth(instrument, MarketDataType.Bid, Operation.Update, 0, bid, 10);
            Depth(instrument, MarketDataType.Ask, Operation.Update, 0, ask, 12);
        }

        Form Window()
        {
            // Finds the status window by name prefix among the open forms. It gives null once that
            // window is closed.
            return ui.Do(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name.StartsWith("ixtaroPRO NT7 Handler")));
        }

        T Control<T>(string name) where T : Control
        {
            return UiThread.Field<T>(strategy, name);
        }

        TcpLines Connect(int port)
        {
            var client = new TcpLines(port);
            // The *EXCH line is sent first on connect. Consuming it means later WaitFor calls see
            // only the lines that follow.
            client.WaitFor(l => l.StartsWith("*EXCH"));
            return client;
        }

        [Fact]
        public void StartLinksAssetsListensAndShowsStatusWindow()
        {
            Start(5000, "ymu6");
            // The chart instrument comes first, followed by the linked contract. The lowercase
            // "ymu6" still links the YM contract.
            Assert.Equal(new[] { "ES 09-16 Globex", "YM 09-16 Globex" }, strategy.BarsArray.Select(b => b.BarsData.Instrument.ToString()));
            Form window = Window();
            Assert.Equal("ixtaroPRO NT7 Handler 7100 (Ver20160803)", ui.Do(() => window.Text));
            // The window title and label expect port 7100 although 5000 was passed. The connect at
            // the end checks that 7100 accepts.
            Assert.Equal("Listening on port 7100", ui.Do(() => Control<Label>("dynamicLabel").Text));
            // Sim101 is listed first though the constructor added it second.
            Assert.Equal(new[] { "Sim101", "Acct2" }, ui.Do(() => Control<ComboBox>("acctBox").Items.Cast<string>().ToArray()));
            Assert.Equal(new[] { "ESU6", "YMU6" }, ui.Do(() => Control<ComboBox>("assetBox").Items.Cast<string>().ToArray()));
            Assert.Equal("FLAT", ui.Do(() => Control<Button>("button_FLAT").Text));
            Assert.Equal(Color.Yellow, ui.Do(() => Control<Button>("button_FLAT").BackColor));
            using (new TcpClient("127.0.0.1", 7100)) { }
        }

        [Fact]
        public void ClientReceivesTheExchanges()
        {
            Start(7302);
            using (var client = new TcpLines(7302))
                Assert.Equal("*EXCH,NT7| FUT eCME ", client.WaitFor(l => true).Single());
        }

        [Fact]
        public void DepthSubscriptionSendsLadderInsideAndLast()
        {
            Start(7303);
            Book(ES, 2100.25, 2100.5);
            // Inserting 2100.5 x 4 at bid position 0 pushes 2100.25 x 10 down to row 2. The
            // expected ladder starts T1 2100.5,4 against ask 2100.5,12 and T2 2100.25,10 with an
            // empty ask.
            Depth(ES, MarketDataType.Bid, Operation.Insert, 0, 2100.5, 4);
            ui.Do(() => strategy.SendMarketData(ES, MarketDataType.Last, 2100.5, 3));
            // Gives the strategy time to apply the updates before the client connects.
            Thread.Sleep(200);
            using (var client = Connect(7303))
            {
                client.Send("+M,ESU6");
                var lines = client.WaitFor(l => l.Contains(",T,"));
                Assert.Matches(@"^ESU6,\d+,\d+,M,T1,2100\.5,4,2100\.5,12$", lines[0]);
                Assert.Matches(@"^ESU6,\d+,\d+,M,T2,2100\.25,10,0,0$", lines[1]);
                Assert.Matches(@"^ESU6,\d+,\d+,M,T10,0,0,0,0$", lines[9]);
                Assert.Matches(@"^ESU6,\d+,\d+,I,2100\.5,2100\.5,1$", lines[10]);
                Assert.Matches(@"^ESU6,\d+,\d+,T,2100\.5,3$", lines[11]);

                // Later changes are broadcast from the shallowest changed row.
                Depth(ES, MarketDataType.Ask, Operation.Remove, 0, 0, 0);
                // Removing the ask at position 0 rebroadcasts T1 with the ask side zeroed.
                Assert.Matches(@"^ESU6,\d+,\d+,M,T1,2100\.5,4,0,0$", client.WaitFor(l => l.StartsWith("ESU6")).Last());

                // Each linked contract streams under its own name.
                client.Send("+M,YMU6");
                Book("YM 09-16", 18000, 18001);
                Assert.Matches(@"^YMU6,\d+,\d+,M,T1,18000,10,18001,12$", client.WaitFor(l => l.Contains(",T1,")).Last());

                client.Send("+M,NQU6");
                client.Send("-M,ESU6");
                Thread.Sleep(200);
                Book(ES, 2099, 2101);
                Thread.Sleep(300);
                // NQU6 is not among the linked assets and ESU6 was unsubscribed, so the later ES
                // book change must send nothing for either.
                Assert.DoesNotContain(client.Pending(), l => l.StartsWith("ESU6") || l.StartsWith("NQU6"));
            }
        }

        [Fact]
        public void TopBookSendsChangesThenHeartbeat()
        {
            Start(7304);
            Book(ES, 2100.25, 2100.5);
            using (var client = Connect(7304))
            {
                client.Send("+U,ESU6");
                Assert.Matches(@"^bESU6,\d+,\d+,2100\.25,,2100\.5,,10,12,1,0,$", client.WaitFor(l => l.StartsWith("b")).Last());
                Depth(ES, MarketDataType.Bid, Operation.Update, 0, 2100, 8);
                // After the bid changes to 2100 x 8, the next b line carries the new price and
                // size.
                Assert.Matches(@"^bESU6,\d+,\d+,2100,,2100\.5,,8,12,0,0,$", client.WaitFor(l => l.StartsWith("b")).Last());
                // With no further change, a heartbeat line follows within nine seconds.
                Assert.Matches(@"^bESU6,\d+,\d+,HB$", client.WaitFor(l => l.StartsWith("b"), 9000).Last());
            }
        }

        [Fact]
        public void LastTradesReachDepthSubscribers()
        {
            Start(7305);
            Book(ES, 2100.25, 2100.5);
            using (var client = Connect(7305))
            {
                client.Send("+M,ESU6");
                client.WaitFor(l => l.Contains(",I,"));
                ui.Do(() => strategy.SendMarketData(ES, MarketDataType.Last, 2100.25, 7));
                Assert.Matches(@"^ESU6,\d+,\d+,T,2100\.25,7$", client.WaitFor(l => l.StartsWith("ESU6")).Last());
            }
        }

        [Fact]
        public void ClientsGetLivenessAndClosedClientsAreDropped()
        {
            Start(7306);
            Book(ES, 2100.25, 2100.5);
            Hashtable reqs = UiThread.Field<Hashtable>(strategy, "HTreqs");
            string other = null;
            using (var leaving = Connect(7306))
            {
                leaving.Send("+M,ESU6");
                leaving.WaitFor(l => l.Contains(",I,"));
                // One depth subscription leaves two entries in HTreqs, one of them keyed with a
                // trailing comma.
                Assert.Equal(2, ui.Do(() => reqs.Count));
                // Another client's subscription, whose handle begins with this one's digits, stays.
                other = ui.Do(() => reqs.Keys.Cast<string>().Single(k => k.EndsWith(",")).TrimEnd(',') + "9,mESU6");
                ui.Do(() => reqs.Add(other, 1));
            }
            // After the leaving client closes, only its own entries go: the lookalike key remains.
            ui.WaitFor(() => reqs.Count == 1 && reqs.ContainsKey(other));
            using (var client = Connect(7306))
                client.WaitFor(l => l == "?", 16000);
        }

        [Fact]
        public void LostPriceConnectionWarnsAtMostOnceAMinute()
        {
            Start(7307);
            // Posted because the warning box is modal and would block Do.
            ui.Post(() => strategy.SendConnectionStatus(ConnectionStatus.Connected, ConnectionStatus.ConnectionLost));
            Assert.Equal("NinjaTrader LOST PRICE CONNECTION!  Check status and restart ZallaLia strategy!", ui.CloseMessageBox());
            Assert.Equal("DISCONNECTED!", ui.Do(() => Control<Label>("dynamicLabel").Text));
            ui.Post(() => strategy.SendConnectionStatus(ConnectionStatus.Connected, ConnectionStatus.Disconnected));
            // A second loss right after the first shows no box within 500 ms.
            Assert.Null(ui.CloseMessageBox(500));
        }

        [Fact]
        public void FlatButtonShowsAndClosesThePosition()
        {
            Start(7308);
            Account sim = Globals.Accounts[1];
            Button flat = Control<Button>("button_FLAT");
            sim.Positions.Add(new Position(sim, new Instrument(ES, "Globex"), MarketPosition.Long, 2, 2100));
            // The button is polled until it reflects the new position: it shows the signed
            // quantity, lime for long.
            ui.WaitFor(() => flat.Text == "FLAT +2");
            Assert.Equal(Color.Lime, ui.Do(() => flat.BackColor));
            ui.Do(() => flat.PerformClick());
            Order sell = strategy.Orders.Single();
            Assert.Equal(OrderAction.Sell, sell.OrderAction);
            Assert.Equal(NinjaTrader.Cbi.OrderType.Market, sell.OrderType);
            Assert.Equal(2, sell.Quantity);
            // Orders carry BarsInProgress 0 for the chart instrument and 1 for the linked YM
            // contract.
            Assert.Equal(0, sell.BarsInProgress);

            sim.Positions.Clear();
            sim.Positions.Add(new Position(sim, new Instrument("YM 09-16", "Globex"), MarketPosition.Short, 3, 18000));
            // With ES still selected, the YM short does not show; the button only reflects the
            // selected asset.
            ui.WaitFor(() => flat.Text == "FLAT");
            ui.Do(() => Control<ComboBox>("assetBox").Text = "YMU6");
            ui.WaitFor(() => flat.Text == "FLAT -3");
            Assert.Equal(Color.Pink, ui.Do(() => flat.BackColor));
            ui.Do(() => flat.PerformClick());
            Assert.Equal(OrderAction.BuyToCover, strategy.Orders[1].OrderAction);
            Assert.Equal(3, strategy.Orders[1].Quantity);
            Assert.Equal(1, strategy.Orders[1].BarsInProgress);

            // A position on another account is not this button's.
            ui.Do(() => Control<ComboBox>("acctBox").Text = "Acct2");
            ui.WaitFor(() => flat.Text == "FLAT");
            // Chosen, it shows, but the strategy's orders go to its own account, so none is sent.
            Account other = Globals.Accounts[0];
            other.Positions.Add(new Position(other, new Instrument("YM 09-16", "Globex"), MarketPosition.Long, 1, 18000));
            ui.WaitFor(() => flat.Text == "FLAT +1");
            ui.Do(() => flat.PerformClick());
            // The count stays at 2 from the two earlier orders.
            Assert.Equal(2, strategy.Orders.Count);
        }

        [Fact]
        public void ExampleHostPositionLinesSetTheAccountsPositions()
        {
            Start(7310);
            Account sim = Globals.Accounts[1];
            Button flat = Control<Button>("button_FLAT");
            // Reflection reaches the ZallaLiaHost Program's private static Hand, which is given
            // the strategy and one event line.
            MethodInfo hand = Type.GetType("Program, ZallaLiaHost").GetMethod("Hand", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter stderr = Console.Error;
            var errors = new StringWriter();
            // Standard error is captured to read the bad-line messages, and restored in finally.
            Console.SetError(errors);
            try
            {
                Action<string> line = l => ui.Do(() => hand.Invoke(null, new object[] { strategy, l }));
                line("position,Sim101,ES 09-16,Long,2,2100.5");
                ui.WaitFor(() => flat.Text == "FLAT +2");
                // A later line for the same account and instrument replaces the position: Long 2
                // becomes Short 3, shown as FLAT -3.
                line("position,Sim101,ES 09-16,Short,3,2101");
                ui.WaitFor(() => flat.Text == "FLAT -3");
                ui.Do(() => flat.PerformClick());
                Assert.Equal(OrderAction.BuyToCover, strategy.Orders.Single().OrderAction);
                Assert.Equal(3, strategy.Orders[0].Quantity);

                // A bad line changes nothing; Flat removes the position.
                line("position,Nobody,ES 09-16,Long,1,1");
                line("position,Sim101,ES 09-16,Long,one,1");
                Assert.Equal(MarketPosition.Short, sim.Positions.Single().MarketPosition);
                // Each rejected line is reported once on standard error, in order.
                Assert.Equal("bad event line: position,Nobody,ES 09-16,Long,1,1\nbad event line: position,Sim101,ES 09-16,Long,one,1\n", errors.ToString().Replace("\r", ""));
                line("position,Sim101,ES 09-16,Flat,0,0");
                ui.WaitFor(() => flat.Text == "FLAT");
                Assert.Empty(sim.Positions);
            }
            finally
            {
                Console.SetError(stderr);
            }
        }

        [Fact]
        public void TakenPortWarnsAndTheStrategyRuns()
        {
            var taken = new TcpListener(System.Net.IPAddress.Loopback, 7311);
            // Holds port 7311 before the strategy starts, so its own listener cannot bind.
            taken.Start();
            try
            {
                Start(7311);
                Assert.Equal("BIND already exists on port 7311!", ui.CloseMessageBox());
                // After the warning the strategy keeps running, with its window open.
                Assert.NotNull(Window());
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void TerminationClosesClientsListenerAndWindow()
        {
            Start(7309);
            using (var client = Connect(7309))
            {
                ui.Do(() => strategy.Terminate());
                terminated = true;
                // Closed turns true once the reader thread sees the connection end.
                ui.WaitFor(() => client.Closed);
            }
            // Nothing listens on the port after termination, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 7309));
            Assert.Null(Window());
        }
    }
}
