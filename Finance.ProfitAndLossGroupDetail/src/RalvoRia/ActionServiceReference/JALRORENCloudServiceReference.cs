namespace RalvoRia.ActionServiceReference {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActionRequest", Namespace="valranor.com")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ActionRequest : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ActionNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Record InputField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SessionIdField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ActionName {
            get {
                return this.ActionNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ActionNameField, value) != true)) {
                    this.ActionNameField = value;
                    this.RaisePropertyChanged("ActionName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Record Input {
            get {
                return this.InputField;
            }
            set {
                if ((object.ReferenceEquals(this.InputField, value) != true)) {
                    this.InputField = value;
                    this.RaisePropertyChanged("Input");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SessionId {
            get {
                return this.SessionIdField;
            }
            set {
                if ((object.ReferenceEquals(this.SessionIdField, value) != true)) {
                    this.SessionIdField = value;
                    this.RaisePropertyChanged("SessionId");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActionResponse", Namespace="valranor.com")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionServerValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(JoinOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataSheet))]
    public class ActionResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ErrorMessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object OutputField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage {
            get {
                return this.ErrorMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.ErrorMessageField, value) != true)) {
                    this.ErrorMessageField = value;
                    this.RaisePropertyChanged("ErrorMessage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public object Output {
            get {
                return this.OutputField;
            }
            set {
                if ((object.ReferenceEquals(this.OutputField, value) != true)) {
                    this.OutputField = value;
                    this.RaisePropertyChanged("Output");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ActionServiceClient : System.ServiceModel.ClientBase<IActionService>, IActionService {
        
        public ActionServiceClient() {
        }
        
        public ActionServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ActionServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ActionServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ActionServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public ActionResponse Perform(ActionRequest request) {
            return this.Channel.Perform(request);
        }
    }

    public static class ActionServiceFactory {
        public static IActionService GetService(string serviceUrl)
        {
            return GetServicePerformer(serviceUrl);
        }
        static IActionService GetServicePerformer(string serviceUrl)
        {
            string restPerformUri = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(restPerformUri));
        }
        static IActionService GetServiceClient (string serviceUrl)
        {
            var binding = new System.ServiceModel.BasicHttpBinding
            {
                MaxBufferSize = 65536,
                MaxBufferPoolSize = 524288,
                MaxReceivedMessageSize = 65536
            };
            string endpointStr = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            var endpointAddress = new System.ServiceModel.EndpointAddress(endpointStr);
            return new ActionServiceClient(binding, endpointAddress);
        }
    }
    
    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;
        private readonly System.Runtime.Serialization.Json.DataContractJsonSerializer _serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof (ActionRequest));
        private readonly System.Runtime.Serialization.Json.DataContractJsonSerializer _deSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof (ActionResponse));
        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        public ActionResponse Perform(ActionRequest request)
        {
            var webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_restPerformUri);
            webRequest.Accept = "application/json; charset=UTF-8";
            webRequest.ContentType = "application/json; charset=UTF-8";
            webRequest.Method = "POST";
            var stream = new System.IO.MemoryStream();

            _serializer.WriteObject(stream, request);
            byte[] bits = stream.ToArray();
            using (var requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(bits, 0, bits.Length);
            }
            ActionResponse response;
            using (var webResponse = webRequest.GetResponse())
            using (var responseStream = webResponse.GetResponseStream())
            {
                response = _deSerializer.ReadObject(responseStream) as ActionResponse;
            }
            if (response.Output != null && response.Output.GetType() == typeof (object[]))
            {
                object[] objects = (object[]) response.Output;
                Record[] recs = new Record[objects.Length];
                for (int n = 0; n < objects.Length; n++)
                    recs[n] = (Record) objects[n];
                response.Output = recs;
            }
            return response;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Condition", Namespace="valranor.com")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionResponse))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionServerValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(JoinOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataSheet))]
    public class Condition : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FieldNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsNotField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private ConditionOperator OperatorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private ConditionServerValue ServerValueField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object[] ValuesField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FieldName {
            get {
                return this.FieldNameField;
            }
            set {
                if ((object.ReferenceEquals(this.FieldNameField, value) != true)) {
                    this.FieldNameField = value;
                    this.RaisePropertyChanged("FieldName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsNot {
            get {
                return this.IsNotField;
            }
            set {
                if ((this.IsNotField.Equals(value) != true)) {
                    this.IsNotField = value;
                    this.RaisePropertyChanged("IsNot");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ConditionOperator Operator {
            get {
                return this.OperatorField;
            }
            set {
                if ((this.OperatorField.Equals(value) != true)) {
                    this.OperatorField = value;
                    this.RaisePropertyChanged("Operator");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ConditionServerValue ServerValue {
            get {
                return this.ServerValueField;
            }
            set {
                if ((this.ServerValueField.Equals(value) != true)) {
                    this.ServerValueField = value;
                    this.RaisePropertyChanged("ServerValue");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public object[] Values {
            get {
                return this.ValuesField;
            }
            set {
                if ((object.ReferenceEquals(this.ValuesField, value) != true)) {
                    this.ValuesField = value;
                    this.RaisePropertyChanged("Values");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
