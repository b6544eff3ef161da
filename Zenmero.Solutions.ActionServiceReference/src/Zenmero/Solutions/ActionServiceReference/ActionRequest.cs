using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Represents a request in pre-defined format.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    [Serializable]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class ActionRequest : IExtensibleDataObject, INotifyPropertyChanged
    {
        [NonSerialized]
        private ExtensionDataObject extensionDataField;

        [OptionalField]
        private string ActionNameField;

        [OptionalField]
        private Record InputField;

        [OptionalField]
        private string SessionIdField;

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
        public string ActionName
        {
            get
            {
                return this.ActionNameField;
            }
            set
            {
                if (object.ReferenceEquals(this.ActionNameField, value) != true)
                {
                    this.ActionNameField = value;
                    this.RaisePropertyChanged("ActionName");
                }
            }
        }
        
        [DataMember]
        public Record Input
        {
            get
            {
                return this.InputField;
            }
            set
            {
                if (object.ReferenceEquals(this.InputField, value) != true)
                {
                    this.InputField = value;
                    this.RaisePropertyChanged("Input");
                }
            }
        }
        
        [DataMember]
        public string SessionId {
            get
            {
                return this.SessionIdField;
            }
            set
            {
                if (object.ReferenceEquals(this.SessionIdField, value) != true)
                {
                    this.SessionIdField = value;
                    this.RaisePropertyChanged("SessionId");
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
