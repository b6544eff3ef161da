/*
 * Static helper for license checks and user identity. The static constructor loads a symmetric key
 * and IV from a key directory, or creates and stores them there, so Encrypt and Decrypt stay
 * compatible across runs. ComputeHash returns a SHA-256 digest as text built from a character
 * table. ResolveUser turns a provider name and token into a UserProfile: it decrypts metadata,
 * validates a JWT with JwtValidator, or downloads profile JSON. CheckLicense decrypts the license
 * file and checks the app, expiry, version and network adapter. From time to time it contacts a
 * server and rewrites the file with the reply.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Extensions;
using Valranor.Cloud.Toolkit.Query;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Configuration;
using System.Net.NetworkInformation;
using System.Net;
using System.Collections.Generic;
internal static class LicenseStore
{
    /// <summary>
    /// Both transforms are built once from the stored key and IV, and every Encrypt and Decrypt
    /// call reuses them.
    /// </summary>
    static readonly ICryptoTransform encryptor;
    static readonly ICryptoTransform decryptor;
    /// <summary>
    /// One hash instance is shared by all callers, so ComputeHash takes a lock on it for every
    /// computation.
    /// </summary>
    static readonly HashAlgorithm hsh;
    /// <summary>
    /// Indexed by each 4-bit half of a digest byte, so the table needs at least 16 entries.
    /// </summary>
    static readonly char[] hexChars;
    private static readonly DataContractJsonSerializer serializer;
    /// <summary>
    /// Path of the encrypted license file read and rewritten by CheckLicense.
    /// </summary>
    private static readonly string keysPath;
    private static readonly string serverUrl;

    static LicenseStore()
    {
        // The key directory must already exist: File.WriteAllBytes does not create missing folders
        // and throws instead, which makes the type initializer fail.
        var keysDir = DomainKeyManager.GetRootDirectory() + Module.dp<string>(613231487u) + Path.DirectorySeparatorChar.ToString();
        var keyPath = keysDir + Module.dn<string>(3475416410u);
        var ivPath = keysDir + Module.dr<string>(2472324119u);
        using (var rm = new RijndaelManaged())
        {
            // ISO10126 fills the padding with random bytes, so the last ciphertext block can
            // differ between runs for the same plaintext.
            rm.Padding = PaddingMode.ISO10126;
            // Reusing the stored key keeps data written in earlier runs decryptable. The key is
            // generated and saved only when the file is absent.
            if (File.Exists(keyPath))
            {
                rm.Key = File.ReadAllBytes(keyPath);
            }
            else
            {
                rm.GenerateKey();
                File.WriteAllBytes(keyPath, rm.Key);
            }
            if (File.Exists(ivPath))
            {
                rm.IV = File.ReadAllBytes(ivPath);
            }
            else
            {
                rm.GenerateIV();
                File.WriteAllBytes(ivPath, rm.IV);
            }
            encryptor = rm.CreateEncryptor();
            decryptor = rm.CreateDecryptor();
        }
        hsh = new SHA256CryptoServiceProvider();
        hexChars = Module.ds<char[]>(4078956069u);
        serializer = new DataContractJsonSerializer(typeof(UserProfile));
        keysPath = keysDir + Module.dp<string>(1081751984u);
        // The fallback is used only when the app setting is missing.
        serverUrl = ConfigurationManager.AppSettings[Module.dp<string>(697610452u)] ?? Module.dr<string>(2044116548u);
    }
    public static string ApiBaseUrl { get { return serverUrl; } }


    internal static MemoryStream NewMemoryStream()
    { return new MemoryStream(); }

    public static string Encrypt(string plainText)
    {
        using (var ms = NewMemoryStream())
        {
            using (var cs = LicenseStore.CreateCryptoStream(ms, LicenseStore.encryptor, CryptoStreamMode.Write))
            {
                using (var sw = LicenseStore.CreateStreamWriter(cs))
                {
                    LicenseStore.WriteText(sw, plainText);
                }
                // Read only after the writer's using block has ended: disposing the writer also
                // disposes the CryptoStream, which writes the final padded block into the
                // MemoryStream.
                byte[] encryptedBytes = LicenseStore.ToByteArray(ms);
                return LicenseStore.ToBase64String(encryptedBytes);
            }
        }

    }
    public static string Decrypt(string encryptedText)
    {
        // The input must be base64 from Encrypt. A wrong key or altered data makes the read throw
        // CryptographicException.
        byte[] encryptedBytes = LicenseStore.FromBase64String(encryptedText);

        using (var ms = LicenseStore.CreateMemoryStream(encryptedBytes))
        {
            using (var cs = LicenseStore.CreateCryptoStream(ms, LicenseStore.decryptor, CryptoStreamMode.Read))
            {
                using (var sr = LicenseStore.CreateStreamReader(cs))
                {
                    return LicenseStore.ReadToEnd(sr);
                }
            }

        }
    }
    /// <summary>
    /// Encodes the text as UTF-8 and hashes it while holding the shared hash lock. Each digest byte
    /// becomes two table characters, so a 32-byte SHA-256 digest gives 64 characters.
    /// </summary>
    public static string ComputeHash(string wrapper)
    {
        var bytes = LicenseStore.GetBytes(LicenseStore.GetUtf8Encoding(), wrapper);

        bool lockTaken = false;
        byte[] rawDigest;
        try
        {
            LicenseStore.EnterLock(hsh, ref lockTaken);
            rawDigest = LicenseStore.ComputeHashBytes(hsh, bytes);
        }
        finally
        {
            if (lockTaken)
            {
                LicenseStore.ExitLock(hsh);
            }
        }


        var chars = new char[rawDigest.Length * 2];
        for (var i = 0; i < rawDigest.Length; i++)
        {
            int val = rawDigest[i];
            // e.g. byte 0xA7 takes table entries 10 and 7.
            chars[i * 2] = LicenseStore.hexChars[val >> 4];
            chars[i * 2 + 1] = LicenseStore.hexChars[val & 0x0F];
        }

        return LicenseStore.CreateString(chars);
    }
    /// <summary>
    /// The provider is upper-cased first, so matching ignores case; a null provider throws.
    /// </summary>
    public static UserProfile ResolveUser(string provider, string token)
    {


        provider = ToUpperInvariantText(provider);

        if (StringEquals(provider, Module.dn<string>(1960065485u), StringComparison.Ordinal))
        {
            // The decrypted text is read as segments separated by '|': the username sits between
            // the first and second '|', and the id follows the second, e.g. "a|bob|42" gives
            // Username "bob" and Id "42". With a single '|' the Substring calls throw.
            var claims = DomainKeyManager.DecryptMetadata(token);
            var Pos = claims.IndexOf('|');
            var Pos2 = claims.IndexOf('|', Pos + 1);
            return new UserProfile
            {
                Name = string.Empty,
                Id = claims.Substring(Pos2 + 1),
                Username = claims.Substring(Pos + 1, Pos2 - Pos - 1)

            };
        }

        if (StringEquals(provider, Module.dq<string>(197649142u), StringComparison.Ordinal))
        {
            // The client map is loaded again and a new validator built on each call, while the key
            // cache is shared.
            var jwtValidator = new JwtValidator(DomainKeyManager.LoadRecordMap());
            Dictionary<string, object> claims;
            if (jwtValidator.TryValidate(token, out claims))
            {
                // The value of one payload claim becomes the Id; if that claim is missing the
                // indexer throws.
                string subject = ObjectToText(claims[Module.dq<string>(713496082u)]);
                return new UserProfile
                {
                    Name = string.Empty,
                    Id = subject,
                    Username = string.Empty
                };
            }
            // An invalid token raises an exception instead of returning null.
            throw new ArgumentException(Module.dn<string>(1948583788u));

        }


        string url = null;
        // The remaining providers append the raw token to a fixed base address; any other provider
        // name throws.
        if (StringEquals(provider, Module.ds<string>(3376911285u), StringComparison.Ordinal))
        { url = ConcatStrings(Module.dp<string>(3037164866u), token); }
        else if (StringEquals(provider, Module.dq<string>(3550654252u), StringComparison.Ordinal))
        { url = ConcatStrings(Module.dp<string>(96200822u), token); }
        else
        { throw new ArgumentException(Module.dp<string>(942931096u)); }

        string response = null;
        // The downloaded JSON is read through the UserProfile data contract, which handles the
        // fallback between id and sub itself.
        using (var wb = LicenseStore.CreateWebClient())
        {
            response = LicenseStore.DownloadText(wb, url);
        }
        using (var ms = LicenseStore.CreateMemoryStream(LicenseStore.GetBytes(LicenseStore.GetUtf8Encoding(), response)))
        { return (UserProfile)LicenseStore.ReadObject(LicenseStore.serializer, ms); }

    }





    /// <summary>
    /// Fields after decryption: 0 = app list, 1 = expiry, 2 = "+app=version+" entries, 3 = "+MAC+"
    /// list, 4 = last sync, 5 = server value. Returns: 1 no file, 2 fewer than six fields, 10 app
    /// not listed, 11 expired or unparsable date, 12 version too high, 13 no matching adapter, -1
    /// recent sync or offline within the grace period, 15 offline past it, 20 a non-positive server
    /// number; otherwise a value derived from the server reply.
    /// </summary>
    public static int CheckLicense(string app, int appVersion)
    {
        if (!LicenseStore.FileExists(LicenseStore.keysPath))
        {
            return 1;
        }

        string keyPath = LicenseStore.keysPath;
        bool lockTaken = false;

        string unlockKey;
        try
        {
            // The same path string is locked for the rewrite further down.
            LicenseStore.EnterLock(keyPath, ref lockTaken);

            unlockKey = LicenseStore.ReadAllTextFile(LicenseStore.keysPath);
        }
        finally
        {
            if (lockTaken)
                LicenseStore.ExitLock(keyPath);
        }


        var issued = LicenseStore.Decrypt(unlockKey).Split(new char[] { '|' });

        if (issued.Length < 6)
        {
            return 2;
        }


        // issued[0] passes if it equals a fixed value or contains "+app+" ignoring case, e.g.
        // "+Editor+Viewer+" matches app "viewer".
        string appKey = LicenseStore.ConcatObjects('+', app, '+');

        if ((!LicenseStore.StringEquals(Module.ds<string>(1025697888u), issued[0], StringComparison.Ordinal))
            && (LicenseStore.IndexOfOrdinal(issued[0], appKey, StringComparison.OrdinalIgnoreCase) < 0))
        {
            return 10;
        }

        var now = DateTime.UtcNow;

        // DateTime.TryParse uses the current culture. ToUniversalTime treats an unspecified kind
        // as local time. The parsed expiry is reused in the ping address.
        if (
            !DateTime.TryParse(issued[1], out DateTime expiry)

            ||
            (expiry = expiry.ToUniversalTime()) < now
            )
        {
            return 11;
        }
        string appEntry = string.Concat('+', app, '=');
        int Pos = issued[2].IndexOf(appEntry, StringComparison.OrdinalIgnoreCase);
        // With no entry for this app, a fixed fallback entry is searched with a case-sensitive
        // comparison.
        if (Pos < 0) { Pos = issued[2].IndexOf(appEntry = Module.dn<string>(2062796016u), StringComparison.Ordinal); }
        Pos += appEntry.Length;
        // e.g. issued[2] = "+Editor=5+Viewer=3+", app "Viewer": Pos moves past "+Viewer=" to "3",
        // Pos2 is the next '+', so appValidity = 3 and appVersion 4 returns 12.
        int Pos2 = issued[2].IndexOf('+', Pos);
        int appValidity = 0;

        // A missing closing '+' gives Pos2 = -1, which fails the Pos >= Pos2 test.
        if ((Pos >= Pos2)
            || !int.TryParse(issued[2].Substring(Pos, Pos2 - Pos), out appValidity)
            || appVersion > appValidity)
        {
            return 12;
        }



        string macAddress = null;
        string issuedMacs = issued[3];

        // Only Ethernet and Wi-Fi adapters are checked. BitConverter.ToString gives
        // "AA-BB-CC-DD-EE-FF", and wrapping it in '+' forces a whole-entry match.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var networkInterface in interfaces)
        {
            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            {
                var physicalAddress = networkInterface.GetPhysicalAddress();
                var macAddressBytes = physicalAddress.GetAddressBytes();
                string macAddressString = BitConverter.ToString(macAddressBytes);
                if (issuedMacs.IndexOf('+' + macAddressString + '+', StringComparison.OrdinalIgnoreCase) > -1)
                {
                    macAddress = macAddressString;
                    break;
                }
            }
        }
        if (macAddress == null)
        {
            return 13;
        }
        // When the parse fails, lastSync keeps DateTime.MinValue, so a later network error returns
        // 15.
        if (DateTime.TryParse(issued[4], out DateTime lastSync))
        {
            lastSync = lastSync.ToUniversalTime();

            // A sync in the past that is less than 15 days old returns -1 without contacting the
            // server.
            if (lastSync < now && lastSync > now.AddDays(-15))
            { return -1; }
        }
        // Built from a base address in the app settings plus the app, expiry, version, MAC,
        // machine name and stored server value; the variable parts are escaped.
        string pingUrl = ConfigurationManager.AppSettings[Module.dq<string>(2183580005u)] + Module.dn<string>(116505590u) + app + Module.dp<string>(3351895954u) + Uri.EscapeDataString(expiry.ToString(Module.dr<string>(1818045605u))) + Module.ds<string>(2622870077u) + appValidity.ToString() + Module.dq<string>(1464723268u) + Uri.EscapeDataString(macAddress) + Module.dr<string>(3712613762u) + Uri.EscapeDataString(Environment.MachineName) + Module.ds<string>(3726339235u) + Uri.EscapeDataString(issued[5]);
        var uriPingBuilder = new UriBuilder(pingUrl);
        PayloadCodec.ApplyConfiguredEndpoint(uriPingBuilder);

        try
        {
            using (var client = new System.Net.WebClient())
            {
                var result = client.DownloadString(uriPingBuilder.Uri);

                // An integer reply is returned without rewriting the file: 0 or less becomes 20, a
                // positive number is returned as is.
                if (int.TryParse(result, out int incr))
                {
                    if (incr <= 0)
                    {
                        return 20;
                    }

                    {
                        return incr;
                    }
                }

                // Only the sign of an ordinal string.Compare result is defined. Whatever it
                // returns moves the next sync date by incr × 15 days, and 0 leaves it at now.
                incr = string.Compare(issued[5], result, StringComparison.Ordinal);
                issued[4] = now.AddDays(incr * 15).ToString(Module.dq<string>(2178164800u));
                issued[5] = result;
                // issuedMacs now holds the whole rejoined license text, which is encrypted and
                // written back.
                issuedMacs = string.Join(Module.dq<string>(3473197355u), issued);
                unlockKey = LicenseStore.Encrypt(issuedMacs);

                bool writeLockTaken = false;
                try
                {
                    Monitor.Enter(keyPath = LicenseStore.keysPath, ref writeLockTaken);
                    File.WriteAllText(LicenseStore.keysPath, unlockKey);
                }
                finally
                {
                    if (writeLockTaken)
                        Monitor.Exit(keyPath);
                }

                // e.g. incr = -3 returns 3, so this path never returns a negative number.
                if (incr <= -1) { return -incr; }
                return incr;
            }
        }
        catch (System.Net.WebException)
        {
            // Only WebException is caught here; other errors propagate. A last-sync date in the
            // future also yields -1.
            return (lastSync < now.AddDays(-15)) ? 15 : -1;
        }
    }

    /// <summary>
    /// Each helper from here down wraps a single stream, encoding, lock, string or web call.
    /// </summary>
    internal static CryptoStream CreateCryptoStream(Stream stream, ICryptoTransform transform, CryptoStreamMode mode)
    { return new CryptoStream(stream, transform, mode); }

    internal static StreamWriter CreateStreamWriter(Stream stream)
    { return new StreamWriter(stream); }

    internal static void WriteText(TextWriter writer, string text)
    { writer.Write(text); }

    internal static void DisposeResource(IDisposable resource)
    { resource.Dispose(); }

    internal static byte[] ToByteArray(MemoryStream stream)
    { return stream.ToArray(); }

    internal static string ToBase64String(byte[] bytes)
    { return Convert.ToBase64String(bytes); }

    internal static byte[] FromBase64String(string text)
    { return Convert.FromBase64String(text); }

    internal static MemoryStream CreateMemoryStream(byte[] bytes)
    { return new MemoryStream(bytes); }

    internal static StreamReader CreateStreamReader(Stream stream)
    { return new StreamReader(stream); }

    internal static string ReadToEnd(TextReader reader)
    { return reader.ReadToEnd(); }

    internal static Encoding GetUtf8Encoding()
    { return Encoding.UTF8; }

    internal static byte[] GetBytes(Encoding encoding, string text)
    { return encoding.GetBytes(text); }

    internal static void EnterLock(object target, ref bool lockTaken)
    { Monitor.Enter(target, ref lockTaken); }

    internal static byte[] ComputeHashBytes(HashAlgorithm algorithm, byte[] bytes)
    { return algorithm.ComputeHash(bytes); }

    internal static void ExitLock(object target)
    { Monitor.Exit(target); }

    internal static string CreateString(char[] chars)
    { return new string(chars); }

    internal static string ToUpperInvariantText(string text)
    { return text.ToUpperInvariant(); }

    internal static bool StringEquals(string text, string other, StringComparison comparison)
    { return text.Equals(other, comparison); }

    internal static int IndexOfChar(string text, char value)
    { return text.IndexOf(value); }

    internal static int IndexOfCharFrom(string text, char value, int startIndex)
    { return text.IndexOf(value, startIndex); }

    internal static string SubstringFrom(string text, int startIndex)
    { return text.Substring(startIndex); }

    internal static string SubstringRange(string text, int startIndex, int length)
    { return text.Substring(startIndex, length); }

    internal static string ObjectToText(object value)
    { return value.ToString(); }

    internal static ArgumentException CreateArgumentException(string message)
    { return new ArgumentException(message); }

    internal static string ConcatStrings(string first, string second)
    { return first + second; }

    internal static WebClient CreateWebClient()
    { return new WebClient(); }

    internal static string DownloadText(WebClient client, string address)
    { return client.DownloadString(address); }

    internal static object ReadObject(XmlObjectSerializer objectSerializer, Stream stream)
    { return objectSerializer.ReadObject(stream); }

    internal static bool FileExists(string path)
    { return File.Exists(path); }

    internal static string ReadAllTextFile(string path)
    { return File.ReadAllText(path); }

    internal static string[] SplitByChars(string text, char[] separators)
    { return text.Split(separators); }

    internal static string ConcatObjects(object first, object second, object third)
    { return string.Concat(first, second, third); }

    internal static int IndexOfOrdinal(string text, string value, StringComparison comparison)
    { return text.IndexOf(value, comparison); }
}
