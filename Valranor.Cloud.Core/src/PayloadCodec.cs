using System;
using System.Configuration;
using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// Carries file bytes in and out of records, and points addresses at the platform's own host
/// (the Valranor.Cloud.Domain setting, host[:port]).
/// </summary>
internal static class PayloadCodec
{
    private const string DataKey = "data";

    /// <summary>
    /// The bytes travel as they are; the serializer of the caller's transport encodes them.
    /// </summary>
    public static object WritePayloadBytes(byte[] bytes, Record data)
    {
        return bytes;
    }

    /// <summary>
    /// Reads the field (data, unless another is named) as bytes and leaves the bytes in it: a JSON client sends them as an
    /// array of numbers or as Base64 text.
    /// </summary>
    public static byte[] ReadPayloadBytes(Record data, string key = DataKey)
    {
        var value = data.GetFieldValue(key);
        byte[] bytes;
        if (value is byte[] raw)
        {
            bytes = raw;
        }
        else if (value is object[] numbers)
        {
            bytes = Array.ConvertAll(numbers, Convert.ToByte);
        }
        else if (value is string text)
        {
            bytes = Convert.FromBase64String(text);
        }
        else
        {
            return null;
        }

        data.SetFieldValue(key, bytes, false);
        return bytes;
    }

    public static bool IsConfiguredHost(Uri uri)
    {
        var host = ConfigurationManager.AppSettings["Valranor.Cloud.Domain"];
        return !string.IsNullOrEmpty(host) && string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase);
    }

    public static void ApplyConfiguredEndpoint(UriBuilder builder)
    {
        var host = ConfigurationManager.AppSettings["Valranor.Cloud.Domain"];
        if (string.IsNullOrEmpty(host))
        {
            return;
        }

        var configured = new Uri(builder.Scheme + "://" + host);
        builder.Host = configured.Host;
        builder.Port = configured.Port;
    }
}
