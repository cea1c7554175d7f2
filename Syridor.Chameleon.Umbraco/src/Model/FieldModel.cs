/*
 * Holds one field value of an item for one language, with generic-typed ids and optional resolved
 * items, and defines equality by field name and language only.
 */
using System.Collections.Generic;

namespace Syridor.Chameleon.Umbraco.Model
{
    public class FieldModel<T>
    {
        private List<UmbracoModel> _resolvedItems;

        public T Id { get; set; }
        /// <summary>
        /// Neutral means Language is null, empty or only whitespace.
        /// </summary>
        public bool IsNeutral
        {
            get
            {
                return string.IsNullOrWhiteSpace(Language);
            }
        }
        public string Language { get; set; }
        public string FieldName { get; set; }
        public string Value { get; set; }
        public T ItemId { get; set; }
        public List<UmbracoModel> ResolvedItems {
                get {
                        return _resolvedItems;
                }
                set {
                        _resolvedItems = value;
                }
        }

        public FieldModel<T> WithResolvedItems()
        {
            
            return this;

        }

        /// <summary>
        /// Compares FieldName and Language ordinally and ignores the rest, so a null Language and
        /// an empty one differ here even though both are neutral.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FieldModel<T> other)
            {
                return string.Equals(FieldName, other.FieldName) && string.Equals(Language, other.Language);
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Null parts add zero, so instances that are equal always get equal hashes.
            return (FieldName?.GetHashCode() ?? 0) + (Language?.GetHashCode() ?? 0);
        }
    }
}
