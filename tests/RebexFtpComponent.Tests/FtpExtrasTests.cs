/*
 * xUnit tests of FtpComponent's proxies, server-to-server copy, CRC checksums, chunked mobile
 * uploads and phone-server commands against servers on the local ports named by Local.
 * ThroughProxy points the settings for the local FTP server at a proxy on a given port, and
 * ThroughFtpProxy adds an FTP-proxy login template on top. Each test opens its own components in
 * using blocks. Server-side results are checked by reading the disk path that Local.LocalPath
 * gives for a remote path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Xunit;

namespace RebexFtpComponent.Tests
{
    public class FtpExtrasTests
    {
        /// <summary>
        /// IsAuthenticationRequired follows the user alone: a user with a null password still turns
        /// authentication on, and no user turns it off even if a password is passed.
        /// </summary>
        private static FtpConnectionSettings ThroughProxy(ProxyConnectionType type, int port, string user = null, string password = null)
        {
            var settings = Local.Ftp(Local.FtpPort);
            settings.ProxySetting = new ProxySettings
            {
                ConnectionType = type, HostAddress = Local.Host, Port = port,
                IsAuthenticationRequired = user != null, UserName = user, Password = password
            };
            return settings;
        }

        private static FtpConnectionSettings ThroughFtpProxy(string password, params string[] template)
        {
            // The proxy is the local FTP server's own port with proxy user tester; the template
            // lines are stored on ProxyLoginSequenceTemplate as given.
            var settings = ThroughProxy(ProxyConnectionType.Ftp, Local.FtpPort, "tester", password);
            ((ProxySettings)settings.ProxySetting).ProxyLoginSequenceTemplate = template;
            return settings;
        }

        [Fact]
        public void FtpProxy_SendsTheLoginSequence_AndTellsWhichCredentialsFailed()
        {
            // The right password with the @FtpUsr@/@FtpPass@ template must log in to root "/", and
            // CheckProxySettings must then not throw.
            using (var ftp = new FtpComponent(ThroughFtpProxy("secret", "USER @FtpUsr@", "PASS @FtpPass@")))
            {
                ftp.OpenConnection();
                Assert.Equal("/", ftp.RootDirectory);
                ftp.CheckProxySettings(ftp.FtpConnectionSettings);
            }

            // A wrong proxy password must give WrongProxyCredentialsException, while the right
            // proxy password with a wrong site password must give WrongFtpCredentialsException, so
            // the component has to tell the two logins apart.
            Assert.Throws<WrongProxyCredentialsException>(() =>
                new FtpComponent(ThroughFtpProxy("wrong", "USER @PrxUsr@", "PASS @PrxPass@")).OpenConnection());
            var wrongSite = ThroughFtpProxy("secret", "USER @FtpUsr@", "PASS @FtpPass@");
            wrongSite.Password = "wrong";
            Assert.Throws<WrongFtpCredentialsException>(() => new FtpComponent(wrongSite).OpenConnection());
        }

        [Theory]
        [InlineData(ProxyConnectionType.Socks4, "socks4", false)]
        [InlineData(ProxyConnectionType.Socks5, "socks5", false)]
        [InlineData(ProxyConnectionType.Socks5, "socks5auth", true)]
        [InlineData(ProxyConnectionType.Http, "http", true)]
        public void SocksAndHttpProxies_CarryControlAndDataConnections(ProxyConnectionType type, string proxy, bool auth)
        {
            // Maps the row's proxy name to its port; "http" and any other name fall through to
            // Local.HttpProxyPort.
            var port = proxy == "socks4" ? Local.Socks4Port : proxy == "socks5" ? Local.Socks5Port
                : proxy == "socks5auth" ? Local.Socks5AuthPort : Local.HttpProxyPort;
            var settings = auth ? ThroughProxy(type, port, "proxyuser", "proxypass") : ThroughProxy(type, port);
            var folder = Local.NewFtpFolder();
            // A 300000-byte file is uploaded, listed and downloaded, so both the control
            // connection and the data connections pass through the proxy.
            var file = Local.NewFile(300000);
            using (var ftp = new FtpComponent(settings))
            {
                // Called before OpenConnection, so the check has to work on an unconnected
                // component.
                ftp.CheckProxySettings(settings);
                ftp.OpenConnection();
                ftp.UploadFile(file, folder + "/p.bin");
                // Assert.Single fails if the fresh folder lists anything besides the uploaded
                // file.
                Assert.Equal("p.bin", Assert.Single(ftp.GetDirectoryListing(folder)).Name);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Local.LocalPath(folder + "/p.bin")));
                ftp.DownloadFile(folder + "/p.bin", file + ".d");
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(file + ".d"));
            }
        }

        [Fact]
        public void Proxies_WithABadHostOrRefusedCredentials_GiveTheProxyExceptions()
        {
            var badHost = ThroughProxy(ProxyConnectionType.Socks5, Local.Socks5Port);
            ((ProxySettings)badHost.ProxySetting).HostAddress = "bad host!";
            // "bad host!" holds a space and '!', which no valid host name contains, and must give
            // WrongProxyIpException.
            Assert.Throws<WrongProxyIpException>(() => new FtpComponent(badHost).OpenConnection());

            var socks = ThroughProxy(ProxyConnectionType.Socks5, Local.Socks5AuthPort, "proxyuser", "wrong");
            Assert.Throws<WrongProxyCredentialsException>(() => new FtpComponent(socks).OpenConnection());
            var http = ThroughProxy(ProxyConnectionType.Http, Local.HttpProxyPort);
            // Without credentials, CheckProxySettings alone must report
            // WrongProxyCredentialsException from this HTTP proxy, without any OpenConnection.
            Assert.Throws<WrongProxyCredentialsException>(() => new FtpComponent(http).CheckProxySettings(http));
            http = ThroughProxy(ProxyConnectionType.Http, Local.HttpProxyPort, "proxyuser", "wrong");
            Assert.Throws<WrongProxyCredentialsException>(() => new FtpComponent(http).OpenConnection());
            // Assert.Throws matches the exact type, so an FTP proxy on the closed port must fail
            // with FtpException itself, not a derived exception.
            Assert.Throws<FtpException>(() => new FtpComponent(ThroughProxy(ProxyConnectionType.Ftp, Local.ClosedPort)).OpenConnection());
        }

        [Fact]
        public void CopyToAnotherServer_CopiesServerToServer()
        {
            var source = Local.NewFtpFolder();
            var target = Local.NewFtpFolder();
            var bytes = File.ReadAllBytes(Local.NewFile(100000));
            // The source file is written straight to disk, and the result is read from disk, so
            // only the remote copy moves the bytes between the two servers.
            File.WriteAllBytes(Local.LocalPath(source + "/f.bin"), bytes);
            using (var from = new FtpComponent(Local.Ftp(Local.FtpPort)))
            using (var to = new FtpComponent(Local.Ftp(Local.PhonePort)))
            {
                from.OpenConnection();
                to.OpenConnection();
                from.CopyToAnotherServer(to, source + "/f.bin", target + "/f.bin");
            }

            Assert.Equal(bytes, File.ReadAllBytes(Local.LocalPath(target + "/f.bin")));
        }

        [Fact]
        public void CrcChecksums_OfTheSameBytes_AreEqual()
        {
            var folder = Local.NewFtpFolder();
            var file = Local.NewFile(70000);
            File.Copy(file, Local.LocalPath(folder + "/c.bin"));
            using (var ftp = new FtpComponent(Local.Ftp(Local.FtpPort)))
            {
                ftp.OpenConnection();
                Assert.True(ftp.IsCrcChecksumSupported());
                // The remote checksum must equal the local one of the same bytes and differ from
                // that of a new 10-byte file, so both methods must give results in a comparable
                // form.
                Assert.Equal(ftp.GetLocalCrcChecksum(file), ftp.GetRemoteCrcChecksum(folder + "/c.bin"));
                Assert.NotEqual(ftp.GetLocalCrcChecksum(Local.NewFile(10)), ftp.GetRemoteCrcChecksum(folder + "/c.bin"));
            }
        }

        [Fact]
        public void MobileUploads_GoInChunks_ResumeFromTheOffset_AndAbort()
        {
            var folder = Local.NewFtpFolder();
            var file = Local.NewFile(1200000);
            var bytes = File.ReadAllBytes(file);
            using (var ftp = new FtpComponent(Local.Ftp(Local.PhonePort)))
            {
                ftp.OpenConnection();
                var chunks = new List<long>();
                ftp.MobileProgressChanged += (s, e) => chunks.Add(e.BytesTransferred);
                ftp.UploadMobileFile(file, folder + "/m.bin");
                // 1200000 bytes to the phone server raise one event per chunk: 512000, 1024000,
                // then 1200000, giving two 512000-byte chunks and a last one of 176000.
                Assert.Equal(new long[] { 512000, 1024000, 1200000 }, chunks);
                Assert.Equal(bytes, File.ReadAllBytes(Local.LocalPath(folder + "/m.bin")));

                File.WriteAllBytes(Local.LocalPath(folder + "/r.bin"), bytes.AsSpan(0, 700000).ToArray());
                // The first 700000 bytes are already on the server, so resuming at offset 700000
                // must send only the remaining 500000 for the file to equal the original.
                ftp.ResumeMobileFileUpload(file, folder + "/r.bin", 700000);
                Assert.Equal(bytes, File.ReadAllBytes(Local.LocalPath(folder + "/r.bin")));
            }

            using (var ftp = new FtpComponent(Local.Ftp(Local.PhonePort)))
            {
                ftp.OpenConnection();
                // The abort runs on another thread while the upload waits inside the event, so it
                // is requested right after the first chunk.
                ftp.MobileProgressChanged += (s, e) => Task.Run(() => ftp.AbortTransfer()).Wait();
                Assert.Throws<OperationAbortedException>(() => ftp.UploadMobileFile(Local.NewFile(3000000), folder + "/a.bin"));
                // FileInfo.Length throws if the file is missing, so the partial file must exist
                // and be shorter than the source.
                Assert.True(new FileInfo(Local.LocalPath(folder + "/a.bin")).Length < 3000000);

                // Aborted in the middle of a chunk: the next commands read their own replies.
                ftp.CommandSent += (s, e) => { if (e.Command.StartsWith("STOR")) ftp.AbortTransfer(); };
                // The earlier progress handler stays attached, but this abort fires as soon as
                // STOR is sent. KeepAlive and the listing then fail if they read a leftover reply
                // of the aborted transfer as their own.
                Assert.Throws<OperationAbortedException>(() => ftp.UploadMobileFile(Local.NewFile(3000000), folder + "/b.bin"));
                ftp.KeepAlive();
                // b.bin must be listed, so the aborted STOR still leaves the file on the server.
                Assert.Contains(ftp.GetDirectoryListing(folder), item => item.Name == "b.bin");
            }
        }

        [Fact]
        public void PhoneServerCommands_AnswerFromTheServersReply()
        {
            using (var phone = new FtpComponent(Local.Ftp(Local.PhonePort)))
            using (var plain = new FtpComponent(Local.Ftp(Local.FtpPort)))
            {
                phone.OpenConnection();
                plain.OpenConnection();
                Assert.True(phone.IsAppendSupported());
                foreach (var ftp in new[] { phone, plain })
                {
                    // known is true only for the phone server, so each command must return true
                    // there and false on the plain FTP server.
                    var known = ftp == phone;
                    Assert.Equal(known, ftp.IsAndroidVersionSupportSDCard());
                    Assert.Equal(known, ftp.IsSDCardPermission());
                    Assert.Equal(known, ftp.IsSDCardAvailable());
                    Assert.Equal(known, ftp.SendGeneralInformation("info"));
                    Assert.Equal(known, ftp.InformTransferManuallyStopped("TransferFilesManuallyStopped-[\"a\"]-"));
                    Assert.Equal(known, ftp.RequestSDCardPermission());
                }

                var commands = new List<string>();
                phone.CommandSent += (s, e) => commands.Add(e.Command);
                phone.SendFileSize(1234, "/dir/file.bin");
                // Only the file name of the path follows the size: 1234 and "/dir/file.bin" give
                // SIZE 1234 file.bin.
                Assert.Contains("SIZE 1234 file.bin", commands);
            }

            var anonymous = Local.Ftp(Local.PhonePort);
            anonymous.UseAnonymousCredential = true;
            using (var refused = new FtpComponent(anonymous))
            {
                refused.OpenConnection();
                // With anonymous credentials the connection still opens, but the permission
                // request must return false.
                Assert.False(refused.RequestSDCardPermission());
            }

            // Without a connection each command throws what the other commands throw, not a wrapper.
            var unconnected = new FtpComponent(Local.Ftp(Local.ClosedPort));
            Assert.Throws<FtpException>(() => unconnected.OpenConnection());
            // Assert.Throws accepts no derived type, so each command must throw IOException
            // exactly after the failed OpenConnection.
            Assert.Throws<IOException>(() => unconnected.IsAndroidVersionSupportSDCard());
            // Method groups and lambdas are gathered as Func<bool> so one loop applies the same
            // assertion to each command.
            foreach (var command in new Func<bool>[] { unconnected.IsSDCardPermission, unconnected.RequestSDCardPermission,
                unconnected.IsSDCardAvailable, () => unconnected.SendGeneralInformation("i"), () => unconnected.InformTransferManuallyStopped("f") })
            {
                Assert.Throws<IOException>(() => command());
            }
        }
    }
}
