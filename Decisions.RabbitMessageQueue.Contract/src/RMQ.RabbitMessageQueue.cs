namespace Decisions.RabbitMessageQueue.RMQ {
    using System.Runtime.Serialization;


    // Class telling you which RabbitMQ Service Server you want to connect to!
    [DataContract(Name = "RabbitMessageQueue", Namespace = "http://schemas.datacontract.org/2004/07/Decisions.RabbitMessageQueue")]
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    public class RabbitMessageQueue : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private int PortNumberField;
        
        private bool UseDefaultPortField;
        
        private bool durableField;
        
        private string queueNameField;
        
        private string serverField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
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
        public bool UseDefaultPort {
            get {
                return this.UseDefaultPortField;
            }
            set {
                this.UseDefaultPortField = value;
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
