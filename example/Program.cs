using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DecisionsFramework;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.Design.Flow;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions.Common;
using DecisionsFramework.ServiceLayer.Services.ContextData;

namespace Decisions.RabbitMessageQueue.Example
{
    /// <summary>
    /// Does the host platform's part for the module: points its settings at the broker, saves a
    /// queue, registers a flow that prints each message, and publishes the given texts with the
    /// "Put String in Rabbit Exchange" step.
    /// Usage: Example [server] [queue name] [message text ...]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "localhost";
            string queueName = args.Length > 1 ? args[1] : "demo-queue";
            string[] texts = args.Skip(2).ToArray();

            ModuleSettingsAccessor<RabbitMQSettings>.Instance.Server = server;
            RabbitMessageQueue definition = new RabbitMessageQueue { QueueName = queueName };
            definition.Store();

            int printed = 0;
            FlowEngine.Register(new Flow("print-message", data =>
            {
                MessageQueueMessage message = (MessageQueueMessage)data["Message"];
                IEnumerable<string> headers = ((DataPair[])data["Headers"]).Select(header => header.Name + "=" + Encoding.UTF8.GetString((byte[])header.OutputValue));
                Console.WriteLine("Flow got message: " + Encoding.UTF8.GetString(message.Payload) + " (headers: " + string.Join(", ", headers) + ")");
                Interlocked.Increment(ref printed);
            }));
            MessageQueueFlowRegistration registration = new MessageQueueFlowRegistration { MessageQueueName = definition.DisplayName, FlowId = "print-message", FetchType = MessageFetchType.Loop };
            registration.Store();
            MessagingService.SyncQueueFlowRegistration(registration);

            new PutStringInRabbitExchangeDynamic().Run(new StepStartData(new Dictionary<string, object>
            {
                { "Message(s) Text", texts }, { "Exchange Name", "" }, { "Routing Key", queueName }, { "Headers", new[] { new DataPair("sender", "example") } }
            }));

            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (printed < texts.Length && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }

            try
            {
                ((SimpleAction)definition.GetActions(new SystemUserContext(), null).Single(action => action.Name == "Test Queue")).Run();
            }
            catch (BusinessRuleException e)
            {
                Console.WriteLine("Test Queue: " + e.Message);
            }
            definition.StopQueue();
            // The module keeps its cached broker connections open for the host's lifetime, so the process is ended here.
            Environment.Exit(printed == texts.Length ? 0 : 1);
        }
    }
}
