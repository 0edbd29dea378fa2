/*
 * P/Invoke declarations for registering a system-wide window message, finding a top-level window
 * by class or title, sending a message synchronously, and adding or deleting a global atom.
 */
using System;
using System.Runtime.InteropServices;

namespace tiMngr
{
    static class Win32Api
    {
        [DllImport("user32.dll")]
        public static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern ushort GlobalAddAtom(string lpString);

        [DllImport("kernel32.dll")]
        public static extern ushort GlobalDeleteAtom(ushort nAtom);
    }
}
