/*
 * Runs a worker loop that takes messages from one RabbitMQ queue and starts the registered flow
 * for each one, passing the body, headers and this job's Id as flow inputs. Run opens a connection
 * and channel through StartConnection when none is held. It then either polls with BasicGet and
 * acks or nacks each message by the flow's outcome (AckLoop and Manual fetch types), or registers
 * a consumer with automatic ack and reads from its local buffer. Start and Stop toggle
 * isProcessing so the loop idles without leaving, while Shutdown clears isRunning so Run drops the
 * connection and reports JobDone to the parent queue implementation.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using DecisionsFramework;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.ServiceLayer.Services.ContextData;
using System.Linq;
using RabbitMQ.Client.Exceptions;
using System.IO;
using System.Threading;
using DecisionsFramework.Design.Flow;
using DecisionsFramework.Design.Flow.Mapping;
using RabbitMQ.Client.Events;

namespace Decisions.RabbitMessageQueue
{
    /// <summary>
    /// Suppresses the analyzer rule about disposable fields that are not disposed; Connection is
    /// aborted or closed inside Run instead.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213")]
    public class RabbitThreadJob : IThreadJob
    {
        private static int STOPPED_RETRY_WAIT_LENGTH = 1000; //time in milleseconds to wait if the queue is not active (i.e. not listening for events)
        /// <summary>
        /// Passed to BasicQos, where a prefetch size of 0 means no byte limit.
        /// </summary>
        private static uint PREFETCH_SIZE = 0; // required value
        /// <summary>
        /// Passed to BasicQos with global false, allowing one unacknowledged delivery per consumer
        /// on the channel.
        /// </summary>
        private static ushort PREFETCH_COUNT = 1;
        private static int HIGH_SPEED_BATCH_SIZE = 100; //only run the high speed loop this many times before returning
        private static int LEASE_MESSAGE_POLL_INTERVAL = 1000; //delay between polls for messages when none was available
        private static int POP_MESSAGE_WAIT_INTERVAL = 1000; //wait time for a message before the queue timesout -- this is to allow event fired checks to occur without waiting for up to the connection timeout. 
        protected IConnection Connection; //rabbit connection
        protected IModel Model; //rabbit session
        private RabbitMessageQueueImpl queueImpl; //parent queue implementation
        private MessageQueueFlowRegistration registration; //flow registration with handling flow
        private string queueName; //queue name
        private string jobId; //tread job
        private bool isRunning = true; //flag to control the entire thread job
        private bool isProcessing = true;  //flag to determine if messages are being processed and worker part should run - this is separate from isRunning


        /// <summary>
        /// A fresh GUID per job keeps Id distinct when several jobs serve the same queue.
        /// </summary>
        public RabbitThreadJob(RabbitMessageQueueImpl queueImplementation, MessageQueueFlowRegistration registration)
        {
            //listens for specific message payloads using channel
            this.jobId = Guid.NewGuid().ToString();
            this.queueImpl = queueImplementation;
            this.registration = registration;
            this.queueName = queueImplementation.QueueDefinition.QueueName;
        }

        /// <summary>
        /// For a queue named "orders" this gives "orders-RabbitJob-" followed by the GUID; it is
        /// passed to each flow as HandlerId and appears in logs.
        /// </summary>
        public string Id { get => string.Format("{0}-RabbitJob-{1}", queueName, jobId); }

        private static Log LOG = new Log("RabbitMQ Flow Worker");

        /// <summary>
        /// Blocks until Shutdown clears isRunning or an exception escapes the loop; either way the
        /// finally block reports JobDone and sets the parent's wait handle before returning.
        /// </summary>
        public void Run()
        {
            // Resetting both flags here means a Stop or Shutdown issued before this Run does not
            // affect it.
            isRunning = true; //flag to control the shut down - this is different from the stop/start part
            isProcessing = true;

            string consumerTag = null;
            var factory = this.GetConnectionFactory();
            QueueingBasicConsumer consumer = null;
            try
            {
                try
                {
                    LOG.Debug("Checking RabbitMQ Connection");
                    if (this.Connection == null)
                    {
                        // The consumer is created only together with a new connection, and
                        // StartConnection also declares the queue.
                        consumer = StartConnection(factory);
                    }

                    if (!ThreadWillAck())
                    {
                        try
                        {
                            // The second argument is autoAck, so the broker treats each pushed
                            // message as acknowledged on delivery and a failed flow does not put
                            // it back on the queue.
                            consumerTag = this.Model.BasicConsume(queueImpl.QueueDefinition.QueueName, true, queueImpl.Name + " Listener " + jobId, consumer);
                        }
                        catch (Exception ex)
                        {
                            LOG.Error(ex, "Attempting to restart consumer already in process: ");
                            // Rethrowing hands the error to the outer handlers, which close and
                            // null the connection.
                            throw;
                        }
                    }

                    LOG.Debug("Rabbit consumer looping and checking for available handlers for queue: {0}", queueImpl.QueueDefinition.QueueName);
                    while (isRunning)
                    {
                        if (!isProcessing)
                        {
                            // While paused the connection stays open and the loop checks the flags
                            // again every second.
                            Thread.Sleep(STOPPED_RETRY_WAIT_LENGTH);
                        }
                        else if (ThreadWillAck())
                        {
                            // Fetched without auto-ack, so the message stays unacknowledged until
                            // BasicAck or BasicNack below.
                            BasicGetResult result = this.Model.BasicGet(queueImpl.QueueDefinition.QueueName, false);
                            if (result != null)
                            {
                                queueImpl.onThreadActive(this);
                                // ProcessMessage returns false only when starting the flow throws.
                                if (ProcessMessage(result.DeliveryTag, result.Body, result.BasicProperties.Headers))
                                {
                                    if (this.Model != null && this.Model.IsOpen) this.Model.BasicAck(result.DeliveryTag, false);
                                }
                                else
                                {
                                    // Requeue is true, so a message whose flow failed returns to
                                    // the queue and can be fetched again by this loop.
                                    if (this.Model != null && this.Model.IsOpen) this.Model.BasicNack(result.DeliveryTag, false, true);
                                }
                                queueImpl.onThreadInactive(this);
                            }
                            else
                            {
                                // An empty queue makes the loop wait one second before polling
                                // again.
                                Thread.Sleep(LEASE_MESSAGE_POLL_INTERVAL);
                            }
                        }
                        else
                        {
                            BasicDeliverEventArgs result = null;
                            // The timed Dequeue returns false on timeout, so an idle loop still
                            // rechecks isRunning and isProcessing about once per second.
                            if (consumer.Queue.Dequeue(POP_MESSAGE_WAIT_INTERVAL, out result) && result != null)
                            {
                                queueImpl.onThreadActive(this);
                                // The result is ignored because auto-ack already removed the
                                // message from the broker.
                                ProcessMessage(result.DeliveryTag, result.Body, result.BasicProperties.Headers);
                                queueImpl.onThreadInactive(this);

                                // Stop() may have been called during the flow; skip the drain so
                                // the paused branch takes over.
                                if (!isProcessing)
                                {
                                    continue;
                                }

                                //loop for high speed processing
                                int batchExecutionCount = HIGH_SPEED_BATCH_SIZE;
                                // Drains messages already buffered by the consumer without going
                                // back through the outer loop; the count starts at
                                // HIGH_SPEED_BATCH_SIZE and stops only after it drops below 1, so
                                // up to 101 extra messages run, e.g. 100 down to 0 then one more
                                // break. DequeueNoWait returns null once nothing is buffered.
                                BasicDeliverEventArgs nextQueueItem;
                                while ((nextQueueItem = consumer.Queue.DequeueNoWait(null)) != null)
                                {
                                    queueImpl.onThreadActive(this);
                                    ProcessMessage(nextQueueItem.DeliveryTag, nextQueueItem.Body, nextQueueItem.BasicProperties.Headers);
                                    queueImpl.onThreadInactive(this);

                                    if (!isProcessing)
                                    {
                                        break;
                                    }

                                    if (batchExecutionCount < 1)
                                    {
                                        break;
                                    }

                                    batchExecutionCount--;
                                }
                            }
                        }
                    }

                    try
                    {
                        LOG.Debug("If consume is true, closing the connection.");
                        // Reached only after Shutdown ends the loop; Connection is nulled so a
                        // later Run reconnects.
                        if (this.Connection != null)
                        {
                            LOG.Warn("Closing Connection so it can be restarted.");
                            Connection.Abort(5);
                            Connection = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        LOG.Error(ex, "Trying to cancel Rabbit consumer but cancel failed.  Forcing Restart.");
                    }
                }
                catch (OperationInterruptedException ex)
                {
                    LOG.Error(ex, "Consumer was removed or closed - CANCEL CONSUMER");
                    // Abort does not throw when the broker already closed the connection, so
                    // Connection is always nulled and the next Run() reconnects.
                    Connection.Abort(5);
                    Connection = null;
                    // Holds the thread for five seconds before the finally block reports JobDone.
                    Thread.Sleep(5000);
                }
                catch (EndOfStreamException ex)
                {
                    LOG.Error(ex, "The Rabbit Server / Queue cannnot be contacted.  It may have disconnected or shutdown.  Sleeping 5 seconds before retrying connection. - CANCEL CONSUMER");
                    consumer = null;
                    try
                    {
                        Connection.Close(5);
                    }
                    catch (AlreadyClosedException aexc)
                    {
                        LOG.Warn("Already closed exception being handled by restarting {0}", aexc.ToString());
                    }
                    catch (Exception exc)
                    {
                        LOG.Warn("Exception trying to close connection during error handling. {0}", exc.ToString());
                    }
                    // Nulled whether or not Close threw, so the next Run builds a fresh
                    // connection.
                    Connection = null;
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    LOG.Warn("Error running flow for RabbitMQ Message: {0}", ex.ToString());
                    LOG.Error(ex, "Consumer may have been closed. - CANCEL CONSUMER");
                    try
                    {
                        Connection.Close(5);
                    }
                    catch (AlreadyClosedException aexc)
                    {
                        LOG.Warn("Already closed exception being handled by restarting: {0}", aexc.ToString());
                    }
                    catch (Exception exc)
                    {
                        LOG.Warn("Exception trying to close connection during error handling. {0}", exc.ToString());
                    }
                    // Unlike the two handlers above, this one does not sleep before the finally
                    // block runs.
                    Connection = null;
                }
            }
            finally
            {
                try
                {
                    // Repeated here so a thread that threw between onThreadActive and
                    // onThreadInactive, for example inside BasicAck, is not left marked active.
                    queueImpl.onThreadInactive(this);
                    queueImpl.JobDone(this);
                    LOG.Warn("In finally of loop. ");
                }
                catch
                {
                    LOG.Warn("Failure unloading Rabbit MQ handler.");
                }

                // Outside the try so the handle is set even when JobDone throws.
                queueImpl.waitHandle.Set(); //cancels any outstanding wait handles           
            }

            LOG.Debug("WORKER THREAD HAS EXITED FOR QUEUE " + queueImpl.QueueDefinition.QueueName);
            try
            {
                // Connection is still set here only when the Abort after the loop threw, and this
                // makes one more attempt to close it.
                if (Connection != null) Connection.Close(5);
            }
            catch (Exception ex)
            {
                LOG.Debug("Error canceling consumer: " + ex.ToString());
            }
            LOG.Debug("WORKER THREAD COMPLETE CONSUMER RELEASE.");
        }

        /// <summary>
        /// True selects the polling branch with explicit ack or nack; any other fetch type uses the
        /// pushed consumer with auto-ack.
        /// </summary>
        private bool ThreadWillAck()
        {
            return this.registration.FetchType == MessageFetchType.AckLoop || this.registration.FetchType == MessageFetchType.Manual;
        }

        /// <summary>
        /// Returns true unless FlowEngine.Start throws. The message Id is the delivery tag as a
        /// decimal string, for example tag 42 gives "42"; delivery tags are scoped to a channel, so
        /// the Id repeats across reconnections.
        /// </summary>
        private bool ProcessMessage(ulong deliveryTag, byte[] body, IDictionary<string, object> headers)
        {
            bool success = true;
            MessageQueueMessage fakeQueueMessage = new MessageQueueMessage();
            fakeQueueMessage.Id = deliveryTag.ToString();
            fakeQueueMessage.Payload = body;
            List<DataPair> fetchedHeaders = new List<DataPair>();
            if (headers != null)
            {
                foreach (string headerKey in headers.Keys)
                {
                    // Values are passed as the client returns them, so string headers usually
                    // arrive as byte arrays.
                    fetchedHeaders.Add(new DataPair(headerKey, headers[headerKey]));
                }
            }
            try
            {
                // The flow receives its inputs under the names Message, Headers and HandlerId.
                FlowEngine.Start(FlowEngine.GetFlow(this.registration.FlowId), new FlowStateData(new KeyValuePairDataStructure[]
                {
                    new KeyValuePairDataStructure("Message", fakeQueueMessage),
                    new KeyValuePairDataStructure("Headers", fetchedHeaders.ToArray()),
                    new KeyValuePairDataStructure("HandlerId", this.Id)
                }));
            }
            catch (Exception ex)
            {
                success = false;
                LOG.Warn("Exception trying to run flow for Rabbit Message {0} in Thread {1}. {2}", new object[]
                {
                    fakeQueueMessage.Id,
                    Id,
                    ex.ToString()
                });
            }
            return success;
        }

        private ConnectionFactory GetConnectionFactory()
        {
            return RabbitUtils.GetConnectionFactoryForQueueDef(queueImpl.QueueDefinition);
        }

        /// <summary>
        /// Sets the Connection and Model fields and returns a consumer that is not yet registered;
        /// Run registers it only in the auto-ack branch. Optional queue arguments are added only
        /// when configured, for example a MessageTTL of 60000 becomes x-message-ttl 60000.
        /// </summary>
        private QueueingBasicConsumer StartConnection(ConnectionFactory factory)
        {
            this.Connection = factory.CreateConnection();
            this.Model = Connection.CreateModel();
            Dictionary<string, object> args = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(queueImpl.QueueDefinition.DeadLetterExchange)) args.Add("x-dead-letter-exchange", queueImpl.QueueDefinition.DeadLetterExchange);
            if (!string.IsNullOrEmpty(queueImpl.QueueDefinition.DeadLetterRoutingKey)) args.Add("x-dead-letter-routing-key", queueImpl.QueueDefinition.DeadLetterRoutingKey);
            if (queueImpl.QueueDefinition.MessageTTL.HasValue) args.Add("x-message-ttl", queueImpl.QueueDefinition.MessageTTL.Value);
            if (queueImpl.QueueDefinition.MaxQueueLength.HasValue) args.Add("x-max-length", queueImpl.QueueDefinition.MaxQueueLength.Value);
            // Declare must match the existing queue's durability, auto-delete and arguments,
            // otherwise the broker rejects it with a channel error that is caught by Run().
            Model.QueueDeclare(queueImpl.QueueDefinition.QueueName, queueImpl.QueueDefinition.durable, false, queueImpl.QueueDefinition.AutoDelete, args);
            this.Model.BasicQos(RabbitThreadJob.PREFETCH_SIZE, RabbitThreadJob.PREFETCH_COUNT, false);
            if (ThreadWillAck())
            {
                // The channel is put in confirm mode only for the ack-loop fetch types.
                this.Model.ConfirmSelect();
            }
            return new QueueingBasicConsumer(this.Model);
        }

        /// <summary>
        /// Replacing the registration changes the FlowId used from the next message on.
        /// </summary>
        public void Start(MessageQueueFlowRegistration registration)
        {
            this.registration = registration;
            this.isProcessing = true;
        }

        public void Stop()
        {
            // The current message finishes first; the drain loop then breaks and the main loop
            // idles until Start.
            this.isProcessing = false;
        }

        public void Shutdown()
        {
            // Run leaves its loop at the next flag check, after the current message or within
            // about a second when idle.
            this.isRunning = false;
            this.Stop();
        }
    }
}
