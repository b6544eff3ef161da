namespace RalvoRia.ActionServiceReference
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Enums travel as numbers in JSON, so these keep the service's 0-based order.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Namespace="http://valranor.com")]
    public enum ConditionOperator {
        [EnumMember()] Equal = 0,
        [EnumMember()] GreaterThan = 1,
        [EnumMember()] LessThan = 2,
        [EnumMember()] GreaterThanEqual = 3,
        [EnumMember()] LessThanEqual = 4,
        [EnumMember()] In = 5,
        [EnumMember()] Between = 6,
        [EnumMember()] IsNull = 7,
        [EnumMember()] On = 8,
        [EnumMember()] OnOrBefore = 9,
        [EnumMember()] OnOrAfter = 10,
        [EnumMember()] ChildOf = 11,
        [EnumMember()] Contains = 12,
        [EnumMember()] BeginsWith = 13,
        [EnumMember()] EndsWith = 14,
        [EnumMember()] IsTrue = 15,
        [EnumMember()] IsFalse = 16,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Namespace="http://valranor.com")]
    public enum FilterOperator {
        [EnumMember()] And = 0,
        [EnumMember()] Or = 1,
    }
}
