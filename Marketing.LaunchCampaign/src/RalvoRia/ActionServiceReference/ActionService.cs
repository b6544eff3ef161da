using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace RalvoRia.ActionServiceReference
{
    [DebuggerStepThrough]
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

    public static class ActionServiceFactory
    {
        public static IActionService GetService(string serviceUrl)
        {
            return GetServicePerformer(serviceUrl);
        }

        private static IActionService GetServicePerformer(string serviceUrl)
        {
            var performerUri = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(performerUri));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            var binding = new BasicHttpBinding { MaxBufferSize = 65536, MaxBufferPoolSize = 524288, MaxReceivedMessageSize = 65536 };
            var endpointUri = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            var endpointAddress = new EndpointAddress(endpointUri);
            return new ActionServiceClient(binding, endpointAddress);
        }
    }

    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;
        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));

        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        public ActionResponse Perform(ActionRequest request)
        {
            var httpMessageRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            httpMessageRequest.Accept = "application/json; charset=UTF-8";
            httpMessageRequest.ContentType = "application/json; charset=UTF-8";
            httpMessageRequest.Method = "POST";

            byte[] byteArr;
            using (var requestBody = new MemoryStream())
            {
                _serializer.WriteObject(requestBody, request);
                byteArr = requestBody.ToArray();
            }
            using (var httpRequestStream = httpMessageRequest.GetRequestStream())
            {
                httpRequestStream.Write(byteArr, 0, byteArr.Length);
            }

            ActionResponse response;
            using (var httpResponse = httpMessageRequest.GetResponse())
            using (var httpResponseStream = httpResponse.GetResponseStream())
            {
                response = _deSerializer.ReadObject(httpResponseStream) as ActionResponse;
            }

            if (response.Output != null && response.Output.GetType() == typeof(object[]))
            {
                var resultOutput = (object[]) response.Output;
                var recordArr = new Record[resultOutput.Length];
                for (var i = 0; i < resultOutput.Length; i++)
                    recordArr[i] = (Record) resultOutput[i];
                response.Output = recordArr;
            }
            return response;
        }
    }

    [Serializable]
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "ActionRequest", Namespace = "valranor.com")]
    public class ActionRequest : IExtensibleDataObject, INotifyPropertyChanged
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;
        [OptionalField]
        private string ActionNameField;
        [OptionalField]
        private Record InputField;
        [OptionalField]
        private string SessionIdField;

        [Browsable(false)]
        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string ActionName
        {
            get { return ActionNameField; }
            set
            {
                if (ReferenceEquals(ActionNameField, value))
                {
                    return;
                }
                ActionNameField = value;
                RaisePropertyChanged("ActionName");
            }
        }

        [DataMember]
        public Record Input
        {
            get { return InputField; }
            set
            {
                if (ReferenceEquals(InputField, value))
                {
                    return;
                }
                InputField = value;
                RaisePropertyChanged("Input");
            }
        }

        [DataMember]
        public string SessionId
        {
            get { return SessionIdField; }
            set
            {
                if (ReferenceEquals(SessionIdField, value))
                {
                    return;
                }
                SessionIdField = value;
                RaisePropertyChanged("SessionId");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [Serializable]
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "ActionResponse", Namespace = "valranor.com")]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(FilterOperator))]
    [KnownType(typeof(Filter[]))]
    [KnownType(typeof(Condition[]))]
    [KnownType(typeof(ActionRequest))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(string[][]))]
    [KnownType(typeof(Record[]))]
    [KnownType(typeof(Record))]
    [KnownType(typeof(Field[]))]
    [KnownType(typeof(Field))]
    [KnownType(typeof(Filter))]
    [KnownType(typeof(Condition))]
    [KnownType(typeof(ConditionOperator))]
    [KnownType(typeof(ConditionServerValue))]
    [KnownType(typeof(Join[]))]
    [KnownType(typeof(Join))]
    [KnownType(typeof(JoinOperator))]
    [KnownType(typeof(DataSheet))]
    public class ActionResponse : IExtensibleDataObject, INotifyPropertyChanged
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;
        [OptionalField]
        private string ErrorMessageField;
        [OptionalField]
        private object OutputField;

        [Browsable(false)]
        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return ErrorMessageField; }
            set
            {
                if (ReferenceEquals(ErrorMessageField, value))
                {
                    return;
                }
                ErrorMessageField = value;
                RaisePropertyChanged("ErrorMessage");
            }
        }

        [DataMember]
        public object Output
        {
            get { return OutputField; }
            set
            {
                if ((OutputField == value))
                {
                    return;
                }
                OutputField = value;
                RaisePropertyChanged("Output");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
