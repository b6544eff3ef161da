/// <summary>
/// Reads a file of name,command lines into a case-insensitive dictionary, then resolves the set
/// list of entries into command formats and column type strings in the constructor. LoadCommands
/// must run before any GetCommand or GetTypeCommand call, because both read _commands and its
/// indexer throws KeyNotFoundException for an absent name. Type entries go through GetTypeCommand,
/// which can fill two placeholders in the stored text; every type call here passes null as its
/// second argument, so only the first placeholder is ever filled. The resolved values do not change
/// after construction and are exposed through read-only properties, alongside the whole Commands
/// dictionary.
/// </summary>
[System.Serializable]
internal class CommandLoader
{
	private const string _singleLineLength = "100";

	private const string _multipleLineLength = "2000";

	private const string _lookupLength = "36";

	/// <summary>
	/// Keyed with OrdinalIgnoreCase, so names differing only in letter case are the same key.
	/// Commands returns this instance itself, not a copy.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, string> _commands;

	private readonly string _createTableCommandFormat;

	private readonly string _createColumnCommandFormat;

	private readonly string _typeStandardSingleLine;

	private readonly string _typeStandardMultipleLine;

	private readonly string _typeStandardLookup;

	private readonly string _typeStandardWholeNumber;

	private readonly string _typeStandardFloatingNumber;

	private readonly string _typeStandardTwoOptions;

	private readonly string _typeStandardOptionSet;

	private readonly string _typeStandardDateTime;

	private readonly string _notNullColumnPrefix;

	private readonly string _dropTableCommandFormat;

	public System.Collections.Generic.Dictionary<string, string> Commands
	{
		get
		{
			return _commands;
		}
	}

	public string CreateTableCommandFormat
	{
		get
		{
			return _createTableCommandFormat;
		}
	}

	public string CreateColumnCommandFormat
	{
		get
		{
			return _createColumnCommandFormat;
		}
	}

	public string SingleLineTextType
	{
		get
		{
			return _typeStandardSingleLine;
		}
	}

	public string MultipleLineTextType
	{
		get
		{
			return _typeStandardMultipleLine;
		}
	}

	public string LookupType
	{
		get
		{
			return _typeStandardLookup;
		}
	}

	public string WholeNumberType
	{
		get
		{
			return _typeStandardWholeNumber;
		}
	}

	public string FloatingNumberType
	{
		get
		{
			return _typeStandardFloatingNumber;
		}
	}

	public string TwoOptionsType
	{
		get
		{
			return _typeStandardTwoOptions;
		}
	}

	public string OptionSetType
	{
		get
		{
			return _typeStandardOptionSet;
		}
	}

	public string DateTimeType
	{
		get
		{
			return _typeStandardDateTime;
		}
	}

	public string NotNullColumnPrefix
	{
		get
		{
			return _notNullColumnPrefix;
		}
	}

	public string DropTableCommandFormat
	{
		get
		{
			return _dropTableCommandFormat;
		}
	}

	public CommandLoader(string commandFilePath)
	{
		// The comparer has to be supplied here, before LoadCommands fills the dictionary, so that
		// every later lookup in GetCommand ignores case.
		_commands = new System.Collections.Generic.Dictionary<string, string>(GetOrdinalComparer());
		LoadCommands(commandFilePath);
		// Each lookup below throws KeyNotFoundException when the loaded file lacks that name, so
		// construction fails instead of leaving a null format.
		_createTableCommandFormat = GetCommand(Module.az<string>(1595489685u));
		_createColumnCommandFormat = GetCommand(Module.az<string>(1555539346u));
		_typeStandardSingleLine = GetTypeCommand(Module.ba<string>(1743406800u), Module.ay<string>(2595119325u), null);
		_typeStandardMultipleLine = GetTypeCommand(Module.az<string>(2659397458u), Module.az<string>(3492576852u), null);
		_typeStandardLookup = GetTypeCommand(Module.ax<string>(3914969175u), Module.ay<string>(2765714357u), null);
		_typeStandardWholeNumber = GetTypeCommand(Module.az<string>(2050677410u), null, null);
		_typeStandardFloatingNumber = GetTypeCommand(Module.ax<string>(1058423967u), null, null);
		_typeStandardTwoOptions = GetTypeCommand(Module.ax<string>(2097206164u), null, null);
		_typeStandardOptionSet = GetTypeCommand(Module.bb<string>(3462463016u), Module.ay<string>(2595119325u), null);
		_typeStandardDateTime = GetTypeCommand(Module.bb<string>(519820598u), null, null);
		_notNullColumnPrefix = GetCommand(Module.bb<string>(1344028041u));
		_dropTableCommandFormat = GetCommand(Module.az<string>(980623431u));
	}

	/// <summary>
	/// Splits each line at its first comma. Text before the comma is the name and text after it,
	/// which may contain further commas, is the command; each has double quotes trimmed from its
	/// ends. For example, the line "Alpha","one, two" finds the comma at index 7 and gives name
	/// Alpha and command one, two. Only quote characters are trimmed, so a space after the comma
	/// stays in the command and keeps its opening quote from being removed.
	/// </summary>
	private void LoadCommands(string commandFilePath)
	{
		System.IO.StreamReader	reader = OpenReader(commandFilePath);
		string	line = ReadLineText(reader);
		// The first line is skipped as a header only when it contains the given text; otherwise it
		// is parsed like any other line.
		if (line != null && ContainsText(line, Module.az<string>(1946191908u)))
		{
			line = ReadLineText(reader);
		}
		while (line != null)
		{
			int	separatorIndex = IndexOfChar(line, ',');
			// Lines with no comma, blank lines included, are skipped rather than rejected.
			if (separatorIndex < 0)
			{
				line = ReadLineText(reader);
				continue;
			}
			string	name = SubstringRange(line, 0, separatorIndex);
			name = TrimChars(name, new char[1]
			{
				'"'
			});
			string	command = SubstringFrom(line, separatorIndex + 1);
			command = TrimChars(command, new char[1]
			{
				'"'
			});
			// Add throws ArgumentException when a later line repeats an earlier name, ignoring
			// case, so a duplicate name aborts loading.
			_commands.Add(name, command);
			line = ReadLineText(reader);
		}
		CloseReader(reader);
	}

	private string GetCommand(string name)
	{
		return _commands[name];
	}

	/// <summary>
	/// Replaces every occurrence of the first placeholder with firstArgument and of the second with
	/// secondArgument. A null or empty argument leaves its placeholder untouched in the returned
	/// text.
	/// </summary>
	private string GetTypeCommand(string name, string firstArgument, string secondArgument)
	{
		string	command = GetCommand(name);
		if (!IsEmpty(firstArgument))
		{
			command = ReplaceText(command, Module.az<string>(2416253840u), firstArgument);
		}
		if (!IsEmpty(secondArgument))
		{
			command = ReplaceText(command, Module.ba<string>(1259412590u), secondArgument);
		}
		return command;
	}

	internal static System.StringComparer GetOrdinalComparer()
	{
		return System.StringComparer.OrdinalIgnoreCase;
	}

	internal static System.IO.StreamReader OpenReader(string path)
	{
		return new System.IO.StreamReader(path);
	}

	internal static string ReadLineText(System.IO.TextReader reader)
	{
		return reader.ReadLine();
	}

	internal static bool ContainsText(string text, string value)
	{
		return text.Contains(value);
	}

	internal static int IndexOfChar(string text, char value)
	{
		return text.IndexOf(value);
	}

	internal static string SubstringRange(string text, int startIndex, int length)
	{
		return text.Substring(startIndex, length);
	}

	internal static string TrimChars(string text, char[] trimChars)
	{
		return text.Trim(trimChars);
	}

	internal static string SubstringFrom(string text, int startIndex)
	{
		return text.Substring(startIndex);
	}

	internal static void CloseReader(System.IO.TextReader reader)
	{
		reader.Close();
	}

	internal static bool IsEmpty(string text)
	{
		return string.IsNullOrEmpty(text);
	}

	internal static string ReplaceText(string text, string oldValue, string newValue)
	{
		return text.Replace(oldValue, newValue);
	}
}
