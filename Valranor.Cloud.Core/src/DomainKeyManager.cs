/*
 * Resolves per-domain configuration, key material and storage quotas from XML files under the
 * installation root and under the current named cache's key prefix. Domain lookups use a cached
 * XML document. Stored secrets are decrypted with Rijndael, using key and IV files read from a
 * $KeyStore folder: EncryptValue and DecryptMetadata use the key-prefix copy, and domain and
 * license settings use the root-directory copy. A 2048-bit RSA pair kept in a .security file in
 * that folder backs JWT issuing and JWKS export, and both require the requested domain to match
 * the request context's cache name. Metadata usage lives in a two-line counter file, updated under
 * the named cache's lock token and mirrored into the named cache.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Valranor.Cloud.Core.Utilities;

internal static class DomainKeyManager
{
    /// <summary>
    /// Equals 1073741824 bytes. It is the storage limit used when the counter file gives no valid
    /// limit.
    /// </summary>
    private const long OneGigabyte = 1024L * 1024L * 1024L;
    /// <summary>
    /// Name of the key-store folder under both the installation root and the key prefix. The same
    /// name, followed by ".config", is also the domain configuration file.
    /// </summary>
    private const string FilterFileName = "$KeyStore";
    private const string DomainXPathTemplate = "Domains/Domain[translate(@Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789', 'abcdefghijklmnopqrstuvwxyz0123456789')='{0}']";
    private static readonly string PathSeparator = Path.DirectorySeparatorChar.ToString();
    /// <summary>
    /// Process-wide cache shared by the domain document and the single config values. Entries are
    /// evicted through file change monitors.
    /// </summary>
    private static readonly ObjectCache Cache = MemoryCache.Default;
    /// <summary>
    /// Filled lazily by GetRootDirectory and always ends with a directory separator once set.
    /// </summary>
    private static string _mutableRootPath;
    /// <summary>
    /// Returns the domain's Root text. If the text decodes as base64 to a multiple of four bytes,
    /// it is decrypted first with the root-directory keys. A domain that has no Root element throws
    /// a configuration error.
    /// </summary>
    public static string ReadProtectedSetting(string Domain)
    {
        XmlNode domain = GetDomainNode(Domain);
        XmlNode root = domain.SelectSingleNode("Root");
        if (root == null)
        {
            throw new ConfigurationErrorsException("Could not determine the root directory of the domain.");
        }
        if (IsEncryptedPayload(root.InnerText))
        {
            return DecryptStoredXml(root.InnerText);
        }
        return root.InnerText;
    }
    /// <summary>
    /// Uses the domain's TemporaryFolder when it is present and non-empty. Otherwise it builds a
    /// folder under the installation root named after the domain. Either way the result ends with a
    /// separator, so "D:\tmp" becomes "D:\tmp\" on Windows.
    /// </summary>
    public static string GetDomainDirectory(string Domain)
    {
        XmlNode domain = GetDomainNode(Domain);
        XmlNode temp = domain.SelectSingleNode("TemporaryFolder");
        if (temp == null || string.IsNullOrEmpty(temp.InnerText))
        {
            return GetRootDirectory() + Module.dq<string>(1683537478u) + PathSeparator + Domain + PathSeparator;
        }
        if (temp.InnerText[temp.InnerText.Length - 1] != Path.DirectorySeparatorChar)
        {
            return temp.InnerText + PathSeparator;
        }
        return temp.InnerText;
    }
    /// <summary>
    /// Returns the key's Modulus and Exponent texts joined by '|'. The domain must equal the local
    /// server's name, compared ordinal and case-insensitive.
    /// </summary>
    public static string GetPublicKeyParts(string Domain, bool IssuerOnly)
    {
        // When IssuerOnly is set, the call is refused unless the request context is enabled. The
        // domain check below applies to every call.
        RequestContext requestContext = RequestContext.Current;
        if (IssuerOnly && !requestContext.IsEnabled)
        {
            throw new AccessViolationException("Issuing JSON Web Tokens must only be done on the server.");
        }
        if (!requestContext.CacheName.Equals(Domain, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Domain does not match the local server's common name.");
        }
        // The key file sits at KeyPrefix + "$KeyStore" + separator + ".security", the same path
        // LoadOrCreateRsaKey reads.
        string candidatePath = NamedCache.Current.KeyPrefix + FilterFileName + PathSeparator + ".security";
        XmlDocument document = new XmlDocument();
        RSACryptoServiceProvider rsa;
        // The existing file is reused only for plain reads. An IssuerOnly call, or a missing file,
        // generates a fresh pair and overwrites the file, so later LoadOrCreateRsaKey calls sign
        // with the new key.
        if (File.Exists(candidatePath) && !IssuerOnly)
        {
            document.Load(candidatePath);
        }
        else
        {
            rsa = new RSACryptoServiceProvider(2048);
            try
            {
                // ToXmlString(true) includes the private parameters, so the saved file holds the
                // full pair. The provider can be disposed as soon as its XML has been copied into
                // the document.
                document.LoadXml(rsa.ToXmlString(true));
            }
            finally
            {
                rsa?.Dispose();
            }
            document.Save(candidatePath);
        }
        XmlNode modulusNode = document.SelectSingleNode("RSAKeyValue/Modulus");
        XmlNode exponentNode = document.SelectSingleNode("RSAKeyValue/Exponent");
        return modulusNode.InnerText + "|" + exponentNode.InnerText;
    }
    /// <summary>
    /// The caller owns the returned provider and must dispose it; IssueAccessToken and GetJwksJson
    /// do so in finally blocks. When no key file exists, the freshly generated 2048-bit pair, with
    /// its private parts, is written there so that later calls load the same key.
    /// </summary>
    public static RSACryptoServiceProvider LoadOrCreateRsaKey()
    {
        RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
        string keyFilePath = NamedCache.Current.KeyPrefix + FilterFileName + PathSeparator + ".security";
        if (File.Exists(keyFilePath))
        {
            using (StreamReader reader = new StreamReader(keyFilePath))
            {
                rsa.FromXmlString(reader.ReadToEnd());
            }
        }
        else
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(rsa.ToXmlString(true));
            doc.Save(keyFilePath);
        }
        return rsa;
    }
    /// <summary>
    /// Checks that the domain matches the local cache name and resolves the issuer and key name. It
    /// then signs a token for the claim with the stored RSA key, using the given lifetime.
    /// ResolveKeyFile lowercases domain through its ref parameter, so the issuer receives the
    /// lowercased form.
    /// </summary>
    public static string IssueAccessToken(string domain, string claim, int lifetime)
    {
        RequestContext requestContext = RequestContext.Current;
        if (!requestContext.CacheName.Equals(domain, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Domain does not match the local server's common name.");
        }
        string issuerDomain;
        string signingKey = ResolveKeyFile(ref domain, out issuerDomain);
        RSACryptoServiceProvider rsa = LoadOrCreateRsaKey();
        try
        {
            LightweightJwtIssuer issuer = new LightweightJwtIssuer(rsa, issuerDomain, signingKey, domain);
            return issuer.GenerateToken(claim, lifetime);
        }
        finally
        {
            rsa?.Dispose();
        }
    }
    /// <summary>
    /// Follows the same domain check and key setup as IssueAccessToken, but exports the public key
    /// set as JWKS JSON instead of signing a token.
    /// </summary>
    public static string GetJwksJson(string domain)
    {
        RequestContext requestContext = RequestContext.Current;
        if (!requestContext.CacheName.Equals(domain, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Domain does not match the local server's common name.");
        }
        string issuerDomain;
        string signingKey = ResolveKeyFile(ref domain, out issuerDomain);
        RSACryptoServiceProvider rsa = LoadOrCreateRsaKey();
        try
        {
            LightweightJwtIssuer issuer = new LightweightJwtIssuer(rsa, issuerDomain, signingKey, domain);
            return issuer.ExportJwksJson();
        }
        finally
        {
            rsa?.Dispose();
        }
    }
    /// <summary>
    /// Lowercases domain in place for the caller. It ensures the configured issuer domain ends with
    /// a dot, so "auth.example" becomes "auth.example.", then joins issuer, a fixed fragment,
    /// domain and a final dot into one name.
    /// </summary>
    public static string ResolveKeyFile(ref string domain, out string issuerDomain)
    {
        domain = domain.ToLowerInvariant();
        issuerDomain = ConfigurationManager.AppSettings["Valranor.Cloud.IssuerDomain"];
        issuerDomain = issuerDomain.EndsWith(".") ? issuerDomain : issuerDomain + ".";
        return issuerDomain + Module.dp<string>(1181599064u) + domain + ".";
    }
    public static Dictionary<string, ContactDetails> LoadRecordMap()
    {
        // The map is cached in the named cache under this key, but only when at least one entry
        // was built. An empty result is read again from DataAccess on every call.
        string key = "$ClientRequestLimits";
        const string limitPath = "Security/Defence/ClientRequestLimits/Limit[position()=";
        object cachedLimits;
        if (NamedCache.Current.TryGetItem(key, out cachedLimits))
        {
            return cachedLimits as Dictionary<string, ContactDetails>;
        }
        Dictionary<string, ContactDetails> limitMap =
            new Dictionary<string, ContactDetails>();
        StringBuilder configRoot = new StringBuilder(limitPath);
        // Each returned row is a key/value pair, and GetNodeValue finds values by the exact key
        // strings built below.
        string[][] requestNodesValues = DataAccess.QueryStringRows(configRoot, "ancestor::Defence[1]/@Enabled");
        int limitIndex = 1;
        string basePath = limitPath + limitIndex;
        string enabled = GetNodeValue(requestNodesValues, basePath + "]/@Enabled");
        // Walks Limit[position()=1], [2] and so on, stopping at the first index whose Enabled
        // value is null or empty. A gap in the numbering therefore ends the scan.
        while (!string.IsNullOrEmpty(enabled))
        {
            ContactDetails entry = new ContactDetails();
            entry.Name = GetNodeValue(requestNodesValues, basePath + "]/@IpAddress");
            entry.Email = GetNodeValue(requestNodesValues, basePath + "]/@Enabled");
            entry.Phone = GetNodeValue(requestNodesValues, basePath + "]/@DailyStartTime");
            entry.Street = GetNodeValue(requestNodesValues, basePath + "]/@DailyEndTime");
            entry.City = GetNodeValue(requestNodesValues, basePath + "]/@MaximumRequests");
            entry.Region = GetNodeValue(requestNodesValues, basePath + "]/@LimitDomainRequests");
            entry.PostalCode = GetNodeValue(requestNodesValues, basePath + Module.dp<string>(1098162347u));
            ContactDetails result = entry;
            // The IpAddress value is split on '/', '\' and ','. Empty pieces are dropped, and every piece
            // points at the same entry object.
            string[] ips = (entry.Name ?? string.Empty).Split(new[] {"/", "\\", ","}, StringSplitOptions.RemoveEmptyEntries);
            foreach (string ip in ips)
            {
                limitMap.Add(ip, result);
            }
            limitIndex++;
            basePath = limitPath + limitIndex;
            enabled = GetNodeValue(requestNodesValues, basePath + "]/@Enabled");
        }
        if (limitMap.Count > 0)
        {
            NamedCache.Current[key] = limitMap;
        }
        return limitMap;
    }
    /// <summary>
    /// Looks up a client limit by address. The key prefix depends on whether ip is non-empty and
    /// equals a stored value. A record is returned only when the chosen prefix has a non-empty
    /// marker value; otherwise the result is null.
    /// </summary>
    public static AddressDetails FindFirstRecord(string ip)
    {
        StringBuilder configRoot = new StringBuilder("WebClientRequestLimits/Limit[@IpAddress='");
        string[][] nodesValues = DataAccess.QueryStringRows(configRoot, "@Enabled");
        string keyPrefix = string.IsNullOrEmpty(ip) || !ip.Equals(GetNodeValue(nodesValues, Module.dr<string>(167607992u)))
            ? Module.dq<string>(3348768421u)
            : Module.dp<string>(329879283u);
        if (!string.IsNullOrEmpty(GetNodeValue(nodesValues, keyPrefix + Module.dr<string>(2145511235u))))
        {
            return ReadAddress(nodesValues, keyPrefix);
        }
        return null;
    }
    /// <summary>
    /// Reads only the first Limit element. It returns null when that element's Enabled value is
    /// missing or empty.
    /// </summary>
    public static AddressDetails GetDefaultRecord()
    {
        StringBuilder configRoot = new StringBuilder("WebDataRequestLimits/Limit[position()=1]/");
        string[][] nodesValues = DataAccess.QueryStringRows(configRoot, "@Enabled");
        if (string.IsNullOrEmpty(GetNodeValue(nodesValues, "WebDataRequestLimits/Limit[position()=1]/@Enabled")))
        {
            return null;
        }
        return ReadAddress(nodesValues, "WebDataRequestLimits/Limit[position()=1]/");
    }
    /// <summary>
    /// Chooses a key prefix the same way FindFirstRecord does, then reads an endpoint. An endpoint
    /// without a host is returned as read, and a host that PayloadCodec recognises is rewritten by
    /// it and returned.
    /// </summary>
    public static ServiceEndpoint FindDomainRecord(string ip)
    {
        StringBuilder configRoot = new StringBuilder("ClientControlLimits/Limit[@IpAddress='");
        string[][] nodesValues = DataAccess.QueryStringRows(configRoot, "@Enabled");
        string keyPrefix = string.IsNullOrEmpty(ip) || !ip.Equals(GetNodeValue(nodesValues, Module.dr<string>(1377163735u)))
            ? Module.ds<string>(1118872563u)
            : Module.ds<string>(149532188u);
        if (string.IsNullOrEmpty(GetNodeValue(nodesValues, keyPrefix + Module.ds<string>(3346103475u))))
        {
            return null;
        }
        ServiceEndpoint endpoint = ReadEndpoint(nodesValues, keyPrefix);
        if (string.IsNullOrEmpty(endpoint.Host))
        {
            return endpoint;
        }
        endpoint.Builder = new UriBuilder(endpoint.Host);
        if (PayloadCodec.IsConfiguredHost(endpoint.Builder.Uri))
        {
            PayloadCodec.ApplyConfiguredEndpoint(endpoint.Builder);
            return endpoint;
        }
        // A password equal to the license key is kept only when the endpoint's host equals,
        // ignoring case, the host of the URI in the app setting. For any other host it is blanked,
        // so the key is not handed to that host.
        if (!string.IsNullOrEmpty(endpoint.Password) &&
            endpoint.Password.Equals(GetLicenseKey(), StringComparison.Ordinal) &&
            Uri.Compare(
                endpoint.Builder.Uri,
                new Uri(ConfigurationManager.AppSettings[Module.dr<string>(4062381842u)]),
                UriComponents.Host,
                UriFormat.SafeUnescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            endpoint.Password = "";
        }
        return endpoint;
    }
    /// <summary>
    /// Reads a single fallback entry and fills only Scheme and Query. It returns null when the
    /// marker value is empty.
    /// </summary>
    public static ServiceEndpoint GetFallbackRecord()
    {
        StringBuilder configRoot = new StringBuilder(Module.dq<string>(3786155279u));
        string[][] nodesValues = DataAccess.QueryStringRows(configRoot, Module.dn<string>(1390438507u));
        if (string.IsNullOrEmpty(GetNodeValue(nodesValues, Module.dn<string>(3115405995u))))
        {
            return null;
        }
        ServiceEndpoint endpoint = new ServiceEndpoint();
        endpoint.Scheme = GetNodeValue(nodesValues, Module.dr<string>(4154583542u));
        endpoint.Query = GetNodeValue(nodesValues, Module.ds<string>(1463227364u));
        return endpoint;
    }
    /// <summary>
    /// Linear scan that returns the value of the first row whose first cell equals key, compared
    /// ordinal and case-sensitive. It returns null when no row matches.
    /// </summary>
    private static string GetNodeValue(string[][] nodesValues, string key)
    {
        foreach (string[] row in nodesValues)
        {
            if (key.Equals(row[0], StringComparison.Ordinal))
            {
                return row[1];
            }
        }
        return null;
    }
    private static AddressDetails ReadAddress(string[][] nodesValues, string keyPrefix)
    {
        AddressDetails address = new AddressDetails();
        // Every field except ZipCode is looked up under keyPrefix. ZipCode uses the literal key
        // "*".
        address.Line1 = GetNodeValue(nodesValues, keyPrefix + "@Enabled");
        address.Line2 = GetNodeValue(nodesValues, keyPrefix + "@DailyStartTime");
        address.Line3 = GetNodeValue(nodesValues, keyPrefix + "@DailyEndTime");
        address.Town = GetNodeValue(nodesValues, keyPrefix + "@MaximumRequests");
        address.ZipCode = GetNodeValue(nodesValues, "*");
        address.County = GetNodeValue(nodesValues, keyPrefix + Module.dq<string>(1656902655u));
        // The MaximumWriteSize value is stored encrypted and is passed to DecryptMetadata without
        // an emptiness check.
        address.Province = DecryptMetadata(GetNodeValue(nodesValues, keyPrefix + "@MaximumWriteSize"));
        return address;
    }
    private static ServiceEndpoint ReadEndpoint(string[][] nodesValues, string keyPrefix)
    {
        ServiceEndpoint endpoint = new ServiceEndpoint();
        endpoint.Host = GetNodeValue(nodesValues, keyPrefix + Module.dn<string>(3152494732u));
        endpoint.Path = GetNodeValue(nodesValues, keyPrefix + Module.dr<string>(1581693765u));
        endpoint.Query = GetNodeValue(nodesValues, keyPrefix + Module.ds<string>(1189896649u));
        endpoint.Scheme = GetNodeValue(nodesValues, keyPrefix + Module.dr<string>(3416534778u));
        endpoint.UserName = GetNodeValue(nodesValues, keyPrefix + Module.dp<string>(1021877900u));
        string password = GetNodeValue(nodesValues, keyPrefix + Module.dr<string>(4012391640u));
        // Null or empty passwords are kept as they are. Only non-empty values are base64-decoded
        // and decrypted.
        endpoint.Password = string.IsNullOrEmpty(password) ? password : DecryptMetadata(password);
        return endpoint;
    }
    /// <summary>
    /// Reverses EncryptValue. It base64-decodes the input and decrypts it with the "id" key and
    /// "vi" IV files from the key-prefix key store, using ISO10126 padding, then reads the
    /// plaintext as text.
    /// </summary>
    internal static string DecryptMetadata(string input)
    {
        byte[] cipher = Convert.FromBase64String(input);
        StringBuilder path = new StringBuilder(NamedCache.Current.KeyPrefix).Append(FilterFileName).Append(Path.DirectorySeparatorChar);
        RijndaelManaged algorithm = new RijndaelManaged();
        try
        {
            algorithm.Key = ReadKeyMaterial(path, "id");
            algorithm.IV = ReadKeyMaterial(path, "vi");
            algorithm.Padding = PaddingMode.ISO10126;
            ICryptoTransform decryptor = algorithm.CreateDecryptor();
            MemoryStream memoryStream = new MemoryStream(cipher);
            try
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cryptoStream))
                {
                    return reader.ReadToEnd();
                }
            }
            finally
            {
                memoryStream?.Dispose();
            }
        }
        finally
        {
            algorithm?.Dispose();
        }
    }
    /// <summary>
    /// Same decryption as DecryptMetadata, but it reads the key and IV from the $KeyStore folder
    /// under the installation root. ReadProtectedSetting and GetLicenseKey use it.
    /// </summary>
    private static string DecryptStoredXml(string input)
    {
        byte[] cipher = Convert.FromBase64String(input);
        StringBuilder path = new StringBuilder(GetRootDirectory()).Append(FilterFileName).Append(Path.DirectorySeparatorChar);
        RijndaelManaged algorithm = new RijndaelManaged();
        try
        {
            algorithm.Key = ReadKeyMaterial(path, "id");
            algorithm.IV = ReadKeyMaterial(path, "vi");
            algorithm.Padding = PaddingMode.ISO10126;
            ICryptoTransform decryptor = algorithm.CreateDecryptor();
            MemoryStream memoryStream = new MemoryStream(cipher);
            try
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cryptoStream))
                {
                    return reader.ReadToEnd();
                }
            }
            finally
            {
                memoryStream?.Dispose();
            }
        }
        finally
        {
            algorithm?.Dispose();
        }
    }
    /// <summary>
    /// Treats a value as encrypted when it decodes as base64 to a multiple of four bytes. A path
    /// containing ':' or '\' fails to decode and returns false. Eight plain letters decode to 6
    /// bytes and also return false, while 16 bytes encoded as 24 characters ending "==" return
    /// true.
    /// </summary>
    private static bool IsEncryptedPayload(string input)
    {
        try
        {
            byte[] data = Convert.FromBase64String(input);
            return data.Length % 4 == 0;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Appends mode to form the file path, for example ".../$KeyStore/" + "id", then trims the
    /// builder back. That way one builder can serve both the key and the IV reads.
    /// </summary>
    private static byte[] ReadKeyMaterial(StringBuilder path, string mode)
    {
        int restoreLength = path.Length;
        string filePath = path.Append(mode).ToString();
        path.Length = restoreLength;
        return File.ReadAllBytes(filePath);
    }
    /// <summary>
    /// Builds a path from the root, a fixed folder, an optional domain subfolder, six date digits
    /// (yyMMdd), a 32-hex-digit GUID and ".xml". The domain subfolder is skipped when the setting
    /// is empty or equals one hard-coded name. Nothing is created on disk.
    /// </summary>
    public static string CreateUniqueTempPath()
    {
        StringBuilder storagePath = new StringBuilder(GetRootDirectory()).Append(Module.dq<string>(332146863u)).Append(Path.DirectorySeparatorChar);
        string domainName = ConfigurationManager.AppSettings["Valranor.Cloud.Domain"];
        if (!string.IsNullOrEmpty(domainName) && !domainName.Equals("sliplane.app", StringComparison.Ordinal))
        {
            storagePath.Append(domainName).Append(Path.DirectorySeparatorChar);
        }
        storagePath.Append(DateTime.Now.ToString("yyMMdd")).Append(Guid.NewGuid().ToString("N")).Append(".xml");
        return storagePath.ToString();
    }
    /// <summary>
    /// The first call reads the setting, throws when it is null or empty, and appends a separator
    /// when it is missing. Later calls return the stored value without reading configuration again.
    /// </summary>
    public static string GetRootDirectory()
    {
        if (_mutableRootPath != null)
        {
            return _mutableRootPath;
        }
        _mutableRootPath = ConfigurationManager.AppSettings["Valranor.Cloud.InstallationRootPath"];
        if (string.IsNullOrEmpty(_mutableRootPath))
        {
            throw new ConfigurationErrorsException("ConfigurationErrorsException - 'Lorlanex.Store.InstallationRootPath' Configuration Element Is Invalid.");
        }
        if (_mutableRootPath[_mutableRootPath.Length - 1] != Path.DirectorySeparatorChar)
        {
            _mutableRootPath += PathSeparator;
        }
        return _mutableRootPath;
    }
    /// <summary>
    /// Reads a setting from the root-level config and decrypts it with the root-directory keys. A
    /// null or empty value is returned unchanged.
    /// </summary>
    public static string GetLicenseKey()
    {
        string directive = GetCachedDocumentValue(Module.dn<string>(3181047789u));
        if (!string.IsNullOrEmpty(directive))
        {
            return DecryptStoredXml(directive);
        }
        return directive;
    }
    /// <summary>
    /// An empty cached string counts as a miss. A value that is found is cached with a monitor on
    /// the config file, so editing the file evicts it. Missing nodes or attributes return null and
    /// are not cached.
    /// </summary>
    public static string GetCachedDocumentValue(string name)
    {
        string cached = Cache[name] as string;
        if (!string.IsNullOrEmpty(cached))
        {
            return cached;
        }
        string configurationPath = GetRootDirectory() + Module.dr<string>(2678486014u) + PathSeparator + ".config";
        XmlDocument doc = new XmlDocument();
        doc.Load(configurationPath);
        XmlNode node = doc.SelectSingleNode("configuration/appSettings/add[@key='" + name + "']");
        if (node == null || node.Attributes == null)
        {
            return null;
        }
        XmlAttribute attribute = node.Attributes["value"];
        if (attribute == null || attribute.Value == null)
        {
            return null;
        }
        string value = attribute.Value;
        Cache.Add(name, value, CreateFileCachePolicy(configurationPath));
        return value;
    }
    public static CacheItemPolicy CreateFileCachePolicy(string ConfigPath)
    {
        CacheItemPolicy policy = new CacheItemPolicy();
        // HostFileChangeMonitor needs absolute paths, so the path is made full before the monitor
        // is created.
        policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<string> {Path.GetFullPath(ConfigPath)}));
        return policy;
    }
    /// <summary>
    /// Null or empty input is returned unchanged. Anything else is encrypted with the key-prefix
    /// key and IV, which is the pair DecryptMetadata reads, and then base64-encoded.
    /// </summary>
    public static string EncryptValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        StringBuilder kitPath = new StringBuilder(NamedCache.Current.KeyPrefix).Append(FilterFileName).Append(Path.DirectorySeparatorChar);
        RijndaelManaged algorithm = new RijndaelManaged();
        try
        {
            algorithm.Key = ReadKeyMaterial(kitPath, "id");
            algorithm.IV = ReadKeyMaterial(kitPath, "vi");
            algorithm.Padding = PaddingMode.ISO10126;
            ICryptoTransform encryptor = algorithm.CreateEncryptor();
            MemoryStream memoryStream = new MemoryStream();
            try
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                using (StreamWriter writer = new StreamWriter(cryptoStream))
                {
                    writer.Write(value);
                }
                return Convert.ToBase64String(memoryStream.ToArray());
            }
            finally
            {
                memoryStream?.Dispose();
            }
        }
        finally
        {
            algorithm?.Dispose();
        }
    }
    /// <summary>
    /// Tries the cached configuration document first. On a cache miss, or when the cached document
    /// lacks the domain, it loads "$KeyStore.config" from the root. Unknown domains throw an
    /// ArgumentException. The document is cached under a single key that is watched for file
    /// changes.
    /// </summary>
    private static XmlNode GetDomainNode(string domain)
    {
        string nodePath = string.Format(DomainXPathTemplate, domain.ToLowerInvariant());
        XmlDocument existingDoc = Cache["DomainConfiguration"] as XmlDocument;
        if (existingDoc != null)
        {
            XmlNode cachedNode = existingDoc.SelectSingleNode(nodePath);
            if (cachedNode != null)
            {
                return cachedNode;
            }
        }
        string rootPath = GetRootDirectory();
        string configurationPath = string.Format("{0}{1}{2}{3}", rootPath, FilterFileName, Path.DirectorySeparatorChar, ".config");
        existingDoc = new XmlDocument();
        try
        {
            existingDoc.Load(configurationPath);
        }
        catch (IOException)
        {
            // After an IO failure, it runs the network probe and then retries the load once, but
            // only if the file now exists. Otherwise the original exception is rethrown.
            ProbeNetworkConnections();
            if (!File.Exists(configurationPath))
            {
                throw;
            }
            existingDoc.Load(configurationPath);
        }
        XmlNode node = existingDoc.SelectSingleNode(nodePath);
        if (node == null)
        {
            throw new ArgumentException("Domain is unknown.");
        }
        Cache.Add("DomainConfiguration", existingDoc, CreateFileCachePolicy(configurationPath));
        return node;
    }
    /// <summary>
    /// Starts the probe executable only when it exists under the application base folder and waits
    /// for it to exit before returning.
    /// </summary>
    private static void ProbeNetworkConnections()
    {
        string probePath = AppDomain.CurrentDomain.BaseDirectory + Module.dq<string>(992759951u) + PathSeparator + "netstat.exe";
        if (File.Exists(probePath))
        {
            Process process = Process.Start(probePath, "-a > Logs/NetStat.log");
            if (process != null)
            {
                process.WaitForExit();
            }
        }
    }
    /// <summary>
    /// Returns the storage limit and sets Actual to the bytes used. When the $SazerDatabase marker
    /// is set, it returns 1 GiB with Actual at 0. Cached limit and usage pairs are returned without
    /// touching disk. Otherwise it reads the counter file under the named cache's lock token.
    /// </summary>
    internal static long ReadUsageCounter(out long Actual)
    {
        object lockToken = null;
        Actual = 0;
        if (NamedCache.Current.GetItem("$SazerDatabase") != null)
        {
            return OneGigabyte;
        }
        object size = NamedCache.Current.GetItem("Valranor.Cloud.MetadataLimit");
        object used = NamedCache.Current.GetItem("$MetadataUsage");
        if (size != null && used != null)
        {
            Actual = (long)used;
            return (long)size;
        }
        long defaultSize = OneGigabyte;
        string root = NamedCache.Current.KeyPrefix;
        string sizeFile = root + FilterFileName + PathSeparator + "$metadataUsage";
        bool acquired = false;
        try
        {
            lockToken = NamedCache.Current.LockToken;
            Monitor.Enter(lockToken, ref acquired);
            bool assign = true;
            if (File.Exists(sizeFile))
            {
                string[] tokens = File.ReadAllLines(sizeFile);
                if (tokens.Length > 0)
                {
                    assign = false;
                    // A first line of "*" sets the marker and returns at once. In that case
                    // neither the limit nor the usage is cached.
                    if (tokens[0] == "*")
                    {
                        NamedCache.Current.AddItem("$SazerDatabase", "true", sizeFile);
                        return defaultSize;
                    }
                    if (!long.TryParse(tokens[0], out defaultSize))
                    {
                        assign = true;
                        defaultSize = OneGigabyte;
                    }
                    // An unreadable or missing usage line forces a directory rescan, and the
                    // rescanned total is then written back to the file.
                    if (tokens.Length < 2 || !long.TryParse(tokens[1], out Actual))
                    {
                        assign = true;
                        Actual = CalculateDirectorySize(new DirectoryInfo(root));
                    }
                }
            }
            if (assign)
            {
                // When the file was missing, Actual is still 0 here, so the key-prefix tree is
                // measured first. Usage is written padded to ten digits, so 12345 becomes
                // "0000012345".
                if (Actual < 1)
                {
                    Actual = CalculateDirectorySize(new DirectoryInfo(root));
                }
                File.WriteAllLines(sizeFile, new[] {defaultSize.ToString(Module.dn<string>(2343566343u)), Actual.ToString("0000000000")});
            }
        }
        finally
        {
            if (acquired)
            {
                Monitor.Exit(lockToken);
            }
        }
        NamedCache.Current.AddItem("Valranor.Cloud.MetadataLimit", defaultSize, sizeFile);
        NamedCache.Current.AddItem("$MetadataUsage", Actual, sizeFile);
        return defaultSize;
    }
    /// <summary>
    /// Throws when recorded usage plus the new bytes would pass the limit. With a 1073741824-byte
    /// limit, usage of 1073700000 and 50000 new bytes give 1073750000, which throws. A usage of 0,
    /// as with the marker set, never throws.
    /// </summary>
    internal static void EnsureQuotaAvailable(long bytes)
    {
        long actual;
        long max = ReadUsageCounter(out actual);
        if (actual > 0 && max < actual + bytes)
        {
            throw new ArgumentException("Payload is too large for the domain's metadata storage");
        }
    }
    /// <summary>
    /// Adds increment to the stored usage under the named cache's lock and returns the new usage.
    /// It returns 0 when the "*" marker is present, in which case the file is not rewritten.
    /// </summary>
    internal static long IncrementUsage(long increment)
    {
        object lockToken = null;
        bool acquired = false;
        if (NamedCache.Current.GetItem("$SazerDatabase") != null)
        {
            return 0L;
        }
        string root = NamedCache.Current.KeyPrefix;
        string sizeFile = root + FilterFileName + PathSeparator + "$metadataUsage";
        long actual;
        string[] tokens;
        long defaultMax;
        try
        {
            lockToken = NamedCache.Current.LockToken;
            Monitor.Enter(lockToken, ref acquired);
            tokens = null;
            // A missing or empty file is rebuilt from a full directory scan, and increment is not
            // added on this path. The limit 1073741824 already has more than seven digits, so
            // "0000000" leaves it as is.
            if (!File.Exists(sizeFile) || (tokens = File.ReadAllLines(sizeFile)).Length < 1)
            {
                actual = CalculateDirectorySize(new DirectoryInfo(root));
                string[] pair = new string[2];
                long defaultSize = OneGigabyte;
                pair[0] = defaultSize.ToString("0000000");
                pair[1] = actual.ToString("0000000000");
                tokens = pair;
                File.WriteAllLines(sizeFile, tokens);
                defaultMax = actual;
            }
            else if (string.Equals("*", tokens[0], StringComparison.Ordinal))
            {
                NamedCache.Current.AddItem("$SazerDatabase", "true", sizeFile);
                defaultMax = 0L;
            }
            else
            {
                // With stored usage "0000005000" and increment 200, it writes "0000005200". An
                // unreadable usage line is replaced by a rescan rather than incremented.
                actual = (tokens.Length < 2 || !long.TryParse(tokens[1], out actual)) ? CalculateDirectorySize(new DirectoryInfo(root)) : actual + increment;
                tokens = new[] {tokens[0], actual.ToString("0000000000")};
                File.WriteAllLines(sizeFile, tokens);
                defaultMax = actual;
            }
        }
        finally
        {
            if (acquired)
            {
                Monitor.Exit(lockToken);
            }
        }
        return defaultMax;
    }
    /// <summary>
    /// Measures the directory tree at the given path and adds mul times its size to the usage. For
    /// a 300-byte tree, mul -1 subtracts 300. Nothing happens when the marker is set.
    /// </summary>
    internal static void RecordUsage(string domain, int mul)
    {
        if (NamedCache.Current.GetItem("$SazerDatabase") == null)
        {
            DirectoryInfo info = new DirectoryInfo(domain);
            long incr = CalculateDirectorySize(info);
            IncrementUsage(mul * incr);
        }
    }
    /// <summary>
    /// Recursively sums file lengths across all subfolders. DirectoryInfo throws if the folder does
    /// not exist.
    /// </summary>
    private static long CalculateDirectorySize(DirectoryInfo directory)
    {
        long total = 0;
        FileInfo[] files = directory.GetFiles();
        foreach (FileInfo file in files)
        {
            total += file.Length;
        }
        DirectoryInfo[] children = directory.GetDirectories();
        for (int index = 0; index < children.Length; index++)
        {
            total += CalculateDirectorySize(children[index]);
        }
        return total;
    }
}
