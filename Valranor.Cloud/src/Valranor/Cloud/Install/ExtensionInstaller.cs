/*
 * Installs extension and solution files into a remote service and manages a locally stored,
 * encrypted entitlement file. File-based methods read bytes from subfolders of the app data
 * folder, wrap them in a Record and pass them to DirectorGateway.SendDirective with the stored
 * session id; user and action methods build Records the same way. The entitlement methods share
 * one pipe-split string array of six slots, read through ResolveEntitlementFileData and written
 * through SaveEntitlements, both encrypting or decrypting with the key store folder.
 * SetEntitlement also sends that array to a subscription URL and stores the reply only if its
 * expiry date is still in the future.
 */
using Valranor.Cloud.Net.Providers;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace Valranor.Cloud.Install
{
    [Serializable]
    public partial class ExtensionInstaller
    {
        /// <summary>
        /// Session passed to every DirectorGateway call; the public constructor never sets it, so
        /// gateway calls on such an instance receive null.
        /// </summary>
        private readonly string _sessionId;

        /// <summary>
        /// Always used as a prefix with a folder name appended directly, so it must end with a
        /// directory separator.
        /// </summary>
        private readonly string _appDataFolderPath;

        /// <summary>
        /// Used both as the support user's password and as the credential written into actions;
        /// null when built with the public constructor.
        /// </summary>
        private readonly string _domainEmailUserPassword;
        /// <summary>
        /// Full path of the encrypted entitlement file; also the object locked around its reads and
        /// writes.
        /// </summary>
        private readonly string _entitleFilePath;
        /// <summary>
        /// Folder holding the entitlement file, passed to the cipher calls alongside the key.
        /// </summary>
        private readonly string _entitleKeyStorePath;
        private readonly string _dirSeparator;

        /// <summary>
        /// Unlike the public constructor, this one does not append a separator, so callers must
        /// pass a folder path that already ends with one.
        /// </summary>
        internal ExtensionInstaller(string appDataFolderPath, string sessionId, string domainEmailUserPassword)
        {
            _dirSeparator = Path.DirectorySeparatorChar.ToString();
            _sessionId = sessionId;
            _appDataFolderPath = appDataFolderPath;
            _domainEmailUserPassword = domainEmailUserPassword;

            _entitleKeyStorePath = appDataFolderPath + EntitleFolderName + _dirSeparator;
            _entitleFilePath = _entitleKeyStorePath + EntitleFileName;
        }

        /// <summary>
        /// Builds an instance with no session or password, suited to the entitlement methods only;
        /// an empty path throws because the last character is read at index -1.
        /// </summary>
        public ExtensionInstaller(string appDataFolderPath)
        {
            _dirSeparator = Path.DirectorySeparatorChar.ToString();
            // Appends a separator when missing, e.g. "C:\data" becomes "C:\data\" on Windows,
            // while "C:\data\" is kept as is.
            _appDataFolderPath = appDataFolderPath[appDataFolderPath.Length - 1] != Path.DirectorySeparatorChar ? appDataFolderPath + _dirSeparator : appDataFolderPath;

            _entitleKeyStorePath = _appDataFolderPath + KeyStoreFolderName + _dirSeparator;
            _entitleFilePath = _entitleKeyStorePath + KeyStoreFileName;
        }
        
        /// <summary>
        /// Returns the gateway's result for a recognised extension, or UnsupportedExtensionResult
        /// otherwise.
        /// </summary>
        public object InstallExtension(string extensionFileName)
        {
            var extensionFilePath = _appDataFolderPath + ExtensionsFolderName + _dirSeparator + extensionFileName;
            // A missing file makes this constructor throw, which propagates to the caller.
            var extensionFileStream = new FileStream(extensionFilePath, FileMode.Open, FileAccess.Read);
            var extensionFileData = new byte[extensionFileStream.Length];

            // Reads the whole file into one buffer sized to the stream length.
            extensionFileStream.Read(extensionFileData, 0, extensionFileData.Length);
            extensionFileStream.Close();

            var noteContentField = new Field
            {
                Key = NoteContentKey,
                Value = extensionFileData
            };

            // Splits at the first dot, so "Orders.xml.bak" gives extName "Orders" and extExt
            // ".xml.bak"; a name with no dot gives -1 here and Substring throws.
            var separatorIndex = extensionFileName.IndexOf('.');
            var extName = extensionFileName.Substring(0, separatorIndex);
            var extExt = extensionFileName.Substring(separatorIndex);

            // extExt keeps its leading dot, and the comparison ignores case.
            if (extExt.Equals(EntityExtension, StringComparison.OrdinalIgnoreCase))
            {
                // The part of the file name before the first dot becomes the entity name.
                var customer = new Record
                {
                    EntityName = extName,
                    Fields = new[]
                    {
                        noteContentField
                    }
                };
                return DirectorGateway.SendDirective(_sessionId, CreateDirective, customer);
            }

            if (extExt.Equals(AppExtension, StringComparison.OrdinalIgnoreCase))
            {
                var apps = new Record
                {
                    EntityName = AppEntityName,
                    Fields = new[]
                    {
                        noteContentField
                    }
                };
                return DirectorGateway.SendDirective(_sessionId, InstallAppDirective, apps);
            }

            // Note files carry an extra file-name field ahead of the content field.
            if (extExt.Equals(NoteExtension, StringComparison.OrdinalIgnoreCase))
            {
                var fileNameField = new Field
                {
                    Key = FileNameKey,
                    Value = NoteFileName
                };

                var note = new Record
                {
                    EntityName = extName,
                    Fields = new[]
                    {
                        fileNameField,
                        noteContentField
                    }
                };
                return DirectorGateway.SendDirective(_sessionId, CreateNoteDirective, note);
            }
            return UnsupportedExtensionResult;
        }

        /// <summary>
        /// Unlike InstallExtension, sends every solution file as an app install whatever its
        /// extension.
        /// </summary>
        public object InstallSolution(string solutionFileName)
        {
            var solutionFilePath = _appDataFolderPath + SolutionsFolderName + _dirSeparator + solutionFileName;
            var solutionFileStream = new FileStream(solutionFilePath, FileMode.Open, FileAccess.Read);
            var solutionFileData = new byte[solutionFileStream.Length];
            solutionFileStream.Read(solutionFileData, 0, solutionFileData.Length);
            solutionFileStream.Close();

            var noteContentField = new Field
            {
                Key = NoteContentKey,
                Value = solutionFileData
            };
            
            var apps = new Record
            {
                EntityName = AppEntityName,
                Fields = new[]
                {
                    noteContentField
                }
            };
            return DirectorGateway.SendDirective(_sessionId, InstallAppDirective, apps);
        }

        /// <summary>
        /// Looks up every action whose solution id field equals solutionId and writes the stored
        /// password into each one.
        /// </summary>
        public object SetActionCredential(string solutionId)
        {
            var filter = new Filter
            {
                Conditions = new[]
                {
                    new Condition
                    {
                        FieldName = SolutionIdFieldName,
                        Operator = ConditionOperator.Equal,
                        Values = new object[]
                        {
                            solutionId
                        }
                    }
                }
            };

            var fields = new[]
            {
                new Field
                {
                    Key = EntityNameKey,
                    Value = ActionEntityName
                },
                new Field
                {
                    Key = FilterKey,
                    Value = filter
                }
            };

            var actionQuery = new Record
            {
                EntityName = QueryEntityName,
                Fields = fields
            };

            // The gateway result must be a Record array, or this cast throws.
            var actions = (Record[])DirectorGateway.SendDirective(_sessionId, RetrieveDirective, actionQuery);
            
            foreach (var action in actions)
            {
                // Overwrites whichever field sits at index 1, so each returned action needs at
                // least two fields.
                action.Fields[1].Key = CredentialKey;
                action.Fields[1].Value = _domainEmailUserPassword;
                DirectorGateway.SendDirective(_sessionId, UpdateDirective, action);
            }
            // Returns the number of actions updated; zero when the query matches none.
            return actions.Length;
        }

        public object CreateSupportUser(string supportName, string supportEmail, string supportPhone)
        {
            // Creates the support account with fixed id and user name, using the stored password.
            return CreateUser(SupportUserId, SupportUserName, _domainEmailUserPassword, supportName, supportEmail, supportPhone);
        }
        
        /// <summary>
        /// Sends one create-user directive whose record holds eight fields, with a fixed role and
        /// the active state set to 1.
        /// </summary>
        public object CreateUser(string userId, string userName, string password, string fullName, string email, string phone)
        {
            var fields = new[]
            {
                new Field
                {
                    Key = UserNameKey,
                    Value = userName
                },
                new Field
                {
                    Key = PasswordKey,
                    Value = password
                },
                new Field
                {
                    Key = FullNameKey,
                    Value = fullName
                },
                new Field
                {
                    Key = EmailKey,
                    Value = email
                },
                new Field
                {
                    Key = PhoneKey,
                    Value = phone
                },
                new Field
                {
                    Key = UserRoleKey,
                    Value = UserRoleValue
                },
                new Field
                {
                    Key = ActiveStateKey,
                    Value = 1
                },
                new Field
                {
                    Key = UserIdKey,
                    Value = userId
                }
            };

            var user = new Record
            {
                EntityName = UserEntityName,
                Fields = fields
            };

            return DirectorGateway.SendDirective(_sessionId, CreateUserDirective, user);
        }

        /// <summary>
        /// Writes a new entitlement only when no entitlement file exists yet; an existing file is
        /// left untouched.
        /// </summary>
        public string CreateEntitlement(string domainName, string fullName, string email, string phone)
        {
            if (File.Exists(_entitleFilePath))
            {
                return EntitlementExistsResult;
            }

            var currentUtcDateTime = DateTime.UtcNow;
            // Slots: 0 domain entry, 1 expiry, 2 domain URL, 3 machine identity, 4 creation time,
            // 5 user identity.
            var entitlements = new string[6];

            entitlements[0] = EntryPrefix + domainName + DomainSuffix;
            // Expiry is ten days after the current UTC time.
            entitlements[1] = currentUtcDateTime
                .AddDays(10).ToString(DateFormat);
            entitlements[2] = DomainUrlPrefix + domainName + DomainUrlSuffix;
            entitlements[3] = GetMachineIdentity();
            entitlements[4] = currentUtcDateTime.ToString(DateFormat);

            // Each value is stripped and rewritten before being placed between the identity
            // delimiters in slot 5.
            fullName = fullName.Replace(FullNameStrip, "").Replace(FullNameFind1, FullNameReplace1).Replace(FullNameFind2, FullNameReplace2);
            email = email.Replace(EmailStrip, "").Replace(EmailFind1, EmailReplace1).Replace(EmailFind2, EmailReplace2);
            phone = phone.Replace(PhoneStrip, "").Replace(PhoneFind1, PhoneReplace1).Replace(PhoneFind2, PhoneReplace2);

            entitlements[5] = IdentityStart + fullName + IdentityEmailSeparator + email + IdentityPhoneSeparator + phone + IdentityEnd;

            // SaveEntitlements returns true once written; an encryption or file error throws
            // rather than producing EntitlementSaveFailedResult.
            if (!SaveEntitlements(entitlements))
            {
                return EntitlementSaveFailedResult;
            }
            return EntitlementCreatedResult;
        }

        public string GetUserIdentity()
        {
            var entitlementFileData = ResolveEntitlementFileData();

            // A missing file yields an empty string, which splits into one piece and so falls
            // through to NoIdentityResult.
            var entitlements = entitlementFileData.Split(new [] { '|' });
            if (entitlements.Length > 5)
            {
                // Cuts slot 5 before its last ']' and appends the slot 1 expiry; slot 5 without
                // any ']' makes Substring throw.
                var identity = entitlements[5].Substring(0, entitlements[5].LastIndexOf(']')) + IdentityExpiryStart + entitlements[1] + IdentityExpiryEnd;
                return identity;
            }

            return NoIdentityResult;
        }

        /// <summary>
        /// Merges fresh machine data into the stored entitlement, asks the subscription service to
        /// validate it, and saves the service's reply.
        /// </summary>
        public string SetEntitlement(string productCode, string userIdentity, string subscriptionUrl)
        {
            var entitlementFileData = ResolveEntitlementFileData();

            var entitlements = entitlementFileData.Split(new [] { '|' });
            // With no file or a short record, starts a blank six-slot array whose slots 0 to 2 are
            // empty; slots 3 to 5 are filled just below.
            if (entitlements.Length < 6)
            {
                entitlements = new string[6];
                entitlements[0] = string.Empty;
                entitlements[1] = string.Empty;
                entitlements[2] = string.Empty;
            }

            entitlements[3] = GetMachineIdentity();
            // Slot 4 holds the machine name here, where CreateEntitlement stores the creation
            // time.
            entitlements[4] = EntryPrefix + Environment.MachineName + MachineNameSuffix;
            entitlements[5] = userIdentity;

            // Both query values are URL-escaped, so separators inside the joined array survive the
            // request.
            var subscriptionRequestUrl = subscriptionUrl + ProductCodeQuery + Uri.EscapeDataString(productCode) + EntitlementQuery +
                                         Uri.EscapeDataString(string.Join(EntitlementJoinSeparator, entitlements));

            string subscriptionResult;
            try
            {
                using (var webClient = new WebClient())
                {
                    subscriptionResult = webClient.DownloadString(subscriptionRequestUrl);
                }
            }
            catch (WebException ex)
            {
                // Network failures are returned as text instead of thrown.
                return SubscriptionErrorPrefix + ex.Message;
            }

            var subscriptionResults = subscriptionResult.Split(new[] { '|' });
            if (subscriptionResults.Length < 6)
            {

                // A reply with fewer than six pieces is taken as a message and returned unchanged,
                // leaving the file as it was.
                return subscriptionResult;
            }

            var isDateValid = DateTime.TryParse(subscriptionResults[1], out var expiryDateTime);
            // An unparsable date counts as expired; a parsed value without a time zone is treated
            // as local time before conversion.
            if (!isDateValid || expiryDateTime.ToUniversalTime() < DateTime.UtcNow)
            {
                return SubscriptionExpiredResult;
            }

            // Copies the reply over the stored array slot by slot, so the saved file reflects the
            // service's values.
            for (var i = 0; i < subscriptionResults.Length; i++)
            {
                entitlements[i] = subscriptionResults[i];
            }

            if (!SaveEntitlements(entitlements))
            {
                return EntitlementUpdateFailedResult;
            }
            return EntitlementUpdatedResult;
        }

        private string ResolveEntitlementFileData()
        {
            // A missing file gives an empty string rather than an exception.
            if (!File.Exists(_entitleFilePath))
            {
                return string.Empty;
            }

            string data;
            lock (_entitleFilePath)
            {
                data = File.ReadAllText(_entitleFilePath);
            }
            // The same key store folder and key must be used here as in SaveEntitlements for the
            // text to decrypt.
            return RijndaelCipher.DecryptWithKey(_entitleKeyStorePath, EntitlementCipherKey, data);
        }

        /// <summary>
        /// Concatenates the physical addresses of Wi-Fi and Ethernet adapters in enumeration order,
        /// each followed by '+', e.g. "00-1A-2B-3C-4D-5E+"; the result changes if adapters are
        /// added, removed or reordered.
        /// </summary>
        private string GetMachineIdentity()
        {
            string identityString = EntryPrefix;
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var adapter in nics)
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    var physicalAddress = adapter.GetPhysicalAddress();
                    var addressBytes = physicalAddress.GetAddressBytes();

                    // BitConverter writes each byte as two hex digits joined by hyphens.
                    var address = BitConverter.ToString(addressBytes);
                    identityString = identityString + address + '+';
                }
            }
            return identityString;
        }

        private bool SaveEntitlements(string[] entitlements)
        {
            // Joins the slots with the save separator and encrypts before taking the lock, so only
            // the file write is serialized.
            var entitlementData = RijndaelCipher.EncryptWithKey(_entitleKeyStorePath, EntitlementCipherKey, string.Join(EntitlementSaveSeparator, entitlements));
            lock (_entitleFilePath)
            {
                File.WriteAllText(_entitleFilePath, entitlementData);
            }
            return true;
        }

    }
}
