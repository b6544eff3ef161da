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
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
