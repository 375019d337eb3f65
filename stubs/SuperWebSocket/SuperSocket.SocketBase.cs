// Stand-in for the SuperSocket.SocketBase library, which no registry serves here:
// only the delegates, enums and settings that the program uses. The server itself is in SuperWebSocket.cs.
namespace SuperSocket.SocketBase
{
    public delegate void SessionHandler<TSession>(TSession session);

    public delegate void SessionHandler<TSession, TParam>(TSession session, TParam value);

    public enum CloseReason
    {
        ClientClosing,
        SocketError
    }

    public enum SocketMode
    {
        Tcp
    }
}

namespace SuperSocket.SocketBase.Config
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public SocketMode Mode { get; set; }
        public int MaxConnectionNumber { get; set; }
        public string Security { get; set; }
        public CertificateConfig Certificate { get; set; }
    }

    public class CertificateConfig
    {
        public string FilePath { get; set; }
        public string Password { get; set; }
    }
}
