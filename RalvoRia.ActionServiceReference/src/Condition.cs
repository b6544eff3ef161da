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
    [KnownTypeAttribute(typeof(Field))]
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
    [DataContractAttribute(Name="Condition", Namespace="http://valranor.com")]
    [Serializable()]
    public class Condition : object, IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerializedAttribute()]
        private ExtensionDataObject extensionDataField;
        
        [OptionalFieldAttribute()]
        private string FieldNameField;
        
        [OptionalFieldAttribute()]
        private bool IsNotField;
        
        [OptionalFieldAttribute()]
        private ConditionOperator OperatorField;
        
        [OptionalFieldAttribute()]
        private ConditionServerValue ServerValueField;
        
        [OptionalFieldAttribute()]
        private object[] ValuesField;
        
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
        public string FieldName {
            get {
                return this.FieldNameField;
            }
            set {
                if ((object.ReferenceEquals(this.FieldNameField, value) != true)) {
                    this.FieldNameField = value;
                    this.RaisePropertyChanged("FieldName");
                }
            }
        }
        
        [DataMemberAttribute()]
        public bool IsNot {
            get {
                return this.IsNotField;
            }
            set {
                if ((this.IsNotField.Equals(value) != true)) {
                    this.IsNotField = value;
                    this.RaisePropertyChanged("IsNot");
                }
            }
        }
        
        [DataMemberAttribute()]
        public ConditionOperator Operator {
            get {
                return this.OperatorField;
            }
            set {
                if ((this.OperatorField.Equals(value) != true)) {
                    this.OperatorField = value;
                    this.RaisePropertyChanged("Operator");
                }
            }
        }
        
        [DataMemberAttribute()]
        public ConditionServerValue ServerValue {
            get {
                return this.ServerValueField;
            }
            set {
                if ((this.ServerValueField.Equals(value) != true)) {
                    this.ServerValueField = value;
                    this.RaisePropertyChanged("ServerValue");
                }
            }
        }
        
        [DataMemberAttribute()]
        public object[] Values {
            get {
                return this.ValuesField;
            }
            set {
                if ((object.ReferenceEquals(this.ValuesField, value) != true)) {
                    this.ValuesField = value;
                    this.RaisePropertyChanged("Values");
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
