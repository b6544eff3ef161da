/*
 * Reads and updates an XML configuration file that sits under a fixed subfolder of an install
 * folder. The constructor builds the file path and loads the whole document into memory. The
 * indexer and GetGatewayValue answer lookups by formatting an XPath from a key and reading one
 * attribute of the first matching node, and they return an empty string when anything is missing.
 * LoadGatewayInfo copies a fixed set of these values into a DomainGatewayInfo. EncryptConfigValues
 * rewrites chosen attribute values in place with the installer's encryption, adds and fills a
 * generated value when it is missing, and saves the document to the same path only when something
 * changed.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Text;

using Valranor.Cloud.Install;

class GatewayConfigFile
{
    /// <summary>
    /// Loaded once in the constructor. EncryptConfigValues edits it in memory and writes it back to
    /// FilePath.
    /// </summary>
    readonly XmlDocument Document;
    readonly string FilePath;

    public GatewayConfigFile(string folder)
    {
        var separator = Path.DirectorySeparatorChar;
        var folderSeparator = separator.ToString();

        // Concat seperator to folder if it is not attached...
        if (folder[folder.Length - 1] != Path.DirectorySeparatorChar)
        {
            // The folder must be non-empty, because the check above reads its last character: an
            // empty string throws IndexOutOfRangeException and null throws NullReferenceException.
            // A folder without a trailing separator gets one before the subfolder and file name
            // are added.
            folder += folderSeparator;
        }

        FilePath = folder + Module.av<string>(3515473722u) + folderSeparator + Module.aq<string>(3026038870u);

        // Open file...
        Document = new XmlDocument();
        // Load throws if the file is missing or is not well-formed XML, so an instance only ever
        // exists for a document that parsed.
        Document.Load(FilePath);
    }

    public string this[string key]
    {
        get
        {
            var attribute = GetUserKeyAttribute(key);

            // A missing node, a missing attribute and a null value all give an empty string, so
            // callers cannot tell an absent key from an empty one.
            if (attribute == null || GetNodeValue(attribute) == null)
            {
                return "";
            }

            return GetNodeValue(attribute);
        }
    }

    /// <returns></returns>
    public string GetEmailProvider()
    {
        // Uses the same key as the provider field filled by LoadGatewayInfo, so both return the
        // same value.
        return GetGatewayValue(Module.at<string>(3657752119u));
    }

    /// <returns></returns>
    public DomainGatewayInfo LoadGatewayInfo()
    {
        // Return value...
        var result = new DomainGatewayInfo();

        // Update data...
        SetEmailProvider(result, GetGatewayValue(Module.at<string>(3657752119u)));
        // Every field follows the same pattern: a missing node or attribute gives an empty string,
        // so no property set here is null. Ports and SSL flags are stored as the raw strings, and
        // nothing here parses or checks them.
        SetEmailHost(result, GetGatewayValue(Module.au<string>(4194806173u)));
        SetEmailAdminId(result, GetGatewayValue(Module.at<string>(1834763108u)));
        SetEmailAdminPassword(result, GetGatewayValue(Module.at<string>(3020033646u)));
        SetEmailUserPassword(result, GetGatewayValue(Module.ar<string>(2620356221u)));
        SetEmailProviderData(result, GetGatewayValue(Module.at<string>(4115137776u)));

        SetSmtpHost(result, GetGatewayValue(Module.ar<string>(4045000707u)));
        SetSmtpPort(result, GetGatewayValue(Module.aq<string>(158596561u)));
        SetSmtpSsl(result, GetGatewayValue(Module.aq<string>(3509368156u)));

        SetImapHost(result, GetGatewayValue(Module.av<string>(3449086056u)));
        SetImapPort(result, GetGatewayValue(Module.aq<string>(66423278u)));
        SetImapSsl(result, GetGatewayValue(Module.au<string>(679988368u)));

        SetSmsProvider(result, GetGatewayValue(Module.aq<string>(918445696u)));

        SetSmstBaseUrl(result, GetGatewayValue(Module.au<string>(1743201525u)));
        SetSmstDataFormat(result, GetGatewayValue(Module.av<string>(1649314721u)));
        SetSmstSuccessResponse(result, GetGatewayValue(Module.au<string>(1360720694u)));

        SetSmsrBaseUrl(result, GetGatewayValue(Module.at<string>(2348502770u)));
        SetSmsrDataFormat(result, GetGatewayValue(Module.ar<string>(3698458586u)));
        SetSmsrPhoneNumber(result, GetGatewayValue(Module.aq<string>(435116410u)));

        return result;
    }

    /// <param name="ins"></param>
    public bool EncryptConfigValues(DomainInstaller ins)
    {
        // Return...
        bool result = false;

        // Load InstallerUserId...
        var installerUserId = GetUserKeyAttribute(Module.aq<string>(2116698375u));
        // A value is encrypted only when it is present, not blank and not already taken for Base64
        // by IsBase64. A second run therefore leaves a value alone once its encrypted form passes
        // IsBase64.
        if (installerUserId != null && !IsBlank(GetNodeValue(installerUserId)) && !IsBase64(GetNodeValue(installerUserId)))
        {
            SetNodeValue(installerUserId, EncryptValue(ins, GetNodeValue(installerUserId)));
            result = true;
        }

        // Load ProcessorUserId...
        var processorUserId = GetUserKeyAttribute(Module.aq<string>(2968720793u));
        if (processorUserId != null && !IsBlank(GetNodeValue(processorUserId)) && !IsBase64(GetNodeValue(processorUserId)))
        {
            SetNodeValue(processorUserId, EncryptValue(ins, GetNodeValue(processorUserId)));
            result = true;
        }

        // Load ManagerUserTag...
        var managerUserTag = GetUserKeyAttribute(Module.au<string>(580571203u));
        // When the attribute is absent it is created here, and creating it counts as a change even
        // before a value is set.
        if (managerUserTag == null)
        {
            // The outer node must already exist: if this lookup returns null, the next SelectNode
            // call throws NullReferenceException.
            var xd_domainUserKeys = SelectNode(Document, Module.aq<string>(342943127u));
            var xd_userKeys = SelectNode(xd_domainUserKeys, Module.ar<string>(2868912500u));
            if (xd_userKeys == null)
            {
                // The container element is built with one named attribute and appended as the last
                // child of the outer node.
                xd_userKeys = CreateElement(Document, Module.av<string>(1471103602u));

                var name = CreateAttribute(Document, Module.at<string>(2145628352u));
                SetNodeValue(name, Module.at<string>(3031304447u));

                AppendAttribute(GetAttributes(xd_userKeys), name);

                AppendChildNode(xd_domainUserKeys, xd_userKeys);
            }

            // A newly created attribute has an empty value, so the IsBlank branch below fills it
            // with a generated value.
            managerUserTag = CreateAttribute(Document, Module.av<string>(3225439150u));
            AppendAttribute(GetAttributes(xd_userKeys), managerUserTag);
            result = true;
        }

        if (IsBlank(GetNodeValue(managerUserTag)))
        {
            // A blank value is replaced by a new random 12-character value, made of 4, 4, 2 and 2
            // characters from the four character sets in GeneratePassword, and is stored only in
            // encrypted form.
            SetNodeValue(managerUserTag, EncryptValue(ins, GeneratePassword(4, 4, 2, 2)));
            result = true;
        }
        else if (!IsBase64(GetNodeValue(managerUserTag)))
        {
            // A non-blank value that is not Base64 is treated as plaintext and encrypted as it
            // stands.
            SetNodeValue(managerUserTag, EncryptValue(ins, GetNodeValue(managerUserTag)));
            result = true;
        }

        // If Change...
        if (result)
        {
            // The file is rewritten only when a value changed or an attribute was added. The
            // writer replaces the whole file at FilePath with indented output, and disposing it
            // completes the write.
            var settings = CreateWriterSettings();
            SetIndent(settings, true);
            using (var writer = CreateXmlWriter(FilePath, settings))
            {
                Document.Save(writer);
            }
        }

        return result;
    }

    /// <param name="key"></param>
    /// <returns></returns>
    string GetGatewayValue(string key)
    {
        // XPath > XmlNode > name(id) etc...
        var path = FormatString(Module.av<string>(482112375u), key);
        // The formatted XPath is evaluated against the whole document, and only the first matching
        // node is used. A fixed attribute on that node holds the value.
        var selectorNode = SelectNode(Document, path);

        // Not found...
        if (selectorNode == null || GetAttributes(selectorNode) == null)
        {
            return string.Empty;
        }

        var chosenId = GetAttribute(GetAttributes(selectorNode), Module.av<string>(3225439150u));

        // Not found...
        if (chosenId == null || GetNodeValue(chosenId) == null)
        {
            return string.Empty;
        }

        // Return values...
        return GetNodeValue(chosenId);
    }

    /// <param name="name"></param>
    /// <returns></returns>
    XmlAttribute GetUserKeyAttribute(string name)
    {
        // XPath > XmlNode > name(id) etc...
        var path = FormatString(Module.at<string>(926545411u), name);
        // Returns the attribute object rather than its text, so EncryptConfigValues can change the
        // value in place in the loaded document.
        var selectorNode = SelectNode(Document, path);

        // Not found...
        if (selectorNode == null || GetAttributes(selectorNode) == null)
        {
            return null;
        }

        // Return values...
        return GetAttribute(GetAttributes(selectorNode), Module.ar<string>(236629050u));
    }

    /// <param name="text"></param>
    /// <returns></returns>
    static bool IsBase64(string text)
    {
        try
        {
            var values = FromBase64(text);
            // Gives true only when the text decodes as Base64 and the decoded byte count is a
            // multiple of 4. A 24-character value ending in two padding characters decodes to 16
            // bytes and counts. A 24-character value without padding decodes to 18 bytes and does
            // not. Text that fails to decode, null included, returns false through the catch.
            return values.Length % 4 == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <returns></returns>
    static string GeneratePassword(int upperCaseCount, int lowerCaseCount, int numericDigitCount, int symbolDigitCount)
    {
        // Kind list...
        var kinds = new[]
        {
            Module.au<string>(1712825867u),
            Module.at<string>(2850971631u),
            Module.ar<string>(919196373u),
            Module.au<string>(1330345036u),
        };

        // Kind digit list...
        var digitSpecifies = new[]
        {
            upperCaseCount,
            lowerCaseCount,
            numericDigitCount,
            symbolDigitCount
        };

        // Make password char array...
        var pwd = new char[upperCaseCount + lowerCaseCount + numericDigitCount + symbolDigitCount];

        // A cryptographic random source is used both to pick each character and to shuffle the
        // result.
        var random = CreateRandom();

        var pwdIndex = 0;
        // The array is filled one set after another, so before the shuffle the characters are
        // grouped: counts 4, 4, 2 and 2 fill indices 0–3, 4–7, 8–9 and 10–11.
        for (var kindIndex = 0; kindIndex < kinds.Length; kindIndex++)
        {
            var kind = kinds[kindIndex];
            var digits = digitSpecifies[kindIndex];
            for (var digitSeq = 0; digitSeq < digits; digitSeq++)
            {
                var newChar = GetCharAt(kind, NextInt(random, GetStringLength(kind)));
                pwd[pwdIndex++] = newChar;
            }
        }

        // Shuffle...
        var pwdChars = new char[pwd.Length];
        // Shuffle working down from the end. For seq 12 a random index from 0 to 11 is chosen and
        // that character goes to output slot 11. The last still-unused character then moves into
        // the chosen index, so the first seq - 1 entries of pwd always hold exactly the characters
        // not yet placed.
        for (var seq = pwd.Length; seq > 0; --seq)
        {
            // The upper bound of NextIntInRange is exclusive, so this gives an index from 0 to seq
            // - 1.
            var nextStep = NextIntInRange(random, 1, seq + 1) - 1;

            pwdChars[seq - 1] = pwd[nextStep];
            pwd[nextStep] = pwd[seq - 1];
        }

        return CharsToString(pwdChars);
    }

    /// <param name="node"></param>
    /// <returns></returns>
    static string GetNodeValue(XmlNode node)
    {
        return node.Value;
    }

    /// <returns></returns>
    static DomainGatewayInfo CreateGatewayInfo()
    {
        return new DomainGatewayInfo();
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetEmailProvider(DomainGatewayInfo info, string value)
    {
        info.DomainEmailProvider = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetEmailHost(DomainGatewayInfo info, string value)
    {
        info.DomainEmailHost = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetEmailAdminId(DomainGatewayInfo info, string value)
    {
        info.DomainEmailAdminId = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetEmailAdminPassword(DomainGatewayInfo info, string value)
    {
        info.DomainEmailAdminPassword = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetEmailUserPassword(DomainGatewayInfo info, string value)
    {
        info.DomainEmailUserPassword = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetEmailProviderData(DomainGatewayInfo info, string value)
    {
        info.DomainEmailProviderData = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmtpHost(DomainGatewayInfo info, string value)
    {
        info.SmtpHost = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmtpPort(DomainGatewayInfo info, string value)
    {
        info.SmtpPort = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmtpSsl(DomainGatewayInfo info, string value)
    {
        info.SmtpSsl = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetImapHost(DomainGatewayInfo info, string value)
    {
        info.ImapHost = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetImapPort(DomainGatewayInfo info, string value)
    {
        info.ImapPort = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetImapSsl(DomainGatewayInfo info, string value)
    {
        info.ImapSsl = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmsProvider(DomainGatewayInfo info, string value)
    {
        info.DomainSmsProvider = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmstBaseUrl(DomainGatewayInfo info, string value)
    {
        info.SmstBaseUrl = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmstDataFormat(DomainGatewayInfo info, string value)
    {
        info.SmstDataFormat = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmstSuccessResponse(DomainGatewayInfo info, string value)
    {
        info.SmstSuccessResponse = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmsrBaseUrl(DomainGatewayInfo info, string value)
    {
        info.SmsrBaseUrl = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmsrDataFormat(DomainGatewayInfo info, string value)
    {
        info.SmsrDataFormat = value;
    }

    /// <param name="info"></param>
    /// <param name="value"></param>
    static void SetSmsrPhoneNumber(DomainGatewayInfo info, string value)
    {
        info.SmsrPhoneNumber = value;
    }

    /// <param name="value"></param>
    static bool IsBlank(string value)
    {
        return string.IsNullOrWhiteSpace(value);
    }

    /// <param name="install"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    static string EncryptValue(DomainInstaller install, string value)
    {
        return install.EncryptConfigValue(value);
    }

    /// <param name="node"></param>
    /// <param name="value"></param>
    static void SetNodeValue(XmlNode node, string value)
    {
        node.Value = value;
    }

    /// <param name="node"></param>
    /// <param name="selector"></param>
    /// <returns></returns>
    static XmlNode SelectNode(XmlNode node, string selector)
    {
        return node.SelectSingleNode(selector);
    }

    /// <param name="name"></param>
    /// <returns></returns>
    static XmlElement CreateElement(XmlDocument document, string name)
    {
        return document.CreateElement(name);
    }

    /// <param name="name"></param>
    /// <returns></returns>
    static XmlAttribute CreateAttribute(XmlDocument document, string name)
    {
        return document.CreateAttribute(name);
    }

    /// <returns></returns>
    static XmlAttributeCollection GetAttributes(XmlNode node)
    {
        return node.Attributes;
    }

    /// <param name="attributes"></param>
    /// <returns></returns>
    static XmlAttribute AppendAttribute(XmlAttributeCollection attributes, XmlAttribute value)
    {
        return attributes.Append(value);
    }

    /// <param name="node"></param>
    static XmlNode AppendChildNode(XmlNode source, XmlNode node)
    {
        return source.AppendChild(node);
    }

    /// <returns></returns>
    static XmlWriterSettings CreateWriterSettings()
    {
        return new XmlWriterSettings();
    }

    /// <param name="settings"></param>
    /// <param name="indent"></param>
    static void SetIndent(XmlWriterSettings settings, bool indent)
    {
        settings.Indent = indent;
    }

    /// <param name="folderPath"></param>
    /// <param name="settings"></param>
    /// <returns></returns>
    static XmlWriter CreateXmlWriter(string folderPath, XmlWriterSettings settings)
    {
        return XmlWriter.Create(folderPath, settings);
    }

    /// <param name="value"></param>
    static void DisposeObject(IDisposable value)
    {
        value.Dispose();
    }

    /// <param name="format"></param>
    /// <param name="arg0"></param>
    /// <returns></returns>
    static string FormatString(string format, object arg0)
    {
        return string.Format(format, arg0);
    }

    /// <param name="attributes"></param>
    /// <param name="name"></param>
    /// <returns></returns>
    static XmlAttribute GetAttribute(XmlAttributeCollection attributes, string name)
    {
        return attributes[name];
    }

    /// <param name="text"></param>
    /// <returns></returns>
    static byte[] FromBase64(string text)
    {
        return Convert.FromBase64String(text);
    }

    /// <returns></returns>
    static RandomNumberGenerator CreateRandom()
    {
        return RandomNumberGenerator.Create();
    }

    /// <returns></returns>
    static int GetStringLength(string value)
    {
        return value.Length;
    }

    /// <param name="source"></param>
    /// <param name="maxValue"></param>
    /// <returns></returns>
    static int NextInt(RandomNumberGenerator source, int maxValue)
    {
        // maxValue is exclusive: for a 26-character set, indices 0 to 25 can come back.
        return NextIntInRange(source, 0, maxValue);
    }

    /// <param name="value"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    static char GetCharAt(string value, int index)
    {
        return value[index];
    }

    /// <param name="source"></param>
    /// <param name="minValue"></param>
    /// <param name="maxValue"></param>
    /// <returns></returns>
    static int NextIntInRange(RandomNumberGenerator source, int minValue, int maxValue)
    {
        // The range is computed as uint, so maxValue is expected to be above minValue. Equal
        // bounds return minValue without drawing any bytes.
        var range = (uint)(maxValue - minValue);
        if (range == 0)
        {
            return minValue;
        }

        var bytes = new byte[4];
        // Draws at or above limit are rejected to remove modulo bias. For range 10, uint.MaxValue
        // % 10 is 5, so limit is 4294967290. Draws from 4294967290 to 4294967295 are redrawn,
        // which leaves 429496729 full cycles of 0 to 9, each equally likely.
        var limit = uint.MaxValue - uint.MaxValue % range;
        uint value;
        do
        {
            source.GetBytes(bytes);
            value = BitConverter.ToUInt32(bytes, 0);
        }
        while (value >= limit);

        // The result lies between minValue and maxValue - 1.
        return minValue + (int)(value % range);
    }

    /// <param name="digits"></param>
    /// <returns></returns>
    static string CharsToString(char[] digits)
    {
        return new string(digits);
    }
}
