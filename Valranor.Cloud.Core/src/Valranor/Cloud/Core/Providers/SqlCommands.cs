namespace Valranor.Cloud.Core.Providers
{
    /// <summary>
    /// SQL parts of the record actors. {0} is the entity (its id column is the entity name + Id),
    /// {1} the record id; the *Defaults and *Attributes names are columns of the entity's model.
    /// </summary>
    internal static class SqlCommands
    {
        public const string InsertEntitiesDefaults = "CreateDataSource";
        public const string DeleteEntitiesDefaults = "DeleteDataSource";
        public const string SetExcludeCreateAttributes = "ExcludeCreateAttributes";

        public const string InsertInto = "INSERT INTO \"{0}\" (";
        public const string InsertColumnDelimited = "\"{0}\", ";
        public const string InsertValueDelimited = ") VALUES (";
        public const string InsertValueStart = "";
        public const string InsertValueEnd = ");";
        public const string Qousetion = "''";

        public const string RollBackTransaction = "-- undo\n";
        public const string CreateRecordRollBack = "DELETE FROM \"{0}\" WHERE \"{0}Id\" = '{1}';";
        public const string DeleteRecordRollBack = "SELECT * FROM \"{0}\" WHERE \"{0}Id\" = '{1}';";
        public const string DeleteById = "DELETE FROM \"{0}\" WHERE \"{0}Id\" = '{1}';";

        public const string SelectWhere = "SELECT ";
        public const string WhereClause = " FROM ";
        public const string AndClause = " WHERE ";
        public const string OrderByClause = " ORDER BY ";
        public const string SelectGroupEnd = ";";

        public const string SelectCountByRecord = "SELECT COUNT(1) FROM ";
        public const string SetAttributeValuesByEntitySetOption = "SELECT COUNT(1) > 0 FROM \"System_Attribute\" WHERE \"EntitySetOption\" = 1 AND \"EntityName\" = ";
        public const string SetAttributeValuesByParentEntitySetOption = "SELECT COUNT(1) > 0 FROM \"System_Attribute\" WHERE \"EntitySetOption\" = 1 AND \"System_EntityId\" = ";
        public const string ResetAttributesOfEntitySetOption = "SELECT \"SystemName\" FROM \"System_Entity\" WHERE \"EntitySetName\" = ";
    }

    internal static class SqlCvs
    {
        public const string QuotationDelimited = "'{0}', ";
        public const string NULL = "NULL, ";
    }

    internal static class SqlObjects
    {
        public const string isuserdefined = "IsUserDefined";
        public const string modifiedon = "ModifiedOn";
    }

    internal static class SqlAttributes
    {
        /// <summary>
        /// Request item set while the user record of the signed-in user is written.
        /// </summary>
        public const string userid = "userid";
    }
}
