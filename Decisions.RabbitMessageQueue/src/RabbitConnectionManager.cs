/*
 * Gives out a RabbitMQ channel for a named queue definition, opening a new connection and
 * declaring the queue on the broker only when no open cached channel exists. A static dictionary
 * maps each definition to its channel, and callers get the definition and the channel back
 * together. Calls are serialized, so the cache is never changed by two callers at once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RabbitMQ.Client;

namespace Decisions.RabbitMessageQueue
{
    public static class RabbitConnectionManager
    {
        /// <summary>
        /// Holds one channel per queue definition, reused until it closes. It is read and written
        /// only inside the synchronized method below.
        /// </summary>
        private static Dictionary<RabbitMessageQueue, IModel> CACHE = new Dictionary<RabbitMessageQueue, IModel>();

        /// <summary>
        /// On a static method this locks on the class type, so two callers cannot both open a
        /// connection for the same queue.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Tuple<RabbitMessageQueue,IModel> GetQueueAndChannel(string queueName)
        {
            RabbitMessageQueue queue = RabbitUtils.GetQueueForName(queueName);
            // An unknown name falls through to the null return at the end.
            if (queue != null)
            {
                if (CACHE == null)
                {
                    CACHE = new Dictionary<RabbitMessageQueue, IModel>();
                }
                IModel channel = null;
                if (CACHE.ContainsKey(queue))
                {
                    channel = CACHE[queue];
                    // A closed channel is not removed here; the new channel overwrites its entry
                    // further down.
                    if (channel == null || channel.IsClosed)
                    {
                        channel = null;
                    }
                }

                if (channel == null)
                {
                    var factory = RabbitUtils.GetConnectionFactoryForQueueDef(queue);
                    IConnection connection = factory.CreateConnection();
                    channel = connection.CreateModel();
                    // The connection closes with its only channel, whether the channel is closed
                    // later or by a failed declaration below.
                    connection.AutoClose = true;
                    // Only settings that are set become broker arguments. For example, MessageTTL
                    // 60000 with both dead-letter fields empty gives just {"x-message-ttl":
                    // 60000}.
                    Dictionary<string, object> dictArgs = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(queue.DeadLetterExchange)) dictArgs.Add("x-dead-letter-exchange", queue.DeadLetterExchange);
                    if (!string.IsNullOrEmpty(queue.DeadLetterRoutingKey)) dictArgs.Add("x-dead-letter-routing-key", queue.DeadLetterRoutingKey);
                    if (queue.MessageTTL != null) dictArgs.Add("x-message-ttl", queue.MessageTTL.Value);
                    if (queue.MaxQueueLength != null) dictArgs.Add("x-max-length", queue.MaxQueueLength.Value);
                    // The queue is declared as not exclusive, so other connections can use it too.
                    // RabbitMQ refuses to redeclare an existing queue with different settings or
                    // arguments.
                    channel.QueueDeclare(queue.QueueName, queue.durable, false, queue.AutoDelete, dictArgs);
                    // The channel is cached only after the declaration succeeds. If QueueDeclare
                    // throws, the cache is unchanged and the exception reaches the caller.
                    CACHE[queue] = channel;
                }

                return new Tuple<RabbitMessageQueue,IModel>(queue,channel);
            }
            return null;
        }

    }
}
