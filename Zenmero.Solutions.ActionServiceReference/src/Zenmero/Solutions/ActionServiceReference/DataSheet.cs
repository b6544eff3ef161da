using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Tabular data structure data.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [Serializable]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class DataSheet : IExtensibleDataObject, INotifyPropertyChanged
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;

        [OptionalField]
        private string[][] DataField;

        [OptionalField]
        private string[][] SchemaField;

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
        public string[][] Data
        {
            get
            {
                return this.DataField;
            }
            set
            {
                if (object.ReferenceEquals(this.DataField, value) != true)
                {
                    this.DataField = value;
                    this.RaisePropertyChanged("Data");
                }
            }
        }
        
        [DataMember]
        public string[][] Schema
        {
            get
            {
                return this.SchemaField;
            }
            set
            {
                if (object.ReferenceEquals(this.SchemaField, value) != true)
                {
                    this.SchemaField = value;
                    this.RaisePropertyChanged("Schema");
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
