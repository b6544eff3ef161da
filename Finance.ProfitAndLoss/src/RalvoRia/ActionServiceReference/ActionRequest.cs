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
    [DataContract(Name = "ActionRequest", Namespace = "valranor.com")]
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
            get { return extensionDataField; }
            set { extensionDataField = value; }
        }

        [DataMember]
        public string ActionName
        {
            get { return ActionNameField; }
            set
            {
                if (!ReferenceEquals(ActionNameField, value))
                {
                    ActionNameField = value;
                    RaisePropertyChanged("ActionName");
                }
            }
        }

        [DataMember]
        public Record Input
        {
            get { return InputField; }
            set
            {
                if (!ReferenceEquals(InputField, value))
                {
                    InputField = value;
                    RaisePropertyChanged("Input");
                }
            }
        }

        [DataMember]
        public string SessionId
        {
            get { return SessionIdField; }
            set
            {
                if (!ReferenceEquals(SessionIdField, value))
                {
                    SessionIdField = value;
                    RaisePropertyChanged("SessionId");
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
