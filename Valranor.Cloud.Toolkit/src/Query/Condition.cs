/*
 * Describes one query condition as a data contract: the field it tests, an operator, a negation
 * flag, operand values and a server value. The two enums list the allowed operators and server
 * values, and the serializer writes each enum member by its name.
 */
using System.Runtime.Serialization;

namespace Valranor.Cloud.Toolkit.Query
{
    [DataContract(Namespace = "http://valranor.com")]
    public class Condition
    {
        [DataMember]
        public string FieldName { get; set; }
        [DataMember]
        public bool IsNot { get; set; }
        [DataMember]
        public ConditionOperator Operator { get; set; }
        /// <summary>
        /// Typed as object[] so that one condition can hold any number of operands of mixed types
        /// in a single array.
        /// </summary>
        [DataMember]
        public object[] Values { get; set; }
        [DataMember]
        public ConditionServerValue ServerValue { get; set; }

    }

    [DataContract (Namespace = "http://valranor.com")]
    public enum ConditionOperator
    {
        [EnumMember]
        Equal,
        [EnumMember]
        GreaterThan,
        [EnumMember]
        LessThan,
        [EnumMember]
        GreaterThanEqual,
        [EnumMember]
        LessThanEqual,
        [EnumMember]
        In,
        [EnumMember]
        Between,
        [EnumMember]
        IsNull,
        [EnumMember]
        On,
        [EnumMember]
        OnOrBefore,
        [EnumMember]
        OnOrAfter,
        [EnumMember]
        ChildOf,
        [EnumMember]
        Contains,
        [EnumMember]
        BeginsWith,
        [EnumMember]
        EndsWith,
        [EnumMember]
        IsTrue,
        [EnumMember]
        IsFalse,
        [EnumMember]
        Like,
        [EnumMember]
        Expression,
        [EnumMember]
        IsGreaterThan,
        [EnumMember]
        IsLessThan,
        [EnumMember]
        IsLessEqual
    }
    
    [DataContract(Namespace = "http://valranor.com")]
    public enum ConditionServerValue
    {
        [EnumMember]
        None,
        [EnumMember]
        CurrentUser,
        [EnumMember]
        CurrentDepartment,
        [EnumMember]
        CurrentDomain,
        [EnumMember]
        CurrentDateTime,
        [EnumMember]
        CurrentDate
    }
}
