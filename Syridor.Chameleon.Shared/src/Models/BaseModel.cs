/*
 * Holds one content item from a repository: identity, paths, field values and links into the item
 * tree. LoadFields has the repository fill Fields and then indexes them by name. WithChildren and
 * GetChildrenDeepBF rebuild children by matching ParentId against the repository's AllItems, so
 * Repository must be set first. The two GetValue overloads read from different field lists with
 * different language fallbacks. The static helpers turn a DataTable into typed models or JObjects
 * through Json.NET.
 */
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Shared.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Syridor.Chameleon.Shared.Models
{
    public class BaseModel
    {
        public List<object> Templates { get; set; }
        // Repository that materialized this item; excluded from serialization.
        [Newtonsoft.Json.JsonIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public IBaseRepository Repository { get; set; }

        public string Id { get; set; }
        public string Name { get; set; }
        public string FullUrl { get; set; }
        public string ParentId { get; set; }
        public string TemplateName { get; set; }
        public string TemplateId { get; set; }
        public string FileExtension { get; set; }
        public string Type { get; set; }
        public string Udi { get; set; }
        public bool HasChildren { get; set; }
        public List<FieldModel> FieldsList { get; set; }
        // Keyed access to fields by name. Excluded from JSON serialization.
        [Newtonsoft.Json.JsonIgnore]
        public Dictionary<string, FieldModel> FieldsDictionary { get; set; }

        public List<BaseModel> Children { get; set; }
        // Reverse pointer to owning node. Excluded from serialization to prevent infinite recursion.
        [Newtonsoft.Json.JsonIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public BaseModel Parent { get; set; }
        public List<BasicBreadcrumbModel> FullBreadCrumb { get; set; }
        public bool IsMediaItem { get; set; }

        public string Url { get; set; }
        private List<BaseModel> _children = new List<BaseModel>();
        /// <summary>
        /// Cache for GetChildrenDeepBF on this item; once it holds anything it is returned without
        /// a new walk, so later repository changes are not seen.
        /// </summary>
        internal List<BaseModel> _childrenFlat = new List<BaseModel>();

        /// <summary>
        /// Read by LoadFields and by the culture/fallBack GetValue; the language/getInvariant
        /// overload reads FieldsList instead.
        /// </summary>
        public List<FieldModel> Fields { get; set; }

        public BaseModel(IBaseRepository parentRepository = null)
        {
            Children = new List<BaseModel>();
            _children = new List<BaseModel>();
            _childrenFlat = new List<BaseModel>();
            FieldsList = new List<FieldModel>();
            Fields = new List<FieldModel>();
            FieldsDictionary = new Dictionary<string, FieldModel>();
            // Only a BaseRepository is kept; any other implementation leaves Repository null, and
            // LoadFields then takes its argument.
            Repository = parentRepository as BaseRepository;
        }

        public virtual void LoadFields(IBaseRepository repo)
        {
            if (Repository == null)
            {
                Repository = repo;
            }
            // The repository is expected to fill Fields; the dictionary is then rebuilt, keeping
            // only the first entry when a field name repeats, as with one entry per language.
            Repository.LoadItemFields(this);

            FieldsDictionary = new Dictionary<string, FieldModel>();
            foreach (var fieldModel in Fields)
            {
                if (FieldsDictionary.ContainsKey(fieldModel.FieldName))
                {
                    continue;
                }

                FieldsDictionary.Add(fieldModel.FieldName, fieldModel);
            }
        }

        /// <summary>
        /// Json.NET writes the DataTable as an array of row objects keyed by column name, null
        /// columns included, then maps each row onto TModel's properties by name.
        /// </summary>
        public static List<TModel> FromDatabaseRecords<TModel>(DataTable records)
        {
            var serializer = JsonSerializer.CreateDefault(new JsonSerializerSettings
                { NullValueHandling = NullValueHandling.Include });

            var rowArray = JArray.FromObject(records, serializer);

            return rowArray.ToObject<List<TModel>>();
        }
        public static List<JObject> FromDatabaseRecords(DataTable records)
        {
            var serializer = JsonSerializer.CreateDefault(new JsonSerializerSettings
            { NullValueHandling = NullValueHandling.Include });

            var rowArray = JArray.FromObject(records, serializer);

            return rowArray.ToObject<List<JObject>>();
        }
        /// <summary>
        /// Get all descendants of an item recursively, depth first.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="finalList"></param>
        public List<BaseModel> GetChildrenDeepBF(BaseModel item = null, List<BaseModel> finalList = null)
        {
            // Only a walk from this item fills its own cache; another item's walk gets a new list.
            if (finalList == null && (item == null || item == this))
            {
                finalList = _childrenFlat;
            }

            if (item == null)
            {
                item = this;
            }

            if (item == this && _childrenFlat.Count > 0)
            {
                return _childrenFlat;
            }

            if (finalList == null)
                finalList = new List<BaseModel>();

            // Each visited item's Children is replaced through WithChildren, and each parent is
            // added before its subtree: for A with children B (child C) and D the list is B, C, D.
            foreach (var child in item.WithChildren().Children)
            {
                finalList.Add(child);

                GetChildrenDeepBF(child, finalList);
            }

            return finalList;
        }

        public BaseModel WithChildren()
        {
            // Scans all repository items on each call, matching ParentId to Id by ordinal
            // equality; the previous Children list is discarded.
            Children = Repository.AllItems.Where(i => i.ParentId == Id).ToList();
            return this;
        }

        /// <summary>
        /// Chosen when three strings are passed; two-argument calls bind to the other overload.
        /// Tries an exact, case-sensitive language match, then fallBack ignoring case, and returns
        /// null when neither exists.
        /// </summary>
        public string GetValue(string fieldName, string culture, string fallBack)
        {
            var val = Fields.FirstOrDefault(f => f.FieldName == fieldName && f.Language == culture);
            if (val != null)
            {
                return val.Value;
            }

            if (fallBack != null)
            {
                val = Fields.FirstOrDefault(f => f.FieldName == fieldName && string.Equals(f.Language, fallBack, StringComparison.OrdinalIgnoreCase));
                return val?.Value;
            }

            return null;
        }

        /// <summary>
        /// Get boolean value for a specific field of an item
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="language"></param>
        /// <param name="getInvariant"></param>
        /// <returns></returns>
        public bool GetBoolValue(string fieldName, string language = "", bool getInvariant = false)
        {
            var value = GetValue(fieldName, language, getInvariant);
            // Only the exact text "1" is true; "true" or " 1" give false.
            return !string.IsNullOrWhiteSpace(value) && value == "1";
        }

        public string GetValue(string fieldName, string language = "", bool getInvariant = false)
        {
            // A blank language means the current thread's UI culture; "en-US" in any case becomes
            // "en".
            if (string.IsNullOrWhiteSpace(language))
            {
                language = Thread.CurrentThread.CurrentUICulture.Name;
            }

            if (language.ToLower() == "en-us")
            {
                language = "en";
            }

            // A name matches as is or with its spaces removed, so "Page Title" is found by
            // "PageTitle"; languages compare case-sensitively.
            var fieldToReturn =
                FieldsList.FirstOrDefault(f => (f.FieldName.Replace(" ", "") == fieldName || f.FieldName == fieldName) && f.Language == language);

            if (fieldToReturn != null)
            {
                return fieldToReturn.Value;
            }
            else if (getInvariant)
            {
                fieldToReturn =
                    FieldsList.FirstOrDefault(f => (f.FieldName.Replace(" ", "") == fieldName || f.FieldName == fieldName) && string.IsNullOrWhiteSpace(f.Language));
                if (fieldToReturn != null)
                {
                    return fieldToReturn.Value;
                }
            }

            // Missing values give an empty string here, unlike the null of the other overload.
            return string.Empty;
        }
    }

    public class BasicBreadcrumbModel
    {
        public string Title { get; set; }
        public string Id { get; set; }
    }
}
