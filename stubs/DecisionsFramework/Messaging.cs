// Stand-in for the host platform (DecisionsFramework): the messaging service's registry of live
// queues by name and the flow registrations it hands to them, with only the members the module
// calls. Not the host's own code.
using System;
using System.Collections.Generic;
using DecisionsFramework.ServiceLayer;

namespace DecisionsFramework.Data.Messaging
{
    public interface IMessageQueue
    {
        string Name { get; }

        long MessageCount { get; }

        /// <summary>
        /// Takes a new or changed flow registration for this queue.
        /// </summary>
        void SyncFlowRegistration(MessageQueueFlowRegistration registration);
    }

    public interface IThreadJob
    {
        string Id { get; }

        void Run();
    }

    public enum MessageFetchType
    {
        Loop,
        AckLoop,
        Manual
    }

    /// <summary>
    /// A stored registration of the flow that handles each message of a queue.
    /// </summary>
    public class MessageQueueFlowRegistration : AbstractFolderEntity
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string MessageQueueName { get; set; }

        public string FlowId { get; set; }

        public MessageFetchType FetchType { get; set; }
    }

    public class MessageQueueMessage
    {
        public string Id { get; set; }

        public byte[] Payload { get; set; }
    }

    public static class MessagingService
    {
        private static Dictionary<string, IMessageQueue> QUEUES = new Dictionary<string, IMessageQueue>();

        public static void AddQueue(IMessageQueue queue)
        {
            lock (QUEUES)
            {
                QUEUES[queue.Name] = queue;
            }
        }

        public static void RemoveQueue(string name)
        {
            lock (QUEUES)
            {
                QUEUES.Remove(name);
            }
        }

        public static IMessageQueue GetQueueByName(string name)
        {
            lock (QUEUES)
            {
                IMessageQueue queue;
                return QUEUES.TryGetValue(name, out queue) ? queue : null;
            }
        }

        /// <summary>
        /// Hands the registration to the live queue it names, if one is registered.
        /// </summary>
        public static void SyncQueueFlowRegistration(MessageQueueFlowRegistration registration)
        {
            IMessageQueue queue = GetQueueByName(registration.MessageQueueName);
            if (queue != null)
            {
                queue.SyncFlowRegistration(registration);
            }
        }
    }
}
