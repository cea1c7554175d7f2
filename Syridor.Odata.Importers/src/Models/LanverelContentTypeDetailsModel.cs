/*
 * Data shapes for a content type's field definitions. Each field carries its name, title, id, type
 * names, database type, ordinal, decimal places and file extensions. It also carries related-data
 * type and provider, plus flags for nulls, localization, image library and multiple files, images
 * or videos.
 */
using System;
using System.Collections.Generic;

namespace Syridor.Odata.Importers.Models
{
    /// <summary>
    /// The field list of a Lanverel content type.
    /// </summary>
    public class LanverelContentTypeDetailsModel
    {

        public List<LanverelContentTypeField> Fields { get; set; }
    }

    public class LanverelContentTypeField
    {
        public String Title { get; set; }
        public Guid Id { get; set; }
        public String TypeName { get; set; }
        public String TypeUIName { get; set; }
        public int Ordinal { get; set; }
        public String DBType { get; set; }
        public bool AllowNulls { get; set; }
        public bool AllowMultipleFiles { get; set; }
        public Boolean AllowMultipleImages { get; set; }
        public Boolean AllowMultipleVideos { get; set; }
        public Boolean AllowImageLibrary { get; set; }
        public int DecimalPlacesCount { get; set; }
        /// <summary>
        /// Extensions are kept as a single string, not a list.
        /// </summary>
        public String FileExtensions { get; set; }
        public String RelatedDataType { get; set; }
        public String RelatedDataProvider { get; set; }
        public String Name { get; set; }
        public bool IsLocalizable { get; set; }
    }
}
