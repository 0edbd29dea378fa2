/*
 * Connects a TCP client to a loopback port and starts a background thread that reads ASCII lines
 * into a shared list until the stream ends or fails. Tests write CRLF-terminated lines with Send.
 * WaitFor polls the list under the same lock and consumes every line up to and including the first
 * match. Pending copies whatever has not been consumed yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>A real TCP client on 127.0.0.1 that collects the lines it receives.</summary>
    public sealed class TcpLines : IDisposable
    {
        public readonly TcpClient Client;
        private readonly List<string> _lines = new List<string>();
        private bool _closed;

        public TcpLines(int port)
        {
            Client = new TcpClient("127.0.0.1", port);
            // The reader thread is the only code that adds to _lines or sets _closed. Every other
            // access takes the same lock on _lines.
            var reader = new Thread(() =>
            {
                try
                {
                    var r = new StreamReader(Client.GetStream(), Encoding.ASCII);
                    string line;
                    while ((line = r.ReadLine()) != null)
                        lock (_lines) { _lines.Add(line); }
                }
                catch (Exception) { }
                // This line is reached on end of stream and after any swallowed exception, such as
                // the socket being closed by Dispose. So Closed turns true however the connection
                // ends.
                lock (_lines) { _closed = true; }
            });
            // As a background thread, a reader left on an undisposed client does not keep the test
            // process alive.
            reader.IsBackground = true;
            reader.Start();
        }

        public void Send(string line)
        {
            byte[] b = Encoding.ASCII.GetBytes(line + "\r\n");
            Client.GetStream().Write(b, 0, b.Length);
        }

        public bool Closed { get { lock (_lines) { return _closed; } } }

        /// <summary>Takes the received lines up to and including the first that matches.</summary>
        public List<string> WaitFor(Func<string, bool> match, int ms = 5000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                lock (_lines)
                {
                    int i = _lines.FindIndex(l => match(l));
                    if (i >= 0)
                    {
                        List<string> got = _lines.GetRange(0, i + 1);
                        _lines.RemoveRange(0, i + 1);
                        return got;
                    }
                }
                // The deadline is checked only after a search of the list, so a match that arrived
                // just in time is still taken. On failure the message shows the lines that did not
                // match.
                Assert.True(DateTime.UtcNow < until, "no matching line arrived: " + string.Join(" / ", Pending()));
                Thread.Sleep(20);
            }
        }

        public List<string> Pending()
        {
            lock (_lines) { return new List<string>(_lines); }
        }

        public void Dispose()
        {
            Client.Close();
        }
    }
}
