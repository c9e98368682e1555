namespace Decisions.RabbitMessageQueue {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RabbitMessageQueue", Namespace="http://schemas.datacontract.org/2004/07/Decisions.RabbitMessageQueue")]
    public partial class RabbitMessageQueue : DecisionsFramework.ServiceLayer.AbstractFolderEntity {
        
        private bool AutoDeleteField;
        
        private string DeadLetterExchangeField;
        
        private string DeadLetterRoutingKeyField;
        
        private bool DisabledField;
        
        private System.Nullable<int> MaxQueueLengthField;
        
        private System.Nullable<int> MessageTTLField;
        
        private bool OverrideServerInfoField;
        
        private string PasswordField;
        
        private int PortNumberField;
        
        private bool SetQueueCredentialsField;
        
        private bool UseDefaultPortField;
        
        private string UserNameField;
        
        private string VirtualHostField;
        
        private string displayNameField;
        
        private bool durableField;
        
        private string idField;
        
        private string oldqueuenameField;
        
        private string oldservernameField;
        
        private string queueNameField;
        
        private string serverField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool AutoDelete {
            get {
                return this.AutoDeleteField;
            }
            set {
                this.AutoDeleteField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DeadLetterExchange {
            get {
                return this.DeadLetterExchangeField;
            }
            set {
                this.DeadLetterExchangeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DeadLetterRoutingKey {
            get {
                return this.DeadLetterRoutingKeyField;
            }
            set {
                this.DeadLetterRoutingKeyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Disabled {
            get {
                return this.DisabledField;
            }
            set {
                this.DisabledField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> MaxQueueLength {
            get {
                return this.MaxQueueLengthField;
            }
            set {
                this.MaxQueueLengthField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> MessageTTL {
            get {
                return this.MessageTTLField;
            }
            set {
                this.MessageTTLField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool OverrideServerInfo {
            get {
                return this.OverrideServerInfoField;
            }
            set {
                this.OverrideServerInfoField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Password {
            get {
                return this.PasswordField;
            }
            set {
                this.PasswordField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PortNumber {
            get {
                return this.PortNumberField;
            }
            set {
                this.PortNumberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool SetQueueCredentials {
            get {
                return this.SetQueueCredentialsField;
            }
            set {
                this.SetQueueCredentialsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UseDefaultPort {
            get {
                return this.UseDefaultPortField;
            }
            set {
                this.UseDefaultPortField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserName {
            get {
                return this.UserNameField;
            }
            set {
                this.UserNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string VirtualHost {
            get {
                return this.VirtualHostField;
            }
            set {
                this.VirtualHostField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string displayName {
            get {
                return this.displayNameField;
            }
            set {
                this.displayNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool durable {
            get {
                return this.durableField;
            }
            set {
                this.durableField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string oldqueuename {
            get {
                return this.oldqueuenameField;
            }
            set {
                this.oldqueuenameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string oldservername {
            get {
                return this.oldservernameField;
            }
            set {
                this.oldservernameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string queueName {
            get {
                return this.queueNameField;
            }
            set {
                this.queueNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string server {
            get {
                return this.serverField;
            }
            set {
                this.serverField = value;
            }
        }
    }
}
