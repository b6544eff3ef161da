namespace Valranor.Cloud.Install
{
    /// <summary>
    /// The names ExtensionInstaller works with: its folders and files, the director's actions and
    /// fields, the licence record (fields as LicenseStore reads them: "+product+", expiry,
    /// "+product=limit+", "+MAC+...", last sync, identity) and the results it answers.
    /// </summary>
    public partial class ExtensionInstaller
    {
        // Folders and files under the app data folder
        private const string EntitleFolderName = "Licence";
        private const string EntitleFileName = "licence.dat";
        private const string KeyStoreFolderName = EntitleFolderName;
        private const string KeyStoreFileName = EntitleFileName;
        private const string EntitlementCipherKey = "licence";
        private const string ExtensionsFolderName = "Extensions";
        private const string SolutionsFolderName = "Modules";

        // Director actions
        private const string CreateDirective = "CreateRecord";
        private const string InstallAppDirective = "ImportSolution";
        private const string CreateNoteDirective = "UploadAttachment";
        private const string RetrieveDirective = "RetrieveMultipleRecords";
        internal const string UpdateDirective = "UpdateRecord";
        private const string CreateUserDirective = "CreateRecord";

        // Entities and fields
        private const string AppEntityName = "Solution";
        private const string QueryEntityName = "Query";
        private const string ActionEntityName = "Actions";
        private const string UserEntityName = "Users";
        private const string NoteContentKey = "data";
        private const string FileNameKey = "FileName";
        private const string NoteFileName = "Note.html";
        private const string EntityNameKey = "EntityName";
        private const string FilterKey = "Filter";
        private const string SolutionIdFieldName = "SolutionId";
        private const string CredentialKey = "Credential";
        private const string UserNameKey = "UserName";
        private const string UserIdKey = "UserId";
        private const string UserRoleKey = "Role";
        private const string UserRoleValue = "Administrator";
        private const string PasswordKey = "Password";
        private const string FullNameKey = "FullName";
        private const string EmailKey = "Email";
        private const string PhoneKey = "Phone";
        private const string ActiveStateKey = "State";
        private const string SupportUserId = "support";
        private const string SupportUserName = "support";
        private const string EntityExtension = ".entity";
        private const string AppExtension = ".app";
        private const string NoteExtension = ".note";

        // The licence record
        private const string EntryPrefix = "+";
        private const string DomainSuffix = "+";
        private const string DomainUrlPrefix = "+";
        private const string DomainUrlSuffix = "=100+";
        private const string MachineNameSuffix = "+";
        private const string DateFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
        private const string EntitlementSaveSeparator = "|";
        private const string EntitlementJoinSeparator = "|";
        private const string ProductCodeQuery = "?code=";
        private const string EntitlementQuery = "&entitlement=";

        // The identity, a JSON array of strings: '|' is dropped, '\' and '"' are escaped
        private const string FullNameStrip = "|";
        private const string FullNameFind1 = "\\";
        private const string FullNameReplace1 = "\\\\";
        private const string FullNameFind2 = "\"";
        private const string FullNameReplace2 = "\\\"";
        private const string EmailStrip = FullNameStrip;
        private const string EmailFind1 = FullNameFind1;
        private const string EmailReplace1 = FullNameReplace1;
        private const string EmailFind2 = FullNameFind2;
        private const string EmailReplace2 = FullNameReplace2;
        private const string PhoneStrip = FullNameStrip;
        private const string PhoneFind1 = FullNameFind1;
        private const string PhoneReplace1 = FullNameReplace1;
        private const string PhoneFind2 = FullNameFind2;
        private const string PhoneReplace2 = FullNameReplace2;
        private const string IdentityStart = "[\"";
        private const string IdentityEmailSeparator = "\",\"";
        private const string IdentityPhoneSeparator = "\",\"";
        private const string IdentityEnd = "\"]";
        private const string IdentityExpiryStart = ",\"";
        private const string IdentityExpiryEnd = "\"]";
        private const string NoIdentityResult = "[]";

        // Results, named as the install module's resources where it shows them
        private const string UnsupportedExtensionResult = "UnsupportedExtension";
        private const string EntitlementExistsResult = "EntitlementExists";
        private const string EntitlementCreatedResult = "EntitlementCreated";
        private const string EntitlementSaveFailedResult = "ActivationFailed";
        private const string EntitlementUpdateFailedResult = "ActivationFailed";
        private const string EntitlementUpdatedResult = "ActivationSuccessful";
        private const string SubscriptionErrorPrefix = "Activation failed: ";
        private const string SubscriptionExpiredResult = "ActivationExpired";
    }
}
