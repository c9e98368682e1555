namespace Decisions.RabbitMessageQueue {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="RabbitMessageQueue", Namespace="http://schemas.datacontract.org/2004/07/Decisions.RabbitMessageQueue")]
    public class RabbitMessageQueue {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PortNumber
        {
            get
            {
                return this.PortNumberField;
            }
            set
            {
                this.PortNumberField = value;
            }
        }

        private int PortNumberField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UseDefaultPort
        {
            get
            {
                return this.UseDefaultPortField;
            }
            set
            {
                this.UseDefaultPortField = value;
            }
        }

        private bool UseDefaultPortField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool durable
        {
            get
            {
                return this.durableField;
            }
            set
            {
                this.durableField = value;
            }
        }

        private bool durableField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string queueName
        {
            get
            {
                return this.queueNameField;
            }
            set
            {
                this.queueNameField = value;
            }
        }

        private string queueNameField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string server
        {
            get
            {
                return this.serverField;
            }
            set
            {
                this.serverField = value;
            }
        }

        private string serverField;
    }
}
