/*
 * Describes a content item with an optional handle id, child items, templates, page metadata and a
 * list of FieldModel entries. The list is filled in one of two ways. The repository overload adds
 * fallback fields only when the list is empty. The JObject overload always replaces the list with
 * the object's properties.
 */
using System;
using System.Collections.Generic;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using Newtonsoft.Json.Linq;

namespace Syridor.Chameleon.Lanverel.Models
{
    /// <summary>
    /// handleId and templateId are optional Lanverel-specific attributes
    /// </summary>
    public class LanverelModel : BaseModel
    {
        /// <summary>
        /// The repository overload of LoadFields assigns Repository later if it is still null.
        /// </summary>
        public LanverelModel() : base(null)
        {
        }

        public string HandleId { get; set; }
        public int TotalChildren { get; set; } = -1;

        private List<LanverelModel> _children = new List<LanverelModel>();
        /// <summary>
        /// Exposed without a setter, so callers can add to or remove from this list but cannot swap
        /// it for another instance.
        /// </summary>
        public List<LanverelModel> Children => _children;
        public string SQLParentName { get; set; }

        public Guid TemplateId { get; set; }
        public List<LanverelModel> Templates { get; set; }

        public Dictionary<string, FieldModel> FieldsDictionary { get; set; } = new Dictionary<string, FieldModel>();
        public List<FieldModel> FieldsList { get; set; } = new List<FieldModel>();

        /// <summary>
        /// Keeps a repository that is already set and leaves a non-empty field list untouched.
        /// Example: with HandleId set to whitespace, the rebuilt list holds only Id and Name, each
        /// with an empty Language.
        /// </summary>
        public override void LoadFields(IBaseRepository repository)
        {
            if (Repository == null)
                Repository = repository;

            // Null is checked because FieldsList has a public setter.
            if (FieldsList == null || FieldsList.Count == 0)
            {
                FieldsList = new List<FieldModel>();
                FieldsList.Add(new FieldModel { FieldName = "Id", Value = Id.ToString(), Language = string.Empty });
                FieldsList.Add(new FieldModel { FieldName = "Name", Value = this.Name, Language = string.Empty });

                if (!string.IsNullOrWhiteSpace(HandleId))
                {
                    FieldsList.Add(new FieldModel { FieldName = "HandleId", Value = HandleId, Language = string.Empty });
                }
            }
        }

        /// <summary>
        /// Drops all current fields and adds one per top-level property of sourceItem, each with a
        /// new random Id and no Language.
        /// </summary>
        public void LoadFields(JObject sourceItem)
        {
            FieldsList.Clear();

            foreach (var property in sourceItem.Properties())
            {
                // A JSON null becomes a null Value. Other tokens, objects and arrays included,
                // keep their ToString text.
                FieldsList.Add(new FieldModel
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = property.Name,
                    FieldName = property.Name,
                    Value = property.Value.Type == JTokenType.Null ? null : property.Value.ToString()
                });
            }
        }


        #region Like Service
        /// <summary>
        /// The LocalizationProvider that is being used to read the information.
        /// 
        /// OpenAccess
        /// XmlLocalizationProvider
        /// 
        /// </summary>
        public string ProviderName { get; set; }
        #endregion

        #region Page Metadata
        /// <summary>
        /// Example: bc14ca35-983c-4425-8228-8902a66576bf
        /// Example: 866565c9-35b5-493f-b947-4dbbd5b6c0aa
        /// </summary>
        public string ODataSegment { get; set; }
        /// <summary>
        /// Example: 645870a8-ff93-4f8d-8823-7527cb15c864
        /// Example: 8e7d1903-55bb-4f31-b6ff-8573373b8bf8
        /// </summary>
        public string SiteId { get; set; }

        public string ComponentId { get; set; }
        /// <summary>
        /// Id of the current Page. Example: 09a68197-0b39-5e42-bb2d-a36d6b42b0b6
        /// </summary>
        public string PageEditorSegmentId { get; set; }
        #endregion
    }
}
