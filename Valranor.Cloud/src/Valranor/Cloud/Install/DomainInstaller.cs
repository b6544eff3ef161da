using System;
using System.IO;
using System.Text;
using System.Xml;
using Valranor.Cloud.Core;

namespace Valranor.Cloud.Install
{
    public class DomainInstaller : IDisposable
	{
		private const string DomainXPathFormat = "/Domains/Domain[translate(@Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789', 'abcdefghijklmnopqrstuvwxyz0123456789')='{0}']";

		private static readonly string Separator;

		private static readonly XmlWriterSettings WriterSettings;

		private readonly XmlDocument domainCatalog;

		private readonly XmlDocument providerCatalog;

		private readonly string configDataPath;

		private readonly string domainCatalogPath;

		private readonly string providerCatalogPath;

		private readonly RijndaelCipher cipher;

		public DomainInstaller(string configDataPath)
		{
			this.configDataPath = ((configDataPath[configDataPath.Length - 1] != Path.DirectorySeparatorChar) ? (configDataPath + DomainInstaller.Separator) : configDataPath);
			this.domainCatalogPath = this.configDataPath + "CloudConfig" + DomainInstaller.Separator + "DomainCatalog.xml";
			this.domainCatalog = new XmlDocument();
			this.domainCatalog.Load(this.domainCatalogPath);
			this.providerCatalogPath = this.configDataPath + "Providers" + DomainInstaller.Separator + "DatabaseProviders.xml";
			this.providerCatalog = new XmlDocument();
			this.providerCatalog.Load(this.providerCatalogPath);
			this.cipher = new RijndaelCipher(this.configDataPath + "defKyG.cs" + DomainInstaller.Separator);
		}

		public string EncryptConfigValue(string plainText)
		{
			return this.cipher.Encrypt(plainText);
		}

		public bool SetConnectionString(string databaseServer, string databaseAuth, string databaseUser, string databasePwd, out string message)
		{
			string text;
			string defaultDatabase;
			if ("DBAw".Equals(databaseAuth, StringComparison.Ordinal) || "WinAuthn".Equals(databaseAuth, StringComparison.Ordinal))
			{
				text = "/Providers/DatabaseProvider[@Type='dma']";
				defaultDatabase = "cloud";
			}
			else
			{
				text = "/Providers/DatabaseProvider[@Type='dmcd']";
				defaultDatabase = "CloudDb";
			}
			message = "";
			XmlNode xmlNode = this.providerCatalog.SelectSingleNode(text + "/DBAuthentication[@Value='" + databaseAuth + "']/ConnectionTemplate");
			if (xmlNode == null || string.IsNullOrEmpty(xmlNode.InnerText))
			{
				return false;
			}
			string text2 = string.Format(xmlNode.InnerText, databaseServer, defaultDatabase, databaseUser, databasePwd);
			DbSession dbSession = new DbSession(text2);
			if (!dbSession.TryVerifyConnection(out message))
			{
				return false;
			}
			XmlNode xmlNode2 = this.providerCatalog.SelectSingleNode(text);
			XmlNode xmlNode3 = xmlNode2.SelectSingleNode("DefaultValues");
			if (xmlNode3 == null)
			{
				xmlNode2.AppendChild(xmlNode3 = this.providerCatalog.CreateNode(XmlNodeType.Element, "DefaultValues", null));
			}
			XmlAttribute xmlAttribute = xmlNode3.Attributes["Crypt"];
			if (xmlAttribute == null)
			{
				xmlNode3.Attributes.Append(xmlAttribute = this.providerCatalog.CreateAttribute("Crypt"));
			}
			xmlAttribute.Value = "Yes";
			XmlAttribute xmlAttribute2 = xmlNode3.Attributes["Service"];
			if (xmlAttribute2 == null)
			{
				xmlNode3.Attributes.Append(xmlAttribute2 = this.providerCatalog.CreateAttribute("Service"));
			}
			xmlAttribute2.Value = databaseServer;
			XmlAttribute xmlAttribute3 = xmlNode3.Attributes["Auth"];
			if (xmlAttribute3 == null)
			{
				xmlNode3.Attributes.Append(xmlAttribute3 = this.providerCatalog.CreateAttribute("Auth"));
			}
			xmlAttribute3.Value = databaseAuth;
			XmlNode xmlNode4 = xmlNode3.SelectSingleNode("User");
			if (xmlNode4 == null)
			{
				xmlNode3.AppendChild(xmlNode4 = this.providerCatalog.CreateNode(XmlNodeType.Element, "User", null));
			}
			xmlNode4.InnerText = databaseUser;
			XmlNode xmlNode5 = xmlNode3.SelectSingleNode("Pwd");
			if (xmlNode5 == null)
			{
				xmlNode3.AppendChild(xmlNode5 = this.providerCatalog.CreateNode(XmlNodeType.Element, "Pwd", null));
			}
			xmlNode5.InnerText = databasePwd;
			this.EncryptChildNodes(xmlNode3, xmlAttribute);
			return true;
		}

		private bool DomainExists(string domainName)
		{
			string text = string.Format("/Domains/Domain[translate(@Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789', 'abcdefghijklmnopqrstuvwxyz0123456789')={0}]", ToXPathLiteral(domainName.ToLowerInvariant()));
			return this.domainCatalog.SelectSingleNode(text) != null;
		}

		public DomainInfo GetDomainInfo(string domainName)
		{
			string text = string.Format("/Domains/Domain[translate(@Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789', 'abcdefghijklmnopqrstuvwxyz0123456789')={0}]", ToXPathLiteral(domainName.ToLowerInvariant()));
			XmlNode xmlNode = this.domainCatalog.SelectSingleNode(text);
			if (xmlNode != null)
			{
				DomainInfo domainInfo = new DomainInfo();
				domainInfo.EmailId = GetAttributeValue(xmlNode, "Email");
				domainInfo.FullName = GetAttributeValue(xmlNode, "Description");
				domainInfo.DatabaseType = GetAttributeValue(xmlNode, "DatabaseType");
				domainInfo.ConnectionString = cipher.Decrypt(GetNodeValue(xmlNode, "ConnectionString"));
				domainInfo.CommandPath = GetNodeValue(xmlNode, "DatabaseCommands");
				domainInfo.DataFolderPath = string.Concat(new string[]
				{
					configDataPath,
					"CloudConfig",
					Separator,
					domainName,
					Separator
				});
				return domainInfo;
			}
			return null;
		}

		private static string ToXPathLiteral(string value)
		{
			if (value.IndexOf('\'') < 0)
			{
				return "'" + value + "'";
			}
			if (value.IndexOf('"') < 0)
			{
				return "\"" + value + "\"";
			}
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		private static string GetAttributeValue(XmlNode domainNode, string attributeName)
		{
			XmlAttribute xmlAttribute = domainNode.Attributes[attributeName];
			if (xmlAttribute != null)
			{
				return xmlAttribute.Value;
			}
			return null;
		}

		private static string GetNodeValue(XmlNode domainNode, string nodeName)
		{
			XmlNode xmlNode = domainNode.SelectSingleNode(nodeName);
			if (xmlNode != null)
			{
				return xmlNode.InnerText;
			}
			return null;
		}

		public void CreateDomain(DomainInfo domainDetail)
		{
			if (DomainExists(domainDetail.DomainName))
			{
				throw new ArgumentException("duplicatedomain");
			}
			if (string.IsNullOrEmpty(domainDetail.DatabaseType))
			{
				throw new ArgumentException("invaliddomain");
			}
			if (!domainDetail.DatabaseType.Equals("NMDB"))
			{
				if (!this.ProvisionDatabase(domainDetail))
				{
					throw new ApplicationException("noprovidermatch");
				}
			}
			else if (string.IsNullOrEmpty(domainDetail.ConnectionString) || string.IsNullOrEmpty(domainDetail.CommandPath))
			{
				throw new ArgumentException("invaliddomain");
			}
			XmlNode newChild = this.domainCatalog.CreateNode(XmlNodeType.Element, "Domain", null);
			XmlAttribute xmlAttribute = this.domainCatalog.CreateAttribute("Name");
			xmlAttribute.Value = domainDetail.DomainName;
			newChild.Attributes.Append(xmlAttribute);
			XmlAttribute xmlAttribute2 = this.domainCatalog.CreateAttribute("Description");
			xmlAttribute2.Value = domainDetail.FullName;
			newChild.Attributes.Append(xmlAttribute2);
			XmlAttribute xmlAttribute3 = this.domainCatalog.CreateAttribute("DatabaseType");
			xmlAttribute3.Value = domainDetail.DatabaseType;
			newChild.Attributes.Append(xmlAttribute3);
			if (!string.IsNullOrEmpty(domainDetail.InviteCode))
			{
				XmlAttribute xmlAttribute4 = this.domainCatalog.CreateAttribute("InviteCode");
				xmlAttribute4.Value = domainDetail.InviteCode;
				newChild.Attributes.Append(xmlAttribute4);
			}
			XmlAttribute xmlAttribute5 = this.domainCatalog.CreateAttribute("CreatedOn");
			xmlAttribute5.Value = DateTime.Now.ToString("yyyyMMddHHmmss");
			newChild.Attributes.Append(xmlAttribute5);
			XmlAttribute xmlAttribute6 = this.domainCatalog.CreateAttribute("Email");
			xmlAttribute6.Value = domainDetail.EmailId;
			newChild.Attributes.Append(xmlAttribute6);
			if (domainDetail.EmailProvider == "" || "Uln".Equals(domainDetail.EmailProvider, StringComparison.OrdinalIgnoreCase))
			{
				XmlAttribute node = this.domainCatalog.CreateAttribute("EmailProvider");
				node.Value = "Dwd";
				newChild.Attributes.Append(node);
			}
			XmlNode xmlNode = this.domainCatalog.CreateNode(XmlNodeType.Element, "ConnectionString", null);
			xmlNode.InnerText = this.cipher.Encrypt(domainDetail.ConnectionString);
			newChild.AppendChild(xmlNode);
			XmlNode xmlNode2 = this.domainCatalog.CreateNode(XmlNodeType.Element, "DatabaseCommands", null);
			xmlNode2.InnerText = domainDetail.CommandPath;
			newChild.AppendChild(xmlNode2);
			domainDetail.DataFolderPath = this.configDataPath + "CloudConfig" + DomainInstaller.Separator + domainDetail.DomainName + DomainInstaller.Separator;
			XmlNode xmlNode3 = this.domainCatalog.CreateNode(XmlNodeType.Element, "DataFolder", null);
			xmlNode3.InnerText = domainDetail.DataFolderPath;
			newChild.AppendChild(xmlNode3);
			XmlNode xmlNode4 = this.domainCatalog.SelectSingleNode("/Domains");
			xmlNode4.AppendChild(newChild);
			using (XmlWriter xmlWriter = XmlWriter.Create(this.domainCatalogPath, DomainInstaller.WriterSettings))
			{
				this.domainCatalog.Save(xmlWriter);
			}
		}

		private bool ProvisionDatabase(DomainInfo domainDetail)
		{
			string databaseType = domainDetail.DatabaseType;
			if (databaseType.Equals("NTS"))
			{
				XmlNode xmlNode = this.providerCatalog.SelectSingleNode("/Providers/ConnectionTemplate");
				if (xmlNode == null || string.IsNullOrEmpty(xmlNode.InnerText))
				{
					return false;
				}
				XmlNode xmlNode2 = this.providerCatalog.SelectSingleNode("/Providers/DefaultDomain");
				string text = (xmlNode2 != null) ? xmlNode2.InnerText : "";
				string text2 = this.configDataPath + "Providers" + DomainInstaller.Separator + "newConfig.xml";
				string str = text + DomainInstaller.Separator + domainDetail.DomainName + "ConfigData.xml";
				File.Copy(text2, str);
				domainDetail.CommandPath = this.configDataPath + "Providers" + DomainInstaller.Separator + "StoreSimple.xml";
				domainDetail.ConnectionString = string.Format(xmlNode.InnerText, str);
				return true;
			}
			if (HasUnsafeCharacters(domainDetail.DomainName))
			{
				return false;
			}
			string providerPath;
			string commandFile;
			string defaultDatabase;
			if (databaseType.Equals("MCDB") || databaseType.Equals("NMDB"))
			{
				providerPath = "/Providers/DatabaseProvider[@Type='dmcd']";
				commandFile = "Database\\dmcd\\StoreSql.xml";
				defaultDatabase = "master";
			}
			else
			{
				if (!databaseType.Equals("NPG"))
				{
					return false;
				}
				providerPath = "/Providers/DatabaseProvider[@Type='npg']";
				commandFile = "Database\\npg\\StoreSql.xml";
				defaultDatabase = "postgres";
			}
			XmlNode xmlNode3 = this.providerCatalog.SelectSingleNode(providerPath + "/DBAuthentication[@Value='" + databaseType + "']/ConnectionTemplate");
			if (xmlNode3 == null || string.IsNullOrEmpty(xmlNode3.InnerText))
			{
				return false;
			}
			XmlNode xmlNode4 = this.providerCatalog.SelectSingleNode(providerPath + "/CommandPrefix");
			if (xmlNode4 == null || string.IsNullOrEmpty(xmlNode4.InnerText))
			{
				return false;
			}
			XmlNode xmlNode6 = this.providerCatalog.SelectSingleNode(providerPath + "/DefaultValues");
			if (xmlNode6 == null)
			{
				return false;
			}
			XmlNode xmlNode7 = this.providerCatalog.SelectSingleNode(providerPath + "/DefaultDomain");
			string text3 = (xmlNode7 != null) ? xmlNode7.InnerText : "";
			XmlAttribute xmlAttribute = xmlNode6.Attributes["Crypt"];
			if (!"Yes".Equals(xmlAttribute.Value, StringComparison.OrdinalIgnoreCase))
			{
				this.EncryptChildNodes(xmlNode6, xmlAttribute);
			}
			string server = xmlNode6.Attributes["Service"].Value;
			XmlNode xmlNode8 = xmlNode6.SelectSingleNode("User");
			string user = (xmlNode8 != null && !string.IsNullOrEmpty(xmlNode8.InnerText)) ? this.cipher.Decrypt(xmlNode8.InnerText) : "";
			XmlNode xmlNode9 = xmlNode6.SelectSingleNode("Pwd");
			string password = (xmlNode9 != null && !string.IsNullOrEmpty(xmlNode9.InnerText)) ? this.cipher.Decrypt(xmlNode9.InnerText) : "";
			string connectionString = string.Format(xmlNode3.InnerText, server, defaultDatabase, user, password);
			DbSession dbSession = new DbSession(connectionString);
			dbSession.CommandTimeout = 120;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendFormat(xmlNode4.InnerText, domainDetail.DomainName, text3);
			dbSession.ExecuteScript(stringBuilder);
			domainDetail.CommandPath = this.configDataPath + "Providers" + DomainInstaller.Separator + commandFile;
			domainDetail.ConnectionString = string.Format(xmlNode3.InnerText, server, domainDetail.DomainName, user, password);
			return true;
		}

		private static bool HasUnsafeCharacters(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return false;
			}
			foreach (char c in name)
			{
				if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != '.')
				{
					return true;
				}
			}
			return false;
		}

		private void EncryptChildNodes(XmlNode node, XmlAttribute attr)
		{
			foreach (XmlNode xmlNode in node.ChildNodes)
			{
				xmlNode.InnerText = this.cipher.Encrypt(xmlNode.InnerText);
			}
			attr.InnerText = "Yes";
			using (XmlWriter xmlWriter = XmlWriter.Create(this.providerCatalogPath, DomainInstaller.WriterSettings))
			{
				this.providerCatalog.Save(xmlWriter);
			}
		}

		public void Dispose()
		{
			cipher.Dispose();
		}

        static DomainInstaller()
		{
			char directorySeparatorChar = Path.DirectorySeparatorChar;
			Separator = directorySeparatorChar.ToString();
			WriterSettings = new XmlWriterSettings
			{
				Indent = true
			};
		}
    }
}
