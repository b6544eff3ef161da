using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Represents a filter with Conditions and a logical operator.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [Serializable]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class Filter : IExtensibleDataObject, INotifyPropertyChanged
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;

        [OptionalField]
        private Condition[] ConditionsField;

        [OptionalField]
        private FilterOperator OperatorField;

        [OptionalField]
        private Filter[] SubFiltersField;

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
        public Condition[] Conditions
        {
            get
            {
                return this.ConditionsField;
            }
            set
            {
                if (object.ReferenceEquals(this.ConditionsField, value) != true)
                {
                    this.ConditionsField = value;
                    this.RaisePropertyChanged("Conditions");
                }
            }
        }
        
        [DataMember]
        public FilterOperator Operator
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
        public Filter[] SubFilters
        {
            get
            {
                return this.SubFiltersField;
            }
            set
            {
                if (object.ReferenceEquals(this.SubFiltersField, value) != true)
                {
                    this.SubFiltersField = value;
                    this.RaisePropertyChanged("SubFilters");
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
