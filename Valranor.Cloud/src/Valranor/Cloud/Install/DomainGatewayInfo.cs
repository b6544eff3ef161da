/*
 * A serializable bag of string settings and one flag. It groups domain email credentials, SMTP and
 * IMAP endpoints, and SMS provider settings, and it holds no logic of its own.
 */
using System;

namespace Valranor.Cloud.Install
{
    [Serializable]
    public class DomainGatewayInfo
	{
		public string DomainEmailProvider { get; set; }

		public string DomainEmailHost { get; set; }

		public string DomainEmailAdminId { get; set; }

		public string DomainEmailAdminPassword { get; set; }

		public string DomainEmailUserPassword { get; set; }

		public string DomainEmailProviderData { get; set; }

		public bool IsDomainEmailDecrypted { get; set; }

		public string SmtpHost { get; set; }

		/// <summary>
		/// The port is kept as a string, so nothing checks that it is numeric when it is set.
		/// </summary>
		public string SmtpPort { get; set; }

		public string SmtpSsl { get; set; }

		public string ImapHost { get; set; }

		public string ImapPort { get; set; }

		public string ImapSsl { get; set; }

		public string DomainSmsProvider { get; set; }

		public string SmstBaseUrl { get; set; }

		public string SmstDataFormat { get; set; }

		public string SmstSuccessResponse { get; set; }

		public string SmsrBaseUrl { get; set; }

		public string SmsrDataFormat { get; set; }

		public string SmsrPhoneNumber { get; set; }
	}
}
