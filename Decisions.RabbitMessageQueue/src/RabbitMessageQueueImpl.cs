using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DecisionsFramework;
using DecisionsFramework.Data.Messaging;

namespace Decisions.RabbitMessageQueue
{
    /// <summary>
    /// The live queue registered in the messaging service for a queue definition. It runs one
    /// RabbitThreadJob per flow registration, each on its own thread.
    /// </summary>
    public class RabbitMessageQueueImpl : IMessageQueue
    {
        private static int RERUN_WAIT_LENGTH = 3000; //time in milliseconds between runs of a job, so a dropped broker is not hammered
        private static int STOP_WAIT_LENGTH = 10000; //longest time in milliseconds Stop() waits for the jobs to exit
        private static int STOP_POLL_INTERVAL = 250; //wait on waitHandle between checks for jobs still running
        private Dictionary<string, MessageQueueFlowRegistration> registrations = new Dictionary<string, MessageQueueFlowRegistration>(); //by registration id
        private Dictionary<string, RabbitThreadJob> jobs = new Dictionary<string, RabbitThreadJob>(); //current job of each registration id
        private HashSet<RabbitThreadJob> runningJobs = new HashSet<RabbitThreadJob>(); //jobs inside Run()
        private bool stopped = true;
        internal AutoResetEvent waitHandle = new AutoResetEvent(false); //set by a job each time its Run() exits

        private static Log LOG = new Log("Rabbit MQ");

        public RabbitMessageQueueImpl(RabbitMessageQueue queueDefinition)
        {
            QueueDefinition = queueDefinition;
        }

        public RabbitMessageQueue QueueDefinition { get; private set; }

        /// <summary>
        /// The messaging service finds the queue under the definition's full queue name.
        /// </summary>
        public string Name { get { return QueueDefinition.GetFullQueueName(); } }

        public long MessageCount
        {
            get { return RabbitConnectionManager.GetQueueAndChannel(Name).Item2.MessageCount(QueueDefinition.QueueName); }
        }

        /// <summary>
        /// Connects and declares the broker queue, so an unreachable broker throws here, then runs
        /// the jobs of the registrations held.
        /// </summary>
        public void Start()
        {
            RabbitConnectionManager.GetQueueAndChannel(Name);
            Restart();
        }

        public void Restart()
        {
            lock (jobs)
            {
                stopped = false;
                foreach (MessageQueueFlowRegistration registration in registrations.Values)
                {
                    if (!jobs.ContainsKey(registration.Id)) StartJob(registration);
                }
            }
        }

        /// <summary>
        /// A new registration gets its own job while the queue runs; a known one is handed to its
        /// running job.
        /// </summary>
        public void SyncFlowRegistration(MessageQueueFlowRegistration registration)
        {
            lock (jobs)
            {
                registrations[registration.Id] = registration;
                RabbitThreadJob job;
                if (jobs.TryGetValue(registration.Id, out job))
                    job.Start(registration);
                else if (!stopped)
                    StartJob(registration);
            }
        }

        public void Stop()
        {
            lock (jobs)
            {
                stopped = true;
                jobs.Clear();
            }
            DateTime deadline = DateTime.Now.AddMilliseconds(STOP_WAIT_LENGTH);
            while (DateTime.Now < deadline)
            {
                RabbitThreadJob[] running;
                lock (jobs)
                {
                    running = runningJobs.ToArray();
                }
                if (running.Length == 0) return;
                // Shut down again on every pass: a job just entering Run() sets its running flag again.
                foreach (RabbitThreadJob job in running) job.Shutdown();
                waitHandle.WaitOne(STOP_POLL_INTERVAL);
            }
            LOG.Warn("Queue '{0}' stopped before all of its jobs exited.", Name);
        }

        private void StartJob(MessageQueueFlowRegistration registration)
        {
            RabbitThreadJob job = new RabbitThreadJob(this, registration);
            jobs[registration.Id] = job;
            new Thread(() => RunJob(job)) { IsBackground = true, Name = job.Id }.Start();
        }

        /// <summary>
        /// Runs the job again after each return, with a pause, until the queue stops or replaces it.
        /// </summary>
        private void RunJob(RabbitThreadJob job)
        {
            while (true)
            {
                lock (jobs)
                {
                    if (stopped || !jobs.ContainsValue(job)) return;
                    runningJobs.Add(job);
                }
                try
                {
                    job.Run();
                }
                catch (Exception ex)
                {
                    LOG.Error(ex, "Rabbit job " + job.Id + " failed.");
                    JobDone(job);
                }
                Thread.Sleep(RERUN_WAIT_LENGTH);
            }
        }

        internal void onThreadActive(RabbitThreadJob job)
        {
            LOG.Debug("Job {0} is processing a message.", job.Id);
        }

        internal void onThreadInactive(RabbitThreadJob job)
        {
            LOG.Debug("Job {0} is waiting for messages.", job.Id);
        }

        internal void JobDone(RabbitThreadJob job)
        {
            lock (jobs)
            {
                runningJobs.Remove(job);
            }
        }
    }
}
