using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using FtpTransferCore.FtpComponentContract;
using Rebex.Net;
using Rebex.Net.Servers;
using Xunit;

namespace RebexFtpComponent.Tests
{
    public class RemotePcServerTests
    {
        private static bool Accepts(int port)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        private static FileServer ServerOf(RemotePcServer remotePc)
        {
            return (FileServer)typeof(RemotePcServer).GetField("_server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(remotePc);
        }

        [Fact]
        public void Server_TakesTheNextPortWhenTheFirstIsBusy_WritesALoadableKey_AndStartsAndStops()
        {
            var ports = Constants.RemotePcServerPorts;
            var busy = new TcpListener(IPAddress.Loopback, ports[0]);
            busy.Start();
            RemotePcServer server;
            try
            {
                server = new RemotePcServer("RebexFtpComponent Tests", 7);
            }
            finally
            {
                busy.Stop();
            }

            var key = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RebexFtpComponent Tests 7.0", "RemotePcServer.key");
            var pem = File.ReadAllText(key);
            Assert.StartsWith("-----BEGIN PRIVATE KEY-----", pem);
            Assert.NotNull(new SshPrivateKey(key, string.Empty));
            using (var rsa = RSA.Create())
            {
                rsa.ImportFromPem(pem);
                Assert.Equal(3072, rsa.KeySize);
            }

            Assert.False(Accepts(ports[1]));
            server.StartServer();
            server.StartServer();
            Assert.True(Accepts(ports[1]));
            server.StopServer();
            server.StopServer();
            Assert.False(Accepts(ports[1]));
        }

        [Fact]
        public void UpdateUserPreferences_MountsEachFolderUnderAUniqueName_AndReplacesTheUserOnChange()
        {
            var root = Path.Combine(Path.GetTempPath(), "rfc" + Guid.NewGuid().ToString("N"));
            var folders = new[] { root + "/docs", root + "/a/data", root + "/b/data", "/" };
            foreach (var folder in folders.Take(3))
            {
                Directory.CreateDirectory(folder);
            }

            var remotePc = new RemotePcServer("RebexFtpComponent Tests", 7);
            var server = ServerOf(remotePc);
            remotePc.UpdateUserPreferences("pw", folders);
            var user = Assert.Single(server.Users);
            Assert.Equal(Constants.Name, user.Name);
            Assert.True(user.CheckPassword("pw"));
            Assert.Equal(new[] { "docs", "data", "data (2)", "Local Disk (/)" }, user.FileSystem.Mounts.Keys);
            Assert.Equal(root + "/b/data", user.FileSystem.Mounts["data (2)"].RootPath);

            remotePc.UpdateUserPreferences("pw", folders);
            Assert.Same(user, Assert.Single(server.Users));
            remotePc.UpdateUserPreferences("new", folders);
            Assert.True(Assert.Single(server.Users).CheckPassword("new"));
            remotePc.UpdateUserPreferences("new", folders.Take(1).ToList());
            Assert.Equal(new[] { "docs" }, Assert.Single(server.Users).FileSystem.Mounts.Keys);
        }
    }
}
