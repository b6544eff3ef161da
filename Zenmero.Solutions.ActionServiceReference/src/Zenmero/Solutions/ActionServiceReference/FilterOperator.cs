namespace Zenmero.Solutions.ActionServiceReference
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Enums travel as numbers in JSON, so this keeps the service's order: And is 0.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Namespace = "http://valranor.com")]
    public enum FilterOperator {
        [EnumMember()] And = 0,
        [EnumMember()] Or = 1,
    }
}
