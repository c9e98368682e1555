// Stand-in for the host platform (DecisionsFramework): an in-memory entity store, module
// settings, accounts, folder permissions and entity actions, with only the members the module
// calls and the least the host's part needs to drive them. Not the host's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Services.Accounts;

namespace DecisionsFramework.ServiceLayer
{
    /// <summary>
    /// A stored entity in a folder. Store() keeps it in memory between BeforeSave and AfterSave;
    /// Delete() drops it and calls AfterDelete.
    /// </summary>
    [DataContract]
    public abstract class AbstractFolderEntity
    {
        private static List<AbstractFolderEntity> STORE = new List<AbstractFolderEntity>();

        public virtual string EntityName { get; set; }

        public virtual string EntityDescription { get; set; }

        public string EntityFolderID { get; set; }

        public virtual BaseActionType[] GetActions(AbstractUserContext userContext, EntityActionType[] types)
        {
            return new BaseActionType[0];
        }

        public virtual void BeforeSave() { }

        public virtual void AfterSave() { }

        public virtual void AfterRead() { }

        public virtual void AfterDelete() { }

        public void Store()
        {
            BeforeSave();
            lock (STORE)
            {
                if (!STORE.Contains(this)) STORE.Add(this);
            }
            AfterSave();
        }

        public void Delete()
        {
            lock (STORE)
            {
                STORE.Remove(this);
            }
            AfterDelete();
        }

        internal static AbstractFolderEntity[] StoredEntities()
        {
            lock (STORE)
            {
                return STORE.ToArray();
            }
        }
    }

    public abstract class AbstractUserContext
    {
        private Account account;

        protected AbstractUserContext(Account account)
        {
            this.account = account;
        }

        public Account GetAccount()
        {
            return account;
        }
    }

    public class UserContext : AbstractUserContext
    {
        public UserContext(Account account) : base(account) { }
    }

    public class SystemUserContext : AbstractUserContext
    {
        public SystemUserContext() : base(new Account("system", true)) { }
    }

    /// <summary>
    /// One settings object per settings type.
    /// </summary>
    public static class ModuleSettingsAccessor<T> where T : new()
    {
        public static T Instance { get; } = new T();
    }
}

namespace DecisionsFramework.Data.ORMapper
{
    public class EntityCache<T> where T : AbstractFolderEntity
    {
        public static EntityCache<T> GetCache()
        {
            return new EntityCache<T>();
        }

        public T[] AllEntities
        {
            get { return AbstractFolderEntity.StoredEntities().OfType<T>().ToArray(); }
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Accounts
{
    public class Account
    {
        private bool administrator;
        private List<object> rights = new List<object>();

        public Account(string accountId, bool administrator = false)
        {
            AccountID = accountId;
            this.administrator = administrator;
        }

        public string AccountID { get; private set; }

        public bool IsAdministrator()
        {
            return administrator;
        }

        public void AddRight(object right)
        {
            rights.Add(right);
        }

        /// <summary>
        /// The account's right of type T, or null when it holds none.
        /// </summary>
        public T GetUserRights<T>() where T : class
        {
            return rights.OfType<T>().FirstOrDefault();
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Administration
{
    public class PortalAdministratorModuleRight { }
}

namespace DecisionsFramework.ServiceLayer.Services.Folder
{
    [Flags]
    public enum FolderPermission
    {
        None = 0,
        View = 1,
        Modify = 2
    }

    public class FolderService
    {
        private Dictionary<(string, string), FolderPermission> permissions = new Dictionary<(string, string), FolderPermission>();

        public static FolderService Instance { get; } = new FolderService();

        public void GrantPermission(string folderId, string accountId, FolderPermission permission)
        {
            lock (permissions)
            {
                permissions[(folderId, accountId)] = permission;
            }
        }

        public FolderPermission GetAccountEffectivePermission(AbstractUserContext userContext, string folderId, string accountId)
        {
            lock (permissions)
            {
                FolderPermission permission;
                return permissions.TryGetValue((folderId, accountId), out permission) ? permission : FolderPermission.None;
            }
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Actions
{
    public enum EntityActionType
    {
    }

    public class BaseActionType
    {
        public BaseActionType(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace DecisionsFramework.ServiceLayer.Actions.Common
{
    public class EditEntityAction : BaseActionType
    {
        public EditEntityAction(Type entityType, string name, string description) : base(name) { }
    }

    /// <summary>
    /// An action that runs its method when the user picks it.
    /// </summary>
    public class SimpleAction : BaseActionType
    {
        private Action run;

        public SimpleAction(string name, string category, Action run) : base(name)
        {
            this.run = run;
        }

        public void Run()
        {
            run();
        }
    }
}
