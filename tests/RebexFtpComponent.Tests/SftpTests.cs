using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Path = System.IO.Path;
using System.Threading.Tasks;
using UnixFilePermissions = DSUtilities.IO.FileSystemUtilities.UnixFilePermissions;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Xunit;

namespace RebexFtpComponent.Tests
{
    public class SftpTests
    {
        private static readonly string Keys = Path.Combine(Local.State, "keys");

        private static SftpComponent Open(FtpConnectionSettings settings = null)
        {
            var sftp = new SftpComponent(settings ?? Local.Sftp());
            sftp.ValidateFingerprint += (s, e) => e.Accept = true;
            sftp.OpenConnection();
            return sftp;
        }

        private static FtpConnectionSettings WithKey(string user, string key, string keyPassword, bool password)
        {
            var settings = Local.Sftp(user);
            settings.SftpSettings = new SftpSettings
            {
                UsePasswordAuthentication = password, UsePublicKeyAuthentication = true,
                PrivateKeyLocation = Path.Combine(Keys, key), PrivateKeyPassword = keyPassword
            };
            return settings;
        }

        private static string NewFolder(SftpComponent sftp)
        {
            var folder = sftp.RootDirectory + "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            sftp.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void OpenConnection_WithPassword_ReportsTheSession_AndCloses()
        {
            var sftp = Open();
            Assert.True(sftp.IsConnectionOpen());
            Assert.True(sftp.IsFtpReady());
            Assert.Equal("/home/rfctest", sftp.RootDirectory);
            Assert.Equal(ServerOsName.Unix, sftp.ServerOsName);
            sftp.CloseConnection();
            Assert.False(sftp.IsConnectionOpen());
        }

        [Fact]
        public void OpenConnection_WithKeysBothOrAnonymously_LogsIn()
        {
            var anonymous = Local.Sftp();
            anonymous.UseAnonymousCredential = true;
            var logins = new[]
            {
                WithKey("rfctest", "id_plain", null, false), WithKey("rfctest", "id_locked", "keypass", false),
                WithKey("rfcboth", "id_plain", null, true), anonymous
            };
            Assert.Equal(new[] { "/home/rfctest", "/home/rfctest", "/home/rfcboth", "/home/anonymous" },
                logins.Select(settings => { using (var sftp = Open(settings)) return sftp.RootDirectory; }));
        }

        [Fact]
        public void RemotePcConnection_ScansThePortsUntilOneAnswers()
        {
            var settings = new RemotePcConnectionSettings { Host = Local.Host, UserName = "rfctest", Password = "secret" };
            using (var sftp = Open(settings))
            {
                Assert.True(sftp.IsConnectionOpen());
            }
        }

        [Fact]
        public void Fingerprint_IsTheServersKey_AndARejectionStopsTheConnection()
        {
            var keygen = Process.Start(new ProcessStartInfo("ssh-keygen", "-lf " + Path.Combine(Local.State, "host_key.pub"))
            {
                RedirectStandardOutput = true
            });
            var expected = keygen.StandardOutput.ReadToEnd().Split(' ')[1];
            var seen = new List<string>();
            var sftp = new SftpComponent(Local.Sftp());
            sftp.ValidateFingerprint += (s, e) => seen.Add(e.Fingerprint);

            Assert.Throws<ServerFingerprintRejectedException>(() => sftp.OpenConnection());
            Assert.False(sftp.IsConnectionOpen());
            Assert.Equal(new[] { expected }, seen);
        }

        [Theory]
        [InlineData(ProxyConnectionType.Socks5)]
        [InlineData(ProxyConnectionType.Http)]
        public void OpenConnection_ThroughAProxy(ProxyConnectionType type)
        {
            var settings = Local.Sftp();
            settings.ProxySetting = new ProxySettings
            {
                ConnectionType = type, HostAddress = Local.Host, IsAuthenticationRequired = true,
                Port = type == ProxyConnectionType.Http ? Local.HttpProxyPort : Local.Socks5AuthPort,
                UserName = "proxyuser", Password = "proxypass"
            };
            using (var sftp = Open(settings))
            {
                Assert.NotEmpty(sftp.GetDirectoryListing(sftp.RootDirectory));
                sftp.CheckProxySettings(settings);
            }
        }

        [Fact]
        public void Transfers_WholeAndResumed_KeepTheBytes_AndAbortStops()
        {
            var file = Local.NewFile(400000);
            var bytes = File.ReadAllBytes(file);
            using (var sftp = Open())
            {
                var folder = NewFolder(sftp);
                long progress = 0;
                sftp.TransferProgressChanged += (s, e) => progress = e.BytesTransferred;

                sftp.UploadFile(file, folder + "/u.bin");
                Assert.Equal(bytes.Length, progress);
                Assert.Equal(bytes, File.ReadAllBytes(folder + "/u.bin"));
                File.WriteAllBytes(file + ".part", bytes.Take(150000).ToArray());
                sftp.UploadFile(file + ".part", folder + "/r.bin");
                sftp.ResumeFileUpload(file, folder + "/r.bin", 150000);
                Assert.Equal(bytes, File.ReadAllBytes(folder + "/r.bin"));

                sftp.DownloadFile(folder + "/u.bin", file + ".d");
                Assert.Equal(bytes, File.ReadAllBytes(file + ".d"));
                File.WriteAllBytes(file + ".d", bytes.Take(90000).ToArray());
                sftp.ResumeFileDownload(folder + "/u.bin", file + ".d", 90000);
                Assert.Equal(bytes, File.ReadAllBytes(file + ".d"));

                sftp.ChangeWorkingDirectory(folder);
                sftp.UploadFile(file, "rel.bin");
                Assert.Equal(bytes, File.ReadAllBytes(folder + "/rel.bin"));
                sftp.DownloadFile("rel.bin", file + ".r");
                Assert.Equal(bytes, File.ReadAllBytes(file + ".r"));

                sftp.TransferProgressChanged += (s, e) => Task.Run(() => sftp.AbortTransfer()).Wait();
                Assert.Throws<OperationAbortedException>(() => sftp.UploadFile(file, folder + "/a.bin"));
                Assert.True(new FileInfo(folder + "/a.bin").Length < bytes.Length);
            }
        }

        [Fact]
        public void FilesAndFolders_AreListedBrowsedAndManaged()
        {
            using (var sftp = Open())
            {
                var folder = NewFolder(sftp);
                sftp.UploadFile(Local.NewFile(300), folder + "/f.bin");
                File.SetUnixFileMode(folder + "/f.bin", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.OtherRead);
                sftp.CreateDirectory(folder + "/sub");
                sftp.UploadFile(Local.NewFile(50), folder + "/sub/g.bin");
                File.CreateSymbolicLink(folder + "/link", "f.bin");

                var items = sftp.GetDirectoryListing(folder).ToDictionary(i => i.Name);
                Assert.Equal(new[] { "f.bin", "link", "sub" }, items.Keys.OrderBy(k => k));
                Assert.Equal(folder + "/f.bin", items["f.bin"].FullPath);
                Assert.Equal(300, items["f.bin"].Size);
                Assert.Equal("604", items["f.bin"].Permissions.GetPermissionsString());
                Assert.True(items["sub"].IsDirectory);
                Assert.True(items["link"].IsSymlink);
                Assert.NotNull(sftp.GetDirLastModifiedDateTime(folder, "sub"));
                Assert.Equal(300 + 50 + "f.bin".Length, sftp.GetDirectorySize(folder));

                sftp.ChangeWorkingDirectory(folder + "/sub");
                Assert.Equal(folder + "/sub", sftp.GetCurrentDirectory());
                Assert.True(sftp.IsFileExists(folder + "/f.bin"));
                Assert.False(sftp.IsFileExists(folder + "/sub"));
                Assert.True(sftp.IsDirectoryExists(folder + "/sub"));
                Assert.Equal(300, sftp.GetFileSize(folder + "/f.bin"));

                var time = new DateTime(2021, 3, 4, 5, 6, 7);
                sftp.SetFileLastModifiedDateTime(folder + "/f.bin", time);
                Assert.Equal(time, sftp.GetFileLastModifiedDateTime(folder + "/f.bin"));
                sftp.SetUnixFilePermissions(items["f.bin"], new UnixFilePermissions(Convert.ToInt32("640", 8)));
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, File.GetUnixFileMode(folder + "/f.bin"));

                sftp.DeleteFile(folder + "/link");
                Assert.False(File.Exists(folder + "/link"));
                Assert.True(File.Exists(folder + "/f.bin"));
                sftp.Rename(folder + "/f.bin", folder + "/h.bin");
                sftp.Move(folder + "/h.bin", folder + "/sub/h.bin");
                Assert.True(File.Exists(folder + "/sub/h.bin"));
                sftp.DeleteFile(folder + "/sub/h.bin");
                Assert.False(File.Exists(folder + "/sub/h.bin"));
                sftp.CreateDirectory(folder + "/empty");
                sftp.DeleteDirectory(folder + "/empty");
                Assert.False(Directory.Exists(folder + "/empty"));
                sftp.KeepAlive();
                File.WriteAllText(folder + ".keep", "x");
                File.CreateSymbolicLink(folder + "/sub/outside", folder + ".keep");
                sftp.DeleteDirectoryRecursively(folder);
                Assert.False(Directory.Exists(folder));
                Assert.True(File.Exists(folder + ".keep"));
            }
        }

        [Fact]
        public void LoginErrors_AreConverted()
        {
            Assert.Throws<WrongFtpCredentialsException>(() => Open(Local.Sftp(password: "wrong")));
            Assert.Throws<PrivateKeyNotFoundException>(() => Open(WithKey("rfctest", "no-such-key", null, false)));

            Assert.Throws<IncorrectPrivateKeyDetailsException>(() => Open(WithKey("rfctest", "id_locked", "wrong", false)));
        }

        [Fact]
        public void MissingFile_IsUnavailable_UnlessTheInternetCheckFails()
        {
            using (var sftp = Open())
            {
                var missing = sftp.RootDirectory + "/no-such-file.bin";
                Assert.Throws<FileOrFolderUnavailableException>(() => sftp.DownloadFile(missing, Local.NewFile(1)));
                var address = ExceptionConverter.InternetCheckAddress;
                ExceptionConverter.InternetCheckAddress = $"http://{Local.Host}:{Local.ClosedPort}/";
                try
                {
                    Assert.Throws<InternetNotAvailableException>(() => sftp.DownloadFile(missing, Local.NewFile(1)));
                }
                finally
                {
                    ExceptionConverter.InternetCheckAddress = address;
                }
            }
        }
    }
}
