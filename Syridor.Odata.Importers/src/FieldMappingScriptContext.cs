using Syridor.Chameleon.Shared.Models;

namespace Syridor.Odata.Importers
{
    /// <summary>
    /// The globals of a field mapping script: the source item it maps from, and the value it
    /// produces for the Lanverel field.
    /// </summary>
    public class FieldMappingScriptContext
    {
        public BaseModel SourceItem { get; set; }
        public object LanverelResult { get; set; }
    }
}
