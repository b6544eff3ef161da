namespace RalvoRia.ActionServiceReference {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Name="Join", Namespace="http://valranor.com")]
    [Serializable()]
    public class Join : object, IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerializedAttribute()]
        private ExtensionDataObject extensionDataField;
        
        [OptionalFieldAttribute()]
        private string FromFieldField;
        
        [OptionalFieldAttribute()]
        private JoinOperator OperatorField;
        
        [OptionalFieldAttribute()]
        private string ToAliasField;
        
        [OptionalFieldAttribute()]
        private string ToEntityField;
        
        [OptionalFieldAttribute()]
        private string ToFieldField;
        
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
        public string FromField {
            get {
                return this.FromFieldField;
            }
            set {
                if ((object.ReferenceEquals(this.FromFieldField, value) != true)) {
                    this.FromFieldField = value;
                    this.RaisePropertyChanged("FromField");
                }
            }
        }
        
        [DataMemberAttribute()]
        public JoinOperator Operator {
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
        public string ToAlias {
            get {
                return this.ToAliasField;
            }
            set {
                if ((object.ReferenceEquals(this.ToAliasField, value) != true)) {
                    this.ToAliasField = value;
                    this.RaisePropertyChanged("ToAlias");
                }
            }
        }
        
        [DataMemberAttribute()]
        public string ToEntity {
            get {
                return this.ToEntityField;
            }
            set {
                if ((object.ReferenceEquals(this.ToEntityField, value) != true)) {
                    this.ToEntityField = value;
                    this.RaisePropertyChanged("ToEntity");
                }
            }
        }
        
        [DataMemberAttribute()]
        public string ToField {
            get {
                return this.ToFieldField;
            }
            set {
                if ((object.ReferenceEquals(this.ToFieldField, value) != true)) {
                    this.ToFieldField = value;
                    this.RaisePropertyChanged("ToField");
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
