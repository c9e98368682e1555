/*
 * These tests run the module against a live broker, each flow step recording its FlowStateData in
 * runs, so the assertions read payloads, headers and handler ids from the recorded runs. Most
 * tests save a queue definition, then store and sync a registration the way the host does, so the
 * live queue in MessagingService picks it up. The two OwnJob tests instead drive a RabbitThreadJob
 * directly with Run, Stop, Start and Shutdown. Every wait polls through WaitUntil, which fails the
 * test after 20 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.Design.Flow;
using DecisionsFramework.ServiceLayer.Services.ContextData;
using RabbitMQ.Client;
using Xunit;

namespace Decisions.RabbitMessageQueue.Tests
{
    public class ListenerTests : BrokerTest
    {
        /// <summary>
        /// Flows can be run from job threads, so the queue must be concurrent. Its enqueue order is
        /// the order the runs happened, which the payload-order assertion relies on.
        /// </summary>
        private ConcurrentQueue<FlowStateData> runs = new ConcurrentQueue<FlowStateData>();

        private static string Payload(FlowStateData run)
        {
            // FlowStateData's indexer is a dictionary lookup, so a run without a "Message" value
            // throws here rather than returning null.
            return Encoding.UTF8.GetString(((MessageQueueMessage)run["Message"]).Payload);
        }

        /// <summary>
        /// Registers a flow that records each run and returns a registration of it.
        /// </summary>
        private MessageQueueFlowRegistration Registration(string queueName, MessageFetchType fetchType, Action<FlowStateData> steps)
        {
            string flowId = UniqueName("flow");
            // The run is recorded before the extra steps are called, so a run whose steps throw
            // still counts. The AckLoop test relies on this to see the failed attempt.
            FlowEngine.Register(new Flow(flowId, data => { runs.Enqueue(data); if (steps != null) steps(data); }));
            // The registration is neither stored nor synced here. The OwnJob tests pass it
            // straight to their own job, outside the messaging service.
            return new MessageQueueFlowRegistration { MessageQueueName = queueName, FlowId = flowId, FetchType = fetchType };
        }

        /// <summary>
        /// Registers a flow that records each run, then stores and hands on its registration as the host does.
        /// </summary>
        private void RegisterFlow(string queueName, MessageFetchType fetchType, Action<FlowStateData> steps = null)
        {
            MessageQueueFlowRegistration registration = Registration(queueName, fetchType, steps);
            registration.Store();
            // The stub passes the registration on only if a live queue under that name is
            // registered. Otherwise nothing happens and no flow ever runs.
            MessagingService.SyncQueueFlowRegistration(registration);
        }

        [Fact]
        public void AutoAckConsumerRunsTheFlowOncePerMessageOfAnAutoDeleteQueue()
        {
            string name = UniqueName("auto-ack");
            Save(new RabbitMessageQueue { QueueName = name, AutoDelete = true });
            RegisterFlow(name, MessageFetchType.Loop);

            using (IModel channel = OpenChannel())
            {
                IBasicProperties props = channel.CreateBasicProperties();
                // String header values reach the consumer as byte arrays in the RabbitMQ client,
                // which is why the assertions below decode the header value as UTF-8.
                props.Headers = new System.Collections.Generic.Dictionary<string, object> { { "origin", "test" } };
                foreach (string text in new[] { "one", "two", "three" })
                {
                    channel.BasicPublish("", name, props, Encoding.UTF8.GetBytes(text));
                }
            }

            WaitUntil(() => runs.Count >= 3, "the flow ran for three messages");
            // This queue has one consumer, so the broker delivers the messages in publish order
            // and the recorded runs must match it exactly.
            Assert.Equal(new[] { "one", "two", "three" }, runs.Select(Payload));
            FlowStateData first = runs.First();
            DataPair header = Assert.Single((DataPair[])first["Headers"]);
            Assert.Equal("origin", header.Name);
            Assert.Equal("test", Encoding.UTF8.GetString((byte[])header.OutputValue));
            Assert.StartsWith(name + "-RabbitJob-", (string)first["HandlerId"]);
        }

        [Fact]
        public void AckLoopAcksEachMessageAndRequeuesOneWhoseFlowFailed()
        {
            string name = UniqueName("ack-loop");
            Save(new RabbitMessageQueue { QueueName = name });
            int failures = 0;
            RegisterFlow(name, MessageFetchType.AckLoop, data =>
            {
                // The post-increment makes only the first attempt throw. Attempt one sees 0 and
                // throws, leaving failures at 1; the requeued attempt sees 1 and passes. That
                // gives three runs in all: fail, retry, and "fine".
                if (Payload(data) == "fails once" && failures++ == 0) throw new InvalidOperationException("first try fails");
            });

            Publish(name, "fails once", "fine");

            WaitUntil(() => runs.Count >= 3, "the failed message ran again");
            Assert.Equal(2, runs.Count(run => Payload(run) == "fails once"));
            Assert.Equal(1, runs.Count(run => Payload(run) == "fine"));
            // MessageCount asks the broker through the live queue's channel, so this waits until
            // neither message is left waiting on the queue.
            WaitUntil(() => MessagingService.GetQueueByName(name).MessageCount == 0, "both messages were acked");
        }

        /// <summary>
        /// A job run outside the live queue, whose connection a test can close as a broker does.
        /// </summary>
        private class OwnJob : RabbitThreadJob
        {
            /// <summary>
            /// The job is given a fresh RabbitMessageQueueImpl that is never started or added to
            /// MessagingService. Nothing reruns the job, so each Run call in these tests is a
            /// single run.
            /// </summary>
            public OwnJob(RabbitMessageQueue definition, MessageQueueFlowRegistration registration) : base(new RabbitMessageQueueImpl(definition), registration)
            {
            }

            public IConnection OpenConnection { get { return Connection; } }
        }

        [Fact]
        public void AutoAckJobStoppedDuringAFlowPausesUntilStartedAgain()
        {
            string name = UniqueName("paused");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });
            OwnJob job = null;
            // The closure reads job when the flow runs, and job is assigned on the next line
            // before the thread starts. So the Stop call never sees null.
            MessageQueueFlowRegistration registration = Registration(name, MessageFetchType.Loop, data => job.Stop());
            job = new OwnJob(definition, registration);
            // Run blocks while it consumes, so it gets its own thread, and the test checks with
            // Join whether it has returned.
            Thread thread = new Thread(job.Run) { IsBackground = true };
            thread.Start();

            Publish(name, "stops the job", "waits for the start");
            WaitUntil(() => runs.Count == 1, "the first flow ran");
            // Join timing out shows that Run is still inside after Stop. The single recorded run
            // shows that the second message was not handled while the job was stopped.
            Assert.False(thread.Join(2000));
            Assert.Single(runs);

            job.Start(registration);
            WaitUntil(() => runs.Count == 2, "the second flow ran after the start");
            // Shutdown, unlike Stop, must let Run return, and the test gives it 10 seconds.
            job.Shutdown();
            Assert.True(thread.Join(10000));
        }

        [Fact]
        public void AckLoopJobWhoseConnectionClosesConnectsAgainOnItsNextRun()
        {
            string name = UniqueName("dropped");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });
            OwnJob job = null;
            // Its flow shuts the job down, so the second Run returns after handling one message.
            job = new OwnJob(definition, Registration(name, MessageFetchType.AckLoop, data => job.Shutdown()));
            ThreadPool.QueueUserWorkItem(state =>
            {
                WaitUntil(() => job.OpenConnection != null, "the job connected");
                // This closes the connection from outside once the job has one, the way a broker
                // dropping it would. The first Run must then return and leave Connection null.
                job.OpenConnection.Close();
            });

            job.Run();
            Assert.Null(job.OpenConnection);

            // The message is published only after the first Run returned, so only the second Run,
            // which has to connect again, can consume it.
            Publish(name, "after the drop");
            job.Run();
            Assert.Equal("after the drop", Payload(Assert.Single(runs)));
        }

        [Fact]
        public void QueueStoppedByItsActionRunsNoFlowUntilStartedAgain()
        {
            string name = UniqueName("stopped");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });
            RegisterFlow(name, MessageFetchType.Loop);
            Publish(name, "before stop");
            WaitUntil(() => runs.Count == 1, "the flow ran before the stop");

            RunAction(definition, "Stop Queue");
            Publish(name, "after stop");
            // The message waits on the broker while the queue is stopped. The next wait then shows
            // that Start Queue resumes consuming it.
            WaitUntil(() => MessagingService.GetQueueByName(name).MessageCount == 1, "the message stayed on the broker");
            Assert.Single(runs);

            RunAction(definition, "Start Queue");
            WaitUntil(() => runs.Count == 2, "the flow ran after the start");
            Assert.Equal("after stop", Payload(runs.Last()));
        }
    }
}
