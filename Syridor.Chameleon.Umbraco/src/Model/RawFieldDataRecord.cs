/*
 * Carries one raw row of field data for an item, with its value held in one of several typed
 * columns, and reduces those columns to a single string.
 */
using System;

namespace Syridor.Chameleon.Umbraco.Model
{
    public class RawFieldDataRecord
    {
        public int FieldId { get; set; }
        public string TemplateName { get; set; }
        public string FieldTypeAlias { get; set; }
        public string DBType { get; set; }
        public string ConfigJSON { get; set; }
        /// <summary>
        /// Returns the first set column in the order date, integer, decimal, text, varchar, so
        /// DecimalVal 2.5 with TextVal "x" yields "2.5"; with none set it returns null.
        /// </summary>
        public string Value
        {
            get
            {
                if(DateVal != null)
                {
                    // Year-first format with a 24-hour clock.
                    return DateVal.Value.ToString("yyyy-MM-dd HH:mm:ss");
                }
                if (IntVal != null)
                {
                    return IntVal.Value.ToString();
                }

                if (DecimalVal != null)
                {
                    // Formatting follows the current culture, so the decimal separator can vary.
                    return DecimalVal.Value.ToString();
                }

                // Empty or whitespace-only text counts as unset and falls through to the next
                // column.
                if (!string.IsNullOrWhiteSpace(TextVal))
                {
                    return TextVal;
                }
                if (!string.IsNullOrWhiteSpace(VarCharVal))
                {
                    return VarCharVal;
                }
                return null;
            }
        }
        public DateTime? DateVal { get; set; }
        public decimal? DecimalVal { get; set; }
        public int? IntVal { get; set; }
        public string TextVal { get; set; }
        public string VarCharVal { get; set; }
        public string PropertyDescription { get; set; }
        public string FieldName { get; set; }
        public string FieldDescription { get; set; }
        public int ItemId { get; set; }
    }

}
