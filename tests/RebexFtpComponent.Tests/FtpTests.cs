using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DSUtilities.IO.FileSystemUtilities;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Xunit;

namespace RebexFtpComponent.Tests
{
    public class FtpTests
    {
        private static FtpComponent Open(FtpConnectionSettings settings = null)
        {
            var ftp = new FtpComponent(settings ?? Local.Ftp(Local.FtpPort));
            ftp.OpenConnection();
            return ftp;
        }

        [Fact]
        public void OpenConnection_LogsInWithPasswordOrAnonymously_AndCloses()
        {
            var settings = Local.Ftp(Local.FtpPort);
            settings.UseAnonymousCredential = true;
            foreach (var ftp in new[] { Open(), Open(settings) })
            {
                Assert.True(ftp.IsConnectionOpen());
                Assert.Equal("/", ftp.RootDirectory);
                Assert.Equal(ServerOsName.Unix, ftp.ServerOsName);
                ftp.CloseConnection();
                Assert.False(ftp.IsConnectionOpen());
            }
        }

        [Fact]
        public void SetFtpMode_ActiveAndPassive_BothList()
        {
            var folder = Local.NewFtpFolder();
            File.WriteAllText(Local.LocalPath(folder + "/a.txt"), "a");
            using (var ftp = Open())
            {
                var commands = new List<string>();
                ftp.CommandSent += (s, e) => commands.Add(e.Command);
                ftp.SetFtpMode(FtpMode.Active);
                Assert.Equal(FtpMode.Active, ftp.FtpConnectionSettings.Mode);
                Assert.Single(ftp.GetDirectoryListing(folder));
                ftp.SetFtpMode(FtpMode.Passive);
                Assert.Single(ftp.GetDirectoryListing(folder));
                Assert.Contains(commands, c => c.StartsWith("PORT") || c.StartsWith("EPRT"));
                Assert.Contains(commands, c => c.StartsWith("PASV") || c.StartsWith("EPSV"));
            }
        }

        [Fact]
        public void GetDirectoryListing_GivesNamesPathsSizesDatesPermissionsFoldersAndLinks()
        {
            var folder = Local.NewFtpFolder();
            var local = Local.LocalPath(folder);
            File.WriteAllBytes(local + "/data.bin", new byte[1234]);
            File.SetUnixFileMode(local + "/data.bin", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead);
            File.SetLastWriteTimeUtc(local + "/data.bin", new DateTime(2024, 5, 6, 7, 8, 0, DateTimeKind.Utc));
            Directory.CreateDirectory(local + "/sub");
            File.CreateSymbolicLink(local + "/link", "sub");

            using (var ftp = Open())
            {
                var items = ftp.GetDirectoryListing(folder).ToDictionary(i => i.Name);

                Assert.Equal(new[] { "data.bin", "link", "sub" }, items.Keys.OrderBy(k => k));
                var file = items["data.bin"];
                Assert.Equal(folder + "/data.bin", file.FullPath);
                Assert.Equal(1234, file.Size);
                Assert.Equal(2024, file.ModifiedTime.Value.Year);
                Assert.Equal("640", file.Permissions.GetPermissionsString());
                Assert.False(file.IsDirectory);
                Assert.True(items["sub"].IsDirectory);
                Assert.True(items["link"].IsSymlink);
                Assert.True(items["link"].IsDirectory);
                Assert.Equal("/", ftp.GetCurrentDirectory());
            }
        }

        [Fact]
        public void Browse_ChangesDirectory_AndReadsExistenceSizesAndDates()
        {
            var folder = Local.NewFtpFolder();
            File.WriteAllBytes(Local.LocalPath(folder + "/f.bin"), new byte[77]);
            var modified = new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Local.LocalPath(folder + "/f.bin"), modified);
            using (var ftp = Open())
            {
                ftp.ChangeWorkingDirectory(folder);
                Assert.Equal(folder, ftp.GetCurrentDirectory());
                Assert.True(ftp.IsFileExists(folder + "/f.bin"));
                Assert.False(ftp.IsFileExists(folder + "/missing.bin"));
                Assert.True(ftp.IsDirectoryExists(folder));
                Assert.False(ftp.IsDirectoryExists(folder + "/missing"));
                Assert.Equal(77, ftp.GetFileSize(folder + "/f.bin"));
                Assert.Equal(modified, ftp.GetFileLastModifiedDateTime(folder + "/f.bin"));
                Assert.NotNull(ftp.GetDirLastModifiedDateTime("/", folder.Substring(1)));
                ftp.ChangeWorkingDirectory(folder);
                ftp.ChangeWorkingDirectory("..");
                Assert.Equal("/", ftp.GetCurrentDirectory());
            }
        }

        [Fact]
        public void UploadAndDownload_WholeAndResumed_KeepTheBytesAndRaiseEvents()
        {
            var folder = Local.NewFtpFolder();
            var source = Local.NewFile(300000);
            var bytes = File.ReadAllBytes(source);
            using (var ftp = Open())
            {
                long progress = 0;
                var responses = new List<string>();
                ftp.TransferProgressChanged += (s, e) => progress = e.BytesTransferred;
                ftp.ResponseReceived += (s, e) => responses.Add(e.Response);

                ftp.UploadFile(source, folder + "/whole.bin");
                Assert.Equal(bytes, File.ReadAllBytes(Local.LocalPath(folder + "/whole.bin")));
                Assert.Equal(bytes.Length, progress);
                Assert.Contains(responses, r => r.StartsWith("226"));

                File.WriteAllBytes(Local.LocalPath(folder + "/part.bin"), bytes.Take(100000).ToArray());
                ftp.ResumeFileUpload(source, folder + "/part.bin", 100000);
                Assert.Equal(bytes, File.ReadAllBytes(Local.LocalPath(folder + "/part.bin")));

                var target = source + ".down";
                ftp.DownloadFile(folder + "/whole.bin", target);
                Assert.Equal(bytes, File.ReadAllBytes(target));

                File.WriteAllBytes(target, bytes.Take(50000).ToArray());
                ftp.ResumeFileDownload(folder + "/whole.bin", target, 50000);
                Assert.Equal(bytes, File.ReadAllBytes(target));
            }
        }

        [Fact]
        public void Upload_TransferTypeFollowsTransferModeSettings()
        {
            var folder = Local.NewFtpFolder();
            var text = System.IO.Path.ChangeExtension(Local.NewFile(10), ".txt");
            File.WriteAllText(text, "line\n");
            using (var ftp = Open())
            {
                var commands = new List<string>();
                ftp.CommandSent += (s, e) => commands.Add(e.Command);
                ftp.TransferModeSettings = new TransferModeSettings { AsciiExtensions = { ".txt" } };

                ftp.UploadFile(text, folder + "/a.txt");
                Assert.Equal("TYPE A", commands.Last(c => c.StartsWith("TYPE")));
                ftp.UploadFile(Local.NewFile(10), folder + "/b.bin");
                Assert.Equal("TYPE I", commands.Last(c => c.StartsWith("TYPE")));
            }
        }

        [Fact]
        public void Manage_CreatesRenamesMovesDatesChmodsAndDeletes()
        {
            var folder = Local.NewFtpFolder();
            var local = Local.LocalPath(folder);
            File.WriteAllText(local + "/f.txt", "x");
            using (var ftp = Open())
            {
                ftp.CreateDirectory(folder + "/new");
                Assert.True(Directory.Exists(local + "/new"));
                ftp.Rename(folder + "/f.txt", folder + "/g.txt");
                ftp.Move(folder + "/g.txt", folder + "/new/g.txt");
                Assert.True(File.Exists(local + "/new/g.txt"));

                var time = new DateTime(2022, 2, 3, 4, 5, 6);
                ftp.SetFileLastModifiedDateTime(folder + "/new/g.txt", time);
                Assert.Equal(time, ftp.GetFileLastModifiedDateTime(folder + "/new/g.txt"));

                ftp.ChangeWorkingDirectory(folder + "/new");
                var item = ftp.GetDirectoryListing(folder + "/new").Single();
                ftp.SetUnixFilePermissions(item, new UnixFilePermissions(Convert.ToInt32("600", 8)));
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(local + "/new/g.txt"));

                ftp.DeleteFile(folder + "/new/g.txt");
                Assert.False(File.Exists(local + "/new/g.txt"));
                ftp.DeleteDirectory(folder + "/new");
                Assert.False(Directory.Exists(local + "/new"));

                Directory.CreateDirectory(local + "/tree/deep");
                Directory.CreateDirectory(local + "/keep");
                File.WriteAllText(local + "/tree/deep/.hidden", "x");
                File.WriteAllText(local + "/keep/precious.bin", "x");
                File.CreateSymbolicLink(local + "/tree/file link", "../keep/precious.bin");
                File.CreateSymbolicLink(local + "/tree/folder link", "../keep");
                ftp.ChangeWorkingDirectory(folder);
                ftp.DeleteDirectoryRecursively(folder + "/tree");
                Assert.False(Directory.Exists(local + "/tree"));
                Assert.True(File.Exists(local + "/keep/precious.bin"));
            }
        }

        [Fact]
        public void KeepAlive_KeepsTheSession_AndBusyAndReadyHoldDuringATransfer()
        {
            var folder = Local.NewFtpFolder();
            using (var ftp = Open())
            {
                ftp.KeepAlive();
                var during = new List<bool>();
                ftp.TransferProgressChanged += (s, e) => during.Add(ftp.IsBusy && !ftp.IsFtpReady());
                ftp.UploadFile(Local.NewFile(200000), folder + "/f.bin");

                Assert.True(during.Count > 0 && during.All(b => b));
                Assert.False(ftp.IsBusy);
                Assert.True(ftp.IsFtpReady());
                Assert.True(ftp.IsConnectionOpen());
            }
        }

        [Fact]
        public void Errors_AreConvertedToTheProductsExceptions()
        {
            Assert.Throws<WrongFtpCredentialsException>(() => Open(Local.Ftp(Local.FtpPort, "wrong")));

            using (var ftp = Open())
            {
                Assert.Throws<FileOrFolderUnavailableException>(() => ftp.DownloadFile("/no-such-file.bin", Local.NewFile(1)));
            }

            var unknown = Local.Ftp(Local.FtpPort);
            unknown.Host = "no-such-host.invalid";
            Assert.Throws<HostNameResolutionFailedException>(() => Open(unknown));
            unknown.Host = "";
            Assert.Throws<ArgumentException>(() => Open(unknown));
            Assert.Throws<FtpException>(() => Open(Local.Ftp(Local.ClosedPort)));
            using (Open(Local.Ftp(Local.BusyPort)))
            {
                Assert.Throws<MaxConnectionLimitReachedException>(() => Open(Local.Ftp(Local.BusyPort)));
            }
        }
    }
}
