using System.Runtime.Serialization;
using Valranor.Cloud.Toolkit.Query;
using Valranor.Cloud.Toolkit.Transport;

namespace Valranor.Cloud.Toolkit.Data
{
    /// <summary>
    /// A key and an untyped value; every type a value can take must be known to the serializer.
    /// The constants are the field keys and names the actors share.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [KnownType(typeof(Condition))]
    [KnownType(typeof(Filter))]
    [KnownType(typeof(string[][]))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(ActionRequest))]
    [KnownType(typeof(ActionResponse))]
    [KnownType(typeof(Condition[]))]
    [KnownType(typeof(ConditionOperator))]
    [KnownType(typeof(DataSheet))]
    [KnownType(typeof(Record))]
    [KnownType(typeof(Record[]))]
    [KnownType(typeof(Join))]
    [KnownType(typeof(Join[]))]
    [KnownType(typeof(JoinOperator))]
    [KnownType(typeof(Filter[]))]
    [KnownType(typeof(Field[]))]
    [KnownType(typeof(ConditionServerValue))]
    [KnownType(typeof(FilterOperator))]
    [KnownType(typeof(string[]))]
    public class Field
    {
        /// <summary>
        /// Suffix of the record id field: the id of a Business_Lead is its Business_LeadId.
        /// </summary>
        public const string Id = "Id";

        public const string TableKey = "Columns";
        public const string ColumnList = "ColumnList";
        public const string UniqueId = "UniqueId";
        public const string HashKey = "HashKey";
        public const string TableAlias = "TableAlias";
        public const string ReadOnlyColumns = "ReadOnlyColumns";
        public const string Tables = "System_Entity";
        public const string Columns = "System_Attribute";
        public const string SqlQuery = "SqlQuery";

        public const string Name = "Name";
        public const string ColumnDescription = "Description";
        public const string DataType = "DataType";
        public const string MaximumLength = "MaximumLength";
        public const string Precision = "Precision";
        public const string Scale = "Scale";

        public const string Entity = "Entity";
        public const string ApiKey = "ApiKey";
        public const string Origin = "Origin";
        public const string Message = "Message";
        public const string Time = "Time";
        public const string Direction = "Direction";
        public const string Span = "Span";
        public const string Status = "Status";
        public const string Delivery = "Delivery";
        public const string Report = "Report";
        public const string Url = "Url";

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public object Value { get; set; }
    }
}
