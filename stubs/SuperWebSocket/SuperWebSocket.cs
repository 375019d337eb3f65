// Stand-in for the SuperWebSocket library, which no registry serves here: a WebSocket server with
// the members the program uses, handing the WebSocket and TLS work to websocket-sharp.
using System;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SuperWebSocket
{
    public class WebSocketServer
    {
        private WebSocketSharp.Server.WebSocketServer server;
        internal ServerConfig Config;

        public event SessionHandler<WebSocketSession> NewSessionConnected;
        public event SessionHandler<WebSocketSession, CloseReason> SessionClosed;
        public event SessionHandler<WebSocketSession, string> NewMessageReceived;
        public event SessionHandler<WebSocketSession, byte[]> NewDataReceived;

        /// <summary>
        /// Always returns true in this stub; SuperSocket's Setup returns false when the
        /// configuration can't be set up.
        /// </summary>
        public bool Setup(ServerConfig config)
        {
            Config = config;
            IPAddress address = config.Ip.Equals("Any", StringComparison.OrdinalIgnoreCase) ? IPAddress.Any : IPAddress.Parse(config.Ip);
            bool secure = !string.IsNullOrEmpty(config.Security) && !config.Security.Equals("None", StringComparison.OrdinalIgnoreCase);
            server = new WebSocketSharp.Server.WebSocketServer(address, config.Port, secure);
            if (secure)
            {
                server.SslConfiguration.ServerCertificate = new X509Certificate2(config.Certificate.FilePath, config.Certificate.Password);
                server.SslConfiguration.EnabledSslProtocols = (SslProtocols)Enum.Parse(typeof(SslProtocols), config.Security, true);
            }
            server.AddWebSocketService("/", () => new WebSocketSession(this));
            return true;
        }

        /// <summary>
        /// Always returns true here, whereas SuperSocket's Start returns false when the server
        /// fails to start.
        /// </summary>
        public bool Start()
        {
            server.Start();
            return true;
        }

        public void Stop()
        {
            server.Stop();
        }

        internal void Opened(WebSocketSession session)
        {
            NewSessionConnected?.Invoke(session);
        }

        internal void Closed(WebSocketSession session, CloseReason reason)
        {
            SessionClosed?.Invoke(session, reason);
        }

        internal void Received(WebSocketSession session, MessageEventArgs e)
        {
            if (e.IsText)
            {
                NewMessageReceived?.Invoke(session, e.Data);
            }
            else if (e.IsBinary)
            {
                NewDataReceived?.Invoke(session, e.RawData);
            }
        }
    }

    public class WebSocketSession : WebSocketBehavior
    {
        private WebSocketServer server;

        internal WebSocketSession(WebSocketServer server)
        {
            this.server = server;
        }

        public string SessionID
        {
            get { return ID; }
        }

        public new void Send(string message)
        {
            base.Send(message);
        }

        public void Send(byte[] data, int offset, int length)
        {
            byte[] part = new byte[length];
            Buffer.BlockCopy(data, offset, part, 0, length);
            base.Send(part);
        }

        protected override void OnOpen()
        {
            if (Sessions.Count > server.Config.MaxConnectionNumber)
            {
                Context.WebSocket.Close(CloseStatusCode.PolicyViolation);
                return;
            }
            server.Opened(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            server.Received(this, e);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            server.Closed(this, e.WasClean ? CloseReason.ClientClosing : CloseReason.SocketError);
        }
    }
}
