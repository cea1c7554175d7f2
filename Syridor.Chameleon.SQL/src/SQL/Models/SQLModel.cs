/*
 * Models one node of a browsable SQL Server tree, where TemplateName marks the node as the root
 * ("SQL Server"), a database, a table or a table row. WithChildrenDehydrated first asks
 * SQLRepository to load a table's rows if needed, then rebuilds Children from
 * SQLRepository.AllItems. LoadFields gives a node its Id and Name fields. RawResultModel holds one
 * column row from the repository's schema query.
 */
using Syridor.Chameleon.Shared;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syridor.Chameleon.SQL.SQL.Models
{
    public class SQLModel : BaseModel
    {
        /// <summary>
        /// Read-only here; WithChildrenDehydrated replaces the whole list rather than editing it.
        /// </summary>
        public List<SQLModel> Children
        {
            get
            {
                return _children;
            }
        }
        public string SQLParentName { get; set; }
        public string TemplateName { get; set; }
        public List<SQLModel> Templates { get; set; }
        private List<SQLModel> _children = new List<SQLModel>();
        public Dictionary<string, FieldModel> FieldsDictionary { get; set; } = new Dictionary<string, FieldModel>();
        public List<FieldModel> FieldsList { get; set; } = new List<FieldModel>();
        public SQLModel() : base((IBaseRepository)null)
        {

        }
        /// <summary>
        /// A table whose Children is empty gets its rows loaded first, so its children are its
        /// rows. Each child is a new, light copy holding only Id, Name and TemplateName, with empty
        /// field collections and null Templates. Returns this so calls can chain.
        /// </summary>
        public SQLModel WithChildrenDehydrated()
        {

            if (TemplateName == "Table")
            {
                if(Children == null || Children.Count() == 0)
                {
                    SQLRepository.OnDemmandAddTableRecords(this);
                }
            }
            _children = SQLRepository.AllItems.Where(i => i.ParentId == Id).Select(itm => new SQLModel()
            {
                Id = itm.Id,
                Name = itm.Name,
                TemplateName = itm.TemplateName
            }).ToList();
            _children.ForEach(c => { c.FieldsDictionary = new Dictionary<string, FieldModel>(); c.FieldsList = new List<FieldModel>(); c.Templates = null; });

            return this;
        }
        /// <summary>
        /// The repository argument is not used. Fields are built only when FieldsList is null or
        /// empty, so calling this again keeps the existing list.
        /// </summary>
        public override void LoadFields(IBaseRepository repository)
        {
            if (FieldsList == null || FieldsList.Count == 0)
            {
                FieldsList = new List<FieldModel>();
                FieldsList.Add(new FieldModel() { FieldName = "Id", Value = this.Id.ToString(), Language = string.Empty });
                FieldsList.Add(new FieldModel() { FieldName = "Name", Value = this.Name, Language = string.Empty });
            }
        }

    }
    public class FieldModel : SQLModel
    {
        public FieldModel() : base()
        {

        }
        public string FieldName { get; set; }
        public string Value { get; set; }
        public string Language { get; set; }
    }
    public class RawResultModel
    {
        public string CatalogName { get; set; }
        public string TableName { get; set; }
        public string ColumnName { get; set; }
        public string CompleteTableName { get; set; }
        public string CompleteFieldName { get; set; }
        public string column_type { get; set; }
        public string IsNULLABLE { get; set; }

    }
}
