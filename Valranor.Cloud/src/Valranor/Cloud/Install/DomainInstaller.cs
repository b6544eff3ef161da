/*
 * Keeps per-domain configuration under one config data folder. The constructor loads two XML
 * catalogs (domains and database providers) into memory and creates a cipher. SetConnectionString
 * verifies server credentials and stores them encrypted under the provider's DefaultValues.
 * ProvisionDatabase later reads those values to create a domain's store, either by copying an XML
 * file or by running a script. CreateDomain validates the domain, provisions it, appends a Domain
 * element with an encrypted connection string and rewrites the catalog file. GetDomainInfo reads
 * an entry back and decrypts its connection string; catalog edits persist only when a method saves
 * the whole file.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Valranor.Cloud.Core;

namespace Valranor.Cloud.Install
{
    public class DomainInstaller : IDisposable
	{
		/// <summary>
		/// Only A–Z in the stored Name is folded to lower case, and the caller lowercases the
		/// queried name, so a stored "Acme" matches a query for "ACME": translate gives "acme",
		/// which equals the literal 'acme'.
		/// </summary>
		private const string DomainXPathFormat = "/Domains/Domain[translate(@Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789', 'abcdefghijklmnopqrstuvwxyz0123456789')={0}]";

		private static readonly string Separator;

		private static readonly XmlWriterSettings WriterSettings;

		/// <summary>
		/// Held in memory for the instance's lifetime; only CreateDomain writes it back to
		/// domainCatalogPath.
		/// </summary>
		private readonly XmlDocument domainCatalog;

		/// <summary>
		/// Saved to disk only through EncryptChildNodes.
		/// </summary>
		private readonly XmlDocument providerCatalog;

		private readonly string configDataPath;

		private readonly string domainCatalogPath;

		private readonly string providerCatalogPath;

		/// <summary>
		/// Owned by this instance and released in Dispose.
		/// </summary>
		private readonly RijndaelCipher cipher;

		/// <summary>
		/// An empty configDataPath throws on the index, and a missing catalog file makes Load
		/// throw. A path such as "C:\data" gains a trailing separator, so the domain catalog
		/// becomes "C:\data\CloudConfig\DomainCatalog.xml".
		/// </summary>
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

		/// <summary>
		/// Uses the same cipher instance that encrypts the catalog values.
		/// </summary>
		public string EncryptConfigValue(string plainText)
		{
			return this.cipher.Encrypt(plainText);
		}

		/// <summary>
		/// Returns false with an empty message if no template matches, or false with the
		/// TryVerifyConnection message if connecting fails. Only a verified connection leads to the
		/// credentials being written and the provider catalog being saved.
		/// </summary>
		public bool SetConnectionString(string databaseServer, string databaseAuth, string databaseUser, string databasePwd, out string message)
		{
			string providerPath;
			string defaultDatabase;
			// An exact ordinal match selects the 'dma' provider; every other auth value, including
			// null, falls to 'dmcd'.
			if ("DBAw".Equals(databaseAuth, StringComparison.Ordinal) || "WinAuthn".Equals(databaseAuth, StringComparison.Ordinal))
			{
				providerPath = "/Providers/DatabaseProvider[@Type='dma']";
				defaultDatabase = "cloud";
			}
			else
			{
				providerPath = "/Providers/DatabaseProvider[@Type='dmcd']";
				defaultDatabase = "CloudDb";
			}
			message = "";
			XmlNode templateNode = this.providerCatalog.SelectSingleNode(providerPath + "/DBAuthentication[@Value='" + databaseAuth + "']/ConnectionTemplate");
			if (templateNode == null || string.IsNullOrEmpty(templateNode.InnerText))
			{
				return false;
			}
			// The template placeholders are {0} server, {1} default database, {2} user, {3}
			// password, so the connection is tested against "cloud" or "CloudDb" rather than a
			// domain database.
			string connectionString = string.Format(templateNode.InnerText, databaseServer, defaultDatabase, databaseUser, databasePwd);
			DbSession dbSession = new DbSession(connectionString);
			if (!dbSession.TryVerifyConnection(out message))
			{
				return false;
			}
			// This node is not null here, because the template was just found beneath the same
			// path.
			XmlNode providerNode = this.providerCatalog.SelectSingleNode(providerPath);
			XmlNode defaultValuesNode = providerNode.SelectSingleNode("DefaultValues");
			if (defaultValuesNode == null)
			{
				providerNode.AppendChild(defaultValuesNode = this.providerCatalog.CreateNode(XmlNodeType.Element, "DefaultValues", null));
			}
			XmlAttribute cryptAttribute = defaultValuesNode.Attributes["Crypt"];
			if (cryptAttribute == null)
			{
				defaultValuesNode.Attributes.Append(cryptAttribute = this.providerCatalog.CreateAttribute("Crypt"));
			}
			// The values are still plain at this point; EncryptChildNodes encrypts them and sets
			// Crypt again before saving.
			cryptAttribute.Value = "Yes";
			XmlAttribute serviceAttribute = defaultValuesNode.Attributes["Service"];
			if (serviceAttribute == null)
			{
				defaultValuesNode.Attributes.Append(serviceAttribute = this.providerCatalog.CreateAttribute("Service"));
			}
			serviceAttribute.Value = databaseServer;
			XmlAttribute authAttribute = defaultValuesNode.Attributes["Auth"];
			if (authAttribute == null)
			{
				defaultValuesNode.Attributes.Append(authAttribute = this.providerCatalog.CreateAttribute("Auth"));
			}
			authAttribute.Value = databaseAuth;
			XmlNode userNode = defaultValuesNode.SelectSingleNode("User");
			if (userNode == null)
			{
				defaultValuesNode.AppendChild(userNode = this.providerCatalog.CreateNode(XmlNodeType.Element, "User", null));
			}
			userNode.InnerText = databaseUser;
			XmlNode pwdNode = defaultValuesNode.SelectSingleNode("Pwd");
			if (pwdNode == null)
			{
				defaultValuesNode.AppendChild(pwdNode = this.providerCatalog.CreateNode(XmlNodeType.Element, "Pwd", null));
			}
			pwdNode.InnerText = databasePwd;
			// Encrypts every child element of DefaultValues, including the User and Pwd just
			// written, then saves the provider catalog; the Service and Auth attributes stay
			// readable.
			this.EncryptChildNodes(defaultValuesNode, cryptAttribute);
			return true;
		}

		private bool DomainExists(string domainName)
		{
			// Uses the same lookup as GetDomainInfo. A null domainName throws here from
			// ToLowerInvariant.
			string xpath = string.Format(DomainXPathFormat, ToXPathLiteral(domainName.ToLowerInvariant()));
			return this.domainCatalog.SelectSingleNode(xpath) != null;
		}

		/// <summary>
		/// Returns null when no entry matches. DomainName, UserId, InviteCode and EmailProvider are
		/// left unset on the result.
		/// </summary>
		public DomainInfo GetDomainInfo(string domainName)
		{
			string xpath = string.Format(DomainXPathFormat, ToXPathLiteral(domainName.ToLowerInvariant()));
			XmlNode domainNode = this.domainCatalog.SelectSingleNode(xpath);
			if (domainNode != null)
			{
				DomainInfo domainInfo = new DomainInfo();
				domainInfo.EmailId = GetAttributeValue(domainNode, "Email");
				domainInfo.FullName = GetAttributeValue(domainNode, "Description");
				domainInfo.DatabaseType = GetAttributeValue(domainNode, "DatabaseType");
				domainInfo.ConnectionString = cipher.Decrypt(GetNodeValue(domainNode, "ConnectionString"));
				domainInfo.CommandPath = GetNodeValue(domainNode, "DatabaseCommands");
				// Rebuilt from the argument as passed rather than read from the stored DataFolder
				// element, so a query for "ACME" gives ".../CloudConfig/ACME/".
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

		/// <summary>
		/// XPath 1.0 has no escape character, so the value is wrapped in whichever quote it lacks.
		/// With both quotes present it is split with concat: a'b"c becomes concat('a',"'",'b"c').
		/// </summary>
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

		/// <summary>
		/// Returns null when the attribute is absent.
		/// </summary>
		private static string GetAttributeValue(XmlNode domainNode, string attributeName)
		{
			XmlAttribute xmlAttribute = domainNode.Attributes[attributeName];
			if (xmlAttribute != null)
			{
				return xmlAttribute.Value;
			}
			return null;
		}

		/// <summary>
		/// nodeName is a relative XPath, so this reads the first matching child's text, or null if
		/// there is none.
		/// </summary>
		private static string GetNodeValue(XmlNode domainNode, string nodeName)
		{
			XmlNode xmlNode = domainNode.SelectSingleNode(nodeName);
			if (xmlNode != null)
			{
				return xmlNode.InnerText;
			}
			return null;
		}

		/// <summary>
		/// Checks run in this order: duplicate name, missing DatabaseType, then provisioning or
		/// NMDB input checks. Provisioning side effects (a copied file or an executed script)
		/// happen before the catalog is saved, so a later failure leaves them in place.
		/// </summary>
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
			// This comparison is case-sensitive. Only "NMDB" uses the caller's ConnectionString
			// and CommandPath; every other type has them overwritten by ProvisionDatabase.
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
			XmlNode domainNode = this.domainCatalog.CreateNode(XmlNodeType.Element, "Domain", null);
			XmlAttribute nameAttribute = this.domainCatalog.CreateAttribute("Name");
			nameAttribute.Value = domainDetail.DomainName;
			domainNode.Attributes.Append(nameAttribute);
			XmlAttribute descriptionAttribute = this.domainCatalog.CreateAttribute("Description");
			descriptionAttribute.Value = domainDetail.FullName;
			domainNode.Attributes.Append(descriptionAttribute);
			XmlAttribute databaseTypeAttribute = this.domainCatalog.CreateAttribute("DatabaseType");
			databaseTypeAttribute.Value = domainDetail.DatabaseType;
			domainNode.Attributes.Append(databaseTypeAttribute);
			if (!string.IsNullOrEmpty(domainDetail.InviteCode))
			{
				XmlAttribute inviteCodeAttribute = this.domainCatalog.CreateAttribute("InviteCode");
				inviteCodeAttribute.Value = domainDetail.InviteCode;
				domainNode.Attributes.Append(inviteCodeAttribute);
			}
			XmlAttribute createdOnAttribute = this.domainCatalog.CreateAttribute("CreatedOn");
			// Local time as 14 digits, year first, on a 24-hour clock.
			createdOnAttribute.Value = DateTime.Now.ToString("yyyyMMddHHmmss");
			domainNode.Attributes.Append(createdOnAttribute);
			XmlAttribute emailAttribute = this.domainCatalog.CreateAttribute("Email");
			emailAttribute.Value = domainDetail.EmailId;
			domainNode.Attributes.Append(emailAttribute);
			// The attribute is written only for an empty string or "Uln" (any case), always with
			// the value "Dwd". A null provider or any other value writes no EmailProvider
			// attribute.
			if (domainDetail.EmailProvider == "" || "Uln".Equals(domainDetail.EmailProvider, StringComparison.OrdinalIgnoreCase))
			{
				XmlAttribute emailProviderAttribute = this.domainCatalog.CreateAttribute("EmailProvider");
				emailProviderAttribute.Value = "Dwd";
				domainNode.Attributes.Append(emailProviderAttribute);
			}
			XmlNode connectionStringNode = this.domainCatalog.CreateNode(XmlNodeType.Element, "ConnectionString", null);
			// Only the connection string is encrypted; DatabaseCommands and DataFolder are stored
			// as plain text.
			connectionStringNode.InnerText = this.cipher.Encrypt(domainDetail.ConnectionString);
			domainNode.AppendChild(connectionStringNode);
			XmlNode databaseCommandsNode = this.domainCatalog.CreateNode(XmlNodeType.Element, "DatabaseCommands", null);
			databaseCommandsNode.InnerText = domainDetail.CommandPath;
			domainNode.AppendChild(databaseCommandsNode);
			// Also written back onto the caller's object. For "C:\data\" and domain "acme" it
			// gives "C:\data\CloudConfig\acme\"; no directory is created here.
			domainDetail.DataFolderPath = this.configDataPath + "CloudConfig" + DomainInstaller.Separator + domainDetail.DomainName + DomainInstaller.Separator;
			XmlNode dataFolderNode = this.domainCatalog.CreateNode(XmlNodeType.Element, "DataFolder", null);
			dataFolderNode.InnerText = domainDetail.DataFolderPath;
			domainNode.AppendChild(dataFolderNode);
			// The catalog must already have a /Domains root, or AppendChild is called on null.
			XmlNode domainsNode = this.domainCatalog.SelectSingleNode("/Domains");
			domainsNode.AppendChild(domainNode);
			// Rewrites the whole catalog file with indentation.
			using (XmlWriter xmlWriter = XmlWriter.Create(this.domainCatalogPath, DomainInstaller.WriterSettings))
			{
				this.domainCatalog.Save(xmlWriter);
			}
		}

		/// <summary>
		/// Returns false when the type is unknown, the name fails the character check, or a
		/// required provider node is missing. It returns true after creating the store and setting
		/// CommandPath and ConnectionString on domainDetail.
		/// </summary>
		private bool ProvisionDatabase(DomainInfo domainDetail)
		{
			string databaseType = domainDetail.DatabaseType;
			if (databaseType.Equals("NTS"))
			{
				XmlNode templateNode = this.providerCatalog.SelectSingleNode("/Providers/ConnectionTemplate");
				if (templateNode == null || string.IsNullOrEmpty(templateNode.InnerText))
				{
					return false;
				}
				XmlNode providersDefaultDomainNode = this.providerCatalog.SelectSingleNode("/Providers/DefaultDomain");
				string providersDefaultDomain = (providersDefaultDomainNode != null) ? providersDefaultDomainNode.InnerText : "";
				string newConfigPath = this.configDataPath + "Providers" + DomainInstaller.Separator + "newConfig.xml";
				// With no DefaultDomain element the prefix is empty, so the path begins with the
				// separator alone, e.g. "\acmeConfigData.xml".
				string configDataFile = providersDefaultDomain + DomainInstaller.Separator + domainDetail.DomainName + "ConfigData.xml";
				// File.Copy without overwrite throws if the domain's file already exists.
				File.Copy(newConfigPath, configDataFile);
				domainDetail.CommandPath = this.configDataPath + "Providers" + DomainInstaller.Separator + "StoreSimple.xml";
				domainDetail.ConnectionString = string.Format(templateNode.InnerText, configDataFile);
				return true;
			}
			// This check covers only the SQL branches, where the name is placed into script text
			// and the connection string.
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
				// These relative paths use backslashes, independent of Separator.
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
			// Keyed by databaseType here, whereas SetConnectionString keys the same lookup by its
			// auth value.
			XmlNode connectionTemplateNode = this.providerCatalog.SelectSingleNode(providerPath + "/DBAuthentication[@Value='" + databaseType + "']/ConnectionTemplate");
			if (connectionTemplateNode == null || string.IsNullOrEmpty(connectionTemplateNode.InnerText))
			{
				return false;
			}
			XmlNode commandPrefixNode = this.providerCatalog.SelectSingleNode(providerPath + "/CommandPrefix");
			if (commandPrefixNode == null || string.IsNullOrEmpty(commandPrefixNode.InnerText))
			{
				return false;
			}
			XmlNode defaultValuesNode = this.providerCatalog.SelectSingleNode(providerPath + "/DefaultValues");
			if (defaultValuesNode == null)
			{
				return false;
			}
			XmlNode defaultDomainNode = this.providerCatalog.SelectSingleNode(providerPath + "/DefaultDomain");
			string defaultDomain = (defaultDomainNode != null) ? defaultDomainNode.InnerText : "";
			XmlAttribute cryptAttribute = defaultValuesNode.Attributes["Crypt"];
			// Defaults stored as plain text are encrypted and saved first, so the Decrypt calls
			// below receive values produced by this cipher.
			if (!"Yes".Equals(cryptAttribute.Value, StringComparison.OrdinalIgnoreCase))
			{
				this.EncryptChildNodes(defaultValuesNode, cryptAttribute);
			}
			string server = defaultValuesNode.Attributes["Service"].Value;
			XmlNode userNode = defaultValuesNode.SelectSingleNode("User");
			string user = (userNode != null && !string.IsNullOrEmpty(userNode.InnerText)) ? this.cipher.Decrypt(userNode.InnerText) : "";
			XmlNode pwdNode = defaultValuesNode.SelectSingleNode("Pwd");
			string password = (pwdNode != null && !string.IsNullOrEmpty(pwdNode.InnerText)) ? this.cipher.Decrypt(pwdNode.InnerText) : "";
			// Connects to the server's default database ("master" or "postgres") so that the
			// script can create the domain's database.
			string connectionString = string.Format(connectionTemplateNode.InnerText, server, defaultDatabase, user, password);
			DbSession dbSession = new DbSession(connectionString);
			dbSession.CommandTimeout = 120;
			StringBuilder stringBuilder = new StringBuilder();
			// In the CommandPrefix format, {0} is the domain name and {1} is the DefaultDomain
			// text, or "" when that element is absent.
			stringBuilder.AppendFormat(commandPrefixNode.InnerText, domainDetail.DomainName, defaultDomain);
			dbSession.ExecuteScript(stringBuilder);
			domainDetail.CommandPath = this.configDataPath + "Providers" + DomainInstaller.Separator + commandFile;
			// The same template is used again with the domain name in place of the default
			// database: server "db1" and domain "acme" put "acme" where "master" was.
			domainDetail.ConnectionString = string.Format(connectionTemplateNode.InnerText, server, domainDetail.DomainName, user, password);
			return true;
		}

		/// <summary>
		/// Null or empty counts as safe. Allowed characters are letters and digits in the
		/// char.IsLetterOrDigit sense, plus '_', '-' and '.', so "acme-01.x" passes and "acme co"
		/// fails on the space.
		/// </summary>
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

		/// <summary>
		/// Encrypts each child's text in place, marks the attribute "Yes", then rewrites the whole
		/// provider catalog file, including any other pending edits to it.
		/// </summary>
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

		/// <summary>
		/// Releases only the cipher; neither catalog is saved here.
		/// </summary>
		public void Dispose()
		{
			cipher.Dispose();
		}

        /// <summary>
        /// Builds the separator string and the indented writer settings once, before any instance
        /// uses them.
        /// </summary>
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
