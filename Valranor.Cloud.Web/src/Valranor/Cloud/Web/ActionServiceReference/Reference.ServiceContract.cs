namespace Valranor.Cloud.Web.ActionServiceReference
{
    [System.Runtime.Serialization.DataContractAttribute(Name="ConditionOperator", Namespace="http://valranor.com")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public enum ConditionOperator
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Equal = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GreaterThan = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LessThan = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GreaterThanEqual = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LessThanEqual = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        In = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Between = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IsNull = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        On = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OnOrBefore = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OnOrAfter = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ChildOf = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Contains = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BeginsWith = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EndsWith = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IsTrue = 15,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IsFalse = 16,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ConditionServerValue", Namespace="http://valranor.com")]
    public enum ConditionServerValue
    {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        None = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CurrentUser = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CurrentDepartment = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CurrentDomain = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CurrentDateTime = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CurrentDate = 5,
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://valranor.com", ConfigurationName="ActionServiceReference.IActionService")]
    public interface IActionService
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valranor.com/IActionService/Perform", ReplyAction="http://valranor.com/IActionService/PerformResponse")]
        Valranor.Cloud.Web.ActionServiceReference.ActionResponse Perform(Valranor.Cloud.Web.ActionServiceReference.ActionRequest request);
    }
}
