using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace RalvoRia.ActionServiceReference
{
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
                if (!ReferenceEquals(ActionNameField, value))
                {
                    ActionNameField = value;
                    RaisePropertyChanged("ActionName");
                }
            }
        }

        [DataMember]
        public Record Input
        {
            get { return InputField; }
            set
            {
                if (!ReferenceEquals(InputField, value))
                {
                    InputField = value;
                    RaisePropertyChanged("Input");
                }
            }
        }

        [DataMember]
        public string SessionId
        {
            get { return SessionIdField; }
            set
            {
                if (!ReferenceEquals(SessionIdField, value))
                {
                    SessionIdField = value;
                    RaisePropertyChanged("SessionId");
                }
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
                if (!ReferenceEquals(ErrorMessageField, value))
                {
                    ErrorMessageField = value;
                    RaisePropertyChanged("ErrorMessage");
                }
            }
        }

        [DataMember]
        public object Output
        {
            get { return OutputField; }
            set
            {
                if (!ReferenceEquals(OutputField, value))
                {
                    OutputField = value;
                    RaisePropertyChanged("Output");
                }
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
    [DataContract(Name = "Condition", Namespace = "valranor.com")]
    [KnownType(typeof(Field[]))]
    [KnownType(typeof(ConditionServerValue))]
    [KnownType(typeof(FilterOperator))]
    [KnownType(typeof(Filter[]))]
    [KnownType(typeof(Join[]))]
    [KnownType(typeof(Join))]
    [KnownType(typeof(JoinOperator))]
    [KnownType(typeof(DataSheet))]
    [KnownType(typeof(ActionRequest))]
    [KnownType(typeof(ActionResponse))]
    [KnownType(typeof(Field))]
    [KnownType(typeof(Filter))]
    [KnownType(typeof(Condition[]))]
    [KnownType(typeof(ConditionOperator))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(string[][]))]
    [KnownType(typeof(Record[]))]
    [KnownType(typeof(Record))]
    public class Condition : IExtensibleDataObject, INotifyPropertyChanged
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;
        [OptionalField]
        private string FieldNameField;
        [OptionalField]
        private bool IsNotField;
        [OptionalField]
        private ConditionOperator OperatorField;
        [OptionalField]
        private ConditionServerValue ServerValueField;
        [OptionalField]
        private object[] ValuesField;

        [Browsable(false)]
        public ExtensionDataObject ExtensionData
        {
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string FieldName
        {
            get { return FieldNameField; }
            set
            {
                if (!ReferenceEquals(FieldNameField, value))
                {
                    FieldNameField = value;
                    RaisePropertyChanged("FieldName");
                }
            }
        }

        [DataMember]
        public bool IsNot
        {
            get { return IsNotField; }
            set
            {
                if (!IsNotField.Equals(value))
                {
                    IsNotField = value;
                    RaisePropertyChanged("IsNot");
                }
            }
        }

        [DataMember]
        public ConditionOperator Operator
        {
            get { return OperatorField; }
            set
            {
                if (!OperatorField.Equals(value))
                {
                    OperatorField = value;
                    RaisePropertyChanged("Operator");
                }
            }
        }

        [DataMember]
        public ConditionServerValue ServerValue
        {
            get { return ServerValueField; }
            set
            {
                if (!ServerValueField.Equals(value))
                {
                    ServerValueField = value;
                    RaisePropertyChanged("ServerValue");
                }
            }
        }

        [DataMember]
        public object[] Values
        {
            get { return ValuesField; }
            set
            {
                if (!ReferenceEquals(ValuesField, value))
                {
                    ValuesField = value;
                    RaisePropertyChanged("Values");
                }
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

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class ActionServiceClient : ClientBase<IActionService>, IActionService
    {
        public ActionServiceClient()
        {
        }

        public ActionServiceClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public ActionServiceClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public ActionServiceClient(string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public ActionServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public ActionResponse Perform(ActionRequest request)
        {
            return Channel.Perform(request);
        }
    }
}
