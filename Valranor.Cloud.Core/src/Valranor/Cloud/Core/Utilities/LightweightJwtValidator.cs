/*
 * Checks a JSON Web Token by splitting it into its three dot-separated parts, decoding the header
 * and payload, and testing the audience, issuer and expiry claims before verifying an RSA SHA-256
 * signature. The key for the signature is looked up by the header's key ID in a static cache
 * shared by all instances. On a cache miss the key set is downloaded from the configured JWKS
 * address under a lock, and the lookup is repeated. Any exception raised along the way makes
 * validation return false.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using Valranor.Cloud.Toolkit.Compatibility;

namespace Valranor.Cloud.Core.Utilities
{
    public class LightweightJwtValidator
    {
        private readonly string _teamsInstanceUrl;
        private readonly string _tenantId;
        /// <summary>
        /// Set from the constructor's tenantId argument and compared against the "iss" claim.
        /// </summary>
        private readonly string _clientId;
        private readonly string _jwksUri;
        private readonly JavaScriptSerializer _serializer;

        // Statische cache voor de RSA-sleutels
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, RSAParameters> _publicKeys = new System.Collections.Concurrent.ConcurrentDictionary<string, RSAParameters>();
        /// <summary>
        /// Serialises key downloads so that concurrent cache misses trigger only one download at a
        /// time.
        /// </summary>
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// A trailing slash is appended when missing, so the normalised URL, the derived host and
        /// the default JWKS address all build on the same form.
        /// </summary>
        public LightweightJwtValidator(string teamsInstanceUrl, string tenantId, string jwksUri)
        {
            _teamsInstanceUrl = teamsInstanceUrl.EndsWith("/") ? teamsInstanceUrl : teamsInstanceUrl + "/";
            _tenantId = _teamsInstanceUrl.Replace("https://", "").TrimEnd('/');
            _clientId = tenantId;
            // Als er geen expliciete JWKS url is meegegeven, gebruik de fallback logica:
            _jwksUri = string.IsNullOrEmpty(jwksUri) ? _teamsInstanceUrl + ".well-known/jwks/" : jwksUri;

            _serializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// Returns true only when every check passes. Claims keeps the parsed payload even if a
        /// later check fails, and stays null if parsing fails.
        /// </summary>
        public bool ValidateToken(string rawToken, out Dictionary<string, object> claims)
        {
            claims = null;
            try
            {
                if (string.IsNullOrEmpty(rawToken)) return false;

                string[] tokenParts = rawToken.Split('.');
                if (tokenParts.Length != 3)
                    return false;

                string encodedHeader = tokenParts[0];
                string encodedPayload = tokenParts[1];
                string encodedSignature = tokenParts[2];
                string headerJson = Base64UrlDecode(encodedHeader);
                string payloadJson = Base64UrlDecode(encodedPayload);

                // Parse payload to check basic claims
                var header = (Dictionary<string, object>)_serializer.DeserializeObject(headerJson);
                // A payload that is valid JSON but not an object makes this cast throw, which the
                // catch below turns into false.
                claims = (Dictionary<string, object>)_serializer.DeserializeObject(payloadJson);
                // Check Audience (aud) - Het moet onze instance URL of host zijn
                if (!claims.ContainsKey("aud")) return false;
                string aud = claims["aud"].ToString();
                // The audience must equal either the slash-terminated URL or the bare host
                // exactly. Any other form, such as the URL without its slash, is rejected.
                if (aud != _teamsInstanceUrl && aud != _tenantId) return false;

                // Check Issuer (iss) - Moet overeenkomen met de ClientId
                if (!claims.ContainsKey("iss") || claims["iss"] == null)
                    return false;

                object issuerObj = claims["iss"];
                bool issuerValid = false;

                // The issuer may be a single value or an array. For an array, one matching element
                // is enough.
                if (issuerObj is string)
                {
                    issuerValid = issuerObj.ToString() == _clientId;
                }
                else if (issuerObj is System.Collections.IEnumerable enumerable)
                {
                    foreach (var iss in enumerable)
                    {
                        if (iss != null && iss.ToString() == _clientId)
                        {
                            issuerValid = true;
                            break;
                        }
                    }
                }
                else
                {
                    if (issuerObj.ToString() == _clientId)
                    {
                        issuerValid = true;
                    }
                }

                if (!issuerValid) return false;

                // Check Expiration (exp)
                if (claims.ContainsKey("exp"))
                {
                    long expTime = Convert.ToInt64(claims["exp"]);
                    // Whole seconds since the Unix epoch. With exp 1000, a current time of 1000 is
                    // already rejected because the comparison is >=.
                    long currentTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    if (currentTime >= expTime) return false; // Token is expired
                }
                else
                {
                    return false; // No expiration claim
                }

                // Get Key ID from header
                if (!header.ContainsKey("kid")) return false;
                string kid = header["kid"].ToString();

                // Validate Signature met RSA SHA256
                byte[] dataToSign = Encoding.UTF8.GetBytes(encodedHeader + "." + encodedPayload);
                // The signature uses the same base64url mapping and padding as Base64UrlDecode,
                // but it is kept as raw bytes.
                byte[] signature = Convert.FromBase64String(Base64Pad(encodedSignature.Replace('-', '+').Replace('_', '/')));

                return VerifySignature(dataToSign, signature, kid);
            }
            catch
            {
                // Foutafhandeling bij een invalide token.
                return false;
            }
        }

        /// <summary>
        /// Checks the cache without locking first, then checks again inside the lock, so a thread
        /// that waited does not download keys another thread already stored.
        /// </summary>
        private bool VerifySignature(byte[] data, byte[] signature, string kid)
        {
            RSAParameters rsaParams;
            if (!_publicKeys.TryGetValue(kid, out rsaParams))
            {
                bool lockTaken = false;
                try
                {
                    System.Threading.Monitor.Enter(_syncRoot, ref lockTaken);
                    if (!_publicKeys.TryGetValue(kid, out rsaParams))
                    {
                        // A key ID that is still unknown after a fresh download fails validation.
                        // Download errors propagate to ValidateToken's catch after the finally
                        // block releases the lock.
                        DownloadPublicKeys();
                        if (!_publicKeys.TryGetValue(kid, out rsaParams))
                        {
                            return false;
                        }
                    }
                }
                finally
                {
                    if (lockTaken) System.Threading.Monitor.Exit(_syncRoot);
                }
            }

            // Only the modulus and exponent are imported, which is enough to verify the signature.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(rsaParams);
                using (var sha256 = new SHA256CryptoServiceProvider())
                {
                    return rsa.VerifyData(data, sha256, signature);
                }
            }
        }

        /// <summary>
        /// Reads the JWKS document and stores each key that has a "kid" entry, keyed by that ID.
        /// </summary>
        private void DownloadPublicKeys()
        {
            string jwks;
            using (var client = new System.Net.WebClient())
            {
                // Forceer TLS 1.2
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                jwks = client.DownloadString(_jwksUri);
            }

            var root = (Dictionary<string, object>)_serializer.DeserializeObject(jwks);
            // A missing "keys" entry throws. A "keys" value that is not a list simply leaves the
            // cache unchanged.
            var keys = root["keys"] as System.Collections.IEnumerable;
            if (keys == null) return;

            foreach (var keyObj in keys)
            {
                var key = keyObj as Dictionary<string, object>;
                if (key != null && key.ContainsKey("kid"))
                {
                    string kid = key["kid"].ToString();
                    // Keys without "e" or "n" throw, which aborts the rest of the loop.
                    byte[] exponent = Convert.FromBase64String(Base64Pad(key["e"].ToString().Replace('-', '+').Replace('_', '/')));
                    byte[] modulus = Convert.FromBase64String(Base64Pad(key["n"].ToString().Replace('-', '+').Replace('_', '/')));

                    var rsaParams = new RSAParameters
                    {
                        Modulus = modulus,
                        Exponent = exponent
                    };

                    // An existing entry with the same ID is overwritten. Entries are never
                    // removed.
                    _publicKeys[kid] = rsaParams;
                }
            }
        }

        /// <summary>
        /// Turns base64url into standard base64 and pads it, then decodes the bytes as UTF-8 text.
        /// </summary>
        private string Base64UrlDecode(string input)
        {
            string base64 = Base64Pad(input.Replace('-', '+').Replace('_', '/'));
            byte[] bytes = Convert.FromBase64String(base64);
            return Encoding.UTF8.GetString(bytes);
        }

        private string Base64Pad(string input)
        {
            // Pads the string to a multiple of four characters. A length of 10 gives (4 - 2) % 4 =
            // 2 '=' characters, while a length of 8 gives (4 - 0) % 4 = 0.
            return input.PadRight(input.Length + (4 - input.Length % 4) % 4, '=');
        }
    }
}
