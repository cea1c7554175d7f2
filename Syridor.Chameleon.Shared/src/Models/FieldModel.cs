/*
 * Data holder for one field value of an item; BaseModel finds values by FieldName and Language and
 * keys FieldsDictionary by FieldName.
 */
namespace Syridor.Chameleon.Shared.Models
{
    public class FieldModel
    {
        public string Id { get; set; }
        public string ItemId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Language { get; set; }
        public string FieldTypeName { get; set; }
        public string FieldName { get; set; }
        public string FieldMapping { get; set; }
        public bool IsNeutral { get; set; }
    }
}
