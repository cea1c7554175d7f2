/*
 * Two response shapes. One pairs a content type's name and title with a module GUID. The other
 * describes a content type by id, names, title, description and main short text field name.
 */
using System;

namespace Syridor.Odata.Importers.Models
{
    public class LanverelModuleResponse
    {
        public string ContentTypeName { get; set; }
        public string ContentTypeTitle { get; set; }
        public Guid ModuleId { get; set; }
    }
    public class LanverelModuleTypesResponse
    {
        public String ContentTypeDescription { get; set; }
        public Guid ContentTypeId { get; set; }
        public String ContentTypeName { get; set; }
        public String ContentTypeItemName { get; set; }
        public String ContentTypeTitle { get; set; }
        public String MainShortTextFieldName { get; set; }
    }

}
