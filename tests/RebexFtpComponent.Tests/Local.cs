using System;
using System.IO;
using System.Runtime.CompilerServices;
using FtpTransferCore.ClientSettings;
using Xunit;

// The tests share a few single-process servers (pyftpdlib, ssh -D): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RebexFtpComponent.Tests
{
    // The servers tests/servers/start.sh runs on 127.0.0.1; each port can be moved by its variable.
    internal static class Local
    {
        public const string Host = "127.0.0.1";
        public static readonly string State = Environment.GetEnvironmentVariable("RFC_STATE") ?? "/tmp/rebexftp-servers";
        public static readonly string FtpRoot = Path.Combine(State, "ftp");
        public static readonly int FtpPort = Port("RFC_FTP_PORT", 2121);
        public static readonly int PhonePort = Port("RFC_PHONE_PORT", 2122);
        public static readonly int FtpsPort = Port("RFC_FTPS_PORT", 2123);
        public static readonly int FtpsImplicitPort = Port("RFC_FTPSI_PORT", 2124);
        public static readonly int BusyPort = Port("RFC_BUSY_PORT", 2125); // one connection at a time
        public static readonly int SftpPort = Port("RFC_SFTP_PORT", 2222);
        public static readonly int Socks4Port = Port("RFC_SOCKS4_PORT", 1084);
        public static readonly int Socks5Port = Port("RFC_SOCKS5_PORT", 1085);
        public static readonly int Socks5AuthPort = Port("RFC_SOCKS5_AUTH_PORT", 1086);
        public static readonly int HttpProxyPort = Port("RFC_HTTP_PROXY_PORT", 8888);
        public static readonly int HttpPort = Port("RFC_HTTP_PORT", 8080);
        public static readonly int ClosedPort = Port("RFC_CLOSED_PORT", 1); // nothing listens there

        // ExceptionConverter's internet check asks the local HTTP server instead of a public one.
        [ModuleInitializer]
        internal static void PointTheInternetCheckHere()
        {
            ExceptionConverter.InternetCheckAddress = $"http://{Host}:{HttpPort}/";
        }

        public static FtpConnectionSettings Ftp(int port, string password = "secret")
        {
            return new FtpConnectionSettings { Host = Host, Port = port, UserName = "tester", Password = password };
        }

        public static FtpConnectionSettings Sftp(string user = "rfctest", string password = "secret")
        {
            return new FtpConnectionSettings { Host = Host, Port = SftpPort, UserName = user, Password = password };
        }

        // A new folder under the FTP root; returns its server path.
        public static string NewFtpFolder()
        {
            var name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Directory.CreateDirectory(Path.Combine(FtpRoot, name));
            return "/" + name;
        }

        public static string LocalPath(string serverPath)
        {
            return FtpRoot + serverPath;
        }

        public static string NewFile(int size)
        {
            var path = Path.Combine(Path.GetTempPath(), "rfc" + Guid.NewGuid().ToString("N") + ".bin");
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static int Port(string name, int port)
        {
            return int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : port;
        }
    }
}
