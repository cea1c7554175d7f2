// Stand-in for the CMS host's dynamic-content API: a plain in-memory replacement that holds only
// the members the project's code calls. It is not the host; items live in this process only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.GenericContent.Model;
using Telerik.Lanverel.Lifecycle;
using Telerik.Lanverel.Model;

namespace Telerik.Lanverel.Model
{
    /// <summary>Localizable text; compares by its value.</summary>
    public class Lstring
    {
        public Lstring(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public static implicit operator string(Lstring text) => text?.Value;

        public static implicit operator Lstring(string value) => new Lstring(value);

        public static bool operator ==(Lstring left, Lstring right) => left?.Value == right?.Value;

        public static bool operator !=(Lstring left, Lstring right) => !(left == right);

        public override bool Equals(object obj) => obj is Lstring other && other.Value == Value;

        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        public override string ToString() => Value;
    }
}

namespace Telerik.Lanverel.GenericContent.Model
{
    public enum ContentLifecycleStatus
    {
        Master,
        Live
    }
}

namespace Telerik.Lanverel.DynamicModules.Model
{
    /// <summary>An item of a dynamic type: named field values plus its lifecycle state.</summary>
    public class DynamicContent
    {
        private readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public DynamicContent(Type type)
        {
            Type = type;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public Type Type { get; }

        public ContentLifecycleStatus Status { get; internal set; } = ContentLifecycleStatus.Master;

        public Lstring ApprovalWorkflowState { get; internal set; }

        public Guid ParentId { get; private set; }

        public void SetString(string fieldName, string value)
        {
            fields[fieldName] = new Lstring(value);
        }

        public void SetValue(string fieldName, object value)
        {
            fields[fieldName] = value;
        }

        /// <summary>A missing field gives default(T); stored text reads as an Lstring.</summary>
        public T GetValue<T>(string fieldName)
        {
            if (!fields.TryGetValue(fieldName, out var value) || value == null)
                return default(T);
            if (value is T typed)
                return typed;
            if (typeof(T) == typeof(Lstring))
                return (T)(object)new Lstring(value.ToString());
            return (T)value;
        }

        public void SetWorkflowStatus(string applicationName, string status)
        {
            ApprovalWorkflowState = status;
        }

        public void SetParent(Guid parentId, string parentTypeName)
        {
            ParentId = parentId;
        }

        internal DynamicContent CreateLiveCopy()
        {
            var live = new DynamicContent(Type) { Status = ContentLifecycleStatus.Live, ApprovalWorkflowState = ApprovalWorkflowState, ParentId = ParentId };
            foreach (var field in fields)
                live.fields[field.Key] = field.Value;
            return live;
        }
    }
}

namespace Telerik.Lanverel.DynamicModules
{
    /// <summary>
    /// Items per provider. Created items are kept pending until SaveChanges.
    /// </summary>
    public class DynamicModuleManager
    {
        private static readonly Dictionary<string, List<DynamicContent>> Store = new Dictionary<string, List<DynamicContent>>();
        private readonly List<DynamicContent> pending = new List<DynamicContent>();

        private DynamicModuleManager(string providerName)
        {
            Provider = new DataProvider(providerName ?? string.Empty);
            Lifecycle = new LifecycleManager(pending);
        }

        public DataProvider Provider { get; }

        public LifecycleManager Lifecycle { get; }

        public static DynamicModuleManager GetManager() => GetManager(null);

        public static DynamicModuleManager GetManager(string providerName) => new DynamicModuleManager(providerName);

        /// <summary>The provider's stored items; callers hold the lock on Store.</summary>
        private List<DynamicContent> Items
        {
            get
            {
                if (!Store.TryGetValue(Provider.Name, out var items))
                    Store[Provider.Name] = items = new List<DynamicContent>();
                return items;
            }
        }

        public DynamicContent CreateDataItem(Type type)
        {
            var item = new DynamicContent(type);
            pending.Add(item);
            return item;
        }

        public IQueryable<DynamicContent> GetDataItems(Type type)
        {
            lock (Store)
                return Items.Where(x => x.Type.FullName == type.FullName).ToList().AsQueryable();
        }

        public IQueryable<DynamicContent> GetChildItems(DynamicContent parent, Type childType)
        {
            return GetDataItems(childType).Where(x => x.ParentId == parent.Id);
        }

        /// <summary>Items here carry no URLs, so there is nothing to recompile.</summary>
        public void RecompileChildrenUrlsHierarchically(DynamicContent item)
        {
        }

        public void SaveChanges()
        {
            lock (Store)
                Items.AddRange(pending);
            pending.Clear();
        }
    }

    public class DataProvider
    {
        public DataProvider(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string ApplicationName => "/DynamicModule/" + Name;
    }
}

namespace Telerik.Lanverel.Lifecycle
{
    public class LifecycleManager
    {
        private readonly List<DynamicContent> pending;

        internal LifecycleManager(List<DynamicContent> pending)
        {
            this.pending = pending;
        }

        /// <summary>Adds a live copy of the master item, stored with the next SaveChanges.</summary>
        public void Publish(DynamicContent item)
        {
            pending.Add(item.CreateLiveCopy());
        }
    }
}

namespace Telerik.Lanverel.Workflow
{
    public static class WorkflowManager
    {
        /// <summary>Runs a workflow operation on a stored master item; only "Publish" is known.</summary>
        public static void MessageWorkflow(Guid itemId, Type itemType, string providerName, string operationName, bool isCheckedOut, Dictionary<string, string> contextBag)
        {
            if (operationName != "Publish")
                throw new NotSupportedException(operationName);
            var manager = DynamicModules.DynamicModuleManager.GetManager(providerName);
            var item = manager.GetDataItems(itemType).Single(x => x.Id == itemId && x.Status == ContentLifecycleStatus.Master);
            item.SetWorkflowStatus(manager.Provider.ApplicationName, "Published");
            manager.Lifecycle.Publish(item);
            manager.SaveChanges();
        }
    }
}

namespace Telerik.Lanverel.Utilities.TypeConverters
{
    public static class TypeResolutionService
    {
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        /// <summary>One distinct type per dynamic type name.</summary>
        public static Type ResolveType(string fullTypeName)
        {
            lock (Types)
            {
                if (!Types.TryGetValue(fullTypeName, out var type))
                    Types[fullTypeName] = type = new DynamicType(fullTypeName);
                return type;
            }
        }

        private class DynamicType : TypeDelegator
        {
            private readonly string fullName;

            public DynamicType(string fullName) : base(typeof(DynamicContent))
            {
                this.fullName = fullName;
            }

            public override string FullName => fullName;

            public override string Name => fullName.Substring(fullName.LastIndexOf('.') + 1);

            public override string Namespace => fullName.Substring(0, Math.Max(0, fullName.LastIndexOf('.')));
        }
    }
}

namespace Telerik.Lanverel.Taxonomies
{
    using Telerik.Lanverel.Taxonomies.Model;

    public class TaxonomyManager
    {
        private static readonly TaxonomyManager Manager = new TaxonomyManager();

        /// <summary>The host's taxonomies; the host that loads the code fills them.</summary>
        public List<FlatTaxonomy> Taxonomies { get; } = new List<FlatTaxonomy>();

        public static TaxonomyManager GetManager() => Manager;

        public IQueryable<T> GetTaxonomies<T>() => Taxonomies.OfType<T>().AsQueryable();
    }
}

namespace Telerik.Lanverel.Taxonomies.Model
{
    public class FlatTaxonomy
    {
        public string Name { get; set; }

        public List<Taxon> Taxa { get; } = new List<Taxon>();
    }

    public class Taxon
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Lstring Title { get; set; }
    }
}

namespace Telerik.OpenAccess
{
    /// <summary>The list type of a multi-value field.</summary>
    public class TrackedList<T> : List<T>
    {
    }
}

namespace Telerik.Lanverel.Abstractions
{
    public static class Log
    {
        public static void Write(object message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }
}

// Namespaces that the host-loaded code names in usings but takes nothing from.
namespace Telerik.Lanverel.Security.Model
{
    internal static class NamespaceMarker
    {
    }
}

namespace Telerik.Lanverel.DynamicModules.Builder
{
    internal static class NamespaceMarker
    {
    }
}
