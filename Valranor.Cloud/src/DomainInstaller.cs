/*
 * Sets up a domain's database and mail accounts from command text held by a CommandLoader and from
 * the details in DomainInfo and DomainGatewayInfo. Each table is created from the create-table
 * format with its placeholder replaced; columns are then added one at a time through AddColumn,
 * which fills the create-column format and can append the not-null text. InsertCommands writes the
 * loader's whole Commands dictionary through ExecuteFormatted. SeedDomainSettings builds a
 * settings dictionary, writes it the same way and then may create two mail accounts. No public
 * method calls another, so the caller sets the order of table creation, insertion and seeding.
 */
using Valranor.Cloud.Core;

[System.Serializable]
internal class DomainCoreBuilder
{
	private const string _commandTableName = "Core_DatabaseCommand";

	private const string _settingTableName = "Core_DomainSetting";

	private readonly DbSession _database;

	private readonly CommandLoader _commandLoader;

	private readonly Valranor.Cloud.Install.DomainInfo _domainInfo;

	private readonly Valranor.Cloud.Install.DomainGatewayInfo _gatewayInfo;

	public DomainCoreBuilder(DbSession database, CommandLoader commandLoader, Valranor.Cloud.Install.DomainInfo domainInfo, Valranor.Cloud.Install.DomainGatewayInfo gatewayInfo)
	{
		_database = database;
		_commandLoader = commandLoader;
		_domainInfo = domainInfo;
		_gatewayInfo = gatewayInfo;
	}

	/// <summary>
	/// The StringBuilder is a copy of the loader's format, so replacing the placeholder leaves that
	/// format intact for later tables. One required single-line column and one optional
	/// multiple-line column are then added.
	/// </summary>
	public void CreateCommandTable()
	{
		System.Text.StringBuilder	command = NewStringBuilder(_commandLoader.CreateTableCommandFormat);
		ReplaceBuilderText(command, Module.ba<string>(2407295417u), Module.ax<string>(357961422u));
		_database.ExecuteScript(command);
		AddColumn(Module.ay<string>(2252170096u), Module.az<string>(1946191908u), _commandLoader.SingleLineTextType, true);
		AddColumn(Module.ay<string>(2252170096u), Module.az<string>(3630866487u), _commandLoader.MultipleLineTextType, false);
	}

	public void InsertCommands()
	{
		_database.ExecuteFormatted(Module.bb<string>(1730065707u), Module.bb<string>(1017557798u), _commandLoader.Commands);
	}

	/// <summary>
	/// Same steps as CreateCommandTable, with its own table and column names.
	/// </summary>
	public void CreateSettingTable()
	{
		System.Text.StringBuilder	command = NewStringBuilder(_commandLoader.CreateTableCommandFormat);
		ReplaceBuilderText(command, Module.ax<string>(2195176731u), Module.bb<string>(1951078681u));
		_database.ExecuteScript(command);
		AddColumn(Module.bb<string>(1951078681u), Module.bb<string>(3847307635u), _commandLoader.SingleLineTextType, true);
		AddColumn(Module.ba<string>(172082519u), Module.ay<string>(3353514930u), _commandLoader.MultipleLineTextType, false);
	}

	/// <summary>
	/// Derives mail addresses, an encrypted password and provider names from the gateway details,
	/// stores them with the other settings in one ExecuteFormatted call, then creates mail accounts
	/// when the provider calls for it.
	/// </summary>
	public void SeedDomainSettings()
	{
		// separatorIndex is -1 when the provider name has no '+', and the substring length of 0
		// then leaves prefix empty. For abc+xyz the index is 3, so prefix is abc+, the plus
		// included.
		int	separatorIndex = IndexOfChar(_gatewayInfo.DomainEmailProvider, '+');
		string	prefix = SubstringRange(_gatewayInfo.DomainEmailProvider, 0, separatorIndex + 1);
		string	domainName = ToLowerText(_domainInfo.DomainName);
		// Both addresses are prefix, the lower-cased domain name, a middle part and
		// DomainEmailHost joined together; only the middle part differs between them.
		string	firstAddress = JoinParts(prefix, domainName, Module.ax<string>(4255543095u), _gatewayInfo.DomainEmailHost);
		string	secondAddress = JoinParts(prefix, domainName, Module.ax<string>(3124568872u), _gatewayInfo.DomainEmailHost);
		string	dataFolder = _domainInfo.DataFolderPath;
		string	keyFolderName = Module.az<string>(1340544963u);
		char	separator = System.IO.Path.DirectorySeparatorChar;
		// keyFolder ends in a separator so that RijndaelCipher can append file names to it
		// directly; the folder name is joined onto DataFolderPath with no separator added between
		// them.
		string	keyFolder = dataFolder + keyFolderName + separator;
		// The same ciphertext is stored under several settings below. The key and IV files in
		// keyFolder are created on first use, so decrypting later needs those same files and key
		// name.
		string	encryptedPassword = RijndaelCipher.EncryptWithKey(keyFolder, Module.bb<string>(3917612481u), _gatewayInfo.DomainEmailUserPassword);
		string	dataPrefix = Module.bb<string>(3788933259u) + domainName;
		bool	createAccounts = false;
		string	firstSmtpProvider = "";
		string	imapProvider = "";
		string	secondSmtpProvider = "";
		// Provider strings are filled only when a provider is named and it differs, ignoring case,
		// from the given name; otherwise all three stay empty and no accounts are created.
		if (_gatewayInfo.DomainEmailProvider.Length > 0 && !Module.ax<string>(2968379004u).Equals(_gatewayInfo.DomainEmailProvider, System.StringComparison.OrdinalIgnoreCase))
		{
			// Accounts are created only for a provider name with no '+', which is exactly the case
			// where prefix is empty.
			createAccounts = separatorIndex < 0;
			firstSmtpProvider = _gatewayInfo.DomainEmailProvider + Module.ay<string>(503814125u);
			imapProvider = _gatewayInfo.DomainEmailProvider + Module.ay<string>(409234570u);
			secondSmtpProvider = _gatewayInfo.DomainEmailProvider + Module.ba<string>(2076794091u);
		}
		// Add throws ArgumentException on a repeated key, which would abort seeding before
		// anything is written, so every key added below has to be distinct.
		System.Collections.Generic.Dictionary<string, string>	settings = new System.Collections.Generic.Dictionary<string, string>();
		settings.Add(Module.bb<string>(845097794u), _domainInfo.FullName);
		settings.Add(Module.ba<string>(142581112u), Module.ax<string>(418434991u));
		settings.Add(Module.az<string>(998939222u), firstSmtpProvider);
		settings.Add(Module.az<string>(3861226385u), _gatewayInfo.SmtpHost);
		settings.Add(Module.bb<string>(2003210792u), _gatewayInfo.SmtpPort);
		settings.Add(Module.bb<string>(1745852348u), _gatewayInfo.SmtpSsl);
		settings.Add(Module.ax<string>(2034615920u), firstAddress);
		settings.Add(Module.ba<string>(1974982149u), firstAddress);
		settings.Add(Module.ax<string>(3609775578u), encryptedPassword);
		settings.Add(Module.bb<string>(926417093u), imapProvider);
		settings.Add(Module.az<string>(965135089u), _gatewayInfo.ImapHost);
		settings.Add(Module.ay<string>(3814098550u), _gatewayInfo.ImapPort);
		settings.Add(Module.ba<string>(107093856u), _gatewayInfo.ImapSsl);
		settings.Add(Module.ay<string>(3984693582u), firstAddress);
		settings.Add(Module.bb<string>(1569813203u), firstAddress);
		settings.Add(Module.bb<string>(1376794370u), encryptedPassword);
		settings.Add(Module.az<string>(2677590422u), secondSmtpProvider);
		settings.Add(Module.ba<string>(4173371768u), _gatewayInfo.SmtpHost);
		settings.Add(Module.ax<string>(28944584u), _gatewayInfo.SmtpPort);
		settings.Add(Module.ay<string>(2679143890u), _gatewayInfo.SmtpSsl);
		settings.Add(Module.ay<string>(2716272046u), secondAddress);
		settings.Add(Module.ay<string>(1126983689u), secondAddress);
		settings.Add(Module.bb<string>(3435661922u), encryptedPassword);
		settings.Add(Module.ba<string>(661848659u), _gatewayInfo.DomainSmsProvider + Module.az<string>(405584689u));
		settings.Add(Module.bb<string>(234468013u), _gatewayInfo.SmstBaseUrl);
		settings.Add(Module.az<string>(3556866361u), dataPrefix + _gatewayInfo.SmstDataFormat);
		settings.Add(Module.ax<string>(4136003555u), Module.ba<string>(433159275u));
		settings.Add(Module.ax<string>(3678144363u), firstAddress);
		settings.Add(Module.az<string>(1543124107u), encryptedPassword);
		settings.Add(Module.bb<string>(2550694009u), _gatewayInfo.SmstSuccessResponse);
		settings.Add(Module.bb<string>(2228995954u), _gatewayInfo.DomainSmsProvider + Module.ba<string>(4078667779u));
		settings.Add(Module.ba<string>(3193411650u), _gatewayInfo.SmsrBaseUrl);
		settings.Add(Module.az<string>(3087172910u), dataPrefix + _gatewayInfo.SmsrDataFormat);
		settings.Add(Module.az<string>(1654492777u), _gatewayInfo.SmsrPhoneNumber);
		settings.Add(Module.ax<string>(2405924034u), _gatewayInfo.SmstSuccessResponse);
		settings.Add(Module.az<string>(513880256u), _gatewayInfo.DomainSmsProvider + Module.az<string>(3376167419u));
		settings.Add(Module.ay<string>(327154861u), _gatewayInfo.SmstBaseUrl);
		settings.Add(Module.ay<string>(3032833800u), dataPrefix + _gatewayInfo.SmstDataFormat + Module.bb<string>(1703818673u));
		settings.Add(Module.ba<string>(3621289011u), Module.ba<string>(1096833973u));
		settings.Add(Module.ba<string>(2113403451u), firstAddress);
		settings.Add(Module.ax<string>(1517553164u), encryptedPassword);
		settings.Add(Module.az<string>(3385386728u), _gatewayInfo.SmstSuccessResponse);
		// These remaining entries are stored with empty values rather than left out.
		settings.Add(Module.ax<string>(2662201144u), "");
		settings.Add(Module.az<string>(2813543916u), "");
		settings.Add(Module.az<string>(3388459831u), "");
		settings.Add(Module.ax<string>(2446945305u), "");
		settings.Add(Module.ax<string>(3348989932u), "");
		settings.Add(Module.bb<string>(2234322202u), "");
		settings.Add(Module.ax<string>(3362663689u), "");
		settings.Add(Module.ay<string>(2029586851u), "");
		settings.Add(Module.ba<string>(3684727732u), "");
		settings.Add(Module.ay<string>(1291514489u), "");
		settings.Add(Module.ay<string>(3997193428u), "");
		settings.Add(Module.ay<string>(1139483535u), "");
		settings.Add(Module.bb<string>(578472004u), "");
		settings.Add(Module.ba<string>(41891274u), "");
		settings.Add(Module.ba<string>(3714229139u), "");
		settings.Add(Module.ay<string>(1517801755u), "");
		// Settings are written before any account exists, so a failure in CreateMailAccounts
		// leaves the settings already in place.
		_database.ExecuteFormatted(Module.bb<string>(1350547336u), Module.ba<string>(172082519u), settings);
		if (createAccounts)
		{
			CreateMailAccounts(domainName);
		}
	}

	/// <summary>
	/// Takes the folder two levels above the last component of DataFolderPath and looks for the
	/// provider in a subfolder there. With DataFolderPath /srv/app/data/dom/ and '/' as separator,
	/// the first search starts at 16 and finds index 13, the second starts at 12 and finds 8, so
	/// baseFolder is /srv/app/.
	/// </summary>
	private void CreateMailAccounts(string accountPrefix)
	{
		int	separatorIndex = LastIndexOfChar(_domainInfo.DataFolderPath, System.IO.Path.DirectorySeparatorChar, GetLength(_domainInfo.DataFolderPath) - 2);
		separatorIndex = LastIndexOfChar(_domainInfo.DataFolderPath, System.IO.Path.DirectorySeparatorChar, separatorIndex - 1);
		string	baseFolder = SubstringRange(_domainInfo.DataFolderPath, 0, separatorIndex + 1);
		string	providerFolderName = Module.ay<string>(2066715007u);
		char	separator = System.IO.Path.DirectorySeparatorChar;
		string	providerFolder = baseFolder + providerFolderName + separator;
		Valranor.Cloud.Net.Providers.MailProvider.IMailProvider	provider = Valranor.Cloud.Net.Providers.MailProvider.MailProviderFactory.GetProvider(_gatewayInfo.DomainEmailProvider, providerFolder);
		try
		{
			// Both accounts are created only when Connect returns true; a false return skips them
			// without an error, and the finally block disposes the provider either way.
			if (provider.Connect(_gatewayInfo.DomainEmailHost, _gatewayInfo.DomainEmailAdminId, _gatewayInfo.DomainEmailAdminPassword, _gatewayInfo.DomainEmailProviderData))
			{
				// The two accounts share the user password and differ only in the suffix appended
				// to accountPrefix, which is the lower-cased domain name.
				provider.CreateAccount(accountPrefix + Module.ba<string>(1223711415u), _gatewayInfo.DomainEmailUserPassword, _domainInfo.DomainName, Module.ax<string>(2744243686u));
				provider.CreateAccount(accountPrefix + Module.ba<string>(2994223673u), _gatewayInfo.DomainEmailUserPassword, _domainInfo.DomainName, Module.ay<string>(3088526034u));
			}
		}
		finally
		{
			if (provider != null)
			{
				((System.IDisposable)provider).Dispose();
			}
		}
	}

	/// <summary>
	/// Fills the table, column and type placeholders in a copy of the column format. For a required
	/// column it appends another text and then NotNullColumnPrefix to the end of the command before
	/// running it.
	/// </summary>
	private void AddColumn(string tableName, string columnName, string columnType, bool notNull)
	{
		System.Text.StringBuilder	command = NewStringBuilder(_commandLoader.CreateColumnCommandFormat);
		ReplaceBuilderText(command, Module.ay<string>(1601640629u), tableName);
		ReplaceBuilderText(command, Module.ax<string>(724898593u), columnName);
		ReplaceBuilderText(command, Module.ax<string>(495968997u), columnType);
		if (notNull)
		{
			AppendText(command, Module.ay<string>(41657031u));
			AppendText(command, _commandLoader.NotNullColumnPrefix);
		}
		_database.ExecuteScript(command);
	}

	internal static System.Text.StringBuilder NewStringBuilder(string text)
	{
		return new System.Text.StringBuilder(text);
	}

	/// <summary>
	/// StringBuilder.Replace changes the builder in place and returns the same builder, so callers
	/// can ignore the return value.
	/// </summary>
	internal static System.Text.StringBuilder ReplaceBuilderText(System.Text.StringBuilder builder, string oldValue, string newValue)
	{
		return builder.Replace(oldValue, newValue);
	}

	internal static int IndexOfChar(string text, char value)
	{
		return text.IndexOf(value);
	}

	internal static string SubstringRange(string text, int startIndex, int length)
	{
		return text.Substring(startIndex, length);
	}

	internal static string ToLowerText(string text)
	{
		return text.ToLowerInvariant();
	}

	internal static string JoinParts(string first, string second, string third, string fourth)
	{
		return first + second + third + fourth;
	}

	internal static int GetLength(string text)
	{
		return text.Length;
	}

	/// <summary>
	/// Searches backward from startIndex and throws ArgumentOutOfRangeException when startIndex
	/// lies outside the string.
	/// </summary>
	internal static int LastIndexOfChar(string text, char value, int startIndex)
	{
		return text.LastIndexOf(value, startIndex);
	}

	internal static System.Text.StringBuilder AppendText(System.Text.StringBuilder builder, string text)
	{
		return builder.Append(text);
	}
}
