/*
 * Pairs one source culture name with one target culture name.
 */
namespace Syridor.Odata.Importers.Models
{
    public class CultureMappings
    {
        public string SourceCulture { get; set; }
        public string TargetCulture { get; set; }
    }
}
