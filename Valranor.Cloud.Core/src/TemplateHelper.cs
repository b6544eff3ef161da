/*
 * Renders text templates by putting record field values, ThreadScope.Items entries, configuration
 * settings and server-resolved values into placeholders. It also sends HTTP requests and converts
 * records to and from XML or JSON text. RenderTemplate makes two regex passes. The first fills
 * field placeholders through a resolver chosen by whether the record has fields and a stored copy,
 * reading from a copy whose integer flag columns are turned into booleans. The second fills
 * server-value placeholders found in the already substituted text. GetStoredRecord loads the
 * stored record, caches it in ThreadScope.Items and merges in an override record when one is held
 * there.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

/// <summary>
/// Static helper whose public methods route nearly every framework call through the small internal
/// wrappers further down.
/// </summary>
internal static class TemplateHelper
{
    /// <summary>
    /// Sends a request and returns the whole response body as text, or throws ArgumentException
    /// carrying the HTTP status and error body when the server answers with an error.
    /// </summary>
    public static string SendHttpRequest(string url, string body, string contentType, int timeoutSeconds)
    {
        HttpWebRequest request = (HttpWebRequest)CreateWebRequest(url);
        // Timeout is in milliseconds, so timeoutSeconds 30 gives 30000 ms for the whole request
        // and 60000 ms for each read or write.
        SetTimeout(request, 1000 * timeoutSeconds);
        SetReadWriteTimeout(request, 2000 * timeoutSeconds);
        // GetLength reads body.Length, so body must not be null; an empty body sends no request
        // stream at all.
        bool hasBody = GetLength(body) > 0;
        // The HTTP method depends only on whether the body is non-empty.
        SetMethod(request, hasBody ? Module.dq<string>(1369576369u) : Module.dn<string>(3745612153u));
        // The length is the UTF-8 byte count, which matches the StreamWriter's default UTF-8
        // encoding below. An empty body gives 0.
        SetContentLength(request, GetUtf8Encoding().GetByteCount(body));
        SetContentType(request, contentType);
        try
        {
            // The writer is scoped to this block, so it is disposed here. That flushes and closes
            // the request stream before GetResponse runs, which the request needs.
            if (hasBody)
            {
                using StreamWriter writer = CreateStreamWriter(GetRequestStream(request));
                WriteText(writer, body);
            }
            using WebResponse response = GetResponse(request);
            using Stream responseStream = GetResponseStream(response);
            // A missing response stream is reported as an empty string rather than an error.
            if (responseStream == null)
            {
                return string.Empty;
            }
            using StreamReader reader = CreateStreamReader(responseStream);
            return ReadAllText(reader);
        }
        catch (WebException exception)
        {
            // Only WebException is turned into ArgumentException; any other exception leaves the
            // method unchanged.
            StringBuilder message = CreateStringBuilder();
            using WebResponse errorResponse = GetExceptionResponse(exception);
            // The exception carries no response when there was no reply at all, such as on a
            // timeout. In that case the message gets neither a status line nor a body.
            HttpWebResponse httpResponse = errorResponse as HttpWebResponse;
            if (httpResponse != null)
            {
                // string.Concat formats the enum by name, so a 404 reply adds a line ending in
                // "NotFound".
                AppendLine(message, ConcatObjects(Module.dr<string>(2113580634u), GetStatusCode(httpResponse)));
            }
            using Stream errorStream = errorResponse != null ? GetResponseStream(errorResponse) : null;
            if (errorStream != null)
            {
                using StreamReader errorReader = CreateStreamReader(errorStream);
                AppendText(message, ReadAllText(errorReader));
            }
            // The message is the optional status line followed by the raw error body text.
            throw CreateArgumentException(ToText(message));
        }
    }

    /// <summary>
    /// Replaces placeholders in template with values from record. Each substituted value goes
    /// through formatter, except the empty-string fallbacks for missing scope items.
    /// </summary>
    public static string RenderTemplate(string template, Record record, ValueFormatter formatter)
    {
        // With no field placeholders the template comes back unchanged, and the server-value pass
        // is skipped too.
        MatchCollection matches = FindMatches(fieldPlaceholderRegex, template);
        if (GetMatchCount(matches) == 0)
        {
            return template;
        }
        // Duplicates are dropped, because one Replace call already rewrites every occurrence of a
        // placeholder.
        System.Collections.Generic.List<string> placeholders = new System.Collections.Generic.List<string>();
        foreach (Match match in matches)
        {
            if (!placeholders.Contains(GetCaptureValue(match)))
            {
                placeholders.Add(GetCaptureValue(match));
            }
        }
        // This placeholder is kept out of field resolution, so the field loop does not replace it.
        if (placeholders.Contains(Module.dq<string>(2272308514u)))
        {
            placeholders.Remove(Module.dn<string>(2756302693u));
        }
        StringBuilder result = CreateStringBuilderFrom(template);
        Record existingRecord = null;
        FieldValueResolver resolver;
        // With no fields every placeholder becomes an empty string. GetStoredRecord is reached
        // only when fields exist.
        if (GetFields(record) == null)
        {
            resolver = (Record currentRecord, Record storedRecord, string fieldName) =>
            {
                return string.Empty;
            };
        }
        else if ((existingRecord = GetStoredRecord(record)) == null)
        {
            resolver = ResolveCurrentField;
        }
        else
        {
            resolver = ResolveCurrentOrStoredField;
        }
        // Flag columns hold 1 or 0 as ints. After the copy they render as "True" or "False"
        // through Convert.ToString.
        Record workingRecord = CopyRecordConvertingFlags(record);
        foreach (string placeholder in placeholders)
        {
            // Both parentheses are trimmed from the ends and the first remaining character is
            // dropped, so the field name is the rest. Substring throws if nothing remains after
            // trimming.
            string fieldName = SkipChars(TrimChars(placeholder, new char[]
            {
                '(',
                ')'
            }), 1);
            string value = resolver(workingRecord, existingRecord, fieldName);
            ReplaceText(result, placeholder, formatter(value));
        }
        // A fixed replacement runs on the whole text after all field values are in.
        ReplaceText(result, Module.ds<string>(2989744383u), Module.dr<string>(2810614601u));
        // The second pass scans the substituted text, so server-value placeholders that came in
        // through field values are also found.
        matches = FindMatches(serverValueRegex, ToText(result));
        if (GetMatchCount(matches) == 0)
        {
            return ToText(result);
        }
        placeholders.Clear();
        foreach (Match serverMatch in matches)
        {
            if (!placeholders.Contains(GetCaptureValue(serverMatch)))
            {
                placeholders.Add(GetCaptureValue(serverMatch));
            }
        }
        // Each special placeholder below is taken off the list once it is handled, so it never
        // reaches RelationRules.
        if (placeholders.Contains(Module.dr<string>(1672807555u)))
        {
            object firstScopeItem;
            // The stored item is cast to string, so a non-string item throws. A missing item gives
            // an empty string that skips the formatter.
            string firstScopeValue = ThreadScope.Items.TryGetValue(Module.dn<string>(3306136972u), out firstScopeItem) ? formatter((string)firstScopeItem) : "";
            ReplaceText(result, Module.dp<string>(1114794037u), firstScopeValue);
            placeholders.Remove(Module.dr<string>(1672807555u));
        }
        if (placeholders.Contains(Module.dq<string>(3780619293u)))
        {
            object secondScopeItem;
            string secondScopeValue = ThreadScope.Items.TryGetValue(Module.dn<string>(620715452u), out secondScopeItem) ? formatter((string)secondScopeItem) : "";
            ReplaceText(result, Module.dn<string>(2793391430u), secondScopeValue);
            placeholders.Remove(Module.ds<string>(2159605940u));
        }
        if (placeholders.Contains(Module.dn<string>(3195777874u)))
        {
            // A missing setting yields null, which goes to the formatter as is.
            string settingValue = GetAppSetting(GetAppSettings(), Module.dn<string>(344325304u));
            ReplaceText(result, Module.dq<string>(1498937u), formatter(settingValue));
            placeholders.Remove(Module.dq<string>(1498937u));
        }
        if (placeholders.Contains(Module.dr<string>(3323136377u)))
        {
            // string.Concat treats a missing (null) setting as empty, so only the fixed suffix
            // remains.
            string firstSettingText = ConcatStrings(GetAppSetting(GetAppSettings(), Module.ds<string>(1412495874u)), Module.dq<string>(1588269798u));
            ReplaceText(result, Module.dr<string>(3323136377u), formatter(firstSettingText));
            placeholders.Remove(Module.ds<string>(215852041u));
        }
        if (placeholders.Contains(Module.dp<string>(245721645u)))
        {
            string secondSettingText = ConcatStrings(GetAppSetting(GetAppSettings(), Module.dq<string>(2249886071u)), Module.dn<string>(1763140103u));
            ReplaceText(result, Module.dq<string>(2104116738u), formatter(secondSettingText));
            placeholders.Remove(Module.ds<string>(2572138587u));
        }
        if (placeholders.Contains(Module.ds<string>(2696121072u)))
        {
            AddressDetails defaultAddress = DomainKeyManager.GetDefaultRecord();
            // With no default record or an empty town, the placeholder stays in the text but is
            // still removed from the list.
            if (defaultAddress != null && !IsNullOrEmptyText(defaultAddress.Town))
            {
                ReplaceText(result, Module.dq<string>(147147489u), formatter(defaultAddress.Town));
            }
            placeholders.Remove(Module.dp<string>(2552234006u));
        }
        foreach (string serverPlaceholder in placeholders)
        {
            // Every placeholder that is left is trimmed of parentheses and resolved by
            // RelationRules.
            string serverValue = RelationRules.ResolveServerValue(TrimChars(serverPlaceholder, new char[]
            {
                '(',
                ')'
            }), 2);
            ReplaceText(result, serverPlaceholder, formatter(serverValue));
        }
        ReplaceText(result, Module.ds<string>(4083067243u), Module.ds<string>(1309174901u));
        return ToText(result);
    }

    /// <summary>
    /// Returns the stored version of record, or null when it has no ID. Results, including null,
    /// are cached in ThreadScope.Items under a key built from the record ID.
    /// </summary>
    private static Record GetStoredRecord(Record record)
    {
        string recordId = GetRecordId(record);
        if (IsNullOrEmptyText(recordId))
        {
            return null;
        }
        string cacheKey = ConcatStrings(Module.dn<string>(1024009009u), recordId);
        // The cache is checked before the override. An override added after the first lookup for
        // an ID is therefore not applied to that ID.
        if (ThreadScope.Items.ContainsKey(cacheKey))
        {
            return (Record) ThreadScope.Items[cacheKey];
        }
        StringBuilder query = CreateStringBuilder();
        // The query text is built from the entity name and the ID after a character substitution
        // on the ID.
        AppendFormattedText(query, Module.dr<string>(834887178u), GetEntityName(record), ReplaceString(recordId, Module.ds<string>(2640566848u), Module.dq<string>(984135551u)));
        Record storedRecord = DataAccess.QuerySingleRecord(query, GetEntityName(record));
        // With no override record present, the query result is cached as is, even when it is null.
        if (!ThreadScope.Items.ContainsKey(Module.dr<string>(3110501270u)))
        {
            ThreadScope.Items[cacheKey] = storedRecord;
            return storedRecord;
        }
        Record overrideRecord = (Record) ThreadScope.Items[Module.dn<string>(3679667988u)];
        // When nothing is stored, the override record itself is cached and returned.
        if (storedRecord == null)
        {
            ThreadScope.Items[cacheKey] = overrideRecord;
            return overrideRecord;
        }
        // Each override field is written onto the loaded record, so override values win over
        // stored ones. The override record must have non-null Fields.
        foreach (Field field in GetFields(overrideRecord))
        {
            SetFieldValue(storedRecord, GetFieldKey(field), GetFieldValue(field), false);
        }
        ThreadScope.Items[cacheKey] = storedRecord;
        return storedRecord;
    }

    /// <summary>
    /// Five substitutions run in a fixed order. Each one sees the output of the ones before it, so
    /// changing the order can change the result.
    /// </summary>
    public static string ReplaceSpecialCharacters(string text)
    {
        return ToText(ReplaceText(ReplaceText(ReplaceText(ReplaceText(ReplaceAllText(CreateStringBuilderFrom(text), Module.dq<string>(2196175223u), Module.dr<string>(4224809165u)), Module.dq<string>(1814264021u), Module.dn<string>(3903409894u)), Module.dr<string>(1203802769u), Module.dn<string>(1957119468u)), Module.dr<string>(2966677503u), Module.dn<string>(1426395453u)), Module.dr<string>(3007257136u), Module.dn<string>(3138671760u)));
    }

    /// <summary>
    /// A DataContractJsonSerializer for string writes a quoted, escaped JSON string literal, and
    /// the bytes are decoded as UTF-8.
    /// </summary>
    public static string SerializeToJson(string value)
    {
        using MemoryStream stream = CreateMemoryStream();
        WriteObject(stringJsonSerializer, stream, value);
        return DecodeBytes(GetUtf8Encoding(), ToByteArray(stream));
    }

    public static string SerializeRecord(Record record, string format)
    {
        // The format is matched ordinal and case-sensitive against one value for XML. Any other
        // value, including one in different case, selects JSON, and a null format throws.
        XmlObjectSerializer serializer = EqualsText(format, Module.ds<string>(3965396569u), StringComparison.Ordinal) ? recordXmlSerializer : recordJsonSerializer;
        using MemoryStream stream = CreateMemoryStream();
        WriteObject(serializer, stream, record);
        return DecodeBytes(GetUtf8Encoding(), ToByteArray(stream));
    }

    public static Record DeserializeRecord(string text, string format)
    {
        XmlObjectSerializer serializer = EqualsText(format, Module.dn<string>(4213640391u), StringComparison.Ordinal) ? recordXmlSerializer : recordJsonSerializer;
        using MemoryStream stream = CreateMemoryStreamFrom(EncodeText(GetUtf8Encoding(), text));
        // The "as" cast returns null when the text describes an object other than a Record.
        return ReadObject(serializer, stream) as Record;
    }

    /// <summary>
    /// Returns a new record whose int values in the entity's known columns become booleans. A
    /// record with null Fields is returned as the same instance, not a copy.
    /// </summary>
    public static Record CopyRecordConvertingFlags(Record record)
    {
        if (GetFields(record) == null)
        {
            return record;
        }
        System.Collections.Generic.List<Field> fields = new System.Collections.Generic.List<Field>();
        System.Collections.Generic.ICollection<string> columnNames = RecordImporter.GetEntityColumnNames(GetEntityName(record));
        foreach (Field field in GetFields(record))
        {
            Field copy = CreateField();
            SetFieldKey(copy, GetFieldKey(field));
            // Keys are upper-cased with the invariant culture before the lookup. Only boxed int
            // values are converted; a long or a bool passes through unchanged.
            if (columnNames.Contains(ToUpperText(GetFieldKey(field))) && GetFieldValue(field) is int)
            {
                // Only exactly 1 becomes true: 1 gives true, while 0, 2 or -1 give false.
                AssignFieldValue(copy, (int) GetFieldValue(field) == 1);
            }
            else
            {
                AssignFieldValue(copy, GetFieldValue(field));
            }
            fields.Add(copy);
        }
        {
            // Only the entity name and fields are set on the new record. Field values are shared
            // with the source rather than cloned.
            Record result = CreateRecord();
            SetEntityName(result, GetEntityName(record));
            SetFields(result, fields.ToArray());
            return result;
        }
    }

    /// <summary>
    /// Resolver used when no stored record exists. A prefixed name has its first eight characters
    /// dropped, and the value is always read from the current record.
    /// </summary>
    private static string ResolveCurrentField(Record currentRecord, Record storedRecord, string fieldName)
    {
        if (StartsWithText(fieldName, Module.dp<string>(3939279311u), StringComparison.OrdinalIgnoreCase))
        {
            fieldName = SkipChars(fieldName, 8);
        }
        // Convert.ToString turns a null value into an empty string.
        return ConvertToString(ReadFieldValue(currentRecord, fieldName));
    }

    /// <summary>
    /// One prefix forces the current record and another forces the stored record; either prefix is
    /// eight characters removed. With no prefix the current value is used unless it is null.
    /// </summary>
    private static string ResolveCurrentOrStoredField(Record currentRecord, Record storedRecord, string fieldName)
    {
        if (StartsWithText(fieldName, Module.dn<string>(2567912991u), StringComparison.OrdinalIgnoreCase))
        {
            return ConvertToString(ReadFieldValue(currentRecord, SkipChars(fieldName, 8)));
        }
        if (StartsWithText(fieldName, Module.dn<string>(1594767778u), StringComparison.OrdinalIgnoreCase))
        {
            return ConvertToString(ReadFieldValue(storedRecord, SkipChars(fieldName, 8)));
        }
        // For example, if the current value is null and the stored value is 5, the result is "5".
        return ConvertToString(ReadFieldValue(currentRecord, fieldName) ?? ReadFieldValue(storedRecord, fieldName));
    }

    /// <summary>
    /// Filter and Join are given as known types, so members of those types inside a Record can be
    /// written and read.
    /// </summary>
    private static readonly System.Runtime.Serialization.XmlObjectSerializer recordJsonSerializer = CreateJsonSerializer(GetTypeFromHandle(typeof(Record).TypeHandle), new Type[]
    {
        GetTypeFromHandle(typeof(Filter).TypeHandle),
        GetTypeFromHandle(typeof(Join).TypeHandle)
    });
    private static readonly XmlObjectSerializer recordXmlSerializer = CreateXmlSerializer(GetTypeFromHandle(typeof(Record).TypeHandle), new Type[]
    {
        GetTypeFromHandle(typeof(Filter).TypeHandle),
        GetTypeFromHandle(typeof(Join).TypeHandle)
    });
    private static readonly DataContractJsonSerializer stringJsonSerializer = CreateJsonSerializerForType(GetTypeFromHandle(typeof(string).TypeHandle));
    /// <summary>
    /// The two patterns are compiled once with default options, so matching is case-sensitive.
    /// </summary>
    private static readonly Regex fieldPlaceholderRegex = CreateRegex(Module.dn<string>(490338977u));
    private static readonly Regex serverValueRegex = CreateRegex(Module.dr<string>(2400575422u));
    internal static WebRequest CreateWebRequest(string url)
    {
        return WebRequest.Create(url);
    }

    internal static void SetTimeout(WebRequest request, int timeout)
    {
        request.Timeout = timeout;
    }

    internal static void SetReadWriteTimeout(HttpWebRequest request, int timeout)
    {
        request.ReadWriteTimeout = timeout;
    }

    /// <summary>
    /// Throws NullReferenceException on a null string.
    /// </summary>
    internal static int GetLength(string text)
    {
        return text.Length;
    }

    internal static void SetMethod(WebRequest request, string method)
    {
        request.Method = method;
    }

    internal static void SetContentLength(WebRequest request, long length)
    {
        request.ContentLength = length;
    }

    internal static void SetContentType(WebRequest request, string contentType)
    {
        request.ContentType = contentType;
    }

    internal static Stream GetRequestStream(WebRequest request)
    {
        return request.GetRequestStream();
    }

    internal static StreamWriter CreateStreamWriter(Stream stream)
    {
        return new StreamWriter(stream);
    }

    internal static void WriteText(TextWriter writer, string text)
    {
        writer.Write(text);
    }

    internal static void DisposeResource(IDisposable resource)
    {
        resource.Dispose();
    }

    internal static WebResponse GetResponse(WebRequest request)
    {
        return request.GetResponse();
    }

    internal static Stream GetResponseStream(WebResponse response)
    {
        return response.GetResponseStream();
    }

    internal static StreamReader CreateStreamReader(Stream stream)
    {
        return new StreamReader(stream);
    }

    internal static string ReadAllText(TextReader reader)
    {
        return reader.ReadToEnd();
    }

    internal static StringBuilder CreateStringBuilder()
    {
        return new StringBuilder();
    }

    /// <summary>
    /// Null when no reply was received.
    /// </summary>
    internal static WebResponse GetExceptionResponse(WebException exception)
    {
        return exception.Response;
    }

    internal static HttpStatusCode GetStatusCode(HttpWebResponse response)
    {
        return response.StatusCode;
    }

    internal static string ConcatObjects(object first, object second)
    {
        return string.Concat(first, second);
    }

    internal static StringBuilder AppendLine(StringBuilder builder, string text)
    {
        return builder.AppendLine(text);
    }

    internal static StringBuilder AppendText(StringBuilder builder, string text)
    {
        return builder.Append(text);
    }

    /// <summary>
    /// Throws on a null value.
    /// </summary>
    internal static string ToText(object value)
    {
        return value.ToString();
    }

    internal static ArgumentException CreateArgumentException(string message)
    {
        return new ArgumentException(message);
    }

    internal static MatchCollection FindMatches(Regex regex, string input)
    {
        return regex.Matches(input);
    }

    internal static int GetMatchCount(MatchCollection matches)
    {
        return matches.Count;
    }

    internal static System.Collections.IEnumerator GetMatchEnumerator(MatchCollection matches)
    {
        return matches.GetEnumerator();
    }

    internal static object GetCurrent(System.Collections.IEnumerator enumerator)
    {
        return enumerator.Current;
    }

    internal static string GetCaptureValue(Capture capture)
    {
        return capture.Value;
    }

    internal static bool MoveNextMatch(System.Collections.IEnumerator enumerator)
    {
        return enumerator.MoveNext();
    }

    internal static StringBuilder CreateStringBuilderFrom(string text)
    {
        return new StringBuilder(text);
    }

    internal static Field[] GetFields(Record record)
    {
        return record.Fields;
    }

    internal static string TrimChars(string text, char[] trimChars)
    {
        return text.Trim(trimChars);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException when startIndex is greater than the length.
    /// </summary>
    internal static string SkipChars(string text, int startIndex)
    {
        return text.Substring(startIndex);
    }

    /// <summary>
    /// Replaces every occurrence, and throws when oldValue is empty.
    /// </summary>
    internal static StringBuilder ReplaceText(StringBuilder builder, string oldValue, string newValue)
    {
        return builder.Replace(oldValue, newValue);
    }

    internal static System.Collections.Specialized.NameValueCollection GetAppSettings()
    {
        return ConfigurationManager.AppSettings;
    }

    internal static string GetAppSetting(System.Collections.Specialized.NameValueCollection settings, string name)
    {
        // Returns null for a setting that is not defined.
        return settings[name];
    }

    internal static string ConcatStrings(string first, string second)
    {
        return string.Concat(first, second);
    }

    internal static bool IsNullOrEmptyText(string text)
    {
        return string.IsNullOrEmpty(text);
    }

    internal static string GetRecordId(Record record)
    {
        return record.GetRecordId();
    }

    internal static string GetEntityName(Record record)
    {
        return record.EntityName;
    }

    internal static string ReplaceString(string text, string oldValue, string newValue)
    {
        return text.Replace(oldValue, newValue);
    }

    internal static StringBuilder AppendFormattedText(StringBuilder builder, string format, object first, object second)
    {
        return builder.AppendFormat(format, first, second);
    }

    internal static string GetFieldKey(Field field)
    {
        return field.Key;
    }

    internal static object GetFieldValue(Field field)
    {
        return field.Value;
    }

    internal static void SetFieldValue(Record record, string fieldName, object value, bool flag)
    {
        record.SetFieldValue(fieldName, value, flag);
    }

    internal static StringBuilder ReplaceAllText(StringBuilder builder, string oldValue, string newValue)
    {
        return builder.Replace(oldValue, newValue);
    }

    internal static MemoryStream CreateMemoryStream()
    {
        return new MemoryStream();
    }

    internal static void WriteObject(XmlObjectSerializer serializer, Stream stream, object value)
    {
        serializer.WriteObject(stream, value);
    }

    internal static System.Text.Encoding GetUtf8Encoding()
    {
        return System.Text.Encoding.UTF8;
    }

    internal static byte[] ToByteArray(MemoryStream stream)
    {
        return stream.ToArray();
    }

    internal static string DecodeBytes(System.Text.Encoding encoding, byte[] bytes)
    {
        return encoding.GetString(bytes);
    }

    internal static bool EqualsText(string text, string other, StringComparison comparison)
    {
        return text.Equals(other, comparison);
    }

    internal static byte[] EncodeText(System.Text.Encoding encoding, string text)
    {
        return encoding.GetBytes(text);
    }

    internal static MemoryStream CreateMemoryStreamFrom(byte[] bytes)
    {
        return new MemoryStream(bytes);
    }

    internal static object ReadObject(XmlObjectSerializer serializer, Stream stream)
    {
        return serializer.ReadObject(stream);
    }

    internal static Field CreateField()
    {
        return new Field();
    }

    internal static void SetFieldKey(Field field, string key)
    {
        field.Key = key;
    }

    /// <summary>
    /// Uses the invariant culture, so the result does not depend on the thread's culture.
    /// </summary>
    internal static string ToUpperText(string text)
    {
        return text.ToUpperInvariant();
    }

    internal static void AssignFieldValue(Field field, object value)
    {
        field.Value = value;
    }

    internal static Record CreateRecord()
    {
        return new Record();
    }

    internal static void SetEntityName(Record record, string entityName)
    {
        record.EntityName = entityName;
    }

    internal static void SetFields(Record record, Field[] fields)
    {
        record.Fields = fields;
    }

    internal static bool StartsWithText(string text, string prefix, StringComparison comparison)
    {
        return text.StartsWith(prefix, comparison);
    }

    internal static object ReadFieldValue(Record record, string fieldName)
    {
        return record.GetFieldValue(fieldName);
    }

    /// <summary>
    /// A null value becomes an empty string, not null.
    /// </summary>
    internal static string ConvertToString(object value)
    {
        return Convert.ToString(value);
    }

    internal static Type GetTypeFromHandle(RuntimeTypeHandle handle)
    {
        return Type.GetTypeFromHandle(handle);
    }

    internal static DataContractJsonSerializer CreateJsonSerializer(Type type, IEnumerable<Type> knownTypes)
    {
        return new DataContractJsonSerializer(type, knownTypes);
    }

    internal static DataContractSerializer CreateXmlSerializer(Type type, IEnumerable<Type> knownTypes)
    {
        return new DataContractSerializer(type, knownTypes);
    }

    internal static DataContractJsonSerializer CreateJsonSerializerForType(Type type)
    {
        return new DataContractJsonSerializer(type);
    }

    internal static Regex CreateRegex(string pattern)
    {
        return new Regex(pattern);
    }

    /// <summary>
    /// The signature shared by the three field strategies RenderTemplate chooses between. The
    /// stored record may be null when only the current record is read.
    /// </summary>
    private delegate string FieldValueResolver(Record currentRecord, Record storedRecord, string fieldName);

    /// <summary>
    /// Applied to each substituted value, such as for escaping it for the template's target format.
    /// </summary>
    public delegate string ValueFormatter(string stringToEscape);
}
