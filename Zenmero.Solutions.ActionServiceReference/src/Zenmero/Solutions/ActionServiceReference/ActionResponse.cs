using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenmero.Solutions.ActionServiceReference
{

    /// <summary>
    /// Represents a service response.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [KnownType(typeof(ActionRequest))]
    [KnownType(typeof(Condition))]
    [KnownType(typeof(ConditionOperator))]
    [KnownType(typeof(Field))]
    [KnownType(typeof(Filter))]
    [KnownType(typeof(string[][]))]
    [KnownType(typeof(object[]))]
    [KnownType(typeof(Condition[]))]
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
    [Serializable]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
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
        public string ErrorMessage
        {
            get
            {
                return this.ErrorMessageField;
            }
            set
            {
                if (object.ReferenceEquals(this.ErrorMessageField, value) != true)
                {
                    this.ErrorMessageField = value;
                    this.RaisePropertyChanged("ErrorMessage");
                }
            }
        }
        
        [DataMember]
        public object Output
        {
            get
            {
                return this.OutputField;
            }
            set
            {
                if (object.ReferenceEquals(this.OutputField, value) != true)
                {
                    this.OutputField = value;
                    this.RaisePropertyChanged("Output");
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
