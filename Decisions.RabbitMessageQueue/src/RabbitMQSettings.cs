using DecisionsFramework.Data.ORMapper;

namespace Decisions.RabbitMessageQueue
{
    /// <summary>
    /// The module's settings: the default broker connection, and the stored queue definitions.
    /// </summary>
    public class RabbitMQSettings
    {
        public string Server { get; set; }

        public bool UseDefaultPort { get; set; } = true;

        public int PortNumber { get; set; }

        public string VirtualHost { get; set; }

        public string DefaultUserName { get; set; }

        public string DefaultPassword { get; set; }

        public RabbitMessageQueue[] Queues
        {
            get { return EntityCache<RabbitMessageQueue>.GetCache().AllEntities; }
        }
    }
}
