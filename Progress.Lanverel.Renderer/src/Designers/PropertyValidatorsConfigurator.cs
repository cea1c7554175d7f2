using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Progress.Lanverel.Renderer.Designers.Dto;

namespace Progress.Lanverel.Renderer.Designers
{
    /// <summary>
    /// Reads the validation rules of one attribute for the designer.
    /// </summary>
    public class PropertyValidatorsConfigurator
    {
        /// <summary>
        /// Keys come without the "Validations_" prefix. Attributes that are not validation
        /// attributes give an empty dictionary.
        /// </summary>
        public IDictionary<string, object> GetMetaProperties(Attribute attribute, PropertyMetadataContainerDto propertyContainer)
        {
            var metaProperties = new Dictionary<string, object>();

            switch (attribute)
            {
                case RequiredAttribute _:
                    metaProperties.Add("Required", true);
                    break;
                case StringLengthAttribute stringLength:
                    if (stringLength.MinimumLength > 0)
                    {
                        metaProperties.Add("MinLength", stringLength.MinimumLength);
                    }

                    metaProperties.Add("MaxLength", stringLength.MaximumLength);
                    break;
                case MinLengthAttribute minLength:
                    metaProperties.Add("MinLength", minLength.Length);
                    break;
                case MaxLengthAttribute maxLength when maxLength.Length > 0:
                    // The parameterless MaxLength means no limit (-1), so it adds no key.
                    metaProperties.Add("MaxLength", maxLength.Length);
                    break;
                case RangeAttribute range:
                    metaProperties.Add("Min", range.Minimum);
                    metaProperties.Add("Max", range.Maximum);
                    break;
                case RegularExpressionAttribute regularExpression:
                    metaProperties.Add("RegularExpression", regularExpression.Pattern);
                    break;
            }

            return metaProperties;
        }
    }
}
