using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Represents a condition based on which the data will be filtered.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [Serializable]
    [KnownType(typeof(Field))]
    [KnownType(typeof(Filter))]
    [KnownType(typeof(string[][]))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(ActionRequest))]
    [KnownType(typeof(ActionResponse))]
    [KnownType(typeof(ConditionServerValue))]
    [KnownType(typeof(Condition[]))]
    [KnownType(typeof(ConditionOperator))]
    [KnownType(typeof(DataSheet))]
    [KnownType(typeof(Record))]
    [KnownType(typeof(Record[]))]
    [KnownType(typeof(Join))]
    [KnownType(typeof(Join[]))]
    [KnownType(typeof(JoinOperator))]
    [KnownType(typeof(Filter[]))]
    [KnownType(typeof(Field[]))]
    [KnownType(typeof(string[]))]
    [KnownType(typeof(FilterOperator))]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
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
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }
        
        [DataMember]
        public string FieldName
        {
            get
            {
                return this.FieldNameField;
            }
            set
            {
                if (object.ReferenceEquals(this.FieldNameField, value) != true)
                {
                    this.FieldNameField = value;
                    this.RaisePropertyChanged("FieldName");
                }
            }
        }
        
        [DataMember]
        public bool IsNot
        {
            get
            {
                return this.IsNotField;
            }
            set
            {
                if ((this.IsNotField.Equals(value) != true))
                {
                    this.IsNotField = value;
                    this.RaisePropertyChanged("IsNot");
                }
            }
        }
        
        [DataMember]
        public ConditionOperator Operator
        {
            get
            {
                return this.OperatorField;
            }
            set
            {
                if ((this.OperatorField.Equals(value) != true))
                {
                    this.OperatorField = value;
                    this.RaisePropertyChanged("Operator");
                }
            }
        }

        [DataMember]
        public ConditionServerValue ServerValue
        {
            get
            {
                return this.ServerValueField;
            }
            set
            {
                if ((this.ServerValueField.Equals(value) != true))
                {
                    this.ServerValueField = value;
                    this.RaisePropertyChanged("ServerValue");
                }
            }
        }
        
        [DataMember]
        public object[] Values
        {
            get
            {
                return this.ValuesField;
            }
            set
            {
                if (object.ReferenceEquals(this.ValuesField, value) != true)
                {
                    this.ValuesField = value;
                    this.RaisePropertyChanged("Values");
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Namespace = "http://valranor.com")]
    public enum ConditionOperator {
        
        [EnumMember()]
        Equal = 0,
        
        [EnumMember()]
        GreaterThan = 1,
        
        [EnumMember()]
        LessThan = 2,
        
        [EnumMember()]
        GreaterThanEqual = 3,
        
        [EnumMember()]
        LessThanEqual = 4,
        
        [EnumMember()]
        In = 5,
        
        [EnumMember()]
        Between = 6,
        
        [EnumMember()]
        IsNull = 7,
        
        [EnumMember()]
        On = 8,
        
        [EnumMember()]
        OnOrBefore = 9,
        
        [EnumMember()]
        OnOrAfter = 10,
        
        [EnumMember()]
        ChildOf = 11,
        
        [EnumMember()]
        Contains = 12,
        
        [EnumMember()]
        BeginsWith = 13,
        
        [EnumMember()]
        EndsWith = 14,

        [EnumMember()]
        IsTrue = 15,

        [EnumMember()]
        IsFalse = 16,
    }
}
