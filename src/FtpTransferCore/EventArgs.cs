/*
 * Event arguments for the components' events: transferred byte counts, command and reply text, and
 * the two trust checks. SshFingerprintEventArgs and ValidatingCertificateEventArgs are the only
 * ones with members a handler can set, so the raiser can read the answer back after the event; the
 * others are fixed at construction.
 */
using System;

namespace FtpTransferCore.FtpComponentContract.EventArgs
{
    public class TransferProgressChangedEventArgs : System.EventArgs
    {
        public TransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; private set; }
    }

    public class CommandSentEventArgs : System.EventArgs
    {
        public CommandSentEventArgs(string command)
        {
            Command = command;
        }

        public string Command { get; private set; }
    }

    public class ResponseReadEventArgs : System.EventArgs
    {
        public ResponseReadEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; private set; }
    }

    public class SshFingerprintEventArgs : System.EventArgs
    {
        public SshFingerprintEventArgs(string fingerprint)
        {
            Fingerprint = fingerprint;
        }

        public string Fingerprint { get; private set; }

        /// <summary>
        /// Defaults to false; a handler sets it to true to accept the fingerprint.
        /// </summary>
        public bool Accept { get; set; }
    }

    /// <summary>
    /// A property bag with no constructor: every property keeps its default (false,
    /// DateTime.MinValue or null) until something sets it.
    /// </summary>
    public class ValidatingCertificateEventArgs : System.EventArgs
    {
        public bool IsCertificateValid { get; set; }
        public DateTime EffectiveDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public IdentityInfo Issuer { get; set; }
        public IdentityInfo Owner { get; set; }
        public bool IsOwnerValid { get; set; }
        public bool IsIssuerValid { get; set; }
        public bool IsDateTimeValid { get; set; }
        public bool IsAccepted { get; set; }
    }

    /// <summary>
    /// The distinguished-name fields of one certificate party, one string per attribute, fixed once
    /// built.
    /// </summary>
    public class IdentityInfo
    {
        public IdentityInfo(string country, string stateOrProvince, string organizationUnit, string commonName,
            string organization, string locality)
        {
            Country = country;
            StateOrProvince = stateOrProvince;
            OrganizationUnit = organizationUnit;
            CommonName = commonName;
            Organization = organization;
            Locality = locality;
        }

        public string Country { get; private set; }
        public string StateOrProvince { get; private set; }
        public string OrganizationUnit { get; private set; }
        public string CommonName { get; private set; }
        public string Organization { get; private set; }
        public string Locality { get; private set; }
    }

    // Attribute names of a certificate's distinguished name, as .NET writes them.
    public static class DnIdentityNames
    {
        /// <summary>
        /// Each matches one IdentityInfo property: CN common name, O organization, OU
        /// organizational unit, S state or province, C country, L locality.
        /// </summary>
        public const string Cn = "CN";
        public const string O = "O";
        public const string Ou = "OU";
        public const string S = "S";
        public const string C = "C";
        public const string L = "L";
    }
}
