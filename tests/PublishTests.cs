/*
 * Publishes through the two publish steps against a live broker and reads the results back with a
 * raw channel. Each test declares a fresh queue, runs a step with inputs from Inputs, and pulls
 * messages with BasicGet to check body, type, persistence and headers. The other two tests set a
 * port of 1, where connecting fails, so a delivered message or a BrokerUnreachableException shows
 * which server settings a step used.
 */
using System.Collections.Generic;
using System.Text;
using DecisionsFramework.Design.Flow;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Services.ContextData;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using Xunit;

namespace Decisions.RabbitMessageQueue.Tests
{
    public class PublishTests : BrokerTest
    {
        /// <summary>
        /// The empty exchange name sends to the broker's default exchange, which routes each
        /// message to the queue named by the routing key.
        /// </summary>
        private static StepStartData Inputs(string routingKey, params string[] texts)
        {
            return new StepStartData(new Dictionary<string, object>
            {
                { "Message(s) Text", texts }, { "Message Type", "greeting" }, { "Exchange Name", "" }, { "Routing Key", routingKey },
                { "Persistent?", true }, { "Headers", new[] { new DataPair("origin", "step") } }
            });
        }

        [Fact]
        public void DynamicStepPublishesEachTextWithTypePersistenceAndHeaders()
        {
            string name = UniqueName("dynamic");
            using (IModel channel = OpenChannel())
            {
                // Non-durable, exclusive and auto-deleted, so the queue lives only as long as this
                // channel's connection.
                channel.QueueDeclare(name, false, true, true, null);

                ResultData result = new PutStringInRabbitExchangeDynamic().Run(Inputs(name, "first", "second"));

                Assert.Equal("Done", result.ExitPointName);
                foreach (string expected in new[] { "first", "second" })
                {
                    // Auto-acknowledged reads come back in publish order, so the first read must
                    // match the first text.
                    BasicGetResult message = channel.BasicGet(name, true);
                    Assert.Equal(expected, Encoding.UTF8.GetString(message.Body));
                    Assert.Equal("greeting", message.BasicProperties.Type);
                    Assert.True(message.BasicProperties.Persistent);
                    // Header values arrive from the broker as byte arrays, hence the cast before
                    // decoding.
                    Assert.Equal("step", Encoding.UTF8.GetString((byte[])message.BasicProperties.Headers["origin"]));
                }
            }
        }

        [Fact]
        public void DynamicStepConnectsThroughTheDefinitionPickedInQueueName()
        {
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = UniqueName("picked"), OverrideServerInfo = true, Server = BrokerHost });
            PutStringInRabbitExchangeDynamic step = new PutStringInRabbitExchangeDynamic();
            Assert.Equal("Use Default RabbitMQ Settings", step.QueueNames[0]);
            Assert.Contains(definition.GetFullQueueName(), step.QueueNames);

            step.QueueName = definition.GetFullQueueName();
            // The port changes after the step is pointed at the definition, so the failure below
            // happens only if the step connects with this definition's port.
            definition.UseDefaultPort = false;
            definition.PortNumber = 1;

            Assert.Throws<BrokerUnreachableException>(() => step.Run(Inputs(definition.QueueName, "never sent")));
        }

        [Fact]
        public void FixedStepPublishesThroughItsOwnServerOverride()
        {
            // The module settings get an unreachable port, so the publish below can succeed only
            // through the step's own server and port 5672.
            RabbitMQSettings settings = ModuleSettingsAccessor<RabbitMQSettings>.Instance;
            settings.UseDefaultPort = false;
            settings.PortNumber = 1;
            string name = UniqueName("fixed");
            using (IModel channel = OpenChannel())
            {
                channel.QueueDeclare(name, false, true, true, null);
                PutStringInRabbitExchange step = new PutStringInRabbitExchange
                {
                    ExchangeName = "", RoutingKey = name, OverrideServerInfo = true, Server = BrokerHost, UseDefaultPort = false, PortNumber = 5672
                };

                // The message does not land in a queue named by this routing key input; it reaches
                // the queue named by the step's own RoutingKey.
                step.Run(Inputs("ignored", "fixed text"));

                BasicGetResult message = channel.BasicGet(name, true);
                Assert.Equal("fixed text", Encoding.UTF8.GetString(message.Body));
                Assert.Equal("greeting", message.BasicProperties.Type);
            }
        }
    }
}
