namespace RalvoRia.ActionServiceReference {
    using System.Runtime.Serialization;
    using System;
    
    [KnownTypeAttribute(typeof(Field[]))]
    [KnownTypeAttribute(typeof(ConditionServerValue))]
    [KnownTypeAttribute(typeof(FilterOperator))]
    [KnownTypeAttribute(typeof(Filter[]))]
    [KnownTypeAttribute(typeof(Join[]))]
    [KnownTypeAttribute(typeof(Join))]
    [KnownTypeAttribute(typeof(JoinOperator))]
    [KnownTypeAttribute(typeof(DataSheet))]
    [KnownTypeAttribute(typeof(ActionRequest))]
    [KnownTypeAttribute(typeof(ActionResponse))]
    [KnownTypeAttribute(typeof(Condition))]
    [KnownTypeAttribute(typeof(Filter))]
    [KnownTypeAttribute(typeof(Condition[]))]
    [KnownTypeAttribute(typeof(ConditionOperator))]
    [KnownTypeAttribute(typeof(string[]))]
    [KnownTypeAttribute(typeof(object[]))]
    [KnownTypeAttribute(typeof(string[][]))]
    [KnownTypeAttribute(typeof(Record[]))]
    [KnownTypeAttribute(typeof(Record))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="Field", Namespace="http://valranor.com")]
    [Serializable()]
    public class Field : object, IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerializedAttribute()]
        private ExtensionDataObject extensionDataField;
        
        [OptionalFieldAttribute()]
        private string KeyField;
        
        [OptionalFieldAttribute()]
        private object ValueField;
        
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
        public string Key {
            get {
                return this.KeyField;
            }
            set {
                if ((object.ReferenceEquals(this.KeyField, value) != true)) {
                    this.KeyField = value;
                    this.RaisePropertyChanged("Key");
                }
            }
        }
        
        [DataMemberAttribute()]
        public object Value {
            get {
                return this.ValueField;
            }
            set {
                if ((object.ReferenceEquals(this.ValueField, value) != true)) {
                    this.ValueField = value;
                    this.RaisePropertyChanged("Value");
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
