using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Represents a join between two entities.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [Serializable]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class Join : IExtensibleDataObject, INotifyPropertyChanged
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;

        [OptionalField]
        private string FromFieldField;

        [OptionalField]
        private JoinOperator OperatorField;

        [OptionalField]
        private string ToAliasField;

        [OptionalField]
        private string ToEntityField;

        [OptionalField]
        private string ToFieldField;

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
        public string FromField
        {
            get
            {
                return this.FromFieldField;
            }
            set
            {
                if (object.ReferenceEquals(this.FromFieldField, value) != true)
                {
                    this.FromFieldField = value;
                    this.RaisePropertyChanged("FromField");
                }
            }
        }
        
        [DataMember]
        public JoinOperator Operator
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
        public string ToAlias
        {
            get
            {
                return this.ToAliasField;
            }
            set
            {
                if (object.ReferenceEquals(this.ToAliasField, value) != true)
                {
                    this.ToAliasField = value;
                    this.RaisePropertyChanged("ToAlias");
                }
            }
        }
        
        [DataMember]
        public string ToEntity
        {
            get
            {
                return this.ToEntityField;
            }
            set
            {
                if (object.ReferenceEquals(this.ToEntityField, value) != true)
                {
                    this.ToEntityField = value;
                    this.RaisePropertyChanged("ToEntity");
                }
            }
        }
        
        [DataMember]
        public string ToField
        {
            get
            {
                return this.ToFieldField;
            }
            set
            {
                if (object.ReferenceEquals(this.ToFieldField, value) != true)
                {
                    this.ToFieldField = value;
                    this.RaisePropertyChanged("ToField");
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
