using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions.Common;
using RabbitMQ.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Decisions.RabbitMessageQueue.Tests
{
    /// <summary>
    /// Points the module settings at the broker (RABBITMQ_HOST, localhost by default) before each
    /// test; stops the queues a test saved and deletes them on the broker after it.
    /// </summary>
    public abstract class BrokerTest : IDisposable
    {
        protected static readonly string BrokerHost = Environment.GetEnvironmentVariable("RABBITMQ_HOST") ?? "localhost";
        private List<RabbitMessageQueue> saved = new List<RabbitMessageQueue>();

        protected BrokerTest()
        {
            RabbitMQSettings settings = DecisionsFramework.ServiceLayer.ModuleSettingsAccessor<RabbitMQSettings>.Instance;
            settings.Server = BrokerHost;
            settings.UseDefaultPort = true;
            settings.VirtualHost = null;
            settings.DefaultUserName = null;
        }

        protected static string UniqueName(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The definition's queue is stopped and deleted on the broker after the test.
        /// </summary>
        protected RabbitMessageQueue Track(RabbitMessageQueue definition)
        {
            saved.Add(definition);
            return definition;
        }

        protected RabbitMessageQueue Save(RabbitMessageQueue definition)
        {
            Track(definition).Store();
            return definition;
        }

        /// <summary>
        /// Runs the definition's action of that name as the host does for a user who picks it.
        /// </summary>
        protected static void RunAction(RabbitMessageQueue definition, string actionName)
        {
            ((SimpleAction)definition.GetActions(new SystemUserContext(), null).Single(action => action.Name == actionName)).Run();
        }

        protected static IModel OpenChannel()
        {
            return new ConnectionFactory { HostName = BrokerHost }.CreateConnection().CreateModel();
        }

        protected static void Publish(string queueName, params string[] texts)
        {
            using (IModel channel = OpenChannel())
            {
                foreach (string text in texts)
                {
                    channel.BasicPublish("", queueName, null, Encoding.UTF8.GetBytes(text));
                }
            }
        }

        protected static void WaitUntil(Func<bool> condition, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "Timed out waiting until " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            using (IModel channel = OpenChannel())
            {
                foreach (RabbitMessageQueue definition in saved)
                {
                    definition.StopQueue();
                    channel.QueueDelete(definition.QueueName);
                }
            }
        }
    }
}
