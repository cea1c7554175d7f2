/*
 * Holds one named field's string value and language, kept in a LanverelModel's field list.
 */
namespace Syridor.Chameleon.Lanverel.Models
{
    public class FieldModel : LanverelModel
    {
        public string FieldName { get; set; }

        public string Value { get; set; }
        public string Language { get; set; }
    }
}
