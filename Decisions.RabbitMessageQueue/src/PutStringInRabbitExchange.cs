/*
 * Publishes one or more text messages to a RabbitMQ exchange as a flow step. The exchange name and
 * routing key are set at design time, along with optional server, port, virtual host and
 * credential overrides. The writable fields hold those settings and the properties expose them to
 * the designer. At run time Run copies the settings into a RabbitMessageQueue and gets a
 * ConnectionFactory from RabbitUtils. It opens one connection and channel, publishes every input
 * string with the same basic properties, and ends on the Done outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;
using System.Net.NetworkInformation;
using System.Text;
using Decisions.RabbitMessageQueue;
using DecisionsFramework;
using DecisionsFramework.Design.ConfigurationStorage.Attributes;
using DecisionsFramework.Design.Flow;
using DecisionsFramework.Design.Flow.CoreSteps;
using DecisionsFramework.Design.Flow.Mapping;
using DecisionsFramework.Design.Properties;
using DecisionsFramework.Design.Properties.Attributes;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Services.ContextData;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Decisions.RabbitMessageQueue
{
    [Writable]
    [ValidationRules]
    public class PutStringInRabbitExchange : BaseFlowAwareStep, ISyncStep
    {
        [WritableValueAttribute()]
        private string exchangeName;
        [WritableValueAttribute()]
        private string routingKey;

        /// <summary>
        /// Backs OverrideServerInfo; Run copies it, together with the server, port, virtual host
        /// and credential values, into the RabbitMessageQueue handed to RabbitUtils.
        /// </summary>
        [WritableValueAttribute()]
        private bool overrideServerInfo;
        [WritableValueAttribute()]
        [PropertyHidden()]
        public string server;
        /// <summary>
        /// Starts true, so a new step keeps the default port until the designer clears
        /// UseDefaultPort.
        /// </summary>
        [WritableValueAttribute()]
        private bool defaultPort = true;
        [WritableValueAttribute()]
        private bool setCreds;


        [PropertyClassification(1, "Exchange Name", new string[] { "Settings" })]
        public string ExchangeName
        {
            get
            {
                return exchangeName;
            }
            set
            {
                exchangeName = value;
            }
        }
        [PropertyClassification(2, "Routing Key", new string[] { "Settings" })]
        public string RoutingKey
        {
            get
            {
                return routingKey;
            }
            set
            {
                routingKey = value;
            }
        }

        #region Custom server support
        [PropertyClassification(4, "Override Default Server (if unchecked, uses RabbitMQ Settings)", new string[] { "Settings" })]
        public bool OverrideServerInfo
        {
            get { return overrideServerInfo; }
            // Raises a change under "OverrideServerInfo", the name that the BooleanPropertyHidden
            // attributes on Server, UseDefaultPort and PortNumber refer to, so the designer can
            // re-evaluate them.
            set
            {
                overrideServerInfo = value;
                OnPropertyChanged("OverrideServerInfo");
            }
        }

        [PropertyClassification(12, "Server IP or Name", new string[] { "Settings" })]
        [BooleanPropertyHidden("OverrideServerInfo", false)]
        public string Server
        {
            get { return server; }
            set
            {
                server = value;
                OnPropertyChanged("Server");
            }
        }

        [PropertyClassification(13, "Use Default Port", new string[] { "Settings" })]
        [BooleanPropertyHidden("OverrideServerInfo", false)]
        public bool UseDefaultPort
        {
            get
            {
                return defaultPort;
            }
            // Notifies under "UseDefaultPort", the name PortNumber's PropertyHiddenByValue
            // attribute refers to.
            set { defaultPort = value;
                OnPropertyChanged("UseDefaultPort");
            }
        }
        [WritableValueAttribute()]
        [PropertyClassification(14, "Port", new string[] { "Settings" })]
        [PropertyHiddenByValue("UseDefaultPort", true, true)]
        [BooleanPropertyHidden("OverrideServerInfo", false)]
        public int PortNumber { get; set; }

        [WritableValueAttribute()]
        [PropertyClassification(15, "Override Virtual Host", new string[] { "Settings" })]
        public string VirtualHost { get; set; }

        [PropertyClassification(20, "Override Default Credentials", new string[] { "Settings" })]
        public bool SetCredentials
        {
            get { return setCreds; }
            // Notifies under "SetCredentials", the name the hiding attributes on UserName and
            // Password refer to.
            set { setCreds = value;
                OnPropertyChanged("SetCredentials");
            }
        }
        [WritableValueAttribute()]
        [PropertyClassification(21, "User Name", new string[] { "Settings" })]
        [PropertyHiddenByValue("SetCredentials", true, false)]
        public string UserName { get; set; }
        [WritableValueAttribute()]
        [PropertyClassification(22, "Password", new string[] { "Settings" })]
        [PasswordText()]
        [PropertyHiddenByValue("SetCredentials", true, false)]
        public string Password { get; set; }
        #endregion //Custom Server Support

        #region Input/Outputs
        /// <summary>
        /// These names are the keys Run looks up in StepStartData, so renaming them changes which
        /// mapped inputs the step reads.
        /// </summary>
        private const string INPUT_MSG_TYPE = "Message Type";
        private const string INPUT_MSG_TEXTS = "Message(s) Text";

        /// <summary>
        /// Returns null, so the step supplies no default input mappings.
        /// </summary>
        public IInputMapping[] DefaultInputs
        {
            get { return null; }
        }
        /// <summary>
        /// Run reads the message-text input as a string[], one element per published message, and
        /// reads the message type only if it was supplied.
        /// </summary>
        public DataDescription[] InputData
        {
            get
            {
                return new[]
                {
                    new DataDescription(typeof(string), INPUT_MSG_TEXTS, true),
                    new DataDescription(new DecisionsNativeType(typeof(string)), INPUT_MSG_TYPE, false, true),

                };
            }
        }

        public override OutcomeScenarioData[] OutcomeScenarios
        {
            get
            {
                return new[] { new OutcomeScenarioData("Done") };
            }
        }
        #endregion //Input/Outputs

        /// <summary>
        /// Returns an empty array, so the step reports no validation issues of its own.
        /// </summary>
        public ValidationIssue[] GetValidationIssues()
        {
            List<ValidationIssue> issues = new List<ValidationIssue>();

            return issues.ToArray();
        }

        public ResultData Run(StepStartData data)
        {
            //Get Connection Factory
            ConnectionFactory connectionFactory = RabbitUtils.GetConnectionFactoryForQueueDef(new RabbitMessageQueue() { 
                OverrideServerInfo = this.OverrideServerInfo, 
                Server = this.Server, 
                UseDefaultPort = this.UseDefaultPort, 
                PortNumber = this.PortNumber, 
                VirtualHost = this.VirtualHost, 
                SetQueueCredentials = this.SetCredentials, 
                UserName = this.UserName, 
                Password = this.Password 
            });
            // An empty array still opens a connection, publishes nothing and returns Done.
            string[] msgs = data.Data[INPUT_MSG_TEXTS] as string[];

            // The using blocks dispose the channel and connection when publishing ends, including
            // when BasicPublish throws, so each Run opens its own connection.
            using (var connection = connectionFactory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // One properties object is shared by every message in this run, so all of them
                // carry the same Type.
                IBasicProperties props = channel.CreateBasicProperties();

                // Type is set only when the optional input is present; the as cast leaves it null
                // if the value is not a string.
                if (data.ContainsKey(INPUT_MSG_TYPE))
                {
                    props.Type = data.Data[INPUT_MSG_TYPE] as string;
                }

                foreach (string s in msgs)
                {
                    // Each string is sent as its UTF-8 bytes, for example "héllo" becomes 6 bytes
                    // because é takes two; an empty ExchangeName addresses RabbitMQ's default
                    // exchange, which routes by routing key to the queue of that name.
                    channel.BasicPublish(ExchangeName, RoutingKey, props, System.Text.Encoding.UTF8.GetBytes(s));
                }
            }

                // Done is the only outcome declared in OutcomeScenarios.
                return new ResultData("Done");
        }
    }
}
