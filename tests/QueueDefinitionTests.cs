/*
 * Checks how the queue definition deals with the broker: declaring on save, failing when the
 * broker can't be reached, caching channels, building connection factories, and serialising so
 * that contract copies of the type can read it. The extern aliases bring in two further assemblies
 * that each hold a RabbitMessageQueue data contract, so the same XML can be deserialised into
 * types other than the module's own. Tests that need a broker use the channel, save and wait
 * helpers from BrokerTest. The factory test writes to the shared module settings instance.
 */
extern alias Contract;
extern alias LegacyContract;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using DecisionsFramework;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.ServiceLayer;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Client.Impl;
using Xunit;

namespace Decisions.RabbitMessageQueue.Tests
{
    public class QueueDefinitionTests : BrokerTest
    {
        [Fact]
        public void SavingDeclaresTheQueueWithTheDefinitionsArgumentsAndStartsIt()
        {
            string name = UniqueName("declare");
            // Each of the four optional fields becomes one x- argument in the declare, and durable
            // becomes the declare's durable flag, as the matching redeclare below shows.
            Save(new RabbitMessageQueue { QueueName = name, durable = true, DeadLetterExchange = "amq.direct", DeadLetterRoutingKey = "dead", MessageTTL = 60000, MaxQueueLength = 10 });

            Assert.IsType<RabbitMessageQueueImpl>(MessagingService.GetQueueByName(name));
            Dictionary<string, object> args = new Dictionary<string, object>
            {
                { "x-dead-letter-exchange", "amq.direct" }, { "x-dead-letter-routing-key", "dead" }, { "x-message-ttl", 60000 }, { "x-max-length", 10 }
            };
            using (IModel channel = OpenChannel())
            {
                // The broker accepts a declare equal to the existing queue, and refuses another.
                channel.QueueDeclare(name, true, false, false, args);
                // Only the length limit differs, so the rejection shows that x-max-length in
                // particular was declared as 10.
                args["x-max-length"] = 11;
                // A declare the broker refuses also closes this channel, so it is the channel's
                // last use.
                Assert.Throws<OperationInterruptedException>(() => channel.QueueDeclare(name, true, false, false, args));
            }
        }

        [Fact]
        public void SavingWithAnUnreachableBrokerEndsInABusinessRuleException()
        {
            string name = UniqueName("unreachable");
            // Port 1 makes the connection fail, and the save turns that failure into a business
            // rule error that names the queue.
            RabbitMessageQueue definition = new RabbitMessageQueue { QueueName = name, OverrideServerInfo = true, Server = BrokerHost, UseDefaultPort = false, PortNumber = 1 };

            BusinessRuleException e = Assert.Throws<BusinessRuleException>(() => Save(definition));
            Assert.Equal("Queue '" + name + "' could not connect or failed.  Please check logs for more information.", e.Message);
        }

        [Fact]
        public void GetQueueAndChannelCachesAnOpenChannelAndReplacesAClosedOne()
        {
            // A name with no saved definition yields null instead of a pair.
            Assert.Null(RabbitConnectionManager.GetQueueAndChannel(UniqueName("unknown")));

            string name = UniqueName("channel");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });
            // Item1 is the saved definition and Item2 is its channel; repeated calls return the
            // same channel while it stays open.
            IModel first = RabbitConnectionManager.GetQueueAndChannel(name).Item2;
            Assert.Same(definition, RabbitConnectionManager.GetQueueAndChannel(name).Item1);
            Assert.Same(first, RabbitConnectionManager.GetQueueAndChannel(name).Item2);

            first.Close();
            // Waits until closing the channel has also closed its connection, so the next lookup
            // finds nothing open to reuse.
            WaitUntil(() => !((ModelBase)first).Session.Connection.IsOpen, "the closed channel's connection closed");

            // Steps asking at once all get the one replacement.
            IModel[] seconds = new IModel[8];
            // The barrier releases all eight threads together, so their lookups race to replace
            // the closed channel.
            Barrier barrier = new Barrier(seconds.Length);
            Thread[] threads = Enumerable.Range(0, seconds.Length).Select(i => new Thread(() =>
            {
                barrier.SignalAndWait();
                seconds[i] = RabbitConnectionManager.GetQueueAndChannel(name).Item2;
            })).ToArray();
            foreach (Thread thread in threads) thread.Start();
            foreach (Thread thread in threads) thread.Join();
            // Getting one shared, open replacement shows that the replacement is created once even
            // under concurrent calls.
            Assert.All(seconds, second => Assert.Same(seconds[0], second));
            Assert.NotSame(first, seconds[0]);
            Assert.True(seconds[0].IsOpen);
        }

        [Fact]
        public void ConnectionFactoryTakesTheSettingsOrTheDefinitionsOverrides()
        {
            RabbitMQSettings settings = ModuleSettingsAccessor<RabbitMQSettings>.Instance;
            settings.UseDefaultPort = false;
            settings.PortNumber = 5673;
            settings.VirtualHost = "settings-vhost";
            settings.DefaultUserName = "settings-user";
            settings.DefaultPassword = "settings-password";

            // OverrideServerInfo is off, so the definition's own server and port are ignored: the
            // host is BrokerHost and the other four values come from the module settings.
            ConnectionFactory fromSettings = RabbitUtils.GetConnectionFactoryForQueueDef(new RabbitMessageQueue { Server = "ignored", PortNumber = 1 });
            Assert.Equal(new object[] { BrokerHost, 5673, "settings-vhost", "settings-user", "settings-password" },
                new object[] { fromSettings.HostName, fromSettings.Port, fromSettings.VirtualHost, fromSettings.UserName, fromSettings.Password });

            // Overriding the server and setting queue credentials makes the definition supply the
            // host, port, virtual host and both credentials.
            ConnectionFactory overridden = RabbitUtils.GetConnectionFactoryForQueueDef(new RabbitMessageQueue
            {
                OverrideServerInfo = true, Server = "queue-host", UseDefaultPort = false, PortNumber = 5674, VirtualHost = "queue-vhost",
                SetQueueCredentials = true, UserName = "queue-user", Password = "queue-password"
            });
            Assert.Equal(new object[] { "queue-host", 5674, "queue-vhost", "queue-user", "queue-password" },
                new object[] { overridden.HostName, overridden.Port, overridden.VirtualHost, overridden.UserName, overridden.Password });
        }

        [Fact]
        public void ClientContractCopiesReadTheModuleDefinitionsXml()
        {
            RabbitMessageQueue definition = new RabbitMessageQueue("broker-host", "contract-queue")
            {
                Id = "id-1", DisplayName = "Contract Queue", durable = true, AutoDelete = true, OverrideServerInfo = true, UseDefaultPort = false,
                PortNumber = 5999, VirtualHost = "vhost", SetQueueCredentials = true, UserName = "user", Password = "secret", Disabled = true,
                DeadLetterExchange = "dlx", DeadLetterRoutingKey = "dlk", MessageTTL = 1000, MaxQueueLength = 5
            };
            MemoryStream xml = new MemoryStream();
            // Writes the module's type to XML once; each read below rewinds the stream and parses
            // the same bytes into another contract type.
            new DataContractSerializer(typeof(RabbitMessageQueue)).WriteObject(xml, definition);

            xml.Position = 0;
            var current = (Contract::Decisions.RabbitMessageQueue.RabbitMessageQueue)new DataContractSerializer(typeof(Contract::Decisions.RabbitMessageQueue.RabbitMessageQueue)).ReadObject(xml);
            // The current contract exposes the queue name twice, as queueName and oldqueuename,
            // and the host twice, as server and oldservername, all filled from the single value
            // passed to the constructor.
            Assert.Equal(new object[] { "id-1", "Contract Queue", "contract-queue", "contract-queue", "broker-host", "broker-host", true, true, true, false, 5999, "vhost", true, "user", "secret", true, "dlx", "dlk", 1000, 5 },
                new object[] { current.id, current.displayName, current.queueName, current.oldqueuename, current.server, current.oldservername, current.durable, current.AutoDelete, current.OverrideServerInfo, current.UseDefaultPort,
                    current.PortNumber, current.VirtualHost, current.SetQueueCredentials, current.UserName, current.Password, current.Disabled, current.DeadLetterExchange, current.DeadLetterRoutingKey, current.MessageTTL, current.MaxQueueLength });

            xml.Position = 0;
            var legacy = (LegacyContract::Decisions.RabbitMessageQueue.RabbitMessageQueue)new DataContractSerializer(typeof(LegacyContract::Decisions.RabbitMessageQueue.RabbitMessageQueue)).ReadObject(xml);
            // Only the shared core fields are compared for the legacy contract.
            Assert.Equal(new object[] { "contract-queue", "broker-host", true, false, 5999 },
                new object[] { legacy.queueName, legacy.server, legacy.durable, legacy.UseDefaultPort, legacy.PortNumber });

            xml.Position = 0;
            // A type in the RMQ namespace of the Contract assembly must also read the same XML.
            var older = (Contract::Decisions.RabbitMessageQueue.RMQ.RabbitMessageQueue)new DataContractSerializer(typeof(Contract::Decisions.RabbitMessageQueue.RMQ.RabbitMessageQueue)).ReadObject(xml);
            Assert.Equal(new object[] { "contract-queue", "broker-host", true, false, 5999 },
                new object[] { older.queueName, older.server, older.durable, older.UseDefaultPort, older.PortNumber });
        }
    }
}
