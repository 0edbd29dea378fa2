/*
 * Declares the COM-visible contract that lets a COM client connect, subscribe to assets, poll
 * events and data into caller-supplied byte buffers, and send or cancel orders.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Blackwood.Framework;
using Pacmid.Messages;

namespace bwf_com_bridge
{
    /// <summary>
    /// COM clients bind to this fixed interface ID, so changing it or reordering members breaks
    /// clients that are already built.
    /// </summary>
    [Guid("8BFF8F6A-43D4-4887-99BA-D57CE1BD9120")]
    [ComVisible(true)]
    public interface IBWInterface
    {
        int bwinit(uint initcode);

        int bwconnect(String pmrktIP, String pordrIP, String uid, String pwd);
        
        int bwdisconnect();

        uint bwhbtime();

        int bwsubscribe(String asset, Boolean resubscribe);

        /// <summary>
        /// The raw pointer carries no length, so the buffer size must be agreed outside this
        /// signature.
        /// </summary>
        unsafe int bwgetevents(byte* events);

        unsafe int bwgetdata(byte* data);

        unsafe int bwgetallinsideupdates(byte* data);

        unsafe int bwgetallbookupdates(byte* data);

        int bwcxlorder(uint dwOrdID);

        int bwsndorder(String myorder);

        int PerformAddition(int a, int b);

        int PerformDeletion(int a, int b);
    }
}
