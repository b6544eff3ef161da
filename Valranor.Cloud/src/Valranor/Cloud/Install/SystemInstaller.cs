/*
 * Builds the platform's own metadata schema in one database and fills it with the starting
 * records. The constructor decrypts the gateway's email credentials once, guarded by a flag. It
 * then opens a database session and a command loader, builds the helpers that share them, and
 * calls DirectorGateway.RunMainInstall, whose result feeds the option-set and extension
 * installers. The table methods pass column sets to SettingsWriter, and the master-record methods
 * each clear a table before inserting rows. Ids returned by those inserts are kept in fields and
 * read by later steps, so InsertEntities must run before InsertAttributes, and both must run
 * before InsertRelations and CreateSolutionDependency.
 */
using System;
using System.IO;
using System.Text;
using Valranor.Cloud.Core;

namespace Valranor.Cloud.Install
{
    /// <summary>
    /// Install state lives only in the id fields of an instance. The whole install sequence must
    /// therefore run on the same instance, because a fresh one starts with every id field null.
    /// </summary>
    [Serializable]
    public class SystemInstaller
    {
        /// <summary>
        /// Every script in this class runs through this session. It is opened from
        /// domain.ConnectionString in the constructor and is also handed to the core builder and
        /// the settings writer.
        /// </summary>
        private readonly DbSession _database;
        /// <summary>
        /// Created from domain.CommandPath. It supplies the column type strings, such as
        /// SingleLineTextType and LookupType, that the table methods place into their field maps.
        /// </summary>
        private readonly CommandLoader _commandLoader;
        /// <summary>
        /// Shares the session and the loader with this class. It creates the command and setting
        /// tables and fills them.
        /// </summary>
        private readonly DomainCoreBuilder _coreBuilder;
        /// <summary>
        /// Receives a table name, a field-to-type map and a column list in each SaveSettings call
        /// made by the table methods.
        /// </summary>
        private readonly SettingsWriter _entityMaker;

        /// <summary>
        /// Copied from domain.UserId and written into both rows inserted by InsertSolution.
        /// </summary>
        private readonly string _userId;

        /// <summary>
        /// Entity ids returned by AddEntity. They stay null until InsertEntities runs, and
        /// InsertAttributes, InsertRelations and CreateSolutionDependency all read them.
        /// </summary>
        private string _commandEntityId;
        private string _settingEntityId;
        private string _entityEntityId;
        private string _attributeEntityId;
        private string _relationEntityId;
        private string _actionEntityId;
        private string _solutionEntityId;
        private string _solutionDependencyEntityId;

        /// <summary>
        /// Attribute ids captured from AddAttribute during InsertAttributes. InsertRelations and
        /// CreateSolutionDependency later pair each one with a relation id through
        /// AddConnectedEntityAttributeId, so they must be filled first.
        /// </summary>
        private string _conAttributeEntityId;
        private string _conActionActionSourceActionId;
        private string _conAttributeFromRelationId;
        private string _conAttributeToRelationId;
        private string _conRelationFromAttributeId;
        private string _conRelationToAttributeId;
        private string _conRelationToConnectionAttributeId;
        private string _conRelationFromEntityId;
        private string _conRelationToEntityId;
        private string _conEntityNtoNRelationId;
        private string _conRelationNtoNEntityId;
        private string _conEntitySolutionId;
        private string _conAttributeSolutionId;
        private string _conActionSolutionId;
        private string _conRelationSolutionId;
        private string _conSolutionDependencyFromRecordId;
        private string _conSolutionDependencyToRecordId;
        private string _conEntitySetAttributeId;

        /// <summary>
        /// Both installers are built in the constructor from the string returned by RunMainInstall.
        /// Callers reach them through the read-only properties below.
        /// </summary>
        private readonly OptionSetInstaller _optionSetInstaller;
        private readonly ExtensionInstaller _extensionInstaller;

        public OptionSetInstaller OptionSetInstaller => _optionSetInstaller;
        public ExtensionInstaller ExtensionInstaller => _extensionInstaller;

        /// <summary>
        /// Copied from domain.InviteCode at construction and never changed afterwards.
        /// </summary>
        public string InviteCode => _inviteCode;

        private readonly string _inviteCode;

        /// <summary>
        /// Takes a non-empty sharedDirectory: an empty string fails at the last-character index,
        /// and a null one fails there as well. The gateway object is modified in place, so its
        /// credential fields hold decrypted text once this constructor returns.
        /// </summary>
        public SystemInstaller(string sharedDirectory, DomainInfo domain, DomainGatewayInfo gateway)
        {
            // Ensures the directory ends with the platform separator so that plain concatenation
            // yields valid paths. For example, "shared" becomes "shared/" on Unix, and the cipher
            // then receives "shared/Cloud/".
            string directorySeparator = Path.DirectorySeparatorChar.ToString();
            if (sharedDirectory[sharedDirectory.Length - 1] != Path.DirectorySeparatorChar)
                sharedDirectory += directorySeparator;

            // The flag stops the credentials from being decrypted twice when the same gateway
            // object is passed to a second installer. It is set only after every Decrypt call
            // succeeds, so a throw leaves the flag false with some fields possibly already
            // replaced.
            if (!gateway.IsDomainEmailDecrypted)
            {
                // The cipher is built from the Cloud subdirectory of the shared directory. The
                // using block disposes it once the three fields are handled.
                using (RijndaelCipher encryptionTool = new RijndaelCipher(sharedDirectory + "Cloud" + directorySeparator))
                {
                    // The user password is always decrypted. The admin id and admin password are
                    // decrypted only when they are non-blank, so blank optional values are kept
                    // unchanged.
                    gateway.DomainEmailUserPassword = encryptionTool.Decrypt(gateway.DomainEmailUserPassword);
                    if (!String.IsNullOrWhiteSpace(gateway.DomainEmailAdminId))
                        gateway.DomainEmailAdminId = encryptionTool.Decrypt(gateway.DomainEmailAdminId);
                    if (!String.IsNullOrWhiteSpace(gateway.DomainEmailAdminPassword))
                        gateway.DomainEmailAdminPassword = encryptionTool.Decrypt(gateway.DomainEmailAdminPassword);
                    gateway.IsDomainEmailDecrypted = true;
                }
            }

            // The session and loader must exist before the core builder and the settings writer,
            // because both receive them as constructor arguments.
            _database = new DbSession(domain.ConnectionString);
            _commandLoader = new CommandLoader(domain.CommandPath);
            _coreBuilder = new DomainCoreBuilder(_database, _commandLoader, domain, gateway);
            _entityMaker = new SettingsWriter(_database, _commandLoader);

            // Constructing the installer already runs the main install. Its returned string is
            // shared by both installers, and the extension installer also receives the password
            // decrypted above.
            string table = DirectorGateway.RunMainInstall(domain.DomainName, domain.UserId);
            _optionSetInstaller = new OptionSetInstaller(table);
            _extensionInstaller = new ExtensionInstaller(sharedDirectory, table, gateway.DomainEmailUserPassword);
            _userId = domain.UserId;
            _inviteCode = domain.InviteCode;
        }

        #region Tables

        /// <summary>
        /// Creates the command table and then the setting table without clearing anything.
        /// InsertCoreValues fills them afterwards.
        /// </summary>
        public void CreateCoreTables()
        {
            _coreBuilder.CreateCommandTable();
            _coreBuilder.CreateSettingTable();
        }

        /// <summary>
        /// Each table is emptied just before it is refilled, so running this step again replaces
        /// the rows rather than duplicating them.
        /// </summary>
        public void InsertCoreValues()
        {
            DeleteTable("cloud_command");
            _coreBuilder.InsertCommands();

            DeleteTable("cloud_setting");
            _coreBuilder.SeedDomainSettings();
        }

        /// <summary>
        /// Creates entity table
        /// </summary>
        public void CreateEntityTable()
        {
            // Starts from the three audit fields and adds four more. Dictionary.Add throws
            // ArgumentException on a duplicate key, so adding "cloud_audit_type" here again would
            // fail.
            var extraFields = GetEntityAuditFields();
            extraFields.Add("cloud_name", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_apply_security_roles", _commandLoader.FloatingNumberType);
            extraFields.Add("cloud_manage_roles_during_create", _commandLoader.LookupType);
            extraFields.Add("cloud_manage_roles_during_derive", _commandLoader.LookupType);

            // GetCommonColumns returns a new list on each call, so the column added here does not
            // leak into other tables' definitions.
            var commonColumns = GetCommonColumns();
            commonColumns.Add("cloud_friendly_name");

            // The entity table is saved with seven typed fields and three columns: the two common
            // ones plus cloud_friendly_name.
            _entityMaker.SaveSettings("cloud_entity", extraFields, commonColumns);
        }

        /// <summary>
        /// Creates attribute entity
        /// </summary>
        public void CreateAttributeTable()
        {
            // Same pattern as the entity table, with many more fields appended after the three
            // audit fields. Every key must differ from the audit keys and from every other key
            // here, or Add throws.
            var extraFields = GetEntityAuditFields();
            extraFields.Add("cloud_name", _commandLoader.OptionSetType);
            extraFields.Add("cloud_default_value", _commandLoader.WholeNumberType);
            extraFields.Add("cloud_display_order", _commandLoader.WholeNumberType);
            // ReplaceText substitutes every occurrence of the first text inside the loader's type
            // string and leaves the string unchanged when the text is absent. Because matching is
            // by substring, a type string containing "cloud_entityid" would become "cloud_nameid"
            // here.
            extraFields.Add("cloud_friendly_name", ReplaceText(_commandLoader.SingleLineTextType, "cloud_entity", "cloud_name"));
            extraFields.Add("cloud_entityid_name", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_relationid_name", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_connectionattributeid_name", ReplaceText(_commandLoader.SingleLineTextType, "cloud_entity", "cloud_name"));
            // Each ReplaceText call works on a fresh copy of the loader's string, so the earlier
            // substitutions for other fields do not affect this one.
            extraFields.Add("cloud_setattributeid_name", ReplaceText(_commandLoader.SingleLineTextType, "cloud_entityid", "cloud_setname"));
            extraFields.Add("cloud_fromrelationid_name", ReplaceText(_commandLoader.SingleLineTextType, "cloud_entityid", "cloud_schemaname"));
            extraFields.Add("cloud_torelationid_name", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_attribute_type", _commandLoader.OptionSetType);
            extraFields.Add("cloud_boolean_default", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_display_format", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_is_primaryid", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_is_primaryname", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_decimal_precision", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_min_value", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_max_value", _commandLoader.FloatingNumberType);
            extraFields.Add("cloud_date_format", _commandLoader.FloatingNumberType);
            extraFields.Add("cloud_is_date_only", _commandLoader.FloatingNumberType);
            extraFields.Add("cloud_image_format", _commandLoader.MultipleLineTextType);
            extraFields.Add("cloud_is_base64_image", _commandLoader.MultipleLineTextType);
            extraFields.Add("cloud_is_medium_image", _commandLoader.MultipleLineTextType);
            extraFields.Add("cloud_is_sort_asc", _commandLoader.LookupType);
            extraFields.Add("cloud_is_custom_field", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_is_primary_search_lookup", _commandLoader.LookupType);
            extraFields.Add("cloud_is_audit_field", _commandLoader.LookupType);
            extraFields.Add("cloud_set_entityid_name", _commandLoader.LookupType);
            extraFields.Add("cloud_is_siteid", _commandLoader.LookupType);
            extraFields.Add("cloud_unknown_1", _commandLoader.WholeNumberType);
            extraFields.Add("cloud_solutionid", _commandLoader.LookupType);

            // Adds cloud_entityid and cloud_is_sort_asc to the two common columns, giving four
            // columns for the attribute table.
            var commonColumns = GetCommonColumns();
            commonColumns.Add("cloud_entityid");
            commonColumns.Add("cloud_is_sort_asc");

            _entityMaker.SaveSettings("cloud_attribute", extraFields, commonColumns);
        }

        /// <summary>
        /// Creates relation entity
        /// </summary>
        public void CreateRelationTable()
        {
            // Relation table definition: the three audit fields plus eleven typed fields, saved
            // with three extra columns.
            var extraFields = GetEntityAuditFields();
            extraFields.Add("cloud_schemaname", _commandLoader.LookupType);
            extraFields.Add("cloud_attribute_from_id_name", _commandLoader.LookupType);
            extraFields.Add("cloud_attribute_to_id_name", _commandLoader.LookupType);
            extraFields.Add("cloud_is_cascading", _commandLoader.LookupType);
            extraFields.Add("cloud_is_nn", _commandLoader.LookupType);
            extraFields.Add("cloud_from_entityid_name", _commandLoader.OptionSetType);
            extraFields.Add("cloud_to_entityid_name", _commandLoader.FloatingNumberType);
            extraFields.Add("cloud_maximum_value", _commandLoader.OptionSetType);
            extraFields.Add("cloud_minimum_value", _commandLoader.OptionSetType);
            extraFields.Add("cloud_relation_type", _commandLoader.OptionSetType);
            extraFields.Add("cloud_solutionid", _commandLoader.LookupType);

            // The list gains cloud_schemaname, cloud_name and cloud_friendly_name after the common
            // entries, giving five columns.
            var commonColumns = GetCommonColumns();
            commonColumns.Add("cloud_schemaname");
            commonColumns.Add("cloud_name");
            commonColumns.Add("cloud_friendly_name");

            _entityMaker.SaveSettings("cloud_relation", extraFields, commonColumns);
        }

        /// <summary>
        /// Creates action entity
        /// </summary>
        public void CreateActionTable()
        {
            // Action table definition. Two fields take their type from ReplaceText, each applied
            // to a fresh SingleLineTextType string.
            var extraFields = GetEntityAuditFields();
            extraFields.Add("cloud_result_entityid_name", ReplaceText(_commandLoader.SingleLineTextType, "cloud_entity", "cloud_name"));
            extraFields.Add("cloud_parameters", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_script", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_target_multiple", _commandLoader.OptionSetType);
            extraFields.Add("cloud_target_entityid_name", ReplaceText(_commandLoader.SingleLineTextType, "cloud_entityid", "cloud_targetentityname"));
            extraFields.Add("cloud_type", _commandLoader.FloatingNumberType);
            extraFields.Add("cloud_show_confirmation", _commandLoader.LookupType);
            extraFields.Add("cloud_confirmation_text", _commandLoader.MultipleLineTextType);
            extraFields.Add("cloud_is_casting", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_unknown_2", _commandLoader.OptionSetType);
            extraFields.Add("cloud_unknown_3", _commandLoader.MultipleLineTextType);
            extraFields.Add("cloud_unknown_4", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_unknown_5", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_unknown_6", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_unknown_7", _commandLoader.FloatingNumberType);
            extraFields.Add("cloud_unknown_8", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_solutionid", _commandLoader.LookupType);

            // Adds cloud_friendly_name and cloud_action_sourceid_name after the common columns.
            var commonColumns = GetCommonColumns();
            commonColumns.Add("cloud_friendly_name");
            commonColumns.Add("cloud_action_sourceid_name");

            _entityMaker.SaveSettings("cloud_action", extraFields, commonColumns);
        }

        /// <summary>
        /// Creates solution entity
        /// </summary>
        public void CreateSolution()
        {
            // Solution table definition: the audit fields plus five fields, saved with only the
            // common columns.
            var extraFields = GetEntityAuditFields();
            extraFields.Add("cloud_publisher", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_description", _commandLoader.SingleLineTextType);
            extraFields.Add("cloud_version", _commandLoader.TwoOptionsType);
            extraFields.Add("cloud_solution_type", _commandLoader.LookupType);
            extraFields.Add("cloud_solution_json", _commandLoader.DateTimeType);

            var commonColumns = GetCommonColumns();

            _entityMaker.SaveSettings("cloud_solution", extraFields, commonColumns);
        }

        /// <summary>
        /// Creates solution dependency table
        /// </summary>
        public void CreateSolutionDependency()
        {
            // Unlike the other tables, the dependency table is built without the audit fields or
            // the common columns, using only its own two-entry map and list.
            var extraFields = new System.Collections.Generic.Dictionary<string, string>
            {
                { "cloud_to_record_id_name", _commandLoader.LookupType },
                { "cloud_from_record_id_name", _commandLoader.LookupType }
            };

            var commonColumns = new System.Collections.Generic.List<string>
            {
                "cloud_from_record_id_id",
                "cloud_to_record_id_id"
            };

            // The table is saved before any relation is inserted, so the relation rows below are
            // written after their table definition exists.
            _entityMaker.SaveSettings("cloud_solution_dependency", extraFields, commonColumns);

            // Needs _solutionEntityId, _solutionDependencyEntityId and both _conSolutionDependency
            // ids. InsertEntities and InsertAttributes must therefore have run on this instance;
            // otherwise null ids are passed on. The first relation has the solution entity as both
            // source and target.
            string cloudSolutionDependencyId = InsertDependencyRelationship("", "", _solutionEntityId, _solutionEntityId, "", "");
            // Ties the dependency entity to the relation id returned just above.
            LinkSolutionDependency(_solutionDependencyEntityId, cloudSolutionDependencyId);
            // Two relations run from the solution entity to the dependency entity, one for the
            // from-record attribute and one for the to-record attribute. Both are inserted with
            // order 1.
            string fromSolution = InsertRelationship("", "", _solutionEntityId, _solutionDependencyEntityId, _conSolutionDependencyFromRecordId, "", 1);
            string toSolution = InsertRelationship("", "", _solutionEntityId, _solutionDependencyEntityId, _conSolutionDependencyToRecordId, "", 1);
            // Each dependency attribute is linked to its own relation id. The to side passes
            // "cloud_torelation" as its target attribute, and the from side passes a different
            // value.
            AddConnectedEntityAttributeId(_conSolutionDependencyFromRecordId, fromSolution, "");
            AddConnectedEntityAttributeId(_conSolutionDependencyToRecordId, toSolution, "cloud_torelation");
        }

        #endregion

        #region Master Records

        /// <summary>
        /// Empties the entity table and inserts the eight system entities, storing each returned id
        /// in its field for later steps. The order values passed are 0, 0, 1, 0, 2, 3, 4, 0.
        /// </summary>
        public void InsertEntities()
        {
            DeleteTable("cloud_entity");

            _commandEntityId = AddEntity("cloud_command", "", "", 0);
            _settingEntityId = AddEntity("cloud_setting", "", "", 0);
            _entityEntityId = AddEntity("cloud_entity", "", "", 1);
            _attributeEntityId = AddEntity("cloud_attribute", "", "", 0);
            _relationEntityId = AddEntity("cloud_relation", "", "", 2);
            _actionEntityId = AddEntity("cloud_action", "", "", 3);
            _solutionEntityId = AddEntity("cloud_solution", "", "", 4);
            _solutionDependencyEntityId = AddEntity("cloud_solution_dependency", "", "", 0);
        }

        private string AddEntity(string id, string name, string table, int order)
        {
            string entityId = LookupTable.FindTranslation("@entity_id", id);
            string entityAuditType = id.StartsWith("", StringComparison.Ordinal) ? LookupTable.SecondaryValue : LookupTable.PrimaryValue;

            var stringBuilder = new StringBuilder();
            // Values go in by position: {1} is the id argument, {2} is name and {3} is table. The
            // numeric order is formatted as decimal text.
            stringBuilder.AppendFormat("INSERT INTO cloud_entity (cloud_entityid, cloud_name, cloud_table, cloud_cloud_entity, cloud_order, cloud_audit_type) VALUES ({0}, {1}, {2}, {3}, {4}, {5})",
                entityId, id, name, table, order, entityAuditType);
            _database.ExecuteScript(stringBuilder);

            // Returns the translated id rather than the id argument, and callers store this
            // translated value.
            return entityId;
        }

        /// <summary>
        /// Runs two scripts built from the same entity id and relation id. The builder is cleared
        /// between them so that the second script does not also contain the first one's text.
        /// </summary>
        private void LinkSolutionDependency(string entityId, string relationId)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("", entityId, relationId);
            _database.ExecuteScript(stringBuilder);
            stringBuilder.Clear();
            stringBuilder.AppendFormat("", entityId, relationId);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Builds one script from the attribute id and executes it. InsertAttributes calls this
        /// directly after the AddAttribute whose id it receives.
        /// </summary>
        private void MarkAttribute(string attributeId)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("", attributeId);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// The builder is seeded with the UPDATE prefix, and AppendFormat then adds the value and
        /// the WHERE clause. Both arguments are placed into the SQL text exactly as given.
        /// </summary>
        private void AddFriendlyName(string attributeId, string friendlyName)
        {
            StringBuilder stringBuilder = new StringBuilder("UPDATE cloud_attribute SET cloud_friendly_name = ");
            stringBuilder.AppendFormat("{0} WHERE cloud_attributeid = {1}", friendlyName, attributeId);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Builds the script from the order first and the attribute id second. The caller's
        /// displayOrder counter is not passed in, so it keeps counting as if this call had not
        /// happened.
        /// </summary>
        private void SetAttributeOrder(string attributeId, int order)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("", order, attributeId);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Inserts one attribute row and returns its translated id. It advances the caller's
        /// displayOrder by one per call through ref, and three numeric columns depend on the
        /// attribute name. Argument order matters: the third argument is requiredLevel and the
        /// fourth is attributeType.
        /// </summary>
        private string AddAttribute(string attribute, string friendlyName, string requiredLevel, string attributeType, string entityId, ref int displayOrder, bool showInLookup = false, bool isPrimaryEntity = false, string isPrimaryName = "NULL")
        {
            int attributeIsPrimaryEntities = 0;
            int attributePrimarySearchLookupFields = 0;
            int decimalPrecision = 0;

            // Name checks ignore case. "cloud_audit_type" sets all three numbers to 1,
            // "cloud_name" sets the search and precision values to 2, and "cloud_solution" sets
            // them to 50. Any name that matches none of the branches keeps the zeros.
            if (attribute.Equals("cloud_audit_type", StringComparison.OrdinalIgnoreCase))
            {
                attributeIsPrimaryEntities = attributePrimarySearchLookupFields = decimalPrecision = 1;
            }
            else if (attribute.Equals("cloud_name", StringComparison.OrdinalIgnoreCase))
            {
                attributePrimarySearchLookupFields = decimalPrecision = 2;
            }
            else if (attribute.Equals("cloud_solution", StringComparison.OrdinalIgnoreCase))
            {
                attributePrimarySearchLookupFields = decimalPrecision = 50;
            }
            else if (attribute.Equals("N:N Relation", StringComparison.OrdinalIgnoreCase))
            {
                decimalPrecision = 20;
            }

            // Attributes of the command and setting entities get SecondaryValue, and all others
            // get PrimaryValue. A null entityId throws here, and if InsertEntities has not run,
            // both compared ids are null, so the result falls to PrimaryValue.
            string deleteParameter = entityId.Equals(_commandEntityId, StringComparison.Ordinal) || entityId.Equals(_settingEntityId, StringComparison.Ordinal)
                ? LookupTable.SecondaryValue : LookupTable.PrimaryValue;

            // Converts the two flags to 0 or 1 for the numeric text in the SQL.
            int isPrimaryAttribute = showInLookup ? 1 : 0;
            int isShownWithPrimary = isPrimaryEntity ? 1 : 0;

            // The translation is keyed by both the attribute name and the entity id, because the
            // same name, such as cloud_name, is added under several entities.
            string attributeName = LookupTable.FindTranslation("@attribute_name", attribute, entityId);

            StringBuilder sb = new StringBuilder();
            // Placeholders {0} to {12} take the arguments in listed order, so displayOrder fills
            // cloud_display_order as {12}.
            sb.AppendFormat("INSERT INTO cloud_attribute (cloud_attributeid, cloud_name, cloud_friendly_name, cloud_required_level, cloud_attribute_type, cloud_entityid, cloud_is_primaryentity, cloud_is_primarysearch_lookup, cloud_decimal_precision, cloud_delete, cloud_is_primaryname, cloud_is_shown_with_primary, cloud_display_order) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12})",
                attributeName, attribute, friendlyName, requiredLevel, attributeType, entityId, attributeIsPrimaryEntities, attributePrimarySearchLookupFields, decimalPrecision, deleteParameter, isPrimaryName, isShownWithPrimary, displayOrder, isPrimaryAttribute);
            _database.ExecuteScript(sb);
            // The counter advances only after ExecuteScript returns. If the insert throws, the
            // caller's counter is left unchanged.
            displayOrder += 1;

            return attributeName;
        }

        /// <summary>
        /// Inserts into cloud_attribute
        /// </summary>
        public void InsertAttributes()
        {
            // Empties the attribute table, then adds each entity's attributes in blocks. The
            // counter is reset to 1 at the start of each block, so display orders restart at 1 per
            // entity.
            DeleteTable("cloud_attribute");

            // Commands
            int displayOrder = 1;
            // Commands get two attributes, so this block's counter ends at 3. The first attribute
            // is flagged both for lookup and as primary.
            AddAttribute("cloud_manage_roles", "Name", "cloud_string", "cloud_number", _commandEntityId, ref displayOrder, true, true, "cloud_name");
            AddAttribute("cloud_friendly_name", "Friendly Name", "cloud_string", "cloud_string", _commandEntityId, ref displayOrder, false, false, "cloud_name");

            // Settings
            displayOrder = 1;
            // The setting entity also gets two attributes, numbered 1 and 2 by the reset counter.
            AddAttribute("cloud_name", "Name", "cloud_string", "cloud_entity", _settingEntityId, ref displayOrder, true, true, "cloud_name");
            AddAttribute("cloud_value", "Value", "cloud_string", "cloud_string", _settingEntityId, ref displayOrder, false, false, "cloud_name");

            displayOrder = 1;
            // In this block the counter assigns 1 to 4 to the first four calls. The fourth is then
            // passed to SetAttributeOrder with 3, while the next call still receives 5.
            AddAttribute("cloud_name", "Name", "cloud_string", "cloud_entity", _entityEntityId, ref displayOrder, true, true, "cloud_friendly_name");
            AddAttribute("cloud_entity_id", "Entity Id", "cloud_string", "cloud_entityid", _entityEntityId, ref displayOrder, true, false, "cloud_name");
            AddAttribute("cloud_cloud_entity", "cloud_cloud_entity", "cloud_checkbox", "cloud_entityid", _entityEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            string attributeId = AddAttribute("cloud_friendly_name", "Friendly Name", "cloud_string", "cloud_entity", _entityEntityId, ref displayOrder, true, false, "cloud_name");
            SetAttributeOrder(attributeId, 3);
            // An attribute added here is passed straight to MarkAttribute. The same pairing
            // appears again for several attribute-entity rows below.
            attributeId = AddAttribute("", "", "", "cloud_name", _entityEntityId, ref displayOrder, false, false, "cloud_name");
            MarkAttribute(attributeId);
            // These two ids are kept for InsertRelations. One is the N:N relation to the relation
            // entity, and the other is the lookup from the solution entity.
            _conEntityNtoNRelationId = AddAttribute("cloud_relation", "Relation", "cloud_lookup", "cloud_relation", _entityEntityId, ref displayOrder, false, false, "cloud_name");
            _conEntitySolutionId = AddAttribute("cloud_solution", "Solution", "cloud_solutionid", "cloud_solution", _entityEntityId, ref displayOrder, false, false, "cloud_friendly_name");

            // Attributes
            displayOrder = 1;
            // The attribute entity's own attributes start here, all added under
            // _attributeEntityId.
            AddAttribute("cloud_name", "Name", "cloud_string", "cloud_entity", _attributeEntityId, ref displayOrder, true, true, "cloud_friendly_name");
            AddAttribute("cloud_entity", "Entity Id", "cloud_string", "cloud_entity", _attributeEntityId, ref displayOrder, true, false, "cloud_friendly_name");
            AddAttribute("cloud_cloud_entity", "cloud_record_securityid", "cloud_string", "cloud_entityid", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            // This is the fourth call in the block, so it receives order 4 before
            // SetAttributeOrder is called with 3. Later calls keep counting from 5.
            attributeId = AddAttribute("cloud_name", "Schema Name", "cloud_relationid", "cloud_entityid", _attributeEntityId, ref displayOrder, true, false, "cloud_friendly_name");
            SetAttributeOrder(attributeId, 3);
            AddAttribute("cloud_is_primaryentity", "Is Primary Entity ID Field", "cloud_checkbox", "cloud_friendly_name", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_is_primarysearch_lookup", "Is Primary Search Text Field", "cloud_checkbox", "cloud_string", _attributeEntityId, ref displayOrder, false, false, "cloud_string");
            AddAttribute("cloud_decimal_precision", "Is Primary Search Lookup Field", "cloud_string", "cloud_name", _attributeEntityId, ref displayOrder, false, false, "cloud_string");
            AddAttribute("cloud_max_length", "Maximum Length", "cloud_string", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_string");
            AddAttribute("cloud_required_level", "Required Level", "cloud_string", "cloud_number", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_attribute_type", "Attribute Type", "cloud_string", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            AddAttribute("cloud_delete", "For Delete", "cloud_string", "cloud_number", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_is_visible", "Is Shown in UI", "cloud_string", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_is_shown_with_primary", "Is Shown With Primary Search", "cloud_relationid", "cloud_entityid", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_boolean_default", "Is Required Attribute", "cloud_checkbox", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_easy_access", "Access Attribute Quicky", "cloud_string", "cloud_name", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_relation_role", "Relation Role", "cloud_option", "cloud_entityid", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_setname", "Attribute Set", "cloud_string", "cloud_string", _attributeEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            AddAttribute("cloud_display_format", "", "cloud_option", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("", "", "cloud_checkbox", "cloud_string", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("", "", "cloud_string", "cloud_number", _attributeEntityId, ref displayOrder, false, false, "cloud_string");
            AddAttribute("cloud_torelationid_name", "", "cloud_string", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("", "", "", "cloud_friendly_name", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("", "", "cloud_option", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            attributeId = AddAttribute("", "", "cloud_string", "cloud_number", _attributeEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            // The friendly-name update runs right after the insert, using the id just returned.
            AddFriendlyName(attributeId, "");
            attributeId = AddAttribute("", "", "", "cloud_string", _attributeEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            MarkAttribute(attributeId);
            attributeId = AddAttribute("", "", "cloud_number", "cloud_name", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            MarkAttribute(attributeId);
            attributeId = AddAttribute("cloud_is_date_only", "", "cloud_number", "cloud_name", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            MarkAttribute(attributeId);
            // Captured as the attribute side of the entity-to-attribute relation that
            // InsertRelations creates first. Both lookup flags are true here.
            _conAttributeEntityId = AddAttribute("cloud_attributeid", "@entity_id", "cloud_setattributeid", "cloud_string", _attributeEntityId, ref displayOrder, true, true, "cloud_friendly_name");
            AddAttribute("cloud_is_custom_field", "", "cloud_string", "cloud_number", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            // The next five captured ids feed InsertRelations: the set-attribute self relation,
            // the from and to relation pairs, and the solution link.
            _conEntitySetAttributeId = AddAttribute("", "", "cloud_setattributeid", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_string");
            _conAttributeFromRelationId = AddAttribute("cloud_fromrelation", "From Relation", "cloud_lookup", "cloud_relation", _attributeEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            _conAttributeToRelationId = AddAttribute("cloud_torelation", "To Relation", "cloud_setattributeid", "cloud_relation", _attributeEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            AddAttribute("", "", "cloud_setattributeid", "cloud_entity", _attributeEntityId, ref displayOrder, false, false, "cloud_name");
            _conAttributeSolutionId = AddAttribute("cloud_manage_roles_during_derive", "Solution", "cloud_lookup", "cloud_string", _attributeEntityId, ref displayOrder, false, false, "cloud_name");

            // Actions
            displayOrder = 1;
            // Action entity attributes. The counter restarts at 1, and three of the calls below
            // are followed by SetAttributeOrder with 3, 4 and 5.
            AddAttribute("cloud_name", "Name", "cloud_string", "cloud_entity", _actionEntityId, ref displayOrder, true, true, "cloud_name");
            AddAttribute("cloud_entity", "Action", "cloud_string", "cloud_number", _actionEntityId, ref displayOrder, true, false, "cloud_string");
            AddAttribute("cloud_record_securityid", "cloud_record_securityid", "cloud_string", "cloud_name", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            // As the fourth call in the block, this attribute receives 4 from the counter before
            // SetAttributeOrder is called with 3. The next two overrides follow the same pattern
            // for the fifth and sixth calls.
            attributeId = AddAttribute("cloud_type", "Action Type", "cloud_option", "cloud_entity", _actionEntityId, ref displayOrder, true, false, "cloud_name");
            SetAttributeOrder(attributeId, 3);
            AddAttribute("cloud_parameters", "Script", "cloud_string", "cloud_entity", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            attributeId = AddAttribute("cloud_result_entityid", "Middle Result", "cloud_string", "cloud_entity", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            SetAttributeOrder(attributeId, 4);
            attributeId = AddAttribute("cloud_result_entityid_name", "Multiple Record Operation?", "cloud_string", "cloud_number", _actionEntityId, ref displayOrder, true, false, "cloud_name");
            SetAttributeOrder(attributeId, 5);
            AddAttribute("cloud_target_entityid", "Target Entity", "cloud_string", "cloud_name", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_show_confirmation", "Show Confirmation", "cloud_checkbox", "cloud_name", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            // Captured for the action-to-action relation that InsertRelations links with
            // "cloud_torelation".
            _conActionActionSourceActionId = AddAttribute("cloud_action_sourceid", "Source Action", "cloud_lookup", "cloud_solution", _actionEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            AddAttribute("cloud_confirmation_text", "Confirmation Message", "cloud_string", "cloud_string", _actionEntityId, ref displayOrder, false, false, "cloud_string");
            AddAttribute("cloud_sort_expression", "Order By", "cloud_string", "cloud_entityid", _actionEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            AddAttribute("cloud_unknown_2", "Is Logic for Casting", "cloud_checkbox", "cloud_entity", _actionEntityId, ref displayOrder, false, false, "cloud_string");
            AddAttribute("cloud_is_screen_action", "Will Replace Screen", "cloud_checkbox", "cloud_entityid", _actionEntityId, ref displayOrder, false, false, "cloud_string");
            AddAttribute("cloud_is_form_action", "Will Create Form", "cloud_string", "cloud_number", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_set_template", "Target Admin Template", "cloud_string", "cloud_number", _actionEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            AddAttribute("", "", "cloud_string", "cloud_entity", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_unknown_7", "", "cloud_checkbox", "cloud_friendly_name", _actionEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            AddAttribute("", "", "cloud_string", "cloud_targetentityname", _actionEntityId, ref displayOrder, false, false, "cloud_name");
            // Captured for the solution-to-action relation, which InsertRelations inserts with
            // order 4.
            _conActionSolutionId = AddAttribute("cloud_solutionid", "Solution", "cloud_solutionid", "cloud_string", _actionEntityId, ref displayOrder, false, false, "cloud_string");

            // Relationship Attribute
            displayOrder = 1;
            // Relation entity attributes. Seven of the ids captured in this block are paired with
            // relations in InsertRelations.
            AddAttribute("cloud_name", "Name", "cloud_string", "cloud_entity", _relationEntityId, ref displayOrder, true, true, "cloud_friendly_name");
            AddAttribute("cloud_entity", "Schema Name", "cloud_string", "cloud_entity", _relationEntityId, ref displayOrder, true, false, "cloud_name");
            AddAttribute("cloud_cloud_entity", "N:N Relation", "cloud_checkbox", "cloud_string", _relationEntityId, ref displayOrder, false, false, "cloud_name");
            attributeId = AddAttribute("cloud_relation_type", "Relation Type", "cloud_relationid", "cloud_number", _relationEntityId, ref displayOrder, true, false, "cloud_name");
            SetAttributeOrder(attributeId, 3);
            // The from and to entity ids feed two entity-to-relation relations with orders 2 and
            // 3. The from and to attribute ids feed the two N:N relations with the attribute
            // entity.
            _conRelationFromEntityId = AddAttribute("cloud_from_entityid", "Source Entity", "cloud_lookup", "cloud_solution", _relationEntityId, ref displayOrder, true, false, "cloud_name");
            _conRelationFromAttributeId = AddAttribute("cloud_attribute_from_id", "Source Attribute", "cloud_setattributeid", "cloud_solution", _relationEntityId, ref displayOrder, false, false, "cloud_name");
            _conRelationToEntityId = AddAttribute("cloud_to_entityid", "Target Entity", "cloud_lookup", "cloud_entity", _relationEntityId, ref displayOrder, true, false, "cloud_friendly_name");
            _conRelationToAttributeId = AddAttribute("cloud_attribute_to_id", "Target Attribute", "cloud_lookup", "cloud_entity", _relationEntityId, ref displayOrder, false, false, "cloud_name");
            // Captured for the attribute-to-relation relation, which is linked with
            // "cloud_set_entityid_name".
            _conRelationToConnectionAttributeId = AddAttribute("cloud_is_nn", "Connection Attribute", "cloud_lookup", "cloud_string", _relationEntityId, ref displayOrder, false, false, "cloud_name");
            attributeId = AddAttribute("cloud_maximum_value", "Maximum on Source", "cloud_number", "cloud_name", _relationEntityId, ref displayOrder, false, false, "cloud_name");
            MarkAttribute(attributeId);
            AddAttribute("cloud_minimum_value", "Minimum on Target", "cloud_number", "cloud_entity", _relationEntityId, ref displayOrder, false, false, "cloud_name");
            AddAttribute("cloud_is_cascading", "Is Cascading", "cloud_relationid", "cloud_entity", _relationEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            // The connection-entity id becomes the relation side of the N:N relation with the
            // entity entity. The solution id feeds the relation inserted with order 5.
            _conRelationNtoNEntityId = AddAttribute("cloud_relation_nn_id", "Connection Entity", "cloud_lookup", "cloud_relation", _relationEntityId, ref displayOrder, false, false, "cloud_name");
            _conRelationSolutionId = AddAttribute("cloud_solutionid", "Solution", "cloud_lookup", "cloud_relation", _relationEntityId, ref displayOrder, false, false, "cloud_name");

            displayOrder = 1;
            // Solution entity attributes, numbered by a counter that restarts at 1.
            AddAttribute("cloud_name", "Name", "cloud_string", "cloud_number", _solutionEntityId, ref displayOrder, true, true, "cloud_name");
            AddAttribute("cloud_audit_type", "", "cloud_string", "cloud_number", _solutionEntityId, ref displayOrder, true, false, "cloud_name");
            AddAttribute("cloud_cloud_entity", "", "cloud_string", "cloud_string", _solutionEntityId, ref displayOrder, false, false, "cloud_name");
            attributeId = AddAttribute("", "", "cloud_string", "cloud_entityid", _solutionEntityId, ref displayOrder, false, false, "cloud_name");
            SetAttributeOrder(attributeId, 3);
            attributeId = AddAttribute("", "cloud_description", "cloud_string", "cloud_number", _solutionEntityId, ref displayOrder, false, false, "cloud_name");
            SetAttributeOrder(attributeId, 4);
            attributeId = AddAttribute("cloud_version", "", "", "cloud_number", _solutionEntityId, ref displayOrder, false, false, "cloud_string");
            SetAttributeOrder(attributeId, 5);
            string relationAttributeId = AddAttribute("", "", "cloud_solutionid", "cloud_relation", _solutionEntityId, ref displayOrder, false, false, "cloud_name");
            // Two extra scripts follow the related attributes, and each embeds the id just
            // returned. The builder is cleared before the second so that each script carries only
            // its own id.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("");
            stringBuilder.AppendFormat("", relationAttributeId);
            _database.ExecuteScript(stringBuilder);
            string entityAttributeId = AddAttribute("", "", "", "cloud_entity", _solutionEntityId, ref displayOrder, false, false, "cloud_friendly_name");
            stringBuilder.Clear();
            stringBuilder.Append("");
            stringBuilder.AppendFormat("", entityAttributeId);
            _database.ExecuteScript(stringBuilder);

            displayOrder = 1;
            // The dependency entity gets two attributes. The counter already gives them 1 and 2,
            // and the explicit SetAttributeOrder calls use the same values. Both ids are read
            // later by CreateSolutionDependency.
            _conSolutionDependencyFromRecordId = AddAttribute("", "", "cloud_solutionid", "cloud_relation", _solutionDependencyEntityId, ref displayOrder, true, true, "");
            SetAttributeOrder(_conSolutionDependencyFromRecordId, 1);
            _conSolutionDependencyToRecordId = AddAttribute("", "", "cloud_setattributeid", "cloud_relation", _solutionDependencyEntityId, ref displayOrder, true, true, "");
            SetAttributeOrder(_conSolutionDependencyToRecordId, 2);
        }

        /// <summary>
        /// Inserts into cloud_relation
        /// </summary>
        public void InsertRelations()
        {
            // Empties the relation table and then inserts each relation, immediately linking the
            // attribute that points at it. Every _con id must already be set by InsertAttributes.
            DeleteTable("cloud_relation");

            // The first relation runs from the entity entity to the attribute entity through the
            // entity-id attribute, with order 1.
            string connectEntityName = InsertRelationship("", "", _entityEntityId, _attributeEntityId, _conAttributeEntityId, "", 1);
            AddConnectedEntityAttributeId(_conAttributeEntityId, connectEntityName, "");

            // A self relation on the action entity, which gives actions a source action.
            string actionConnectEntityName = InsertRelationship("", "", _actionEntityId, _actionEntityId, _conActionActionSourceActionId, "", 1);
            AddConnectedEntityAttributeId(_conActionActionSourceActionId, actionConnectEntityName, "cloud_torelation");

            // Two separate relations from the entity entity to the relation entity, for the from
            // side and the to side, with orders 2 and 3. The variable is reused for each returned
            // id.
            string relationConnectEntityName = InsertRelationship("", "", _entityEntityId, _relationEntityId, _conRelationFromEntityId, "", 2);
            AddConnectedEntityAttributeId(_conRelationFromEntityId, relationConnectEntityName, "");

            relationConnectEntityName = InsertRelationship("", "", _entityEntityId, _relationEntityId, _conRelationToEntityId, "", 3);
            AddConnectedEntityAttributeId(_conRelationToEntityId, relationConnectEntityName, "");

            // The solution entity gets one relation to each of four entities, with orders 2, 3, 4
            // and 5 in sequence.
            relationConnectEntityName = InsertRelationship("", "", _solutionEntityId, _entityEntityId, _conEntitySolutionId, "", 2);
            AddConnectedEntityAttributeId(_conEntitySolutionId, relationConnectEntityName, "cloud_torelation");

            relationConnectEntityName = InsertRelationship("", "", _solutionEntityId, _attributeEntityId, _conAttributeSolutionId, "", 3);
            AddConnectedEntityAttributeId(_conAttributeSolutionId, relationConnectEntityName, "");

            relationConnectEntityName = InsertRelationship("", "", _solutionEntityId, _actionEntityId, _conActionSolutionId, "", 4);
            AddConnectedEntityAttributeId(_conActionSolutionId, relationConnectEntityName, "");

            relationConnectEntityName = InsertRelationship("", "", _solutionEntityId, _relationEntityId, _conRelationSolutionId, "", 5);
            AddConnectedEntityAttributeId(_conRelationSolutionId, relationConnectEntityName, "cloud_torelation");

            // Self relation on the attribute entity through the set-attribute id, with order 0.
            string entityAmendConnectEntityName = InsertRelationship("", "", _attributeEntityId, _attributeEntityId, _conEntitySetAttributeId, "", 0);
            AddConnectedEntityAttributeId(_conEntitySetAttributeId, entityAmendConnectEntityName, "cloud_torelation");

            string relationshipToConnectionEntityName = InsertRelationship("", "", _attributeEntityId, _relationEntityId, _conRelationToConnectionAttributeId, "", 0);
            AddConnectedEntityAttributeId(_conRelationToConnectionAttributeId, relationshipToConnectionEntityName, "cloud_set_entityid_name");

            // Each N:N insert returns one relation id that is linked to attributes on both
            // entities, so the two AddConnectedEntityAttributeId calls share the same id.
            string cloudAttributeFromRelation = InsertNNRelationship("", "", _attributeEntityId, _conAttributeFromRelationId, _relationEntityId, _conRelationFromAttributeId, "", "");
            AddConnectedEntityAttributeId(_conAttributeFromRelationId, cloudAttributeFromRelation, "cloud_fromrelation");
            AddConnectedEntityAttributeId(_conRelationFromAttributeId, cloudAttributeFromRelation, "");

            string cloudAttributeToRelation = InsertNNRelationship("", "", _attributeEntityId, _conAttributeToRelationId, _relationEntityId, _conRelationToAttributeId, "", "");
            AddConnectedEntityAttributeId(_conAttributeToRelationId, cloudAttributeToRelation, "");
            AddConnectedEntityAttributeId(_conRelationToAttributeId, cloudAttributeToRelation, "");

            // The third N:N relation joins the entity and relation entities. Its two sides are
            // linked with "cloud_is_audit_field" and "cloud_torelation".
            string cloudNNRelationNName = InsertNNRelationship("", "", _entityEntityId, _conEntityNtoNRelationId, _relationEntityId, _conRelationNtoNEntityId, "", "");
            AddConnectedEntityAttributeId(_conEntityNtoNRelationId, cloudNNRelationNName, "cloud_is_audit_field");
            AddConnectedEntityAttributeId(_conRelationNtoNEntityId, cloudNNRelationNName, "cloud_torelation");
        }

        private string InsertRelationship(string relationId, string attribute, string sourceEntity, string targetEntity, string sourceEntityAttribute, string attributeType, int order)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudRelationId = LookupTable.FindTranslation("@relation_id", relationId);

            stringBuilder.AppendFormat("", cloudRelationId, relationId, attribute, sourceEntity, targetEntity, sourceEntityAttribute, "", order, attributeType, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);

            return cloudRelationId;
        }

        /// <summary>
        /// Same shape as InsertRelationship, except that it takes an attribute for each side and
        /// always formats 0 as the order.
        /// </summary>
        private string InsertNNRelationship(string relationId, string attribute, string sourceEntity, string sourceEntityAttribute, string targetEntity, string targetEntityAttribute, string sourceName, string attributeType)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudRelationId = LookupTable.FindTranslation("", relationId);

            stringBuilder.AppendFormat("", cloudRelationId, relationId, attribute, sourceEntity, sourceEntityAttribute, targetEntity, targetEntityAttribute, "", 0, sourceName, attributeType, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);

            return cloudRelationId;
        }

        /// <summary>
        /// Like InsertRelationship, but it formats a fixed 1 in its order position and also takes a
        /// source name.
        /// </summary>
        private string InsertDependencyRelationship(string relationId, string attribute, string sourceEntity, string targetEntity, string attributeType, string sourceName)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudRelationId = LookupTable.FindTranslation("", relationId);

            stringBuilder.AppendFormat("", cloudRelationId, relationId, attribute, sourceEntity, targetEntity, "", 1, attributeType, sourceName, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);

            return cloudRelationId;
        }

        /// <summary>
        /// Builds one script from the attribute id, the relation id and the target attribute name,
        /// and executes it.
        /// </summary>
        private void AddConnectedEntityAttributeId(string entityAttributeId, string rowId, string targetAttribute)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("", entityAttributeId, rowId, targetAttribute);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Empties the action table, then inserts the plain, entity, targeted, script, IT and
        /// external actions in that order. The numbers passed are display orders, or negative
        /// orders for the external actions.
        /// </summary>
        public void InsertActions()
        {
            DeleteTable("cloud_action");

            InsertAction("", "", "", 11, "");
            InsertAction("", "", "", 12, "");

            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");
            InsertEntityAction("", "", "");

            InsertTargetedAction("", "", "", "");

            InsertScriptAction("", "", "", "", 1, "");
            InsertScriptAction("", "", "", "cloud_solution", 2, "");

            string[] allDefaultActionExceptUpdate = { "", "", "", "", "" };
            string[] allDefaultActionDenyUpdateNames = { "", "", "", "", "" };
            // The two arrays are paired by index and both hold five entries. A shorter second
            // array would throw IndexOutOfRangeException inside this loop.
            for (int i = 0; i < allDefaultActionExceptUpdate.Length; i++)
                InsertEntityAction(allDefaultActionExceptUpdate[i], allDefaultActionDenyUpdateNames[i], "");

            // Three domain ids are looked up once here and reused across the IT and external
            // actions below.
            string siteDomain = LookupTable.FindTranslation("@domain", "");
            string managedDomain = LookupTable.FindTranslation("@domain", "");
            string categoryDomain = LookupTable.FindTranslation("@domain", "");
            InsertITAction("", "", "", categoryDomain, 2);
            // Fifteen external actions follow, each with an order of -2 or -1 and one of the three
            // domain ids.
            InsertExternalAction("", "", "", "", siteDomain, -2, "cloud_friendly_name");
            InsertExternalAction("", "", "", "cloud_entity", managedDomain, -2, "");
            InsertExternalAction("", "", "", "", categoryDomain, -2, "cloud_friendly_name");
            InsertExternalAction("", "", "", "cloud_attribute", siteDomain, -2, "cloud_friendly_name");
            InsertExternalAction("", "", "", "cloud_attribute", managedDomain, -2, "");
            InsertExternalAction("", "", "", "cloud_attribute", categoryDomain, -2, "cloud_name");
            InsertExternalAction("", "", "", "", managedDomain, -1, "");
            InsertExternalAction("", "", "", "", managedDomain, -1, "");
            InsertExternalAction("", "", "", "", categoryDomain, -1, "cloud_name");
            InsertExternalAction("", "", "", "cloud_attribute", categoryDomain, -1, "cloud_string");
            InsertExternalAction("", "", "", "cloud_action", siteDomain, -2, "cloud_string");
            InsertExternalAction("", "", "", "", managedDomain, -2, "");
            InsertExternalAction("", "", "", "", categoryDomain, -2, "cloud_name");
            InsertExternalAction("", "", "", "cloud_relation", managedDomain, -2, "");
            InsertExternalAction("", "", "", "", categoryDomain, -2, "cloud_name");
        }

        /// <summary>
        /// Translates the action id, then formats the script with LookupTable.TertiaryValue and
        /// LookupTable.PrimaryValue in fixed positions, and executes it. Nothing is returned.
        /// </summary>
        private void InsertAction(string actionId, string action, string type, int displayOrder, string value)
        {
            StringBuilder sb = new StringBuilder();
            string cloudActionId = LookupTable.FindTranslation("@action_id", actionId);
            sb.AppendFormat("", cloudActionId, actionId, action, type, displayOrder, LookupTable.TertiaryValue, value, LookupTable.PrimaryValue);
            _database.ExecuteScript(sb);
        }

        /// <summary>
        /// The smallest action form: the translated id, the raw id, the action, the result entity
        /// and PrimaryValue.
        /// </summary>
        private void InsertEntityAction(string actionId, string action, string resultEntityId)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudActionId = LookupTable.FindTranslation("@action_id", actionId);
            stringBuilder.AppendFormat("", cloudActionId, actionId, action, resultEntityId, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Adds a target entity to the entity-action form and looks up the translation with its own
        /// key.
        /// </summary>
        private void InsertTargetedAction(string actionId, string action, string resultEntityId, string targetEntityId)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudActionId = LookupTable.FindTranslation("", actionId);
            stringBuilder.AppendFormat("", cloudActionId, actionId, action, resultEntityId, targetEntityId, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Script actions carry the script text, the entity, the order and TertiaryValue, alongside
        /// the result entity.
        /// </summary>
        private void InsertScriptAction(string id, string name, string scriptText, string entity, int order, string entityResult)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudActionId = LookupTable.FindTranslation("@action_id", id);
            stringBuilder.AppendFormat("", cloudActionId, id, name, scriptText, entity, order, LookupTable.TertiaryValue, entityResult, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// The IT action form takes a domain id that comes from the lookups in InsertActions.
        /// </summary>
        private void InsertITAction(string id, string name, string scriptText, string cloudDomain, int order)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudActionId = LookupTable.FindTranslation("@action_id", id);
            stringBuilder.AppendFormat("", cloudActionId, id, name, scriptText, cloudDomain, order, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);
        }

        private void InsertExternalAction(string id, string name, string type, string value, string cloudDomain, int order, string cloudResult)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string cloudActionId = LookupTable.FindTranslation("@domain", id);
            stringBuilder.AppendFormat("", cloudActionId, id, name, type, value, cloudDomain, order, cloudResult, LookupTable.PrimaryValue);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Clears the table and inserts two solution rows, one with PrimaryValue and one with
        /// SecondaryValue. Each row calls DateTime.UtcNow separately, and both carry _userId.
        /// </summary>
        public void InsertSolution()
        {
            DeleteTable("");

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("", LookupTable.PrimaryValue, "", "", "", 0, DateTime.UtcNow.ToString(""), _userId);
            _database.ExecuteScript(stringBuilder);

            // The builder is cleared so that the second insert does not also contain the first
            // script's text.
            stringBuilder.Clear();
            stringBuilder.Append("");
            stringBuilder.AppendFormat("", LookupTable.SecondaryValue, "", "", "", 0, DateTime.UtcNow.ToString(""), _userId);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Formats the given solution value into one script and executes it.
        /// </summary>
        public void LockSolution(string solution)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("", solution);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Runs two scripts in order on the same builder, clearing it between them.
        /// </summary>
        public void SetSystemNameFormat()
        {
            StringBuilder stringBuilder = new StringBuilder();
            _database.ExecuteScript(stringBuilder);
            stringBuilder.Clear();
            stringBuilder.Append("");
            _database.ExecuteScript(stringBuilder);
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Returns a new dictionary on each call, so each table method can add its own fields.
        /// Those fields must not reuse these three keys, because Add throws on duplicates.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> GetEntityAuditFields()
        {
            System.Collections.Generic.Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();
            dictionary.Add("cloud_manage_roles", _commandLoader.SingleLineTextType);
            dictionary.Add("cloud_audit_type", _commandLoader.SingleLineTextType);
            dictionary.Add("cloud_record_securityid", _commandLoader.MultipleLineTextType);
            return dictionary;
        }
        /// <summary>
        /// Static and allocates a new list per call, so the Add calls in one table method never
        /// change another's columns.
        /// </summary>
        private static System.Collections.Generic.List<string> GetCommonColumns()
        {
            return new System.Collections.Generic.List<string>
            {
                "",
                "cloud_entity"
            };
        }

        /// <summary>
        /// Deletes all records in table
        /// </summary>
        private void DeleteTable(string table)
        {
            // Formats the table name into a DELETE with no WHERE clause, which removes every row
            // and keeps the table itself. Each Insert method calls this first so that a rerun
            // starts from an empty table.
            StringBuilder stringBuilder = CreateBuilder();
            AppendFormatSingle(stringBuilder, "DELETE FROM {0}", table);
            _database.ExecuteScript(stringBuilder);
        }

        /// <summary>
        /// Uses string.Replace, which swaps every ordinal occurrence. A null first argument throws
        /// NullReferenceException, and an empty v1 throws ArgumentException.
        /// </summary>
        internal static string ReplaceText(string entityName, string v1, string v2) => entityName.Replace(v1, v2);

        internal static StringBuilder CreateBuilder() => new StringBuilder();
        /// <summary>
        /// Thin wrapper over string.StartsWith with the given comparison. A null attribute throws
        /// NullReferenceException.
        /// </summary>
        internal static bool StartsWithText(string attribute, string prefix, StringComparison comparisonType) => attribute.StartsWith(prefix, comparisonType);

        /// <summary>
        /// The array is spread as the format arguments. A placeholder index beyond the array length
        /// makes AppendFormat throw FormatException.
        /// </summary>
        internal static StringBuilder AppendFormatArray(StringBuilder sb, string format, object[] args) => sb.AppendFormat(format, args);
        internal static StringBuilder AppendFormatPair(StringBuilder sb, string format, object arg0, object arg1) => sb.AppendFormat(format, arg0, arg1);

        /// <summary>
        /// Clears the specified string builder
        /// </summary>
        internal static StringBuilder ClearBuilder(StringBuilder sb) => sb.Clear();
        /// <summary>
        /// Returns a builder that already holds the given text, so later appends extend it.
        /// </summary>
        internal static StringBuilder CreateBuilderFrom(string text) => new StringBuilder(text);

        internal static StringBuilder AppendText(StringBuilder sb, string value) => sb.Append(value);
        /// <summary>
        /// DeleteTable builds its DELETE statement through this single-argument form.
        /// </summary>
        internal static StringBuilder AppendFormatSingle(StringBuilder sb, string format, object arg0) => sb.AppendFormat(format, arg0);

        /// <summary>
        /// Calls Equals on left, so left must be non-null, while a null right simply compares
        /// unequal.
        /// </summary>
        internal static bool EqualsText(string left, string right, StringComparison comparisonType) => left.Equals(right, comparisonType);

        /// <summary>
        /// The three-argument form of the same wrappers. A placeholder above {2} in the format
        /// throws FormatException.
        /// </summary>
        internal static StringBuilder AppendFormatTriple(StringBuilder sb, string format, object arg0, object arg1, object arg2) => sb.AppendFormat(format, arg0, arg1, arg2);

        #endregion
    }
}
