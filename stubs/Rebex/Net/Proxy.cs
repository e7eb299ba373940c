// Replaces part of the commercial Rebex library: proxy settings and ProxySocket, which opens a TCP
// connection through a SOCKS4, SOCKS5 or HTTP CONNECT proxy with each protocol's real handshake.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Rebex.Net
{
    public enum ProxyType
    {
        None,
        Socks4,
        Socks5,
        HttpConnect
    }

    public enum FtpProxyType
    {
        None,
        Socks4,
        Socks5,
        HttpConnect
    }

    public class Proxy
    {
        public Proxy()
        {
        }

        public Proxy(ProxyType proxyType, string host, int port)
        {
            ProxyType = proxyType;
            Host = host;
            Port = port;
        }

        public ProxyType ProxyType { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public NetworkCredential Credentials { get; set; }
    }

    public class FtpProxy : Proxy
    {
        public FtpProxy()
        {
        }

        public FtpProxy(FtpProxyType proxyType, string host, int port) : base((ProxyType)proxyType, host, port)
        {
        }
    }

    public class ProxySocket
    {
        private const string CredentialsRefused = "The proxy server responded with status 407 (Proxy Authentication Required).";

        private readonly Proxy _proxy;
        private TcpClient _client;

        public ProxySocket(Proxy proxy)
        {
            _proxy = proxy;
        }

        public int Timeout { get; set; } = 60000;

        public static bool IsValidHost(string host)
        {
            return Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        // Connects to host:port through the proxy (directly where the proxy type is None).
        public void Connect(string host, int port)
        {
            var direct = _proxy.ProxyType == ProxyType.None;
            try
            {
                _client = new TcpClient { SendTimeout = Timeout, ReceiveTimeout = Timeout };
                if (!_client.ConnectAsync(direct ? host : _proxy.Host, direct ? port : _proxy.Port).Wait(Timeout))
                {
                    throw new ProxySocketException("Proxy connection timed out.", NetworkSessionExceptionStatus.ConnectionTimeout);
                }

                var stream = _client.GetStream();
                switch (_proxy.ProxyType)
                {
                    case ProxyType.Socks4:
                        Socks4(stream, host, port);
                        break;
                    case ProxyType.Socks5:
                        Socks5(stream, host, port);
                        break;
                    case ProxyType.HttpConnect:
                        HttpConnect(stream, host, port);
                        break;
                }
            }
            catch (AggregateException ex) when (ex.InnerException is SocketException socketException)
            {
                Close();
                var status = socketException.SocketErrorCode == SocketError.HostNotFound
                    ? NetworkSessionExceptionStatus.NameResolutionFailure
                    : NetworkSessionExceptionStatus.ConnectFailure;
                throw new ProxySocketException("Unable to connect to the proxy server: " + socketException.Message, status, socketException);
            }
            catch (IOException ex)
            {
                Close();
                throw new ProxySocketException("Proxy connection timed out: " + ex.Message, NetworkSessionExceptionStatus.Timeout, ex);
            }
            catch (ProxySocketException)
            {
                Close();
                throw;
            }
        }

        public void Close()
        {
            _client?.Dispose();
            _client = null;
        }

        private void Socks4(Stream stream, string host, int port)
        {
            var address = Dns.GetHostAddresses(host).First(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            var user = Encoding.ASCII.GetBytes(_proxy.Credentials?.UserName ?? string.Empty);
            var request = new byte[] { 4, 1, (byte)(port >> 8), (byte)port }
                .Concat(address.GetAddressBytes()).Concat(user).Concat(new byte[] { 0 }).ToArray();
            stream.Write(request, 0, request.Length);
            var reply = ReadExactly(stream, 8);
            if (reply[1] != 0x5A)
            {
                throw new ProxySocketException($"SOCKS4 proxy refused the connection to {host}:{port} (code {reply[1]}).",
                    NetworkSessionExceptionStatus.ProtocolFailure);
            }
        }

        private void Socks5(Stream stream, string host, int port)
        {
            var credentials = _proxy.Credentials;
            var methods = credentials == null ? new byte[] { 5, 1, 0 } : new byte[] { 5, 2, 0, 2 };
            stream.Write(methods, 0, methods.Length);
            var method = ReadExactly(stream, 2)[1];
            if (method == 0xFF)
            {
                throw new ProxySocketException(CredentialsRefused, NetworkSessionExceptionStatus.ProtocolFailure);
            }

            if (method == 2)
            {
                var user = Encoding.UTF8.GetBytes(credentials?.UserName ?? string.Empty);
                var password = Encoding.UTF8.GetBytes(credentials?.Password ?? string.Empty);
                var login = new byte[] { 1, (byte)user.Length }.Concat(user)
                    .Concat(new[] { (byte)password.Length }).Concat(password).ToArray();
                stream.Write(login, 0, login.Length);
                if (ReadExactly(stream, 2)[1] != 0)
                {
                    throw new ProxySocketException(CredentialsRefused, NetworkSessionExceptionStatus.ProtocolFailure);
                }
            }

            var name = Encoding.ASCII.GetBytes(host);
            var request = new byte[] { 5, 1, 0, 3, (byte)name.Length }.Concat(name)
                .Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray();
            stream.Write(request, 0, request.Length);
            var reply = ReadExactly(stream, 4);
            if (reply[1] != 0)
            {
                throw new ProxySocketException($"SOCKS5 proxy refused the connection to {host}:{port} (code {reply[1]}).",
                    NetworkSessionExceptionStatus.ProtocolFailure);
            }

            var addressLength = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadExactly(stream, 1)[0];
            ReadExactly(stream, addressLength + 2);
        }

        private void HttpConnect(Stream stream, string host, int port)
        {
            var request = new StringBuilder($"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n");
            if (_proxy.Credentials != null)
            {
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(_proxy.Credentials.UserName + ":" + _proxy.Credentials.Password));
                request.Append("Proxy-Authorization: Basic " + token + "\r\n");
            }

            var bytes = Encoding.ASCII.GetBytes(request.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);

            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                head.Append((char)ReadExactly(stream, 1)[0]);
            }

            var status = head.ToString().Split(' ')[1];
            if (status == "407" || status == "401") // tinyproxy answers a wrong password with 401
            {
                throw new ProxySocketException(CredentialsRefused, NetworkSessionExceptionStatus.ProtocolFailure);
            }

            if (status != "200")
            {
                throw new ProxySocketException($"The proxy server responded with status {status} to CONNECT {host}:{port}.",
                    NetworkSessionExceptionStatus.ProtocolFailure);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new ProxySocketException("Connection closed by the proxy server.", NetworkSessionExceptionStatus.ConnectionClosed);
                }

                read += n;
            }

            return buffer;
        }
    }
}
