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
    [DataContract(Name = "DataSheet", Namespace = "valranor.com")]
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
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string[][] Data
        {
            get { return DataField; }
            set
            {
                if (!ReferenceEquals(DataField, value))
                {
                    DataField = value;
                    RaisePropertyChanged("Data");
                }
            }
        }

        [DataMember]
        public string[][] Schema
        {
            get { return SchemaField; }
            set
            {
                if (!ReferenceEquals(SchemaField, value))
                {
                    SchemaField = value;
                    RaisePropertyChanged("Schema");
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
