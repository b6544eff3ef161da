/*
 * Validates a three-part base64url token. TryValidate decodes the header and payload JSON,
 * requires several claims, and rejects an expired token. It then picks a client configuration from
 * the claims and checks the issuer and audience against it. The signature is verified with an RSA
 * public key from a process-wide cache keyed by key-set address and key id. On a cache miss
 * ValidateWithCachedKey downloads the key set under a lock, and TryRefreshKey replaces every
 * cached key for that address. Any exception raised along the way becomes a false result instead
 * of propagating.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Valranor.Cloud.Core;
using Valranor.Cloud.Core.Serialization;
using static Valranor.Cloud.Toolkit.Extensions.ExceptionFormatter;

/// <summary>
/// Each instance holds its own client map, while the RSA key cache and its lock are static and
/// shared by all instances.
/// </summary>
internal class JwtValidator
{
    /// <summary>
    /// Maps a client id to a ContactDetails whose Email, Phone and Street are read as the expected
    /// issuer, the expected audience and the key-set address.
    /// </summary>
    private readonly Dictionary<string, ContactDetails> _configurations;
    /// <summary>
    /// Deserialized objects are cast to Dictionary&lt;string, object&gt;; a different shape throws
    /// InvalidCastException, which TryValidate turns into false.
    /// </summary>
    private readonly IInputDeserializer deserializer;

    public JwtValidator(Dictionary<string, ContactDetails> configurations)
    {
        _configurations = configurations;
        deserializer = new JsonInputDeserializer();
    }

    /// <summary>
    /// Returns true only when every check passes and the signature verifies. For empty or malformed
    /// input claims stays null, but after a later check fails it can still hold the decoded
    /// payload.
    /// </summary>
    public bool TryValidate(string token, out Dictionary<string, object> claims)
    {
        claims = null;
        try
        {
            if (string.IsNullOrEmpty(token) )
            {
                return false;
            }

            // A token needs exactly three dot-separated segments, so "a.b" and "a.b.c.d" are
            // rejected, while "a.b." passes with an empty signature segment.
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }

            var headerBase64 = parts[0];
            var payloadBase64 = parts[1];
            // Only the signature is converted to standard base64 here, because the header and
            // payload must stay exactly as sent to rebuild the signed input.
            var signatureBase64 = parts[2].Replace('-', '+').Replace('_', '/');

            // The header is decoded now but only read later, for the key id.
            var header = (Dictionary<string,object>)deserializer.Deserialize( Base64UrlDecode(headerBase64));


            claims = (Dictionary<string, object>)deserializer.Deserialize(Base64UrlDecode(payloadBase64));
            if (!claims.ContainsKey(Module.dn<string>(2607947745u)))
            {
                return false;
            }
            var issuer = claims[Module.dr<string>(3558835471u)].ToString();

            if (!claims.ContainsKey(Module.ds<string>(1091648825u)))
            {
                return false;
            }

            var aud = claims[Module.dn<string>(661657319u)];

            if (!claims.ContainsKey(Module.dq<string>(186377530u)))
            {
                return false;
            }
            // Convert.ToInt64 accepts a number or a numeric string; anything else throws and the
            // catch returns false.
            var exp = Convert.ToInt64(claims[Module.dp<string>(3369248565u)]);

            // Current time as whole seconds since the Unix epoch, on the same scale as the expiry
            // claim.
            var now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;



            // There is no clock-skew allowance: with exp = 1000 the token is already rejected at
            // now = 1000.
            if (now >= exp)
            {
                return false;
            }

            // The client is picked by a dedicated claim when present, otherwise by the audience
            // value, the first one when the audience is an array.
            string clientId = claims.ContainsKey(Module.dr<string>(657936109u)) ? claims[Module.dq<string>(444301000u)].ToString() : (!(aud is string) && aud is System.Collections.IEnumerable audValues ? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<object>(audValues)) : aud)?.ToString();

            string expectedAudience = null, jwksuri = null;
            // A client id not found in the map gives a null expected issuer, which never equals
            // the string taken from the claims.
            var expectedIssuer = LookupJwksUri(clientId, out expectedAudience, out jwksuri);
            if (issuer != expectedIssuer)
            {
                return false;
            }


            bool isAudienceValid = false;
            // A string is itself an IEnumerable of chars, so it is excluded first. An array
            // audience passes if any one non-null element matches the expected audience.
            if (!(aud is string) && aud is System.Collections.IEnumerable)
            {
                var audList = (System.Collections.IEnumerable)aud;
                foreach (var singleAud in audList)
                {
                    if (singleAud != null && singleAud.ToString() == expectedAudience)
                    {
                        isAudienceValid = true;
                        break;
                    }
                }
            }
            else
            {
                // A null audience throws NullReferenceException here, and the catch turns that
                // into false.
                if (aud.ToString() == expectedAudience)
                {
                    isAudienceValid = true;
                }
            }

            if (!isAudienceValid)
            {
                return false;
            }


            // Without a key id in the header no cached key can be chosen.
            if (!header.ContainsKey(Module.ds<string>(3587137303u)))
            {
                return false;
            }

            string kid =
 header[Module.dp<string>(3803784761u)].ToString();


            // Padding is restored before decoding, e.g. a 342-character signature gets two '=' and
            // becomes 344 characters.
            byte[] signatureBytes = Convert.FromBase64String(PadBase64(signatureBase64));

            // The verified bytes are the two original segments joined by a separator, encoded as
            // UTF-8.
            var inputData = System.Text.Encoding.UTF8.GetBytes(headerBase64 + Module.dq<string>(15097340u) + payloadBase64);

            return ValidateWithCachedKey(jwksuri, inputData, signatureBytes, kid);
        }
        catch
        {
            // Bad base64, bad JSON, missing keys, failed casts and network errors all end here as
            // a plain false.
            return false;
        }
    }

    /// <summary>
    /// Returns the registered issuer for a clientId, or null if unknown.
    /// </summary>
    private string LookupJwksUri(string clientId, out string audience, out string jwksUri)
    {
        ContactDetails config;
        // A null clientId makes TryGetValue throw ArgumentNullException; TryValidate catches it
        // and returns false.
        if (_configurations.TryGetValue(clientId, out config))
        {
            audience = config.Phone;
            jwksUri = config.Street;
            return config.Email;
        }
        audience = null;
        jwksUri = null;

        return null;
    }

    /// <summary>
    /// A static cache shared by all instances, keyed by key set address and kid together.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RSAParameters> _jwksRsaKeys = new ConcurrentDictionary<string, RSAParameters>();
    /// <summary>
    /// A single lock serializes refreshes for every key-set address and every instance.
    /// </summary>
    private static readonly object _jwksRefreshLock = CreateLockObject();

    /// <summary>
    /// Validates the JWT using a cached RSA key, or fetches and caches a new one only if needed.
    /// </summary>
    private bool ValidateWithCachedKey(string jwksUri,  byte[] jwtSignedDataBytes, byte[] signature, string kid)
    {
        RSAParameters parameters;
        // The "\n" keeps the address and the kid apart, so "uri" + "k1" and "urik" + "1" map to
        // different keys.
        string cacheKey = jwksUri + "\n" + kid;
        // A cache hit skips the lock entirely.
        if (!_jwksRsaKeys.TryGetValue(cacheKey, out parameters))
        {
            // Lock to avoid multiple refreshes
            lock (_jwksRefreshLock)
            {
                // Checked again inside the lock, because another thread may have refreshed the
                // same key set while this one waited.
                if (!_jwksRsaKeys.TryGetValue(cacheKey, out parameters))
                {
                    // A failed refresh returns false. If the kid is still absent afterwards, false
                    // is returned too, so each token with an unknown kid triggers a new download.
                    if (!TryRefreshKey(jwksUri)) { return false; }
                    if (!_jwksRsaKeys.TryGetValue(cacheKey, out parameters))
                    {
                        return false;
                    }
                }
            }
        }

        // A new provider is built for each verification from the cached public parameters.
        // VerifyData hashes the input with SHA-256 and checks the RSA signature against that hash.
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.ImportParameters(parameters);
            using (var sha256 = new SHA256CryptoServiceProvider())
            {
                return rsa.VerifyData(jwtSignedDataBytes, sha256, signature);
            }
        }
    }

    /// <summary>
    /// Fetches the JWKS and caches the public key of each entry by its kid.
    /// </summary>
    private bool TryRefreshKey(string jwksUri)
    {
        string jwksJson;
        // Download and parse errors are not caught here; they reach TryValidate's catch.
        using (var wrapper = new WebClient())
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this assignment also
            // affects every other connection the process opens later.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            jwksJson = wrapper.DownloadString(jwksUri);
        }

        var jwksDoc = (Dictionary<string, object>)deserializer.Deserialize(jwksJson);
        // A missing key-list entry throws in the indexer. A value that is present but not
        // enumerable returns false.
        var keysList = jwksDoc[Module.dq<string>(960147940u)] as System.Collections.IEnumerable;
        if (keysList == null) return false;

        var prefix = jwksUri + "\n";
        var fetchedKeys = new HashSet<string>();
        foreach (var keyObj in keysList)
        {
            // Entries that are not objects, or that have no kid, are skipped without error.
            var keyDict = keyObj as Dictionary<string, object>;
            if (keyDict != null && keyDict.ContainsKey(Module.dp<string>(3803784761u)))
            {
                string entryKid = keyDict[Module.dp<string>(3803784761u)].ToString();

                // The modulus and the exponent are base64url decoded the same way as the token
                // signature.
                byte[] modBytes = Convert.FromBase64String(PadBase64(keyDict[Module.dq<string>(1218071410u)].ToString().Replace('-', '+').Replace('_', '/')));

                byte[] expBytes = Convert.FromBase64String(PadBase64(keyDict[Module.dp<string>(3389706187u)].ToString().Replace('-', '+').Replace('_', '/')));
                var rsaParams = new RSAParameters { Modulus = modBytes, Exponent = expBytes };
                // Later entries overwrite earlier ones with the same kid. Keys no longer in the
                // key set are removed after the loop.
                _jwksRsaKeys[prefix + entryKid] = rsaParams;
                fetchedKeys.Add(prefix + entryKid);
            }
        }
        // A ConcurrentDictionary can be enumerated while entries are removed from it. The "\n" in
        // the prefix keeps address "a" from matching keys of address "ab".
        foreach (var cachedKey in _jwksRsaKeys.Keys)
        {
            if (cachedKey.StartsWith(prefix, StringComparison.Ordinal) && !fetchedKeys.Contains(cachedKey))
            {
                RSAParameters removed;
                _jwksRsaKeys.TryRemove(cachedKey, out removed);
            }
        }
        // The result is true even when no usable key was found; the caller then looks up the kid
        // itself.
        return true;
    }

    /// <summary>
    /// Decodes Base64url → JSON string (adds padding as needed).
    /// </summary>
    private string Base64UrlDecode(string input)
    {
        // e.g. "eyJ" (3 chars) gets one '=' and decodes to the bytes of "{\"".
        string s = PadBase64(input.Replace('-', '+').Replace('_', '/'));
        byte[] bytes = Convert.FromBase64String(s);

        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Adds '=' padding to a Base64url after they've been converted to Base64.
    /// </summary>
    private string PadBase64(string base64)
    {
        // Pads the length up to the next multiple of 4: 10 becomes 12, 8 stays 8. A length of 9
        // gets three '=', which FromBase64String rejects by throwing.
        return base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
    }

    /// <summary>
    /// Each internal static helper from here down wraps a single framework call; none of them adds
    /// any checks of its own.
    /// </summary>
    internal static bool IsNullOrEmptyText(string text)
    {
        return string.IsNullOrEmpty(text);
    }

    internal static string[] SplitTokens(string text, char[] separators)
    {
        return text.Split(separators);
    }

    internal static string ObjectToString(object value)
    {
        return value.ToString();
    }

    internal static long ToInt64Value(object value)
    {
        return Convert.ToInt64(value);
    }

    internal static void EnterLockTarget(object target, ref bool lockTaken)
    {
        System.Threading.Monitor.Enter(target, ref lockTaken);
    }

    internal static void ExitLockTarget(object target)
    {
        System.Threading.Monitor.Exit(target);
    }

    internal static RSACryptoServiceProvider CreateRsaProvider()
    {
        return new RSACryptoServiceProvider();
    }

    internal static void ImportRsaKey(RSA rsa, RSAParameters parameters)
    {
        rsa.ImportParameters(parameters);
    }

    internal static SHA256CryptoServiceProvider CreateSha256Provider()
    {
        return new SHA256CryptoServiceProvider();
    }

    internal static bool VerifyRsaData(RSACryptoServiceProvider rsa, byte[] data, object hashAlgorithm, byte[] signature)
    {
        return rsa.VerifyData(data, hashAlgorithm, signature);
    }

    internal static void DisposeObject(IDisposable disposable)
    {
        disposable.Dispose();
    }

    internal static WebClient CreateKeyWebClient()
    {
        return new WebClient();
    }

    internal static void SetSecurityProtocol(SecurityProtocolType protocol)
    {
        ServicePointManager.SecurityProtocol = protocol;
    }

    internal static string DownloadKeyText(WebClient client, string address)
    {
        return client.DownloadString(address);
    }

    internal static System.Collections.IEnumerator GetEnumeratorOf(System.Collections.IEnumerable items)
    {
        return items.GetEnumerator();
    }

    internal static object CurrentItem(System.Collections.IEnumerator enumerator)
    {
        return enumerator.Current;
    }

    internal static string ReplaceCharacter(string text, char oldChar, char newChar)
    {
        return text.Replace(oldChar, newChar);
    }

    internal static byte[] FromBase64Text(string text)
    {
        return Convert.FromBase64String(text);
    }

    internal static bool MoveNextItem(System.Collections.IEnumerator enumerator)
    {
        return enumerator.MoveNext();
    }

    internal static Encoding GetUtf8Decoder()
    {
        return Encoding.UTF8;
    }

    internal static string DecodeUtf8(Encoding encoding, byte[] bytes)
    {
        return encoding.GetString(bytes);
    }

    internal static int GetTextLength(string text)
    {
        return text.Length;
    }

    internal static string PadRightText(string text, int totalWidth, char paddingChar)
    {
        return text.PadRight(totalWidth, paddingChar);
    }

    /// <summary>
    /// Supplies the object behind the static refresh lock.
    /// </summary>
    internal static object CreateLockObject()
    {
        return new object();
    }
}
