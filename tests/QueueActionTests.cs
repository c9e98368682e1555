/*
 * Drives the queue definition's admin actions, lifecycle hooks and validation against the
 * messaging service's registry of live queues. Most tests save a definition, run a named action
 * through RunAction, and then check what MessagingService.GetQueueByName returns. Test Queue
 * reports both of its outcomes as a BusinessRuleException, so the tests read the thrown message.
 * The upgrade test shows that AfterRead stores the record only on the first read.
 */
using System.Linq;
using DecisionsFramework;
using DecisionsFramework.Data.Messaging;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.Administration;
using DecisionsFramework.ServiceLayer.Services.Folder;
using Xunit;

namespace Decisions.RabbitMessageQueue.Tests
{
    public class QueueActionTests : BrokerTest
    {
        private static string[] ActionNames(RabbitMessageQueue definition, Account account)
        {
            // Gets the definition's actions for this account, reduced to their names in the order
            // the definition returns them.
            return definition.GetActions(new UserContext(account), null).Select(action => action.Name).ToArray();
        }

        [Fact]
        public void ActionsAreShownToModifiersPortalAdministratorsAndAdministratorsOnly()
        {
            RabbitMessageQueue definition = new RabbitMessageQueue { QueueName = UniqueName("actions"), EntityFolderID = UniqueName("folder") };
            Account modifier = new Account(UniqueName("modifier"));
            Account viewer = new Account(UniqueName("viewer"));
            Account portalAdministrator = new Account(UniqueName("portal"));
            FolderService.Instance.GrantPermission(definition.EntityFolderID, modifier.AccountID, FolderPermission.View | FolderPermission.Modify);
            FolderService.Instance.GrantPermission(definition.EntityFolderID, viewer.AccountID, FolderPermission.View);
            // This module right gives portal administrators the actions without any folder grant.
            portalAdministrator.AddRight(new PortalAdministratorModuleRight());

            string[] all = { "Edit Queue", "Start Queue", "Stop Queue", "Resync Queue", "Test Queue", "Disable Queue" };
            Assert.Equal(all, ActionNames(definition, modifier));
            Assert.Equal(all, ActionNames(definition, portalAdministrator));
            Assert.Equal(all, ActionNames(definition, new Account(UniqueName("admin"), true)));
            // View permission alone is not enough; it gives the same result as having no grant.
            Assert.Empty(ActionNames(definition, viewer));
            Assert.Empty(ActionNames(definition, new Account(UniqueName("stranger"))));
        }

        [Fact]
        public void StartRegistersTheLiveQueueAndResyncReplacesIt()
        {
            string name = UniqueName("start");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });
            // The queue is removed so that the Start Queue action, and not the save, is what puts
            // it back in the registry.
            MessagingService.RemoveQueue(name);

            RunAction(definition, "Start Queue");
            IMessageQueue started = MessagingService.GetQueueByName(name);
            Assert.IsType<RabbitMessageQueueImpl>(started);

            RunAction(definition, "Resync Queue");
            // Resync leaves a different instance registered under the same name.
            Assert.NotSame(started, MessagingService.GetQueueByName(name));
        }

        [Fact]
        public void TestQueueReportsTheBrokersCountOrThatTheQueueIsNotRunning()
        {
            string name = UniqueName("test");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });
            Publish(name, "one", "two");
            // Waits for the count to reach two before Test Queue reads it, so the message text
            // below is fixed.
            WaitUntil(() => MessagingService.GetQueueByName(name).MessageCount == 2, "both messages are counted");

            // Even a successful test is reported by throwing, with the live message count in the
            // text.
            Assert.Equal(name + " has 2 messages.", Assert.Throws<BusinessRuleException>(() => RunAction(definition, "Test Queue")).Message);
            MessagingService.RemoveQueue(name);
            Assert.Equal(name + " is not running.", Assert.Throws<BusinessRuleException>(() => RunAction(definition, "Test Queue")).Message);
        }

        [Fact]
        public void DisableStoresTheFlagAndUnregistersTheQueueAndEnableStoresItAgain()
        {
            string name = UniqueName("disable");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });

            RunAction(definition, "Disable Queue");
            Assert.True(definition.Disabled);
            Assert.Null(MessagingService.GetQueueByName(name));

            // Enable only clears the flag here; the test does not check that the queue is
            // registered again.
            RunAction(definition, "Enable Queue");
            Assert.False(definition.Disabled);
        }

        [Fact]
        public void DeletingUnregistersTheLiveQueue()
        {
            string name = UniqueName("delete");
            RabbitMessageQueue definition = Save(new RabbitMessageQueue { QueueName = name });

            definition.Delete();

            Assert.Null(MessagingService.GetQueueByName(name));
        }

        [Fact]
        public void ReadingAnOldRecordTurnsOverrideServerInfoOnAndStoresItOnce()
        {
            string name = UniqueName("upgrade");
            // Created with the constructor that takes the host and queue name; the first AfterRead
            // is expected to set OverrideServerInfo and register the queue.
            RabbitMessageQueue record = Track(new RabbitMessageQueue(BrokerHost, name));

            record.AfterRead();
            Assert.True(record.OverrideServerInfo);
            Assert.NotNull(MessagingService.GetQueueByName(name));

            // A second store would register the live queue again.
            MessagingService.RemoveQueue(name);
            // OverrideServerInfo is already on, so this read stores nothing and the removed queue
            // stays unregistered.
            record.AfterRead();
            Assert.Null(MessagingService.GetQueueByName(name));
        }

        [Fact]
        public void ValidationRequiresAQueueNameAndAServerOnlyWhenOverridden()
        {
            // The issues come back in this order, and the server issue appears only because
            // OverrideServerInfo is set.
            Assert.Equal(new[] { "Queue name must be supplied", "Server must be supplied if overridden" },
                new RabbitMessageQueue { OverrideServerInfo = true }.GetValidationIssues().Select(issue => issue.Message));
            Assert.Empty(new RabbitMessageQueue { QueueName = "named" }.GetValidationIssues());
        }
    }
}
