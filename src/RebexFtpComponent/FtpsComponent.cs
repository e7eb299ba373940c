/*
 * Adds TLS to the base FTP component. The constructor hooks the client's certificate-validation
 * callback and clears a fixed set of cipher suites from those allowed, and Connect picks implicit
 * or explicit TLS from the settings. For each server certificate, the callback summarises it with
 * a CertificateValidator and raises ValidatingCertificate so subscribers can inspect the details
 * and set IsAccepted. It then accepts or rejects the certificate according to that flag.
 */
using System;
using CertificateValidation;
using FtpTransferCore.FtpComponentContract.EventArgs;
using FtpTransferCore.StringResources;
using FtpTransferCore.FtpComponentContract;
using SslMode = FtpTransferCore.FtpComponentContract.Enums.SslMode;

namespace RebexFtpComponent
{
	public sealed class FtpsComponent : FtpComponent, IFtpsComponent
	{
		/// <summary>
		/// Bitmask of cipher suites removed from the allowed set; suites outside the mask stay as
		/// configured.
		/// </summary>
		private const long UnsupportedSslCipherSuites = 0x000FFC0000000000;

		public event EventHandler<ValidatingCertificateEventArgs> ValidatingCertificate;

		public FtpsComponent(IFtpConnectionSettings settings) : base(settings)
		{
			_ftp.ValidatingCertificate += ValidatingCertificateHandler;
			RemoveUnsupportedSslCipherSuites();
		}

		private void RemoveUnsupportedSslCipherSuites()
		{
			// ANDing with the complement turns off only the bits that are in the mask.
			_ftp.Settings.SslAllowedSuites &= ~(Rebex.Net.TlsCipherSuite)UnsupportedSslCipherSuites;
		}

		private void ValidatingCertificateHandler(object sender, Rebex.Net.SslCertificateValidationEventArgs e)
		{
			var eventArgs = GetEventArgs(e);
			OnValidatingCertificate(eventArgs);
			// Subscribers make the decision; if none of them changes IsAccepted, the value the
			// event args start with decides.
			if (eventArgs.IsAccepted)
			{
				e.Accept();
			}
			else
			{
				e.Reject();
			}
		}

		private static ValidatingCertificateEventArgs GetEventArgs(Rebex.Net.SslCertificateValidationEventArgs e)
		{
			var certificateValidator = new CertificateValidator(e.ServerName, e.CertificateChain);
			return new ValidatingCertificateEventArgs
			{
				IsCertificateValid = certificateValidator.IsValid(),
				EffectiveDate = certificateValidator.GetEffectiveDate(),
				ExpirationDate = certificateValidator.GetExpirationDate(),
				Issuer = certificateValidator.GetIssuerInfo(),
				Owner = certificateValidator.GetOwnerInfo(),
				IsOwnerValid = certificateValidator.IsOwnerValid(),
				IsIssuerValid = certificateValidator.IsIssuerValid(),
				IsDateTimeValid = certificateValidator.IsDateTimeValid(),
			};
		}

		private void OnValidatingCertificate(ValidatingCertificateEventArgs eventArgs)
		{
			// Copying the delegate first means a subscriber that unsubscribes on another thread
			// cannot leave a null between the check and the call.
			var handler = ValidatingCertificate;
			handler?.Invoke(this, eventArgs);
		}

		protected override void Connect(IFtpConnectionSettings settings)
		{
			_ftp.Connect(settings.Host, settings.Port, GetSslMode(settings));
		}

		private static Rebex.Net.SslMode GetSslMode(IFtpConnectionSettings settings)
		{
			// Only Implicit maps to implicit TLS; every other setting value becomes explicit TLS.
			return settings.SslMode != SslMode.Implicit ? Rebex.Net.SslMode.Explicit : Rebex.Net.SslMode.Implicit;
		}

		~FtpsComponent()
		{
			// The finalizer runs the same cleanup when Dispose was not called.
			Dispose();
		}

		public void Dispose()
		{
			if (_ftp == null)
			{
				return;
			}

			// Unsubscribing before disposing stops the client from calling this handler on this
			// object afterwards.
			_ftp.ValidatingCertificate -= ValidatingCertificateHandler;
			_ftp.Dispose();
		}
	}
}
