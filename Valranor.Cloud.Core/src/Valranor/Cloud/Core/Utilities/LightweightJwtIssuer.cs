/*
 * Issues signed tokens and publishes the matching public key. GenerateToken builds a header from
 * the kid and a payload from issuer, audience, subject, expiry and current time, base64url-encodes
 * both, and signs the joined text with the RSA key using SHA-256. It then appends the encoded
 * signature. ExportJwksJson formats the same key's modulus and exponent with the kid, so a
 * verifier can find the key by that id.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Valranor.Cloud.Core.Utilities
{
    public class LightweightJwtIssuer
    {
        private readonly RSACryptoServiceProvider _privateKey;
        private readonly string _issuer;
        private readonly string _audience;
        private readonly string _kid;

        public LightweightJwtIssuer(RSACryptoServiceProvider privateKey, string issuer, string audience, string kid)
        {
            // A fixed suffix is appended only when the issuer does not already end with it, so it
            // is never doubled.
            _issuer = EndsWithText(issuer, Module.ds<string>(2149710057u)) ? issuer : AppendText(issuer, Module.ds<string>(2149710057u));
            _audience = audience;
            _kid = kid;
            _privateKey = privateKey;
        }

        public string GenerateToken(string subject, int expiryInSeconds)
        {
            var headerJson = FormatText(Module.ds<string>(1926860417u), _kid);

            // Expiry and issue time come from two separate UtcNow reads, e.g. expiryInSeconds =
            // 3600 puts exp about 3600 seconds after nowSeconds.
            var exp = (long)(DateTime.UtcNow.AddSeconds(expiryInSeconds) - new DateTime(1970, 1, 1)).TotalSeconds;
            var nowSeconds = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

            var payloadJson = string.Format(Module.dq<string>(780684552u),
                _issuer, _audience, subject, exp, nowSeconds);

            var headerB64 = Base64UrlEncode(headerJson);

            var payloadB64 = Base64UrlEncode(payloadJson);

            // The same format string joins the header and payload here and, below, the signing
            // input and the signature.
            var signingInput = string.Format(Module.ds<string>(3179677805u), headerB64, payloadB64);
            var inputBytes = Encoding.UTF8.GetBytes(signingInput);

            byte[] signature;
            using (var sha = SHA256.Create())
                signature = _privateKey.SignData(inputBytes, sha);

            var signatureB64 = Base64UrlEncode(signature);

            return string.Format(Module.ds<string>(3179677805u), signingInput, signatureB64);
        }

        public string ExportJwksJson()
        {
            // false exports only the public modulus and exponent.
            var pubKey = ExportRsaParameters(_privateKey, false);

            var n = Base64UrlEncode(pubKey.Modulus);
            var e = Base64UrlEncode(pubKey.Exponent);

            var jwksJson = FormatJwksJson(Module.dq<string>(3399149293u), _kid, n, e);

            return jwksJson;
        }

        public static string Base64UrlEncode(string input)
        {
            return Base64UrlEncode(GetBytesUtf8(GetUtf8Encoding(), input));
        }

        public static string Base64UrlEncode(byte[] input)
        {
            var base64 = ToBase64Text(input);
            // Splitting on '=' drops the padding before the character swap, e.g. "ab+/==" becomes
            // "ab-_".
            return ReplaceChar(ReplaceChar(SplitTokenChars(base64, new char[] { '=' })[0], '+', '-'), '/', '_');
        }

        /// <summary>
        /// Each helper from here down wraps a single string, encoding or RSA call.
        /// </summary>
        internal static bool EndsWithText(string text, string suffix)
        {
            return text.EndsWith(suffix);
        }

        internal static string AppendText(string text, string suffix)
        {
            return text + suffix;
        }

        internal static string FormatText(string format, object arg)
        {
            return string.Format(format, arg);
        }

        internal static RSAParameters ExportRsaParameters(RSA rsa, bool includePrivateParameters)
        {
            return rsa.ExportParameters(includePrivateParameters);
        }

        internal static string FormatJwksJson(string format, object kid, object modulus, object exponent)
        {
            return string.Format(format, kid, modulus, exponent);
        }

        internal static Encoding GetUtf8Encoding()
        {
            return Encoding.UTF8;
        }

        internal static byte[] GetBytesUtf8(Encoding encoding, string text)
        {
            return encoding.GetBytes(text);
        }

        internal static string ToBase64Text(byte[] bytes)
        {
            return Convert.ToBase64String(bytes);
        }

        internal static string[] SplitTokenChars(string text, char[] separators)
        {
            return text.Split(separators);
        }

        internal static string ReplaceChar(string text, char oldChar, char newChar)
        {
            return text.Replace(oldChar, newChar);
        }
    }
}
