using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Represents a key/value pair.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [Serializable]
    [KnownType(typeof(Condition))]
    [KnownType(typeof(Filter))]
    [KnownType(typeof(string[][]))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(ActionRequest))]
    [KnownType(typeof(ActionResponse))]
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
    [KnownType(typeof(ConditionServerValue))]
    [KnownType(typeof(FilterOperator))]
    [KnownType(typeof(string[]))]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class Field : IExtensibleDataObject, INotifyPropertyChanged 
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;
        
        [OptionalField]
        private string KeyField;
        
        [OptionalField]
        private object ValueField;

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
        public string Key
        {
            get
            {
                return this.KeyField;
            }
            set
            {
                if (object.ReferenceEquals(this.KeyField, value) != true)
                {
                    this.KeyField = value;
                    this.RaisePropertyChanged("Key");
                }
            }
        }
        
        [DataMember]
        public object Value
        {
            get
            {
                return this.ValueField;
            }
            set
            {
                if (object.ReferenceEquals(this.ValueField, value) != true)
                {
                    this.ValueField = value;
                    this.RaisePropertyChanged("Value");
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
}
