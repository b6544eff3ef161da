namespace RalvoRia.ActionServiceReference
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://valranor.com", ConfigurationName="ActionServiceReference.IActionService")]
    public interface IActionService
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://valranor.com/IActionService/Perform", ReplyAction="http://valranor.com/IActionService/PerformResponse")]
        ActionResponse Perform(ActionRequest request);
    }
}
