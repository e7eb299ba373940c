/*
 * Validates a server's certificate chain against the server name once, when the object is built,
 * and then answers questions about that cached result and the leaf certificate. The validation
 * status is a set of flags. Three fixed groups of flags sort failures into issuer, date and owner
 * problems, and each Is...Valid check returns true when none of its group's flags is set. The
 * issuer and subject distinguished names are parsed from their text form into IdentityInfo
 * records, and any field not found stays "Unknown".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FtpTransferCore.FtpComponentContract.EventArgs;
using Rebex.Security.Certificates;

namespace CertificateValidation
{
	internal sealed class CertificateValidator
	{
		private readonly string _serverName;
		private readonly CertificateChain _certificateChain;
		/// <summary>
		/// Only AttemptsSslValidation sets this, and the constructor calls it, so every public
		/// query reads a result that already exists.
		/// </summary>
		private ValidationResult _validationResult;

		/// <summary>
		/// If the result carries any of these flags, IsIssuerValid returns false.
		/// </summary>
		private static readonly IEnumerable<ValidationStatus> IssuerStatus = new[]
		{
			ValidationStatus.RootNotTrusted,
			ValidationStatus.IncompleteChain,
			ValidationStatus.SignatureNotValid,
			(ValidationStatus)0x400L,
			(ValidationStatus)0x800L,
			(ValidationStatus)0x1000L,
			(ValidationStatus)0x2000L,
			(ValidationStatus)0x4000L,
			(ValidationStatus)0x8000L,
			(ValidationStatus)0x40000L,
			(ValidationStatus)0x80000L,
			(ValidationStatus)0x1000000L,
			(ValidationStatus)0x2000000L,
			(ValidationStatus)0x200000000L,
			(ValidationStatus)0x400000000L,
			(ValidationStatus)0x800000000L,
			(ValidationStatus)0x1000000000L,
			ValidationStatus.UnknownError
		};

		/// <summary>
		/// If the result carries any of these flags, IsDateTimeValid returns false.
		/// </summary>
		private static readonly IEnumerable<ValidationStatus> DateTimeStatus = new[]
		{
			ValidationStatus.TimeNotValid,
			ValidationStatus.TimeNotNested,
			(ValidationStatus)0x20000L
		};

		/// <summary>
		/// If the result carries any of these flags, IsOwnerValid returns false; the group includes
		/// CnNotMatch and NotValidForUsage.
		/// </summary>
		private static readonly IEnumerable<ValidationStatus> OwnerStatus = new[]
		{
			(ValidationStatus)0x4L,
			ValidationStatus.NotValidForUsage,
			ValidationStatus.CnNotMatch,
			(ValidationStatus)0x40L,
			(ValidationStatus)0x2000000000L,
			(ValidationStatus)0x8000000000L,
			(ValidationStatus)0x10000000000L
		};

		public CertificateValidator(string serverName, CertificateChain certificateChain)
		{
			_serverName = serverName;
			_certificateChain = certificateChain;

			AttemptsSslValidation();
		}

		private void AttemptsSslValidation()
		{
			// The server name given here is the name the chain is validated against, and a name
			// mismatch shows up as CnNotMatch in the status.
			_validationResult = _certificateChain.Validate(_serverName, ValidationOptions.None);
		}

		public bool IsValid()
		{
			return _validationResult.Valid;
		}

		public FtpTransferCore.FtpComponentContract.EventArgs.IdentityInfo GetIssuerInfo()
		{
			return FromDistinguishedName(_certificateChain.LeafCertificate.GetIssuer());
		}

		private static FtpTransferCore.FtpComponentContract.EventArgs.IdentityInfo FromDistinguishedName(
			DistinguishedName distinguishedName)
		{
			const string defaultValue = "Unknown";
			var countryName = defaultValue;
			var stateOrProvinceName = defaultValue;
			var organizationUnitName = defaultValue;
			var organizationName = defaultValue;
			var commonName = defaultValue;
			var localityName = defaultValue;

			// The DN text is split on commas into NAME=value pieces. For "CN=host, O=Org" the
			// pieces are "CN=host" and " O=Org", and GetValue yields "host" and "Org". If a later
			// piece has the same name, it overwrites the earlier value.
			var identityData = distinguishedName.ToString().Split(',');

			foreach (var identity in identityData)
			{
				// When a piece's text contains more than one of these NAME= prefixes, the else-if
				// order decides which field it fills; a piece that matches none is ignored.
				if (Contains(identity, DnIdentityNames.Cn))
				{
					commonName = GetValue(identity, DnIdentityNames.Cn);
				}
				else if (Contains(identity, DnIdentityNames.O))
				{
					organizationName = GetValue(identity, DnIdentityNames.O);
				}
				else if (Contains(identity, DnIdentityNames.Ou))
				{
					organizationUnitName = GetValue(identity, DnIdentityNames.Ou);
				}
				else if (Contains(identity, DnIdentityNames.S))
				{
					stateOrProvinceName = GetValue(identity, DnIdentityNames.S);
				}
				else if (Contains(identity, DnIdentityNames.C))
				{
					countryName = GetValue(identity, DnIdentityNames.C);
				}
				else if (Contains(identity, DnIdentityNames.L))
				{
					localityName = GetValue(identity, DnIdentityNames.L);
				}
			}

			return new FtpTransferCore.FtpComponentContract.EventArgs.IdentityInfo(
				countryName,
				stateOrProvinceName,
				organizationUnitName,
				commonName,
				organizationName,
				localityName);
		}

		private static bool Contains(string identityData, string prefix)
		{
			// The prefix with its '=' is matched anywhere in the piece, not only at the start, so
			// the space left by the comma split does not block a match.
			return identityData.Contains($"{prefix}=");
		}

		private static string GetValue(string identityData, string prefix)
		{
			// The value starts after the prefix and the '=' sign. For " O=Org", prefixIndex is 1
			// and valueIndex is 1 + 1 + 1 = 3, giving "Org". Everything after that point is kept
			// as it is.
			var prefixIndex = identityData.IndexOf($"{prefix}=", StringComparison.Ordinal);
			var valueIndex = prefixIndex + prefix.Length + 1;
			return identityData.Substring(valueIndex);
		}

		public FtpTransferCore.FtpComponentContract.EventArgs.IdentityInfo GetOwnerInfo()
		{
			return FromDistinguishedName(_certificateChain.LeafCertificate.GetSubject());
		}

		/// <returns>
		/// DateTime that identifies the start date of the certificate.
		/// </returns>
		public DateTime GetEffectiveDate()
		{
			return _certificateChain.LeafCertificate.GetEffectiveDate();
		}

		/// <returns>
		/// DateTime that identifies the expiration date of the certificate.
		/// </returns>
		public DateTime GetExpirationDate()
		{
			return _certificateChain.LeafCertificate.GetExpirationDate();
		}

		/// <returns>
		/// True if the certificate issuer is trusted.
		/// </returns>
		public bool IsIssuerValid()
		{
			return !IsStatusesExistInValidationResult(IssuerStatus);
		}

		private bool IsStatusesExistInValidationResult(IEnumerable<ValidationStatus> statuses)
		{
			// HasFlag is true when every bit of a listed status is set in the result, so one
			// matching status is enough for Any to report a problem in that group.
			return statuses.Any(status => _validationResult.Status.HasFlag(status));
		}

		/// <returns>
		/// True if the certificate was issued for the specified server.
		/// </returns>
		public bool IsOwnerValid()
		{
			return !IsStatusesExistInValidationResult(OwnerStatus);
		}

		/// <returns>
		/// False, if the current date is after the end or before the start of the validity period of the certificate.
		/// </returns>
		public bool IsDateTimeValid()
		{
			return !IsStatusesExistInValidationResult(DateTimeStatus);
		}
	}
}
