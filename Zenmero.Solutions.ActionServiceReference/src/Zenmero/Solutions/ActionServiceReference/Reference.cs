namespace Zenmero.Solutions.ActionServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ConditionServerValue", Namespace = "http://valranor.com")]
    public enum ConditionServerValue : int {
        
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
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="JoinOperator", Namespace = "http://valranor.com")]
    public enum JoinOperator : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Inner = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LeftOuter = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RightOuter = 2,
    }
}
