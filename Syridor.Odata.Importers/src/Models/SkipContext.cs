/*
 * Groups an item with its culture name, id-field name and key, and Skip, NewId and UseExternalId
 * flags in one object.
 */
using Syridor.Chameleon.Shared.Models;

namespace Syridor.Odata.Importers.Models
{
    public class SkipContext
    {
        public bool Skip { get; set; }
        public string CurrentCultureName { get; set; }
        public bool NewId { get; set; }
        public string IdFieldName { get; set; }
        public string IdFieldKey { get; set; }
        public bool UseExternalId { get; set; }
        public BaseModel Item { get; set; }
    }
}
