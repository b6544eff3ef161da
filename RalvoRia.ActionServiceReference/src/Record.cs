using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace RalvoRia.ActionServiceReference
{
    /// <summary>
    /// Represents a data object with a collection of fields.
    /// </summary>
    [DataContract(Namespace="http://valranor.com")]
    [Serializable]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class Record : IExtensibleDataObject, INotifyPropertyChanged 
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;

        [OptionalField]
        private string EntityNameField;

        [OptionalField]
        private Field[] FieldsField;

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
        public string EntityName
        {
            get
            {
                return this.EntityNameField;
            }
            set
            {
                if (object.ReferenceEquals(this.EntityNameField, value) != true)
                {
                    this.EntityNameField = value;
                    this.RaisePropertyChanged("EntityName");
                }
            }
        }
        
        [DataMember]
        public Field[] Fields
        {
            get
            {
                return this.FieldsField;
            }
            set
            {
                if (object.ReferenceEquals(this.FieldsField, value) != true)
                {
                    this.FieldsField = value;
                    this.RaisePropertyChanged("Fields");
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
