using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace RalvoRia.ActionServiceReference
{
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
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
