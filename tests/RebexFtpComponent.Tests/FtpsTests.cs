using System;
using System.IO;
using System.Linq;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.EventArgs;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Xunit;

namespace RebexFtpComponent.Tests
{
    // The local FTPS servers present a self-signed certificate made for "localhost".
    public class FtpsTests
    {
        private static FtpsComponent Create(string host, int port, SslMode mode, Action<ValidatingCertificateEventArgs> check)
        {
            var settings = Local.Ftp(port);
            settings.Host = host;
            settings.SslMode = mode;
            var ftps = new FtpsComponent(settings);
            ftps.ValidatingCertificate += (s, e) => check(e);
            return ftps;
        }

        [Theory]
        [InlineData(SslMode.Explicit)]
        [InlineData(SslMode.Implicit)]
        public void OpenConnection_OverTls_ListsUploadsAndDownloads(SslMode mode)
        {
            var folder = Local.NewFtpFolder();
            var file = Local.NewFile(150000);
            var port = mode == SslMode.Explicit ? Local.FtpsPort : Local.FtpsImplicitPort;
            var checks = 0;
            using (var ftps = Create("localhost", port, mode, e => { checks++; e.IsAccepted = true; }))
            {
                ftps.OpenConnection();
                ftps.UploadFile(file, folder + "/s.bin");
                Assert.Equal("s.bin", ftps.GetDirectoryListing(folder).Single().Name);
                ftps.DownloadFile(folder + "/s.bin", file + ".back");
            }

            Assert.Equal(1, checks);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(file + ".back"));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Local.LocalPath(folder + "/s.bin")));
        }

        [Fact]
        public void ValidatingCertificate_ReportsTheCertificatesFindings()
        {
            ValidatingCertificateEventArgs named = null, byAddress = null;
            using (var ftps = Create("localhost", Local.FtpsPort, SslMode.Explicit, e => { named = e; e.IsAccepted = true; }))
            {
                ftps.OpenConnection();
            }

            using (var ftps = Create(Local.Host, Local.FtpsPort, SslMode.Explicit, e => { byAddress = e; e.IsAccepted = true; }))
            {
                ftps.OpenConnection();
            }

            Assert.Equal("localhost", named.Owner.CommonName);
            Assert.Equal("RebexFtpComponent Tests", named.Owner.Organization);
            Assert.Equal("QA", named.Owner.OrganizationUnit);
            Assert.Equal("Brno", named.Owner.Locality);
            Assert.Equal("Morava", named.Owner.StateOrProvince);
            Assert.Equal("CZ", named.Owner.Country);
            Assert.Equal("localhost", named.Issuer.CommonName);
            Assert.True(named.EffectiveDate <= DateTime.Now && DateTime.Now <= named.ExpirationDate);
            Assert.True(named.IsDateTimeValid);
            Assert.True(named.IsOwnerValid);
            Assert.False(named.IsIssuerValid);
            Assert.False(named.IsCertificateValid);
            Assert.False(byAddress.IsOwnerValid);
        }

        [Fact]
        public void RejectedCertificate_FailsTheConnection()
        {
            using (var ftps = Create("localhost", Local.FtpsPort, SslMode.Explicit, e => e.IsAccepted = false))
            {
                Assert.Throws<SSLCertificateRejectedException>(() => ftps.OpenConnection());
            }
        }

        [Fact]
        public void Dispose_ThenFinalize_RaisesNoError()
        {
            var ftps = Create("localhost", Local.FtpsPort, SslMode.Explicit, e => e.IsAccepted = true);
            ftps.OpenConnection();
            ftps.Dispose();
            ftps = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
