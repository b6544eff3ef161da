namespace RalvoRia.ActionServiceReference {
    using System.Runtime.Serialization;
    using System;
    
    [KnownTypeAttribute(typeof(string[]))]
    [KnownTypeAttribute(typeof(FilterOperator))]
    [KnownTypeAttribute(typeof(Filter[]))]
    [KnownTypeAttribute(typeof(Condition[]))]
    [KnownTypeAttribute(typeof(ActionRequest))]
    [KnownTypeAttribute(typeof(object[]))]
    [KnownTypeAttribute(typeof(string[][]))]
    [KnownTypeAttribute(typeof(Record[]))]
    [KnownTypeAttribute(typeof(Record))]
    [KnownTypeAttribute(typeof(Field[]))]
    [KnownTypeAttribute(typeof(Field))]
    [KnownTypeAttribute(typeof(Filter))]
    [KnownTypeAttribute(typeof(Condition))]
    [KnownTypeAttribute(typeof(ConditionOperator))]
    [KnownTypeAttribute(typeof(ConditionServerValue))]
    [KnownTypeAttribute(typeof(Join[]))]
    [KnownTypeAttribute(typeof(Join))]
    [KnownTypeAttribute(typeof(JoinOperator))]
    [KnownTypeAttribute(typeof(DataSheet))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="ActionResponse", Namespace="http://valranor.com")]
    [Serializable()]
    public class ActionResponse : object, IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerializedAttribute()]
        private ExtensionDataObject extensionDataField;
        
        [OptionalFieldAttribute()]
        private string ErrorMessageField;
        
        [OptionalFieldAttribute()]
        private object OutputField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [DataMemberAttribute()]
        public string ErrorMessage {
            get {
                return this.ErrorMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.ErrorMessageField, value) != true)) {
                    this.ErrorMessageField = value;
                    this.RaisePropertyChanged("ErrorMessage");
                }
            }
        }
        
        [DataMemberAttribute()]
        public object Output {
            get {
                return this.OutputField;
            }
            set {
                if ((object.ReferenceEquals(this.OutputField, value) != true)) {
                    this.OutputField = value;
                    this.RaisePropertyChanged("Output");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
