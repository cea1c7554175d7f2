/*
 * Plain data holder pairing a field name with a value and language.
 */
namespace Syridor.Chameleon.Shared.Models
{
    public class BaseFieldModel
    {
        public string FieldName { get; set; }
        public string Value { get; set; }
        public string Language { get; set; }
    }
}
