/*
 * Maps string keys to generated Guids stored in lookup content items. EnsureKey first searches for
 * a master item whose Title equals the key and returns its ForeignKey; if none exists,
 * GenerateAndSaveItem creates one under the given parent, publishes it through a workflow message
 * and returns the new Guid. Unlike the other repositories, these calls use the default dynamic
 * module manager without a provider name.
 */
using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Lanverel.GenericContent.Model;
using Telerik.Lanverel.DynamicModules;
using Telerik.Lanverel.DynamicModules.Builder;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Model;
using Telerik.Lanverel.Security;
using Telerik.Lanverel.Services;
using Telerik.Lanverel.Workflow;

namespace Syridor.Chameleon.Data.Repositories
{
    public static partial class ItemLookupRepository
    {
        public static Guid GenerateAndSaveItem(string key, Guid parentId)
        {
            // Generated outside the delegate so it can be returned; it is stored as ForeignKey and
            // is not the content item's own Id.
            var guid = Guid.NewGuid();
            SystemManager.RunWithElevatedPrivilege(delegate (object[] x)
            {

                DynamicModuleManager moduleManager = DynamicModuleManager.GetManager();

                DynamicContent itemTable = moduleManager.CreateDataItem(DynamicTypes.ItemLookup.ResolvedType);
                // The parent id is attached with the environment content type name as a fixed
                // string.
                itemTable.SetParent(parentId, "Telerik.Lanverel.DynamicTypes.Model.Environments.Enviroment");

                itemTable.SetValue("Title", key);
                itemTable.SetValue("ForeignKey", guid);

                moduleManager.RecompileChildrenUrlsHierarchically(itemTable);
                // The item is saved before the publish message, which addresses it by its Id.
                moduleManager.SaveChanges();

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ContentType", "Telerik.Lanverel.DynamicTypes.Model.Environments.ItemLookupTable");
                WorkflowManager.MessageWorkflow(itemTable.Id, DynamicTypes.ItemLookup.ResolvedType, null, "Publish", false, parameters);
            });

            return guid;
        }

        /// <summary>
        /// Returns the master lookup item whose Title is the key, or null.
        /// </summary>
        public static DynamicContent GetByKey(string key)
        {
            // Returns the first master item whose Title equals the key; if several share it, only
            // the first is used.
            return DynamicModuleManager.GetManager()
                .GetDataItems(DynamicTypes.ItemLookup.ResolvedType)
                .FirstOrDefault(x => x.Status == ContentLifecycleStatus.Master && x.GetValue<Lstring>("Title") == key);
        }

        public static Guid EnsureKey(string key, Guid parentId)
        {
            var item = GetByKey(key);

            if (item == null)
            {
                return GenerateAndSaveItem(key, parentId);
            }

            // An existing key yields its stored ForeignKey, so repeated calls with the same key
            // return the same Guid.
            return item.GetValue<Guid>("ForeignKey");
        }
    }
}
