/*
 * A serializable record for one domain: DomainInstaller.CreateDomain reads it and fills in
 * DataFolderPath (and, when provisioning, CommandPath and ConnectionString), and GetDomainInfo
 * rebuilds it from the catalog.
 */
using System;

namespace Valranor.Cloud.Install
{
    [Serializable]
    public class DomainInfo
	{
		public string FullName { get; set; }

		public string DomainName { get; set; }

		public string DataFolderPath { get; set; }

		public string DatabaseType { get; set; }

		public string ConnectionString { get; set; }

		public string CommandPath { get; set; }

		public string EmailId { get; set; }

		public string UserId { get; set; }

		public string InviteCode { get; set; }

		public string EmailProvider { get; set; }
	}
}
