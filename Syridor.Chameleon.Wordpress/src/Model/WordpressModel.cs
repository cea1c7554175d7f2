/*
 * Extends the shared base model with a title and with navigation through a WordpressRepository's
 * item lists. WithChildrenDehydrated fills Children with lightweight copies of the items whose
 * ParentId matches this Id. Parent resolves ParentId by a key lookup. Neither finds anything when
 * the model's repository is not a WordpressRepository.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Shared.Models;
using Newtonsoft.Json;

namespace Syridor.Chameleon.Wordpress.Model
{
    public class WordpressModel : BaseModel
    {
        /// <summary>
        /// Gets or sets the Title of the model
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WordpressModel"/> class.
        /// </summary>
        /// <param name="parentRepository">The parent repository.</param>
        public WordpressModel(IBaseRepository parentRepository = null) : base(parentRepository) {}

        public WordpressModel WithChildrenDehydrated()
        {
            // Without a WordpressRepository the list is empty, so Children is replaced by an empty
            // list. The copies leave out Title and are built without a repository argument.
            var myChildren = ((Repository as WordpressRepository)?.AllItems??new List<BaseModel>())
                .Where(i => string.Equals(i.ParentId, Id, System.StringComparison.OrdinalIgnoreCase))
                .Select(itm => new WordpressModel(){
                    Id = itm.Id,
                    Name = itm.Name,
                    TemplateName = itm.TemplateName,
                    Type = itm.Type,
                    ParentId = itm.ParentId,
                    HasChildren = itm.HasChildren
                })
                .ToList();

            Children = myChildren.Cast<BaseModel>().ToList();

            // Empties both field lists on each copy, so only identity and hierarchy data travel
            // with the children.
            foreach (var child in myChildren)
            {
                child.FieldsList = new List<FieldModel>();
                child.Fields = new List<FieldModel>();
            }

            return this;
        }

        /// <summary>
        /// Gets the parent of the model
        /// </summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public WordpressModel Parent
        {
            get
            {
                var repo = Repository as WordpressRepository;

                if (repo == null || string.IsNullOrWhiteSpace(ParentId))
                {
                    return null;
                }

                // Returns null when the key is absent or the stored item is not a WordpressModel.
                return !repo.AllItemsByKey.TryGetValue(ParentId, out var itm) ? null : itm as WordpressModel;
            }
        }
    }
}
