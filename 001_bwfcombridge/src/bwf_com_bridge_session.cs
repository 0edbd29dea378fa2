using System;
using System.Collections;
using System.Globalization;
using System.Timers;

using Blackwood.Framework;
using Pacmid.Messages;
using Pacmid.Types;

namespace bwf_com_bridge
{
    public partial class bwf_com_bridgeClass
    {
        #region Timer Thread

        /// <summary>
        /// Does the session work that the public calls queue: connects, disconnects, subscribes,
        /// sends and cancels, in that order, then goes back to once a second.
        /// </summary>
        private void onTimer(object source, ElapsedEventArgs e)
        {
            // Locks in the order that bwdisconnect takes them.
            lock (m_Session)
            {
                lock (inTimer)
                {
                    // The expect flag goes up first, so that the connection change handler reports
                    // the result of this connect.
                    if (doMarketDataConnect != "0")
                    {
                        m_bExpectMarketLogin = true;
                        m_Session.ConnectToMarketData(doMarketDataConnect, mrktPort, m_strUserID, m_strPassword, getnews, gethighlows, getimbals);
                        doMarketDataConnect = "0";
                    }

                    if (doOrderConnect != "0")
                    {
                        m_bExpectOrderLogin = true;
                        m_Session.ConnectToOrders(doOrderConnect, ordrPort, m_strUserID, m_strPassword);
                        doOrderConnect = "0";
                    }

                    if (doDisconnect)
                    {
                        m_Session.DisconnectFromServers();
                        doDisconnect = false;
                    }

                    foreach (assetdata aData in newSubs)
                    {
                        aData.m_Stock.Subscribe(aData.HasL2);
                    }

                    // The reference is kept under "-ClientOrderID", where m_Session_OnOrderMessage
                    // finds it once the server gives the order its ID.
                    foreach (MsgOrder order in newOrders)
                    {
                        myOrderRefs["-" + order.ClientOrderID] = order.OrderRef;
                        m_Session.SendOrder(order);
                    }

                    foreach (BWOrder order in newCxls)
                    {
                        m_Session.CancelOrder(order);
                    }

                    newSubs.Clear();
                    newOrders.Clear();
                    newCxls.Clear();
                    timer1.Interval = 1000;
                }
            }
        }

        #endregion

        #region Level 2 Books

        /// <summary>
        /// The venue books as GetBookData numbers them: ARCHIPELAGO 0, BATSTRADING 1,
        /// NYSE_OPENBOOK 2, ISLAND 3, EDGA 4, EDGX 5. Any other feed is a market maker's, -1.
        /// </summary>
        private static int EcnBook(int feedID)
        {
            switch ((FeedId)feedID)
            {
                case FeedId.ARCHIPELAGO:
                    return 0;
                case FeedId.BATSTRADING:
                    return 1;
                case FeedId.NYSE_OPENBOOK:
                    return 2;
                case FeedId.ISLAND:
                    return 3;
                case FeedId.EDGA:
                    return 4;
                case FeedId.EDGX:
                    return 5;
            }
            return -1;
        }

        /// <summary>
        /// A venue quote is one side at one price: it goes into that book keyed by price, positive
        /// for a bid and negative for an ask, replaces the entry at that key and removes it when
        /// its size is 0. A market maker's quote is queued in NewMMs when addMM is set.
        /// </summary>
        private void AddEcnData(MsgLevel2 level2Quote, bool addMM)
        {
            assetdata aData = (assetdata)mySymbolMap[(string)level2Quote.Symbol];
            if (aData == null)
                return;

            int bk = EcnBook(level2Quote.FeedID);
            if (bk < 0)
            {
                if (addMM)
                {
                    aData.NewMMs[(string)level2Quote.MarketMaker] = level2Quote;
                }
                return;
            }

            bool isBid = (double)level2Quote.Bid != 0;
            int key = (int)Math.Round((isBid ? (double)level2Quote.Bid : (double)level2Quote.Ask) * 10000);
            if (!isBid)
                key = -key;
            int size = isBid ? (int)level2Quote.BidSize : (int)level2Quote.AskSize;

            lock (aData.mymaplock[bk])
            {
                if (size == 0)
                {
                    aData.ecnMap[bk].Remove(key);
                }
                else
                {
                    aData.ecnMap[bk][key] = level2Quote;
                    TrackEcnInside(aData, level2Quote, bk);
                }
                aData.BookUpdate[bk] = true;
            }
            aData.lev2chgs++;
            aData.lastLevel2Tm = Environment.TickCount;
        }

        /// <summary>A flush from a venue empties that venue's book for every symbol.</summary>
        private void OnFlushMessage(object sender, MsgLevel2 level2Quote)
        {
            int bk = EcnBook(level2Quote.FeedID);
            if (bk < 0)
                return;

            foreach (object o in new ArrayList(mySymbolMap.Keys))
            {
                ClearEcnMaps((assetdata)mySymbolMap[o], bk);
            }
        }

        #endregion

        #region Order and News Handlers

        private string EstTimeTag()
        {
            DateTime estTm = TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, estTimeZoneInfo);
            return string.Format("47={0:Hmmss}", estTm);
        }

        /// <summary>
        /// The caller's counter from an order's reference, through ParseOrderRef; a message that
        /// carries no reference is looked up under "+" + OrderID.
        /// </summary>
        private string OrderCounter(string orderRef, long orderID)
        {
            string cid = "0";
            string algoRoute = "";
            if (string.IsNullOrEmpty(orderRef))
                orderRef = myOrderRefs.Contains("+" + orderID) ? (string)myOrderRefs["+" + orderID] : "";
            ParseOrderRef(orderRef, ref cid, ref algoRoute);
            return cid;
        }

        private void m_Session_OnRawOrderMessage(object sender, MsgOrderStatus orderMsg)
        {
            string cid = OrderCounter(orderMsg.OrderRef, orderMsg.OrderID);
            lock (mydtalock)
            {
                myData = myData + "~ORD,50=" + cid + ",51=" + orderMsg.OrderID + "," + EstTimeTag() + ",1=" + orderMsg.Status + "|";
            }
        }

        private void m_Session_OnExecutionMessage(object sender, MsgExecution execMsg)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-us");

            string cid = OrderCounter(execMsg.OrderRef, execMsg.OrderID);
            // A fill that leaves nothing open completes the order.
            if (execMsg.Remaining == 0)
                myOpenOrders.Remove((uint)execMsg.OrderID);

            lock (mydtalock)
            {
                myData = myData + "~EXEC,50=" + cid + ",51=" + execMsg.OrderID + "," + EstTimeTag() + "," + execMsg.Symbol + "," + execMsg.ExecSize + "," + execMsg.Price.ToString("F4", usaFmt) + "|";
            }
        }

        private void m_Session_OnCancelMessage(object sender, MsgCancel cancelMsg)
        {
            string cid = OrderCounter(cancelMsg.OrderRef, cancelMsg.OrderID);
            myOpenOrders.Remove((uint)cancelMsg.OrderID);

            lock (mydtalock)
            {
                myData = myData + "~CXL,50=" + cid + ",51=" + cancelMsg.OrderID + "," + EstTimeTag() + "," + cancelMsg.Symbol + "|";
            }
        }

        private void m_Session_OnRejectMessage(object sender, MsgReject rejectMsg)
        {
            string cid = OrderCounter(rejectMsg.OrderRef, rejectMsg.OrderID);
            lock (mydtalock)
            {
                myData = myData + "~REJ,50=" + cid + ",51=" + rejectMsg.OrderID + "," + EstTimeTag() + ",1=REJECTED [" + rejectMsg.RejectReason + "]|";
            }
        }

        private void OnNewsStory(object sender, MsgNewsHeadline newsMsg)
        {
            lock (mydtalock)
            {
                myData = myData + "~NEWS," + newsMsg.Symbol + "," + newsMsg.Headline + "|";
            }
        }

        #endregion
    }
}
