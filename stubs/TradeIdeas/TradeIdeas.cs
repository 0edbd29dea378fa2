// Stand-in for Trade-Ideas' client library (TradeIdeas.TIProData and TradeIdeas.ServerConnection),
// which no registry serves and whose server can't be reached from here. It holds only the types and
// members that tiMngr's Form1 uses and opens no connection: its sign-in accepts any user once a
// connection factory is set, and each event has one public Raise method through which a test or a
// caller plays the server.
using System;
using System.Collections.Generic;
using TradeIdeas.ServerConnection;

namespace TradeIdeas.ServerConnection
{
    public interface IConnectionFactory
    {
        string Host { get; }
        int Port { get; }
    }

    public class TcpIpConnectionFactory : IConnectionFactory
    {
        public TcpIpConnectionFactory(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
    }
}

namespace TradeIdeas.TIProData
{
    public delegate void PingUpdate(TimeSpan ping);
    public delegate void AccountStatusUpdate(LoginManager source, AccountStatusArgs args);
    public delegate void Preview(ConnectionBase source, PreviewArgs args);
    public delegate void ConnectionStatusUpdate(ConnectionBase source, ConnectionStatusCallbackArgs args);
    public delegate void StreamingAlertsData(List<RowData> data, StreamingAlerts source);
    public delegate void StreamingAlertsConfig(StreamingAlerts source);

    public enum AccountStatus { None, Good, AnotherUser }

    public class AccountStatusArgs : EventArgs
    {
        public AccountStatus status;
    }

    public class PreviewArgs : EventArgs
    {
        public bool goodMessage;
        public byte[] messageBody;
    }

    public class ConnectionStatusCallbackArgs : EventArgs
    {
        public string message;
    }

    public class RowData
    {
        public object Data = new Dictionary<object, object>();
    }

    public class ConnectionMaster
    {
        public ConnectionMaster(IConnectionFactory connectionFactory)
        {
            PingManager = new PingManager();
            LoginManager = new LoginManager();
            ConnectionBase = new ConnectionBase(LoginManager);
            StreamingAlertsManager = new StreamingAlertsManager();
            ConnectionBase.ConnectionFactory = connectionFactory;
        }

        public PingManager PingManager { get; private set; }
        public LoginManager LoginManager { get; private set; }
        public ConnectionBase ConnectionBase { get; private set; }
        public StreamingAlertsManager StreamingAlertsManager { get; private set; }
    }

    public class PingManager
    {
        public event PingUpdate PingUpdate;

        public void RaisePingUpdate(TimeSpan ping)
        {
            if (PingUpdate != null)
                PingUpdate(ping);
        }
    }

    public class LoginManager
    {
        public event AccountStatusUpdate AccountStatusUpdate;

        public string Username { get; set; }
        public string Password { get; set; }
        public AccountStatus AccountStatus { get; private set; }

        public void LogOut()
        {
            RaiseAccountStatusUpdate(AccountStatus.None);
        }

        public void RaiseAccountStatusUpdate(AccountStatus status)
        {
            AccountStatus = status;
            if (AccountStatusUpdate != null)
                AccountStatusUpdate(this, new AccountStatusArgs { status = status });
        }
    }

    public class ConnectionBase
    {
        private readonly LoginManager _loginManager;
        private IConnectionFactory _connectionFactory;

        public ConnectionBase(LoginManager loginManager)
        {
            _loginManager = loginManager;
        }

        public event Preview Preview;
        public event ConnectionStatusUpdate ConnectionStatusUpdate;

        /// <summary>
        /// Setting a factory while a username is set signs that user in: the account becomes Good
        /// and the status names the server that the factory points at.
        /// </summary>
        public IConnectionFactory ConnectionFactory
        {
            get { return _connectionFactory; }
            set
            {
                _connectionFactory = value;
                if (value != null && _loginManager.Username != null)
                {
                    _loginManager.RaiseAccountStatusUpdate(AccountStatus.Good);
                    RaiseConnectionStatusUpdate("Connected to " + value.Host + ":" + value.Port);
                }
            }
        }

        public void RaisePreview(bool goodMessage, byte[] messageBody)
        {
            if (Preview != null)
                Preview(this, new PreviewArgs { goodMessage = goodMessage, messageBody = messageBody });
        }

        public void RaiseConnectionStatusUpdate(string message)
        {
            if (ConnectionStatusUpdate != null)
                ConnectionStatusUpdate(this, new ConnectionStatusCallbackArgs { message = message });
        }
    }

    public class StreamingAlertsManager
    {
        /// <summary>
        /// The stream's WindowName is the request's WN= value up to the next '&amp;', with '+' read
        /// as a space and then unescaped.
        /// </summary>
        public StreamingAlerts GetAlerts(string request)
        {
            string windowName = "";
            int wn = request.IndexOf("WN=");
            if (wn >= 0)
            {
                windowName = request.Substring(wn + 3);
                int end = windowName.IndexOf('&');
                if (end >= 0)
                    windowName = windowName.Substring(0, end);
                windowName = Uri.UnescapeDataString(windowName.Replace("+", " "));
            }
            return new StreamingAlerts(request, windowName);
        }
    }

    public class StreamingAlerts
    {
        public StreamingAlerts(string request, string windowName)
        {
            Request = request;
            WindowName = windowName;
        }

        public event StreamingAlertsData StreamingAlertsData;
        public event StreamingAlertsConfig StreamingAlertsConfig;

        public string Request { get; private set; }
        public string WindowName { get; private set; }
        public bool Running { get; private set; }

        public void Start()
        {
            Running = true;
        }

        public void Stop()
        {
            Running = false;
        }

        /// <summary>A stopped stream delivers nothing.</summary>
        public void RaiseStreamingAlertsData(List<RowData> data)
        {
            if (Running && StreamingAlertsData != null)
                StreamingAlertsData(data, this);
        }

        public void RaiseStreamingAlertsConfig()
        {
            if (Running && StreamingAlertsConfig != null)
                StreamingAlertsConfig(this);
        }
    }
}
