namespace Valranor.Cloud.Toolkit.Dml.Components
{
    /// <summary>
    /// Stores and fields of the metadata that the rename and table plug-ins update.
    /// </summary>
    public static class StoreFieldConstant
    {
        public const string Entities = "System_Entity";
        public const string Attributes = "System_Attribute";
        public const string Instances = "System_Instance";
        public const string Tasks = "System_Task";
        public const string Tables = "System_Table";
        public const string Actions = "System_Action";
        public const string Name = "Name";
        public const string Records = "Records";
        public const string Schema = "Schema";
        public const string Action = "Action";
        public const string GraphQl = "GraphQl";
        public const string Sync = "Sync";
        public const string Json = "Json";
        public const string Plugin = "Plugin";
        public const string Query = "Query";
    }

    public static class TableFieldConstant
    {
        public const string Name = "Name";
        public const string FieldTypes = "FieldTypes";
        public const string FieldTypesTemp = "FieldTypesTemp";
        public const string Attributes = "Attributes";
    }

    public static class StoreTypeConstant
    {
        /// <summary>
        /// The scripts row that renames a table.
        /// </summary>
        public const string TableDirectory = "TableDirectory";
    }

    public static class AttributeFieldConstant
    {
        public const string ColumnName = "ColumnName";
    }

    /// <summary>
    /// A column name as it stands inside a stored expression.
    /// </summary>
    public static class AcumaticaFieldConstant
    {
        public const string OpenBracket = "[";
        public const string CloseBracket = "]";
    }

    public static class NameUpdateMessageConstant
    {
        public const string DeleteAttribute = "A column of table {0} was deleted.";
        public const string DeleteParentEntity = "The table of this column was deleted.";
        public const string UpdateEntityNameFromAttributeContext = "The table of this column was renamed.";
    }

    public static class ThreadScopeKeyConstant
    {
        public const string TableId = "TableId";
        public const string EntityId = "EntityId";
    }

    public static class PostalCode
    {
        public const string Cloud = "Cloud";
    }
}
