/*
 * Looks up queue definitions in the module's RabbitMQSettings and builds RabbitMQ connection
 * factories from them. Lookups match on GetFullQueueName, take the first match and return null
 * when none matches. A queue definition's server, virtual host and credentials each override the
 * global settings separately, and client-side automatic recovery is turned off.
 */
using System;
using System.Linq;
using DecisionsFramework.ServiceLayer;
using RabbitMQ.Client;
using DecisionsFramework.Data.Messaging;

namespace Decisions.RabbitMessageQueue
{
    public class RabbitUtils
    {
        internal static ConnectionFactory GetConnectionFactoryForQueueName(string name)
        {
            RabbitMQSettings config = ModuleSettingsAccessor<RabbitMQSettings>.Instance;

            RabbitMessageQueue queue = config.Queues.FirstOrDefault(x => x.GetFullQueueName() == name);
            
            if(queue != null)
                    return GetConnectionFactoryForQueueDef(queue);
            return null;
        }
        internal static RabbitMessageQueue GetQueueForName(string queueName)
        {
            RabbitMQSettings config = ModuleSettingsAccessor<RabbitMQSettings>.Instance;

            return config.Queues.FirstOrDefault(x => x.GetFullQueueName() == queueName);
        }

        internal static ConnectionFactory GetConnectionFactoryForQueueDef(RabbitMessageQueue queueDefinition)
        {
            RabbitMQSettings config = ModuleSettingsAccessor<RabbitMQSettings>.Instance;

            ConnectionFactory factory = new ConnectionFactory();

            // With recovery off, a dropped connection is not reopened by the client;
            // RabbitThreadJob nulls its connection and creates a new one on its next Run.
            factory.AutomaticRecoveryEnabled = false;
            factory.NetworkRecoveryInterval = new TimeSpan(0,0,15);

            //Override server
            if (queueDefinition.OverrideServerInfo)
            {
                factory.HostName = queueDefinition.Server;
                // UseDefaultPort leaves the factory's default port in place.
                if (!queueDefinition.UseDefaultPort)
                {
                    factory.Port = queueDefinition.PortNumber;
                }
            }
            else
            {
                factory.HostName = config.Server;
                if (!config.UseDefaultPort)
                {
                    factory.Port = config.PortNumber;
                }
            }

            //Virtual host
            if (!string.IsNullOrEmpty(queueDefinition.VirtualHost))
            {
                // Queue value first, then the global one; if both are empty the library's default
                // virtual host is used.
                factory.VirtualHost = queueDefinition.VirtualHost;
            }
            else if (!string.IsNullOrEmpty(config.VirtualHost))
            {
                factory.VirtualHost = config.VirtualHost;
            }

            // Credentials
            if (queueDefinition.SetQueueCredentials)
            {
                // Queue credentials are applied even when empty, while global ones are applied
                // only when a default user name is set.
                factory.UserName = queueDefinition.UserName;
                factory.Password = queueDefinition.Password;
            }
            else
            {
                if (!string.IsNullOrEmpty(config.DefaultUserName))
                {
                    factory.UserName = config.DefaultUserName;
                    factory.Password = config.DefaultPassword;
                }
            }
            
            return factory;
        }
    }
}
