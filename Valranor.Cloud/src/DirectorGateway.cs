/*
 * Builds Record objects, each an entity name plus an array of key/value Field entries, and sends
 * them through one ActionDirector shared by the whole class. Each builder method ends in
 * SendDirective, which calls Direct with the caller's domain, action and record, then calls
 * FinalizeRequest and returns the raw reply. Callers convert that reply with as casts, so an
 * unexpected reply type gives null rather than an exception. RunMainInstall is the only sender
 * that goes straight to MainInstall and makes no FinalizeRequest call.
 */
using Valranor.Cloud.Core;

internal static class DirectorGateway
{
	private const string _localAddress = "127.0.0.1";

	/// <summary>
	/// Built once by CreateDirector in the static initializer and reused by every method here.
	/// </summary>
	private static readonly Valranor.Cloud.Core.ActionDirector _director = CreateDirector();

	/// <summary>
	/// Sends six fields in fixed order: a translation that LookupTable finds for name, the name,
	/// the two values, the number boxed as an int, and LookupTable.PrimaryValue. Returns the reply
	/// as a string, or null when the reply is not a string.
	/// </summary>
	public static string RegisterAccount(string domain, string name, string firstValue, string secondValue, int number)
	{
		Valranor.Cloud.Toolkit.Data.Record	record = NewRecord();
		SetEntityName(record, Module.bb<string>(3672461537u));
		Valranor.Cloud.Toolkit.Data.Field	translationField = CreateField(Module.ba<string>(532085252u), LookupTable.FindTranslation(Module.bb<string>(575808880u), name));
		Valranor.Cloud.Toolkit.Data.Field	nameField = CreateField(Module.ay<string>(147578313u), name);
		Valranor.Cloud.Toolkit.Data.Field	firstField = CreateField(Module.bb<string>(3589949191u), firstValue);
		Valranor.Cloud.Toolkit.Data.Field	secondField = CreateField(Module.ay<string>(718573973u), secondValue);
		Valranor.Cloud.Toolkit.Data.Field	numberField = CreateField(Module.ba<string>(2205221475u), number);
		Valranor.Cloud.Toolkit.Data.Field	primaryField = CreateField(Module.ba<string>(3077169883u), LookupTable.PrimaryValue);
		SetFields(record, new Valranor.Cloud.Toolkit.Data.Field[6]
		{
			translationField,
			nameField,
			firstField,
			secondField,
			numberField,
			primaryField
		});
		return SendDirective(domain, Module.ax<string>(730253799u), record) as string;
	}

	/// <summary>
	/// Value is typed object, so numbers such as number and order are boxed and keep their numeric
	/// type instead of being turned into text.
	/// </summary>
	public static Valranor.Cloud.Toolkit.Data.Field CreateField(string key, object value)
	{
		Valranor.Cloud.Toolkit.Data.Field	field = NewField();
		SetKey(field, key);
		SetValue(field, value);
		return field;
	}

	public static string RunMainInstall(string domain, string value)
	{
		return InvokeMainInstall(_director, domain, value, Module.ax<string>(391087477u));
	}

	/// <summary>
	/// The reply is held in a local so it can still be returned after FinalizeRequest has run.
	/// </summary>
	public static object SendDirective(string domain, string action, Valranor.Cloud.Toolkit.Data.Record record)
	{
		object	result = InvokeDirect(_director, domain, Module.az<string>(2130332434u), action, record);
		InvokeFinalize(_director);
		return result;
	}

	/// <summary>
	/// Builds nine base fields, the last holding the current order, then adds extra fields for
	/// three particular column names matched ignoring case; any other name sends only the base
	/// fields. order is passed by ref and raised by one on each call, so a caller starting at 5
	/// sends 5 in this record and sees 6 afterwards, ready for the next column.
	/// </summary>
	public static string AddColumnRecord(string domain, string name, string firstValue, string secondValue, string thirdValue, string fourthValue, string ownerName, ref int order)
	{
		System.Collections.Generic.List<Valranor.Cloud.Toolkit.Data.Field>	fieldList = new System.Collections.Generic.List<Valranor.Cloud.Toolkit.Data.Field>();
		fieldList.Add(CreateField(Module.ba<string>(4204423117u), LookupTable.FindTranslation(Module.bb<string>(189771214u), name, ownerName)));
		fieldList.Add(CreateField(Module.ba<string>(4254554117u), name));
		fieldList.Add(CreateField(Module.ay<string>(1453128005u), firstValue));
		fieldList.Add(CreateField(Module.bb<string>(277055748u), secondValue));
		fieldList.Add(CreateField(Module.bb<string>(2594474791u), thirdValue));
		fieldList.Add(CreateField(Module.bb<string>(977633187u), fourthValue));
		fieldList.Add(CreateField(Module.ay<string>(3045934692u), ownerName));
		fieldList.Add(CreateField(Module.ba<string>(3077169883u), LookupTable.PrimaryValue));
		fieldList.Add(CreateField(Module.ba<string>(24575484u), order));
		System.Collections.Generic.List<Valranor.Cloud.Toolkit.Data.Field>	fields = fieldList;
		// The order field has already captured the old value, so the record carries the value from
		// before this increment.
		order = order + 1;
		// The branches exclude each other, so a name gets three, two, one or no extra fields, and
		// only the first match counts.
		if (IsSameText(name, Module.ba<string>(3500611337u), System.StringComparison.OrdinalIgnoreCase))
		{
			fields.Add(CreateField(Module.az<string>(1266667664u), Module.ba<string>(217777612u)));
			fields.Add(CreateField(Module.ay<string>(1710293504u), Module.bb<string>(2719574872u)));
			fields.Add(CreateField(Module.ax<string>(4167298677u), Module.ax<string>(798622584u)));
		}
		else if (IsSameText(name, Module.ax<string>(3193784327u), System.StringComparison.OrdinalIgnoreCase))
		{
			fields.Add(CreateField(Module.az<string>(4128954827u), Module.az<string>(3049927193u)));
			fields.Add(CreateField(Module.ax<string>(4167298677u), Module.bb<string>(1432782652u)));
		}
		else if (IsSameText(name, Module.ay<string>(1434563927u), System.StringComparison.OrdinalIgnoreCase))
		{
			fields.Add(CreateField(Module.ba<string>(515891566u), Module.az<string>(3919983823u)));
		}
		Valranor.Cloud.Toolkit.Data.Record	record = NewRecord();
		SetEntityName(record, Module.ay<string>(3937797173u));
		SetFields(record, fields.ToArray());
		return SendDirective(domain, Module.ba<string>(2517979173u), record) as string;
	}

	/// <summary>
	/// The third field is added only when optionalValue is not null; an empty string still adds it.
	/// Unlike the other senders, this one returns the reply object without any cast.
	/// </summary>
	public static object SaveOptionalRecord(string domain, string name, string optionalValue)
	{
		System.Collections.Generic.List<Valranor.Cloud.Toolkit.Data.Field>	fieldList = new System.Collections.Generic.List<Valranor.Cloud.Toolkit.Data.Field>();
		fieldList.Add(CreateField(Module.ax<string>(1342048591u), name));
		fieldList.Add(CreateField(Module.ay<string>(1823437137u), Module.az<string>(3926130029u)));
		System.Collections.Generic.List<Valranor.Cloud.Toolkit.Data.Field>	fields = fieldList;
		if (optionalValue != null)
		{
			fields.Add(CreateField(Module.ax<string>(3049998211u), optionalValue));
		}
		Valranor.Cloud.Toolkit.Data.Record	record = NewRecord();
		SetEntityName(record, Module.bb<string>(3092211991u));
		SetFields(record, fields.ToArray());
		return SendDirective(domain, Module.az<string>(836310417u), record);
	}

	/// <summary>
	/// Sends the columns field alone, or followed by the filter field when filter is not null, so a
	/// null filter sends no filter key at all. The reply is cast to a Record array, and any other
	/// reply gives null.
	/// </summary>
	public static Valranor.Cloud.Toolkit.Data.Record[] QueryRecords(string domain, string entityName, string columns, Valranor.Cloud.Toolkit.Query.Filter filter)
	{
		Valranor.Cloud.Toolkit.Data.Record	record = NewRecord();
		SetEntityName(record, entityName);
		Valranor.Cloud.Toolkit.Data.Field	columnField = NewField();
		SetKey(columnField, Module.ba<string>(2323227103u));
		SetValue(columnField, columns);
		if (filter != null)
		{
			Valranor.Cloud.Toolkit.Data.Field	filterField = NewField();
			SetKey(filterField, Module.ay<string>(1415999849u));
			SetValue(filterField, filter);
			SetFields(record, new Valranor.Cloud.Toolkit.Data.Field[2]
			{
				columnField,
				filterField
			});
		}
		else
		{
			SetFields(record, new Valranor.Cloud.Toolkit.Data.Field[1]
			{
				columnField
			});
		}
		return SendDirective(domain, Module.ax<string>(904488367u), record) as Valranor.Cloud.Toolkit.Data.Record[];
	}

	/// <summary>
	/// The key field's name is entityName with a suffix appended, so it changes with the entity;
	/// recordKey is its value. Returns null when the reply is not a single Record.
	/// </summary>
	public static Valranor.Cloud.Toolkit.Data.Record QueryRecord(string domain, string entityName, string columns, string recordKey)
	{
		Valranor.Cloud.Toolkit.Data.Record	record = NewRecord();
		SetEntityName(record, entityName);
		Valranor.Cloud.Toolkit.Data.Field	keyField = NewField();
		SetKey(keyField, ConcatStrings(entityName, Module.az<string>(414803998u)));
		SetValue(keyField, recordKey);
		Valranor.Cloud.Toolkit.Data.Field	columnField = NewField();
		SetKey(columnField, Module.bb<string>(3959007169u));
		SetValue(columnField, columns);
		SetFields(record, new Valranor.Cloud.Toolkit.Data.Field[2]
		{
			keyField,
			columnField
		});
		return SendDirective(domain, Module.ax<string>(1799907783u), record) as Valranor.Cloud.Toolkit.Data.Record;
	}

	internal static Valranor.Cloud.Toolkit.Data.Record NewRecord()
	{
		return new Valranor.Cloud.Toolkit.Data.Record();
	}

	internal static void SetEntityName(Valranor.Cloud.Toolkit.Data.Record record, string entityName)
	{
		record.EntityName = entityName;
	}

	internal static void SetFields(Valranor.Cloud.Toolkit.Data.Record record, Valranor.Cloud.Toolkit.Data.Field[] fields)
	{
		record.Fields = fields;
	}

	internal static Valranor.Cloud.Toolkit.Data.Field NewField()
	{
		return new Valranor.Cloud.Toolkit.Data.Field();
	}

	internal static void SetKey(Valranor.Cloud.Toolkit.Data.Field field, string key)
	{
		field.Key = key;
	}

	internal static void SetValue(Valranor.Cloud.Toolkit.Data.Field field, object value)
	{
		field.Value = value;
	}

	internal static string InvokeMainInstall(Valranor.Cloud.Core.ActionDirector director, string domain, string value, string mode)
	{
		return director.MainInstall(domain, value, mode);
	}

	internal static object InvokeDirect(Valranor.Cloud.Core.ActionDirector director, string domain, string target, string action, Valranor.Cloud.Toolkit.Data.Record record)
	{
		return director.Direct(domain, target, action, record);
	}

	internal static void InvokeFinalize(Valranor.Cloud.Core.ActionDirector director)
	{
		director.FinalizeRequest();
	}

	/// <summary>
	/// Equals is called on text, so a null text throws NullReferenceException rather than comparing
	/// false.
	/// </summary>
	internal static bool IsSameText(string text, string value, System.StringComparison comparison)
	{
		return text.Equals(value, comparison);
	}

	internal static string ConcatStrings(string first, string second)
	{
		return first + second;
	}

	internal static Valranor.Cloud.Core.ActionDirector CreateDirector()
	{
		return new Valranor.Cloud.Core.ActionDirector();
	}
}
