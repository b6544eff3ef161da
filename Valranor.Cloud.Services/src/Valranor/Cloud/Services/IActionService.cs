using System.ServiceModel;
using System.ServiceModel.Web;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Transport;

namespace Valranor.Cloud.Services
{
    /// <summary>
    /// The action service's contract: SOAP at action.svc (the web module's client) and REST at
    /// rest-action.svc/perform (the solution programs), a bare JSON ActionRequest in and a bare
    /// ActionResponse out. Every method reaches the operation, so a browser's preflight is answered there.
    /// </summary>
    [ServiceContract(Namespace = "http://valranor.com")]
    [ServiceKnownType(typeof(Record))]
    [ServiceKnownType(typeof(Record[]))]
    [ServiceKnownType(typeof(DataSheet))]
    [ServiceKnownType(typeof(string[]))]
    [ServiceKnownType(typeof(string[][]))]
    [ServiceKnownType(typeof(object[]))]
    public interface IActionService
    {
        [OperationContract(Action = "http://valranor.com/IActionService/Perform", ReplyAction = "http://valranor.com/IActionService/PerformResponse")]
        [WebInvoke(Method = "*", UriTemplate = "perform", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ActionResponse Perform(ActionRequest request);
    }
}
