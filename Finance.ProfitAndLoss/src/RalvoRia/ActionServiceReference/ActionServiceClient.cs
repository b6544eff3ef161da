using System.ServiceModel;
using System.ServiceModel.Channels;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace RalvoRia.ActionServiceReference
{
    [DebuggerStepThrough()]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class ActionServiceClient : ClientBase<IActionService>, IActionService
    {
        public ActionServiceClient()
        {
        }

        public ActionServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public ActionServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ActionServiceClient(string endpointConfigurationName, EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public ActionServiceClient(Binding binding, EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public ActionResponse Perform(ActionRequest request)
        {
            return Channel.Perform(request);
        }
    }
}
