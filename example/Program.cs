/*
 * Command-line example that either runs a remote-PC server until Enter is pressed, or opens an
 * FTP, FTPS or SFTP connection through the IFtpComponent contract and round-trips one file. For a
 * transfer, Main builds FtpConnectionSettings from the arguments, and Create picks the component
 * and hooks its certificate or fingerprint check. Main then connects, uploads the local file into
 * the remote root, lists that root, downloads the file beside the original with a .downloaded
 * suffix and compares the bytes. The exit code is 0 when the bytes match, 1 when they differ and 2
 * on a wrong argument count.
 */
using System;
using System.IO;
using System.Linq;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract;
using FtpTransferCore.FtpComponentContract.Enums;
using RebexFtpComponent;

// Usage: Example ftp|ftps|sftp HOST PORT USER PASSWORD LOCAL_FILE [SFTP_FINGERPRINT]
//        Example remotepc PASSWORD FOLDER [FOLDER...]
internal static class Program
{
    private static int Main(string[] args)
    {
        // With only "remotepc" and a password (two arguments) this branch is skipped, and the
        // count check below prints the usage, so at least one folder is required.
        if (args.Length >= 3 && args[0] == "remotepc")
        {
            var server = new RemotePcServer("RebexFtpComponent Example", 1);
            // Every argument after the password becomes a folder: "remotepc pw C:\a C:\b" passes
            // the list C:\a, C:\b.
            server.UpdateUserPreferences(args[1], args.Skip(2).ToList());
            server.StartServer();
            Console.WriteLine("Remote-PC server started on the first free port of " +
                string.Join(", ", Constants.RemotePcServerPorts) + ". Press Enter to stop.");
            // Blocks on console input, keeping the server running until a line is read; StopServer
            // is then called on the same object.
            Console.ReadLine();
            server.StopServer();
            return 0;
        }

        // Six arguments give a transfer without a fingerprint and seven add the SFTP fingerprint;
        // any other count returns 2.
        if (args.Length != 6 && args.Length != 7)
        {
            Console.WriteLine("Usage: Example ftp|ftps|sftp HOST PORT USER PASSWORD LOCAL_FILE [SFTP_FINGERPRINT] | remotepc PASSWORD FOLDER...");
            return 2;
        }

        // The port must be decimal text, since int.Parse throws on anything else before any
        // connection is tried.
        var settings = new FtpConnectionSettings
        {
            Host = args[1], Port = int.Parse(args[2]), UserName = args[3], Password = args[4]
        };
        var localFile = args[5];
        // With six arguments the fingerprint handed to Create is null. The using block disposes
        // the component on every exit, including exceptions.
        using (IFtpComponent component = Create(args[0], settings, args.Length == 7 ? args[6] : null))
        {
            component.OpenConnection();
            Console.WriteLine($"Connected to {settings.Host}:{settings.Port}, root {component.RootDirectory}");

            // TrimEnd('/') avoids a doubled slash: root "/" becomes "" and gives "/report.txt",
            // and root "/home/u/" gives "/home/u/report.txt". Only the file name of the local path
            // is kept.
            var remoteFile = component.RootDirectory.TrimEnd('/') + "/" + Path.GetFileName(localFile);
            component.UploadFile(localFile, remoteFile);
            Console.WriteLine($"Uploaded {localFile} to {remoteFile}");

            foreach (var item in component.GetDirectoryListing(component.RootDirectory))
            {
                Console.WriteLine($"  {(item.IsDirectory ? "d" : "-")} {item.Size,10} {item.ModifiedTime:yyyy-MM-dd HH:mm} {item.Name}");
            }

            var downloaded = localFile + ".downloaded";
            component.DownloadFile(remoteFile, downloaded);
            // Both whole files are read into memory and compared byte by byte.
            var same = File.ReadAllBytes(localFile).SequenceEqual(File.ReadAllBytes(downloaded));
            Console.WriteLine($"Downloaded {new FileInfo(downloaded).Length} bytes to {downloaded}: " +
                (same ? "the same bytes" : "DIFFERENT bytes"));
            // Reached only when every step succeeded; after an exception only the using block's
            // Dispose runs.
            component.CloseConnection();
            return same ? 0 : 1;
        }
    }

    // A certificate is accepted only where it is valid (SSL_CERT_FILE may name the trusted ones), a server
    // key only where its fingerprint is the one given.
    private static IFtpComponent Create(string protocol, FtpConnectionSettings settings, string fingerprint)
    {
        // Protocol names match case-sensitively, and anything else throws ArgumentException, which
        // Main does not catch.
        switch (protocol)
        {
            case "ftp":
                return new FtpComponent(settings);
            case "ftps":
                var ftps = new FtpsComponent(settings);
                // The handler accepts exactly when IsCertificateValid is true; the owner, issuer
                // and date flags are only printed.
                ftps.ValidatingCertificate += (sender, e) =>
                {
                    Console.WriteLine($"Certificate of {e.Owner.CommonName} ({e.Owner.Organization}), issued by {e.Issuer.CommonName}, " +
                        $"valid {e.EffectiveDate:yyyy-MM-dd} to {e.ExpirationDate:yyyy-MM-dd}; valid: {e.IsCertificateValid}, " +
                        $"owner valid: {e.IsOwnerValid}, issuer valid: {e.IsIssuerValid}, dates valid: {e.IsDateTimeValid}. " +
                        (e.IsCertificateValid ? "Accepted." : "Rejected."));
                    e.IsAccepted = e.IsCertificateValid;
                };
                return ftps;
            case "sftp":
                var sftp = new SftpComponent(settings);
                sftp.ValidateFingerprint += (sender, e) =>
                {
                    // An exact, case-sensitive string comparison, so the argument must be written
                    // in the same form as the fingerprint the component reports.
                    e.Accept = e.Fingerprint == fingerprint;
                    Console.WriteLine($"Server key fingerprint {e.Fingerprint}. " +
                        (e.Accept ? "Accepted." : "Rejected: not the fingerprint given as the last argument."));
                };
                return sftp;
            default:
                throw new ArgumentException("Unknown protocol " + protocol);
        }
    }
}
