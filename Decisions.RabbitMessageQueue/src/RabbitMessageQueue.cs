/*
 * Defines a stored, exportable RabbitMQ queue definition whose edits, reads and deletes keep its
 * running queue in the messaging service in step. The running queue is registered, stopped,
 * restarted and removed under GetFullQueueName, which is the display name. Saving triggers a full
 * sync: stop, unregister, build a new RabbitMessageQueueImpl, register and start it, then re-sync
 * any flow registration bound to that name. A disabled definition is skipped by every sync. Users
 * with modify rights on the folder, or administrators, get edit and control actions. Validation
 * requires a queue name, and a server whenever server info is overridden.
 */
using DecisionsFramework;
using DecisionsFramework.Data.ORMapper;
using DecisionsFramework.Design.ConfigurationStorage.Attributes;
using DecisionsFramework.Design.Properties;
using DecisionsFramework.Design.Properties.Attributes;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Actions.Common;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.Administration;
using DecisionsFramework.ServiceLayer.Services.Folder;
using DecisionsFramework.Utilities;

namespace Decisions.RabbitMessageQueue
{
    [ORMEntity()]
    [Writable]
    [RestrictEntityFolder("MESSAGE_QUEUES_FOLDER_ID")]
    [DataContract()]
    [Exportable]
    public class RabbitMessageQueue : AbstractFolderEntity, INotifyPropertyChanged, IValidationSource
    {
        /// <summary>
        /// Primary key of the stored record.
        /// </summary>
        [ORMPrimaryKeyField]
        [WritableValue]
        [DataMember]
        private string id;

        [ORMField]
        [WritableValue()]
        [DataMember]
        private string displayName;

        /// <summary>
        /// Backing store for QueueName. It is serialized as "queueName", while the property is
        /// serialized as "oldqueuename".
        /// </summary>
        [ORMField]
        [WritableValue]
        [DataMember(Name = "queueName")]
        [PropertyHidden]
        public string queueName;

        /// <summary>
        /// False only on records whose stored value was never set. BeforeSave sets it, and
        /// AfterRead checks it.
        /// </summary>
        [ORMField]
        [WritableValue]
        private bool upgradedForSettingsOverrides;

        [PropertyHidden]
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        [PropertyClassification(0, "Display Name", "Definition")]
        public string DisplayName {
            // When no display name is set, the queue name is copied into the field and kept there.
            // A later change to QueueName does not change the display name once it has been read.
            get {
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = queueName;
                }
                return displayName;
            }
            set {
                displayName = value;
            }
        }


        [PropertyHidden()]
        public override string EntityName
        {
            get { return base.EntityName; }
            set { base.EntityName = value; }
        }

        [PropertyHidden()]
        public override string EntityDescription
        {
            get { return base.EntityDescription; }
            set { base.EntityDescription = value; }
        }


        [DataMember(Name="oldqueuename")]
        [PropertyClassification(1, "Queue Name", "Definition")]
        public string QueueName { get { return queueName; } set { 
                queueName = value;
                OnPropertyChanged("QueueName");
            } }

        [ORMField]
        [WritableValue]
        [DataMember]
        [PropertyClassification(2, "Is Durable Queue", "Definition")]
        public bool durable { get; set; }

        [ORMField]
        [WritableValue]
        [DataMember]
        [PropertyClassification(3, "Auto Delete", "Definition")]
        public bool AutoDelete { get; set; }


        /// <summary>
        /// Starts false. Legacy records are switched to true in AfterRead.
        /// </summary>
        [ORMField]
        [WritableValue()]
        private bool overrideServerInfo = false;

        [DataMember]
        [PropertyClassification(4, "Override Server Info", "Definition")]
        public bool OverrideServerInfo
        {
            get
            {
                return overrideServerInfo;
            }
            set
            {
                overrideServerInfo = value;
                OnPropertyChanged("OverrideServerInfo");
            }
        }
        [ORMField]
        [WritableValue]
        [DataMember(Name = "server")]
        [PropertyHidden()]
        public string server;
        [DataMember(Name = "oldservername")]
        [PropertyClassification(12, "Server IP or Name", "Definition")]
        [BooleanPropertyHidden("OverrideServerInfo", false)]
        public string Server
        {
            get { return server; }
            set { server = value;
                OnPropertyChanged("Server");
            }
        }

        /// <summary>
        /// Starts true, so a new definition uses the default port unless this is cleared.
        /// </summary>
        [ORMField]
        [WritableValue()]
        private bool defaultPort = true;
        [DataMember]
        [PropertyClassification(13, "Use Default Port", "Definition")]
        [BooleanPropertyHidden("OverrideServerInfo", false)]
        public bool UseDefaultPort
        {
            get
            {
                return defaultPort;
            }
            set
            {
                defaultPort = value;
                OnPropertyChanged("UseDefaultPort");
            }
        }
        [ORMField()]
        [WritableValue()]
        [DataMember()]
        [PropertyClassification(14, "Port", "Definition")]
        [PropertyHiddenByValue("UseDefaultPort", true, true)]
        [BooleanPropertyHidden("OverrideServerInfo", false)]
        public int PortNumber { get; set; }
        [ORMField()]
        [WritableValue()]
        [DataMember()]
        [PropertyClassification(15, "Override Virtual Host", "Definition")]
        public string VirtualHost { get; set; }
        [ORMField()]
        [WritableValue()]
        private bool setQueueCreds = false;
        [DataMember()]
        [PropertyClassification(20, "Override Queue Credentials", "Definition")]
        public bool SetQueueCredentials {
            get {
                return setQueueCreds;
            }
            set {
                setQueueCreds = value;
                OnPropertyChanged("SetQueueCredentials");
            }
        }
        [ORMField()]
        [WritableValue()]
        [DataMember()]
        [PropertyClassification(21, "User Name", "Definition")]
        [PropertyHiddenByValue("SetQueueCredentials", true, false)]
        public string UserName { get; set; }
        [ORMField()]
        [WritableValue()]
        [DataMember()]
        [PropertyClassification(22, "Password", "Definition")]
        [PasswordText()]
        [PropertyHiddenByValue("SetQueueCredentials", true, false)]
        public string Password { get; set; }
        [ORMField()]
        [WritableValue()]
        private bool disabled;
        /// <summary>
        /// Changed only through StartQueue and ToggleDisableQueue. SyncQueue does nothing while it
        /// is set.
        /// </summary>
        [DataMember()]
        [PropertyHidden]
        public bool Disabled { get { return disabled; } set { disabled = value; } }

        [ORMField()]
        [WritableValue()]
        private string deadLetterExchange;

        [DataMember()]
        [PropertyClassification(50, "Dead Letter Exchange", "Queue Arguments")]
        public string DeadLetterExchange { get { return deadLetterExchange; } set { deadLetterExchange = value; } }


        [ORMField()]
        [WritableValue()]
        private string deadLetterRoutingKey;

        [DataMember()]
        [PropertyClassification(51, "Dead Letter Routing Key", "Queue Arguments")]
        public string DeadLetterRoutingKey { get { return deadLetterRoutingKey; } set { deadLetterRoutingKey = value; } }

        /// <summary>
        /// Null means no TTL argument is sent when the queue is declared. Otherwise the value goes
        /// to the broker as x-message-ttl.
        /// </summary>
        [ORMField()]
        [WritableValue()]
        private int? messageTTL;
        [DataMember()]
        [PropertyClassification(51, "Message TTL (msec)", "Queue Arguments")]
        public int? MessageTTL { get { return messageTTL; } set { messageTTL = value; } }

        [ORMField()]
        [WritableValue()]
        private int? maxQueueLength;

        /// <summary>
        /// Null means no limit argument is sent. Otherwise the value becomes x-max-length.
        /// </summary>
        [DataMember()]
        [PropertyClassification(51, "Maximum Queue Length", "Queue Arguments")]
        public int? MaxQueueLength { get { return maxQueueLength; } set { maxQueueLength = value; } }


        public RabbitMessageQueue() : base()
        {
        }

        /// <summary>
        /// Sets the backing fields directly, so no PropertyChanged event is raised.
        /// </summary>
        public RabbitMessageQueue(string server, string queueName)
        {
            this.server = server;
            this.queueName = queueName;
        }

        /// <summary>
        /// This name is the key for MessagingService lookups and for matching flow registrations.
        /// Renaming the display name therefore changes which registration is found.
        /// </summary>
        internal string GetFullQueueName()
        {
            return DisplayName;
        }

        public override string ToString()
        {
            return GetFullQueueName();
        }

        private static Log log = new Log("Rabbit MQ");

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Effective folder permission is read under a system context for the logged-in account.
        /// Editing is allowed when the Modify bit is set, or the account has the portal
        /// administrator right, or is an administrator. Everyone else gets an empty action list.
        /// The last action's label shows the current disabled state.
        /// </summary>
        public override BaseActionType[] GetActions(AbstractUserContext userContext, EntityActionType[] types)
        {
            Account loggedIn = userContext.GetAccount();
            FolderPermission permission = FolderService.Instance.GetAccountEffectivePermission(new SystemUserContext(), this.EntityFolderID, loggedIn.AccountID);
            bool canEdit = FolderPermission.Modify == (FolderPermission.Modify & permission) || loggedIn.GetUserRights<PortalAdministratorModuleRight>() != null || loggedIn.IsAdministrator();

            if (canEdit)
                return new BaseActionType[] {
                    new EditEntityAction(typeof(RabbitMessageQueue), "Edit Queue", "Edit Queue"),
                    new SimpleAction("Start Queue", "Control", StartQueue),
                    new SimpleAction("Stop Queue", "Control", StopQueue),
                    new SimpleAction("Resync Queue", "Control", SyncQueue),
                    new SimpleAction("Test Queue", "Control", TestQueue),
                    new SimpleAction(disabled ? "Enable Queue" : "Disable Queue" , "Control", ToggleDisableQueue)
                };
            else
                return new BaseActionType[0];
        }

        
        /// <summary>
        /// EntityName is kept equal to DisplayName. The upgrade flag is marked on every save, so
        /// later reads skip the AfterRead upgrade.
        /// </summary>
        public override void BeforeSave()
        {
            base.BeforeSave();
            EntityName = DisplayName;
            upgradedForSettingsOverrides = true;
        }

        public override void AfterRead()
        {
            base.AfterRead();

            // For a record whose stored flag is false, server info override is switched on and the
            // record is stored again.
            if (! upgradedForSettingsOverrides )
            {
                log.Debug("Toggling OverrideServerInfo property of Rabbit queue '" + DisplayName + "' during upgrade.");
                overrideServerInfo = true;
                Store();
            }
        }



        /// <summary>
        /// The queue is removed from the messaging service under its display name before base
        /// cleanup.
        /// </summary>
        public override void AfterDelete()
        {
            MessagingService.RemoveQueue(GetFullQueueName());

            base.AfterDelete();
        }

        /// <summary>
        /// Saving restarts the queue fully. If it cannot connect, SyncQueue throws a
        /// BusinessRuleException out of the save hook.
        /// </summary>
        public override void AfterSave()
        {
            SyncQueue();
            base.AfterSave();
        }


        public void StartQueue()
        {
            // Clearing the flag first keeps SyncQueue from returning early.
            disabled = false;
            SyncQueue();
        }

        /// <summary>
        /// Acts only when the registered queue is a RabbitMessageQueueImpl. Errors while stopping
        /// are logged and not rethrown.
        /// </summary>
        public void StopQueue()
        {
            IMessageQueue myQueue = MessagingService.GetQueueByName(GetFullQueueName());
            if (myQueue is RabbitMessageQueueImpl)
            {
                try
                {
                    ((RabbitMessageQueueImpl)myQueue).Stop();
                }
                catch (Exception e)
                {
                    log.Error(e, "Queue Stop failed, probably already closed.");
                }
            }
        }

        public void SyncQueue()
        {
            SyncQueue(true);
        }

        /// <summary>
        /// Always stops the running queue first. With fullRestart it unregisters the old instance
        /// and registers and starts a new one, so a changed definition takes effect. Without it,
        /// the existing instance is just restarted.
        /// </summary>
        public void SyncQueue(bool fullRestart)
        {
            if( disabled )
            {
                log.Debug("Not starting queue '" + DisplayName + "': queue is disabled");
                return;
            }

            log.Warn("Stopping queue '" + DisplayName + "' before restarting.");
            StopQueue();

            if (fullRestart)
            {
                log.Warn("Unregistering queue '" + DisplayName + "' from messaging service.");
                IMessageQueue myQueue = MessagingService.GetQueueByName(GetFullQueueName());
                if (myQueue != null )
                {
                    
                    try
                    {
                        // A failure here is logged so that the restart can still be tried.
                        MessagingService.RemoveQueue(GetFullQueueName());
                    } catch( Exception e )
                    {
                        log.Error(e,"Failure removing or stopping queue '" + DisplayName+"'");
                    }
                }
            }
            
            log.Warn("Restarting queue '" + DisplayName + "'");
            if (fullRestart)
            {
                // Restart the queue in the messaging service.
                try
                {
                    // The new instance is registered before Start, so it stays registered even if
                    // Start throws. That failure is logged and surfaced as a
                    // BusinessRuleException.
                    RabbitMessageQueueImpl q = new RabbitMessageQueueImpl(this);
                    DecisionsFramework.Data.Messaging.MessagingService.AddQueue(q);
                    q.Start();
                }
                catch (Exception e)
                {
                    log.Error(e, "Failure starting queue '" + DisplayName + "'");
                    throw new DecisionsFramework.BusinessRuleException("Queue '" + DisplayName + "' could not connect or failed.  Please check logs for more information.");
                }
            }
            else
            {
                IMessageQueue myQueue = MessagingService.GetQueueByName(GetFullQueueName());
                if (myQueue != null)
                    (myQueue as RabbitMessageQueueImpl).Restart();
            }

            // This restarts any queue flow registrations
            var qfr = EntityCache<MessageQueueFlowRegistration>.GetCache().AllEntities.Where(x => x.MessageQueueName == GetFullQueueName()).FirstOrDefault();
            // Only the first flow registration whose queue name matches is re-synced, binding it
            // to the restarted queue.
            if (qfr != null)
                MessagingService.SyncQueueFlowRegistration(qfr);
        }

        /// <summary>
        /// The result always reaches the user as a BusinessRuleException message. For example,
        /// "orders has 3 messages." when running, or "orders is not running." when not registered.
        /// </summary>
        public void TestQueue()
        {
            string retVal = "";
            var q = MessagingService.GetQueueByName(GetFullQueueName());
            if (q != null)
            {
                retVal = string.Format("{0} has {1} messages.", GetFullQueueName(), q.MessageCount);
            }
            else
            {
                retVal = GetFullQueueName() + " is not running.";
            }
            throw new DecisionsFramework.BusinessRuleException(retVal);
        }

        public void ToggleDisableQueue()
        {
            // The new state is stored before any stop. Disabling then stops the running queue and
            // unregisters it, logging any removal error.
            disabled=  !disabled;
            Store();
            if( disabled )
            {
                StopQueue();
                IMessageQueue myQueue = MessagingService.GetQueueByName(GetFullQueueName());
                if (myQueue != null)
                {

                    try
                    {
                        MessagingService.RemoveQueue(GetFullQueueName());
                    }
                    catch (Exception e)
                    {
                        log.Error(e, "Failure removing or stopping queue '" + DisplayName + "'");
                    }
                }
            }
        }

        #region IValidationSource Members

        /// <summary>
        /// Both issues are Fatal. A missing server counts only when OverrideServerInfo is on.
        /// </summary>
        public ValidationIssue[] GetValidationIssues()
        {
            List<ValidationIssue> issues = new List<ValidationIssue>();

            if (string.IsNullOrEmpty(this.QueueName))
                issues.Add(new ValidationIssue(this, "Queue name must be supplied", "", BreakLevel.Fatal));

            if (OverrideServerInfo)
            {
                if (string.IsNullOrEmpty(this.Server))
                    issues.Add(new ValidationIssue(this, "Server must be supplied if overridden", "", BreakLevel.Fatal));
            }


            return issues.ToArray();
        }

        #endregion
    }
}
