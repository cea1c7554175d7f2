/*
 * Describes a content type as a name plus the set of fields it carries, where each field has a
 * name, a value kind and a system flag. Each new instance starts with the fixed post-table columns
 * already in its field set, and callers can add further fields to that set.
 */
using System.Collections.Generic;

namespace Syridor.Chameleon.Wordpress.Model
{
    public enum FieldType {
      String,
      Date,
      Int
    }

    public class ContentTypeInformationDTO
    {
        /// <summary>
        /// Shared column list that seeds every new instance. The set holds these same objects, so
        /// changing a property on one of them changes it for all content types.
        /// </summary>
        public static readonly FieldTypeInformationDTO[] PostTableColumns = {
          new FieldTypeInformationDTO("post_title", FieldType.String, true),
          new FieldTypeInformationDTO("post_name", FieldType.String, true),
          new FieldTypeInformationDTO("post_type", FieldType.String, true),
          new FieldTypeInformationDTO("post_status", FieldType.String, true),
          new FieldTypeInformationDTO("post_date", FieldType.Date, true),
          new FieldTypeInformationDTO("post_date_gmt", FieldType.Date, true),
          new FieldTypeInformationDTO("post_content", FieldType.String, true),
          new FieldTypeInformationDTO("post_modified", FieldType.Date, true),
          new FieldTypeInformationDTO("post_modified_gmt", FieldType.Date, true)
        };

        public ContentTypeInformationDTO()
        {
            Fields = new HashSet<FieldTypeInformationDTO>(PostTableColumns);
        }

        public string ContentType { get; set; }
        public ICollection<FieldTypeInformationDTO> Fields { get; set; }
    }

    public class FieldTypeInformationDTO
    {
        /// <summary>
        /// isSystem defaults to true when it is omitted.
        /// </summary>
        public FieldTypeInformationDTO(string name, FieldType type, bool isSystem = true)
        {
            Type = type;
            Name = name;
            IsSystem = isSystem;
        }
        public FieldType Type { get; set; }
        public string Name { get; set; }
        public bool IsSystem { get; set; }
    }
}
