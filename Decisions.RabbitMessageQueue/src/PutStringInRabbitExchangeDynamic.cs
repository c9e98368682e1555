/*
 * Publishes text messages to a RabbitMQ exchange as a flow step. The exchange name, routing key,
 * persistence flag, headers and message type arrive as flow inputs rather than design settings.
 * The only design-time choice is QueueName, picked from a dropdown that QueueNames fills with a
 * sentinel entry and then the full names of queues in the RabbitMQ module settings. Run turns that
 * choice into a queue definition and asks RabbitUtils for a connection factory. It then builds one
 * set of basic properties from the inputs and publishes each input string through a single
 * channel.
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
    [AutoRegisterStep("Put String in Rabbit Exchange", "Integration/RabbitMQ")]
    public class PutStringInRabbitExchangeDynamic : BaseFlowAwareStep, ISyncStep
    {
        /// <summary>
        /// Starts as the sentinel INPUT_EMPTY_QUEUE, so a new step uses the default definition
        /// until another entry is chosen.
        /// </summary>
        [WritableValueAttribute()]
        private string queueName = INPUT_EMPTY_QUEUE;

        #region Queue Server Support
        [PropertyClassification(1, "Server information source", new string[] { "Settings" })]
        [SelectStringEditor("QueueNames", SelectStringEditorType.Dropdown, true)]
        public string QueueName
        {
            get
            {
                return queueName;
            }
            set
            {
                queueName= value;
            }
        }

        [PropertyHidden(true)]
        public string[] QueueNames
        {
            get
            {
                // The sentinel goes first so the dropdown always offers the default choice; with
                // two queues configured the list has three entries.
                List<string> names = new List<string>();
                names.Add(INPUT_EMPTY_QUEUE);
                RabbitMessageQueue[] queues = ModuleSettingsAccessor<RabbitMQSettings>.Instance.Queues;
                // Queues may be null when nothing is configured, in which case only the sentinel
                // is returned.
                if (queues != null)
                {
                    names.AddRange(queues.Select(x=> x.GetFullQueueName()).ToList());
                }
                return names.ToArray();
            }
        }
        #endregion //Queue Server Support

        #region Input/Outputs
        private const string INPUT_MSG_TYPE = "Message Type";
        private const string INPUT_MSG_TEXTS = "Message(s) Text";
        private const string INPUT_EXCHANGE_NAME = "Exchange Name";
        private const string INPUT_ROUTING_KEY = "Routing Key";
        private const string INPUT_PERSISTENT = "Persistent?";
        private const string INPUT_HEADERS = "Headers";
        /// <summary>
        /// Run compares queueName to this text, so a configured queue whose full name matched it
        /// would be treated as the default choice.
        /// </summary>
        private const string INPUT_EMPTY_QUEUE = "Use Default RabbitMQ Settings";
        /// <summary>
        /// Run reads the message texts as a string[] and checks for each of the other inputs before
        /// using it, so it tolerates them being absent.
        /// </summary>
        public DataDescription[] InputData
        {
            get
            {
                return new[]
                {
                    new DataDescription(typeof(string), INPUT_MSG_TEXTS, true),
                    new DataDescription(new DecisionsNativeType(typeof(string)), INPUT_MSG_TYPE, false, true),
                    new DataDescription(typeof(string), INPUT_EXCHANGE_NAME),
                    new DataDescription(typeof(string), INPUT_ROUTING_KEY),
                    new DataDescription(typeof(bool), INPUT_PERSISTENT),
                    new DataDescription(new DecisionsNativeType(typeof(DataPair)), INPUT_HEADERS, true, true)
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

        public ResultData Run(StepStartData data)
        {
            //Get Connection Factory
            RabbitMessageQueue def = new RabbitMessageQueue() { OverrideServerInfo = false, Server = "", UseDefaultPort = true, PortNumber = 0, VirtualHost = null, SetQueueCredentials = false, UserName = "", Password = "" };
            if (!string.IsNullOrEmpty(this.queueName) && !this.queueName.Equals(INPUT_EMPTY_QUEUE))
            {
                // Any other name is resolved through RabbitUtils.GetQueueForName, replacing the
                // default definition.
                def = RabbitUtils.GetQueueForName(this.queueName);
            }
            ConnectionFactory connectionFactory = RabbitUtils.GetConnectionFactoryForQueueDef(def);

            string[] msgs = data.Data[INPUT_MSG_TEXTS] as string[];
            using (var connection = connectionFactory.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    IBasicProperties props = channel.CreateBasicProperties();

                    object pers = null;
                    // Persistent is set only when the input is present and holds a bool; otherwise
                    // the properties keep their initial value.
                    if (data.TryGetValue(INPUT_PERSISTENT, out pers) && pers is bool)
                    {
                        props.Persistent = (bool) pers;
                    }

                    if (data.ContainsKey(INPUT_HEADERS))
                    {
                        DataPair[] headers = data[INPUT_HEADERS] as DataPair[];
                        if (headers != null)
                        {
                            // The dictionary is created only if the properties have none; Add
                            // throws ArgumentException on a repeated header name, and that happens
                            // before any message is published.
                            if (props.Headers == null)
                                props.Headers = new Dictionary<string, object>();

                            foreach (DataPair header in headers)
                            {
                                props.Headers.Add(header.Name, header.OutputValue);
                            }
                        }
                    }

                    if (data.ContainsKey(INPUT_MSG_TYPE))
                    {
                        props.Type = data.Data[INPUT_MSG_TYPE] as string;
                    }

                    // Both default to empty when their inputs are absent, and an empty exchange
                    // name addresses RabbitMQ's default exchange, which routes by routing key to
                    // the queue of that name.
                    string exchangeName = "";
                    string routingKey = "";
                    if (data.ContainsKey(INPUT_EXCHANGE_NAME))
                    {
                        exchangeName = data.Data[INPUT_EXCHANGE_NAME] as string;
                    }
                    if (data.ContainsKey(INPUT_ROUTING_KEY))
                    {
                        routingKey = data.Data[INPUT_ROUTING_KEY] as string;
                    }
                

                    // Every message shares the same properties, so headers, type and persistence
                    // apply to each; each string is sent as UTF-8 bytes.
                    foreach (string s in msgs)
                    {
                        channel.BasicPublish(exchangeName, routingKey, props, System.Text.Encoding.UTF8.GetBytes(s));
                    }
                }
            // Done is the only outcome declared in OutcomeScenarios.
            return new ResultData("Done");
        }
    }
}
