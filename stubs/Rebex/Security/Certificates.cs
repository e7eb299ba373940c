// Replaces part of the commercial Rebex library: a server's certificate chain and its validation,
// handed on to .NET's X509Chain and X509Certificate2.MatchesHostname.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
    [Flags]
    public enum ValidationOptions
    {
        None = 0
    }

    // Bits found by Validate; CertificateValidator sorts them into date, owner and issuer groups.
    [Flags]
    public enum ValidationStatus : long
    {
        None = 0,
        TimeNotValid = 0x1,
        TimeNotNested = 0x2,
        NotValidForUsage = 0x10,
        CnNotMatch = 0x20,
        RootNotTrusted = 0x80,
        IncompleteChain = 0x100,
        SignatureNotValid = 0x200,
        UnknownError = 0x4000000000
    }

    public class ValidationResult
    {
        public ValidationResult(ValidationStatus status)
        {
            Status = status;
        }

        public ValidationStatus Status { get; private set; }

        public bool Valid => Status == ValidationStatus.None;
    }

    public class DistinguishedName
    {
        private readonly X500DistinguishedName _name;

        public DistinguishedName(X500DistinguishedName name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name.Name;
        }
    }

    public class Certificate
    {
        public Certificate(X509Certificate2 certificate)
        {
            X509 = certificate;
        }

        public X509Certificate2 X509 { get; private set; }

        public DistinguishedName GetIssuer() => new DistinguishedName(X509.IssuerName);

        public DistinguishedName GetSubject() => new DistinguishedName(X509.SubjectName);

        public DateTime GetEffectiveDate() => X509.NotBefore;

        public DateTime GetExpirationDate() => X509.NotAfter;
    }

    public class CertificateChain
    {
        private readonly X509Certificate2Collection _intermediates;

        public CertificateChain(X509Certificate2 leaf, X509Certificate2Collection intermediates)
        {
            LeafCertificate = new Certificate(leaf);
            _intermediates = intermediates;
        }

        public Certificate LeafCertificate { get; private set; }

        /// <summary>
        /// This stub ignores the options argument, whereas Rebex uses its flags, such as
        /// IgnoreTimeNotValid or IgnoreCnNotMatch, to drop the matching problems from the result.
        /// </summary>
        public ValidationResult Validate(string serverName, ValidationOptions options)
        {
            using (var chain = new X509Chain())
            {
                // Revocation is never checked in this stub, unlike Rebex, which checks it unless
                // SkipRevocationCheck is set.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.ExtraStore.AddRange(_intermediates);
                chain.Build(LeafCertificate.X509);

                var status = chain.ChainStatus.Aggregate(ValidationStatus.None, (found, s) => found | ToStatus(s.Status));
                if (!LeafCertificate.X509.MatchesHostname(serverName))
                {
                    status |= ValidationStatus.CnNotMatch;
                }

                return new ValidationResult(status);
            }
        }

        private static ValidationStatus ToStatus(X509ChainStatusFlags flags)
        {
            switch (flags)
            {
                case X509ChainStatusFlags.NoError:
                    return ValidationStatus.None;
                case X509ChainStatusFlags.NotTimeValid:
                    return ValidationStatus.TimeNotValid;
                case X509ChainStatusFlags.NotTimeNested:
                    return ValidationStatus.TimeNotNested;
                case X509ChainStatusFlags.NotValidForUsage:
                    return ValidationStatus.NotValidForUsage;
                case X509ChainStatusFlags.UntrustedRoot:
                    return ValidationStatus.RootNotTrusted;
                case X509ChainStatusFlags.PartialChain:
                    return ValidationStatus.IncompleteChain;
                case X509ChainStatusFlags.NotSignatureValid:
                    return ValidationStatus.SignatureNotValid;
                default:
                    return ValidationStatus.UnknownError;
            }
        }
    }
}
