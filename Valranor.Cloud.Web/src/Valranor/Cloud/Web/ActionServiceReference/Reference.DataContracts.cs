namespace Valranor.Cloud.Web.ActionServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="DataSheet", Namespace="http://valranor.com")]
    public class DataSheet : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[][] DataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[][] SchemaField;
        
        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[][] Data {
            get {
                return this.DataField;
            }
            set {
                if ((object.ReferenceEquals(this.DataField, value) != true)) {
                    this.DataField = value;
                    this.RaisePropertyChanged("Data");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[][] Schema {
            get {
                return this.SchemaField;
            }
            set {
                if ((object.ReferenceEquals(this.SchemaField, value) != true)) {
                    this.SchemaField = value;
                    this.RaisePropertyChanged("Schema");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Combine(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
            remove {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Remove(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionResponse))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionServerValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataSheet))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(JoinOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter[]))]
    [System.Runtime.Serialization.DataContractAttribute(Name="Field", Namespace="http://valranor.com")]
    public class Field : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string KeyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object ValueField;
        
        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Combine(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
            remove {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Remove(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Filter", Namespace="http://valranor.com")]
    public class Filter : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Condition[] ConditionsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private FilterOperator OperatorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Filter[] SubFiltersField;
        
        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Condition[] Conditions {
            get {
                return this.ConditionsField;
            }
            set {
                if ((object.ReferenceEquals(this.ConditionsField, value) != true)) {
                    this.ConditionsField = value;
                    this.RaisePropertyChanged("Conditions");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public FilterOperator Operator {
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Filter[] SubFilters {
            get {
                return this.SubFiltersField;
            }
            set {
                if ((object.ReferenceEquals(this.SubFiltersField, value) != true)) {
                    this.SubFiltersField = value;
                    this.RaisePropertyChanged("SubFilters");
                }
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Combine(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
            remove {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Remove(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionResponse))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionServerValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataSheet))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(JoinOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    [System.Runtime.Serialization.DataContractAttribute(Name="Condition", Namespace="http://valranor.com")]
    public class Condition : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FieldNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsNotField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private ConditionOperator OperatorField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private ConditionServerValue ServerValueField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object[] ValuesField;
        
        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Combine(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
            remove {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Remove(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Join", Namespace="http://valranor.com")]
    public class Join : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FromFieldField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private JoinOperator OperatorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ToAliasField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ToEntityField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ToFieldField;
        
        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Combine(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
            remove {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Remove(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="JoinOperator", Namespace="http://valranor.com")]
    public enum JoinOperator : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LeftOuter = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Inner = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="FilterOperator", Namespace="http://valranor.com")]
    public enum FilterOperator : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        And = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Or = 2,
    }
    
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionResponse))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionServerValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataSheet))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(JoinOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    public partial class Record : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
    }
    
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionResponse))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionServerValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataSheet))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(JoinOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    public partial class ActionRequest : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ProviderTagField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ProviderTag {
            get {
                return this.ProviderTagField;
            }
            set {
                if ((object.ReferenceEquals(this.ProviderTagField, value) != true)) {
                    this.ProviderTagField = value;
                    this.RaisePropertyChanged("ProviderTag");
                }
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActionRequest))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Condition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ConditionServerValue))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataSheet))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Field[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Filter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Join[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(JoinOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Record[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActionResponse", Namespace="http://valranor.com")]
    public class ActionResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ErrorMessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object OutputField;
        
        private global::System.ComponentModel.PropertyChangedEventHandler propertyChangedField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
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

        [System.Runtime.Serialization.DataMemberAttribute()]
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
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
            add {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Combine(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
            remove {
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
                global::System.ComponentModel.PropertyChangedEventHandler propertyChanged2;
                do {
                    propertyChanged2 = propertyChanged;
                    global::System.ComponentModel.PropertyChangedEventHandler propertyChanged3 = (global::System.ComponentModel.PropertyChangedEventHandler)global::System.Delegate.Remove(propertyChanged2, value);
                    propertyChanged = global::System.Threading.Interlocked.CompareExchange<global::System.ComponentModel.PropertyChangedEventHandler>(ref this.propertyChangedField, propertyChanged3, propertyChanged2);
                }
                while ((object)propertyChanged != propertyChanged2);
            }
        }
        
        protected void RaisePropertyChanged(string propertyName) {
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.propertyChangedField;
            if ((propertyChanged != null)) {
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ActionServiceClient : System.ServiceModel.ClientBase<Valranor.Cloud.Web.ActionServiceReference.IActionService>, Valranor.Cloud.Web.ActionServiceReference.IActionService {
        
        public ActionServiceClient() {
        }
        
        public ActionServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ActionServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ActionServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ActionServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public Valranor.Cloud.Web.ActionServiceReference.ActionResponse Perform(Valranor.Cloud.Web.ActionServiceReference.ActionRequest request) {
            return base.Channel.Perform(request);
        }
    }
}
